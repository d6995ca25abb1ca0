namespace Controller.App;

/// <summary>
/// The search text and policy key used for the tiles of the module list.
/// </summary>
public interface ITile
{
    /// <summary>Treffer bei der Suche.</summary>
    bool Matches(string query);

    /// <summary>Schlüssel der Richtlinie.</summary>
    string PolicyKey { get; }
}
