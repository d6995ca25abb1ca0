namespace Talvitix.Suite.Core;

/// <summary>
/// Sperre ohne gültige Lizenz: Module, Programme aus Softwarequellen und BMS-Zugriff verlangen sie.
/// </summary>
public sealed class LicenseGate(Func<string?> reason)
{
    /// <summary>Nie gesperrt.</summary>
    public static LicenseGate Open { get; } = new(() => null);

    /// <summary>Gebunden an die Lizenz: gesperrt, solange keine gültige Lizenz vorliegt.</summary>
    public static LicenseGate For(LicenseService license) => new(() => license.Current() switch
    {
        null => "Keine Lizenz aktiviert.",
        { Valid: false } info => info.Error ?? "Die Lizenz ist ungültig.",
        _ => null,
    });

    public bool IsLocked => reason() is not null;

    /// <summary>Warum gesperrt ist; leer, wenn offen.</summary>
    public string Reason => reason() ?? "";

    public void Require(string what)
    {
        if (reason() is { } why)
            throw new LicenseRequiredException($"{what} ist ohne gültige Lizenz gesperrt: {why}");
    }
}
