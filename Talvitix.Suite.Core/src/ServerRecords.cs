/*
 * Immutable records for data exchanged with an account server: accounts, licence check results,
 * module assignments, profiles and companies.
 */
namespace Talvitix.Suite.Core;

public sealed record ServerAccount(string Email, string Name, string Company, string Role, string Status);
public sealed record LicenseCheckResult(bool Ok, string Message, bool Reachable = true,
    ServerAccount? Account = null, string? Company = null, string? CustomerNo = null);
public sealed record ModuleAssignment(string Key, string Mode)
{
    /// <summary>
    /// String values used for Mode.
    /// </summary>
    public const string Required = "required";
    public const string Optional = "optional";
}
public sealed record ServerProfile(long Id, string ProfileUid, string Name, long CompanyId);
public sealed record ServerCompany(long Id, string CustomerNo, string Name);
