/*
 * Declares an asynchronous license server contract for checking or activating a token, optionally
 * with an account email, and looking up accounts.
 */
namespace Talvitix.Suite.Core;

/// <summary>Lizenzserver.</summary>
public interface ILicenseServer
{
    Task<LicenseCheckResult> CheckAsync(string token, string? accountEmail, CancellationToken ct = default);

    Task<ServerAccount> LookupAccountAsync(string email, CancellationToken ct = default);

    Task<LicenseCheckResult> ActivateAsync(string token, string? accountEmail, string machine, CancellationToken ct = default);
}
