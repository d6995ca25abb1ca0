using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

/// <summary>Kontrakt-IDs. Werden im Pfad und inkrementell im Manifest verwendet — darum hart geprüft.</summary>
public static partial class Ids
{
    /// <summary>
    /// Total length is 2 to 41 characters: the first must be a lowercase letter or digit, the rest
    /// may also be hyphens.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,40}$")]
    private static partial Regex IdRegex();

    public static bool IsValidModuleId(string? id) => id is not null && IdRegex().IsMatch(id);
}
