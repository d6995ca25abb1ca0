/*
 * Declares a synchronous contract for reading the current domain and joining one.
 */
namespace Talvitix.Suite.Core;

/// <summary>Domänen-Beitritt.</summary>
public interface IDomainJoiner
{
    string CurrentDomain();
    JoinResult Join(string domain, string ouPath, string user, string password);
}
