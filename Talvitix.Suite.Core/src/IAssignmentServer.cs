/*
 * Declares the asynchronous contract for a profile assignment server: saving a named profile of
 * module assignments under a license token, reading assignment sets by profile or customer,
 * replacing a profile's items, and listing server companies.
 */
namespace Talvitix.Suite.Core;

/// <summary>Zuordnungs-/Profilserver.</summary>
public interface IAssignmentServer
{
    Task SaveProfileAsync(
        string licenseToken,
        string profileUid,
        string name,
        IReadOnlyList<ModuleAssignment> items,
        CancellationToken ct = default);

    Task<AssignmentSet> GetByProfileAsync(string profileUid, CancellationToken ct = default);

    /// <summary>Alle diesem Kunden zugeordneten Profile.</summary>
    Task<IReadOnlyList<AssignmentSet>> GetByCustomerAsync(string customerNo, CancellationToken ct = default);

    Task UpdateProfileAsync(string profileUid, IReadOnlyList<ModuleAssignment> items, CancellationToken ct = default);

    Task<IReadOnlyList<ServerCompany>> CompaniesAsync(CancellationToken ct = default);
}
