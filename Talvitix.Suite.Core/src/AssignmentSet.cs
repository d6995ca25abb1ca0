namespace Talvitix.Suite.Core;

/// <summary>Das vom Backend gelieferte Manifest mit den Modulzuweisungen eines Kunden.</summary>
public sealed record AssignmentSet(
    string ProfileUid,
    string ProfileName,
    string CustomerNo,
    string CustomerName,
    IReadOnlyList<ModuleAssignment> Items);
