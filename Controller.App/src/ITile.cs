namespace Controller.App;

/// <summary>
/// The search text and policy key used for designer tiles.
/// </summary>
public interface ITile
{
    /// <summary>Treffer bei der Suche.</summary>
    bool Matches(string query);

    /// <summary>Schlüssel der Richtlinie.</summary>
    string PolicyKey { get; }
}
