using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>
/// Die Anzeigeseite, die das BMS führt. Keine Lizenzen und kein Angebot — ein BMS-Profil ist, wie ein
/// Download, was es ist: eine Liste am Endpunkt.
/// </summary>
public sealed class BmsAssignmentServer(BmsLinkStore store) : IAssignmentServer
{
    private BmsClient Open() => new(store.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt."));

    /// <summary>Kürzel im Profil: wo das Profil angelegt wurde (der Mandant, den der BMS führt).</summary>
    private string Customer => store.Load().ServerName is { Length: > 0 } n ? n : "BMS";

    /// <summary>
    /// The source column is always "BMS", and the customer comes from the paired server's name.
    /// </summary>
    private AssignmentSet ToSet(Talvitix.Bms.ProfileModules p) => new(
        p.ProfileId, p.Name, "BMS", Customer,
        p.Items.Select(i => new ModuleAssignment(i.Key, i.Mode)).ToList());

    public async Task SaveProfileAsync(string licenseToken, string profileUid, string name,
        IReadOnlyList<ModuleAssignment> items, CancellationToken ct = default)
    {
        // licenseToken ist am BMS ohne Bedeutung — der BMS kennt keine Lizenzen, nur eine
        // Verbindung und ein Ziel; das Ziel ist die Profilkennung.
        using var c = Open();
        await c.RequestAsync(HttpMethod.Put, "api/v1/admin/profile-modules/" + Uri.EscapeDataString(profileUid),
            new ProfileModulesSave(name, items.Select(i => new ModuleItem(i.Key, i.Mode)).ToList()), ct);
    }

    /// <summary>Ändert ein bestehendes Profil, ohne den Namen anzugeben: der Name am BMS bleibt. <paramref name="profileUid"/> ist hier die Profilkennung.</summary>
    public async Task UpdateProfileAsync(string profileUid,
        IReadOnlyList<ModuleAssignment> items, CancellationToken ct = default)
        => await SaveProfileAsync("", profileUid, (await GetByProfileAsync(profileUid, ct))?.ProfileName ?? profileUid, items, ct);

    public async Task<AssignmentSet?> GetByProfileAsync(string profileUid, CancellationToken ct = default)
    {
        using var c = Open();
        try
        {
            var p = await c.RequestAsync<Talvitix.Bms.ProfileModules>(HttpMethod.Get,
                "api/v1/admin/profile-modules/" + Uri.EscapeDataString(profileUid), null, ct);
            return ToSet(p!);
        }
        catch (BmsException e) when (e.Status == 404) { return null; }
        // Für ein Konto ohne Verwaltungsrecht gibt es diese Verwaltungsliste nicht: was das
        // Konto bedienen darf, liefert die eigene Richtlinie.
        catch (BmsException e) when (e.Status == 403)
        {
            try
            {
                var mine = await c.RequestAsync<Talvitix.Bms.ProfileModules>(HttpMethod.Get, "api/v1/policy", null, ct);
                return mine is not null && mine.ProfileId == profileUid ? ToSet(mine) : null;
            }
            catch (BmsException e2) when (e2.Status == 404) { return null; }
        }
    }

    public async Task<IReadOnlyList<AssignmentSet>> GetByCustomerAsync(string customerNo, CancellationToken ct = default)
    {
        // Der Parameter wird am BMS ignoriert: gezeigt wird, was dem Konto zugeordnet ist.
        using var c = Open();
        var list = await c.GetAsync<List<Talvitix.Bms.ProfileModules>>("api/v1/admin/profile-modules", ct);
        return list.Select(ToSet).ToList();
    }

    public Task<IReadOnlyList<ServerCompany>> CompaniesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ServerCompany>>([new ServerCompany(1, "BMS", Customer)]);
}
