/*
 * Runs the Keygen's database layer, licence issuer and licence server against a live database. The
 * connection string is built from the access file named in an environment variable. Each test
 * creates its own company with a random name, plus licences and accounts as needed, so tests share
 * one database without colliding, and InitializeAsync makes the schema ready first. Helpers reread
 * rows from the database to see the state after each change, and Refusal hands back the message of
 * the KeygenException a call must throw. Tokens are signed with the TestEnv key and checked
 * through its verifier in both LicenseIssuer and DbLicenseServer.
 */
using MySqlConnector;
using Talvitix.Keygen;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

/// <summary>The Keygen against the MariaDB that test.sh starts; its access file is in TALVITIX_TEST_DB_ACCESS.</summary>
public sealed class KeygenTests : IAsyncLifetime
{
    /// <summary>
    /// The string is built anew on each access, and a missing variable throws before any test can
    /// connect.
    /// </summary>
    static string Cs => DbAccess.BuildConnection(Environment.GetEnvironmentVariable("TALVITIX_TEST_DB_ACCESS")
        ?? throw new InvalidOperationException("TALVITIX_TEST_DB_ACCESS is not set: run the tests with ./test.sh."), "None");

    readonly TestEnv env = new();
    readonly LicenseDb db = new(Cs);
    /// <summary>
    /// Each access makes a new server sharing the connection string and the TestEnv verifier, so it
    /// accepts tokens signed with env.Key.
    /// </summary>
    DbLicenseServer Server => new(Cs, env.Verifier);

    public Task InitializeAsync() => db.EnsureReadyAsync();
    /// <summary>
    /// Only the TestEnv is disposed; rows written by the tests stay in the database.
    /// </summary>
    public Task DisposeAsync() { env.Dispose(); return Task.CompletedTask; }

    /// <summary>
    /// The GUID suffix keeps company names unique, because a duplicate name is refused.
    /// </summary>
    Task<CompanyRow> Company() => db.CreateCompanyAsync("Firma " + Guid.NewGuid().ToString("N"), null);

    async Task<(CompanyRow, LicenseRow)> CompanyWithLicense(int seats = 2)
    {
        var c = await Company();
        // Creates a module licence with features mail and pdf and the given seat count, valid from
        // today for 30 days.
        return (c, await db.CreateLicenseAsync(c.Id, "module", ["mail", "pdf"], seats, null, DateTime.Today, DateTime.Today.AddDays(30), null));
    }

    async Task<AccountRow> Account(CompanyRow c, string role = "user")
    {
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        await db.CreateAccountAsync(c.Id, email, "Konto", role);
        // The account row is looked up again by its unique email rather than taken from the create
        // call.
        return (await db.AccountsAsync(c.Id)).Single(a => a.Email == email);
    }

    async Task<LicenseRow> Reload(LicenseRow l) => (await db.LicensesAsync(l.CompanyId)).Single(x => x.Id == l.Id);
    async Task<CompanyRow> Reload(CompanyRow c) => (await db.CompaniesAsync()).Single(x => x.Id == c.Id);
    /// <summary>
    /// Passing the TestEnv verifier lets the issuer's own validity check accept the TestEnv key.
    /// </summary>
    string Token(CompanyRow c, LicenseRow l) => LicenseIssuer.Issue(c, l, env.Key, verifier: env.Verifier).Token;
    /// <summary>
    /// Both overloads assert that the job throws KeygenException and return its message for exact
    /// comparison.
    /// </summary>
    static async Task<string> Refusal(Func<Task> job) => (await Assert.ThrowsAsync<KeygenException>(job)).Message;
    static string Refusal(Action job) => Assert.Throws<KeygenException>(job).Message;

    [Fact]
    public async Task Companies_AreCreatedListedAndUpdated()
    {
        var c = await db.CreateCompanyAsync("Firma " + Guid.NewGuid().ToString("N"), "rechnung@example.com");
        // Customer numbers are K- followed by at least four digits.
        Assert.Matches("^K-[0-9]{4,}$", c.CustomerNo);
        // A null billing email clears the earlier address and the status becomes gesperrt, while
        // the customer number stays unchanged.
        await db.UpdateCompanyAsync(c.Id, c.Name + " AG", null, "gesperrt");
        var row = await Reload(c);
        Assert.Equal((c.CustomerNo, c.Name + " AG", null, "gesperrt"), (row.CustomerNo, row.Name, row.BillingEmail, row.Status));
    }

    [Fact]
    public async Task Companies_DuplicateNameIsRefused()
    {
        var c = await Company();
        Assert.Equal($"Eine Firma „{c.Name}“ gibt es schon.", await Refusal(() => db.CreateCompanyAsync(c.Name, null)));
    }

    [Fact]
    public async Task Licenses_AreCreatedExpiredExtendedResizedAndLocked()
    {
        var c = await Company();
        // Features are trimmed, lowercased and deduplicated, so " Mail", "pdf" and "mail" are
        // stored as mail,pdf.
        var l = await db.CreateLicenseAsync(c.Id, "module", [" Mail", "pdf", "mail"], 2, 990, DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1), "Notiz");
        // The licence ended yesterday, so after EnsureReadyAsync and a reload its status reads
        // abgelaufen.
        await db.EnsureReadyAsync();
        l = await Reload(l);
        Assert.Equal(("mail,pdf", 990, "abgelaufen"), (l.Features, l.PriceCents, l.Status));
        // Extending the end to 30 days ahead makes the licence aktiv again.
        await db.ExtendLicenseAsync(l, DateTime.Today.AddDays(30));
        l = await Reload(l);
        Assert.Equal(("aktiv", DateTime.Today.AddDays(30)), (l.Status, l.ValidUntil));
        await db.SetSeatsAsync(l, 5);
        await db.SetLicenseStatusAsync(l, "gesperrt");
        l = await Reload(l);
        Assert.Equal((5, "gesperrt"), (l.Seats, l.Status));
    }

    [Fact]
    public async Task Licenses_SeatsBelowUsedAreRefused()
    {
        var (c, l) = await CompanyWithLicense();
        await db.AssignAsync(l, await Account(c));
        await db.AssignAsync(l, await Account(c));
        l = await Reload(l);
        Assert.Equal(2, l.Used);
        // With 2 seats used, shrinking to 1 is refused, and the message names the used count.
        Assert.Contains("schon 2 Plätze vergeben", await Refusal(() => db.SetSeatsAsync(l, 1)));
    }

    [Fact]
    public async Task Trial_IsASevenDayFreeSuiteLicense()
    {
        var c = await Company();
        // A trial for 3 seats gets edition suite, all features as *, price 0, validity from today
        // through today plus 6 (seven days counting both), and notes prefixed with [Test].
        var t = await Reload(await db.CreateTrialAsync(c.Id, 3, "Messe"));
        Assert.Equal(("suite", "*", 3, 0, DateTime.Today, DateTime.Today.AddDays(6), "[Test] Messe", "aktiv"),
            (t.Edition, t.Features, t.Seats, t.PriceCents ?? -1, t.ValidFrom, t.ValidUntil ?? default, t.Notes, t.Status));
    }

    [Fact]
    public async Task Accounts_AreCreatedAndLocked()
    {
        var c = await Company();
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        // The email is trimmed and lowercased before storing, and a new account is eingeladen and
        // holds no seat.
        await db.CreateAccountAsync(c.Id, " " + email.ToUpperInvariant() + " ", "Anna", "admin");
        var a = Assert.Single(await db.AccountsAsync(c.Id));
        Assert.Equal((email, "Anna", "admin", "eingeladen", "kein Platz"), (a.Email, a.DisplayName, a.Role, a.Status, a.LicenseText));
        await db.SetAccountStatusAsync(a, "gesperrt");
        Assert.Equal("gesperrt", Assert.Single(await db.AccountsAsync(c.Id)).Status);
    }

    [Fact]
    public async Task Assignments_GoThroughAssignLicense()
    {
        var (c, l) = await CompanyWithLicense(seats: 1);
        var a = await Account(c);
        await db.AssignAsync(l, a);
        Assert.Equal(a.Email, Assert.Single(await db.HoldersAsync(l)).Email);
        // After assignment, the account's licence text shows the licence's key id.
        Assert.Equal(l.KeyId, Assert.Single(await db.AccountsAsync(c.Id)).LicenseText);
        // Assigning the same account twice is refused with its email in the message.
        Assert.Equal($"{a.Email} belegt diesen Platz schon.", await Refusal(() => db.AssignAsync(l, a)));
        await db.UnassignAsync(l, a);
        Assert.Empty(await db.HoldersAsync(l));
    }

    [Fact]
    public async Task Assignments_RefuseFullLicenseOtherCompanyAndLockedAccount()
    {
        var (c, l) = await CompanyWithLicense(seats: 1);
        await db.AssignAsync(l, await Account(c));
        var locked = await Account(c);
        await db.SetAccountStatusAsync(locked, "gesperrt");
        // The licence is already full for all three calls, so getting the other-company and locked
        // messages shows those checks run before the seat count.
        Assert.Equal("Alle Plätze der Lizenz sind belegt.", await Refusal(async () => await db.AssignAsync(l, await Account(c))));
        Assert.Equal("Das Konto gehört zu einer anderen Firma als die Lizenz.", await Refusal(async () => await db.AssignAsync(l, await Account(await Company()))));
        Assert.Equal("Das Konto ist gesperrt.", await Refusal(() => db.AssignAsync(l, locked)));
    }

    [Fact]
    public async Task Assignments_ArrivingTogetherTakeNoMoreSeatsThanTheLicenseHas()
    {
        var (c, l) = await CompanyWithLicense(seats: 1);
        var accounts = new List<AccountRow>();
        // Eight accounts of one company race for a single seat.
        for (var i = 0; i < 8; i++) accounts.Add(await Account(c));
        // A transaction of the test's own holds the licence's range of license_assignments, so that all
        // eight calls are inside assign_license before the first one can insert.
        await using var hold = new MySqlConnection(Cs);
        await hold.OpenAsync();
        await using var tx = await hold.BeginTransactionAsync();
        var range = new MySqlCommand("SELECT * FROM license_assignments WHERE license_id = @l FOR UPDATE", hold, tx);
        range.Parameters.AddWithValue("@l", l.Id);
        await range.ExecuteNonQueryAsync();
        var calls = accounts.Select(a => Task.Run(async () =>
        {
            // Each call yields null on success or the refusal text, so refusals are counted
            // instead of failing the test.
            try { await db.AssignAsync(l, a); return null; }
            catch (KeygenException e) { return e.Message; }
        })).ToList();
        // Polls every 20 ms, for at most 500 rounds (about 10 s), until eight other connections
        // are running a query; CONNECTION_ID excludes the holding connection.
        var busy = new MySqlCommand("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE COMMAND = 'Query' AND ID <> CONNECTION_ID()", hold, tx);
        for (var i = 0; i < 500 && Convert.ToInt32(await busy.ExecuteScalarAsync()) < 8; i++) await Task.Delay(20);
        // Committing releases the held range, and the waiting assignments then proceed against the
        // real seat count.
        await tx.CommitAsync();
        var refused = await Task.WhenAll(calls);
        Assert.Single(await db.HoldersAsync(l));
        // Exactly one assignment wins, and the other seven get the full-licence message.
        Assert.Equal(7, refused.Count(m => m == "Alle Plätze der Lizenz sind belegt."));
    }

    [Fact]
    public async Task PortalProfiles_AreSetRenamedAndDeleted()
    {
        var (c, l) = await CompanyWithLicense();
        // Saving through the server with a valid token creates the company's first profile.
        await Server.SaveProfileAsync(Token(c, l), Guid.NewGuid().ToString(), "Büro", [new("talvitix-mail", "required")]);
        var p = Assert.Single(await db.ProfilesAsync(c.Id));
        // Module keys are lowercased, so App:X1 is stored as app:x1, and a null mode removes
        // talvitix-mail.
        await db.SetProfileModuleAsync(p.Id, "App:X1", "optional");
        await db.SetProfileModuleAsync(p.Id, "talvitix-mail", null);
        Assert.Equal([("app:x1", "optional")], (await db.ProfileModulesAsync(p.Id)).Select(m => (m.Key, m.Mode)));
        await db.RenameProfileAsync(p.Id, "Empfang");
        p = Assert.Single(await db.ProfilesAsync(c.Id));
        // The profile keeps its one remaining module after the rename.
        Assert.Equal(("Empfang", 1), (p.Name, p.Modules));
        await db.DeleteProfileAsync(p.Id);
        Assert.Empty(await db.ProfilesAsync(c.Id));
    }

    [Fact]
    public async Task Activations_AreListedAndRevoked()
    {
        var (c, l) = await CompanyWithLicense();
        var a = await Account(c);
        // Activation by email on machine PC-1 records an activation carrying key id, email and
        // machine.
        Assert.True((await Server.ActivateAsync(Token(c, l), a.Email!, "PC-1")).Ok);
        var act = Assert.Single(await db.ActivationsAsync(l.Id));
        Assert.Equal((l.KeyId, a.Email, "PC-1"), (act.License, act.Email, act.Machine));
        await db.RevokeActivationAsync(act.Id);
        Assert.Empty(await db.ActivationsAsync(l.Id));
    }

    [Fact]
    public async Task Issuances_AreRecordedAndCounted()
    {
        var (c, l) = await CompanyWithLicense();
        var issued = LicenseIssuer.Issue(c, l, env.Key, verifier: env.Verifier);
        await db.RecordIssuanceAsync(l.Id, "test", issued.SigningKeyId, issued.Sha256, l.ValidUntil);
        // Recording the same hash twice gives two entries, so issuances are counted rather than
        // deduplicated.
        await db.RecordIssuanceAsync(l.Id, "test", issued.SigningKeyId, issued.Sha256, l.ValidUntil);
        Assert.Equal(2, await db.IssuanceCountAsync(l.Id));
    }

    [Fact]
    public async Task ProductKeys_AreGeneratedCheckedAndRecorded()
    {
        var c = await Company();
        foreach (var p in ProductKeys.Products)
            foreach (var tier in new[] { Tier.Standard, Tier.Premium })
            {
                var key = ProductKeys.Generate(p.Id, tier);
                // Check ignores surrounding spaces and returns the tier the key was generated for.
                Assert.Equal(tier, ProductKeys.Check(p.Id, " " + key + " "));
                // A key given twice is recorded once.
                Assert.Equal(1, await db.RecordProductKeysAsync(p.Code, tier.ToString().ToLowerInvariant(), [key, key], c.Id, " Messe ", "test"));
                var row = (await db.ProductKeysAsync(p.Code)).First();
                // The stored note is trimmed from " Messe " to Messe, and the row names the
                // company.
                Assert.Equal((key, c.Name, "Messe"), (row.Key, row.Company, row.Note));
            }
    }

    [Fact]
    public void ProductKeys_RefuseOtherProductsKeyAndSecWithDigitSumZero()
    {
        // The same string passes for Wrk but not for Pass, so a key fits only its own product.
        Assert.Equal(Tier.Standard, ProductKeys.Check(Product.Wrk, "1111-1111-1111-012"));
        Assert.Null(ProductKeys.Check(Product.Pass, "1111-1111-1111-012"));
        Assert.Equal(Tier.Standard, ProductKeys.Check(Product.Wrk, "0000-0000-0000-000"));
        Assert.Null(ProductKeys.Check(Product.Sec, "0000-0000-0000-000"));
    }

    [Fact]
    public async Task LicenseIssuer_IssuesAKeyTheVerifierAccepts()
    {
        var (c, l) = await CompanyWithLicense();
        var issued = LicenseIssuer.Issue(c, l, env.Key, verifier: env.Verifier);
        var info = LicenseToken.Verify(issued.Token, env.Verifier, DateTimeOffset.UtcNow);
        Assert.True(info.Valid, info.Error);
        Assert.Equal((l.KeyId, c.Name, "module", 2, "mail,pdf"),
            (info.Payload!.Id, info.Payload.Customer, info.Payload.Edition, info.Payload.Seats, string.Join(',', info.Payload.Features)));
        // Expiry is the last second before today plus 31 days at offset zero, so the whole last
        // valid day, today plus 30, is covered.
        Assert.Equal(new DateTimeOffset(DateTime.Today.AddDays(31).AddSeconds(-1), TimeSpan.Zero), info.Payload.Expires);
        Assert.Equal(env.KeyId, issued.SigningKeyId);
    }

    [Fact]
    public async Task LicenseIssuer_RefusesInactiveCompanyExpiredLicenseAndUnknownSigningKey()
    {
        var (c, l) = await CompanyWithLicense();
        // With the shipped (empty) trusted keys no key is issued.
        Assert.StartsWith("Der Schlüssel wäre für Controller ungültig", Refusal(() => LicenseIssuer.Issue(c, l, env.Key)));
        // A licence that ended two days ago cannot be issued.
        var expired = await db.CreateLicenseAsync(c.Id, "suite", [], 1, null, DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-2), null);
        Assert.Equal("Die Laufzeit der Lizenz ist abgelaufen.", Refusal(() => LicenseIssuer.Issue(c, expired, env.Key, verifier: env.Verifier)));
        // Locking the company blocks issuing even for a licence that is otherwise valid.
        await db.UpdateCompanyAsync(c.Id, c.Name, null, "gesperrt");
        c = await Reload(c);
        Assert.Equal($"Die Firma „{c.Name}“ ist gesperrt.", Refusal(() => LicenseIssuer.Issue(c, l, env.Key, verifier: env.Verifier)));
    }

    [Fact]
    public async Task LicenseServer_ChecksActivatesAndLooksUp()
    {
        var (c, l) = await CompanyWithLicense();
        var a = await Account(c, "admin");
        var token = Token(c, l);
        ILicenseServer server = Server;
        var all = await server.CheckAsync(token, null);
        // A check without an email reports seat use, here 0 of 2.
        Assert.Equal((true, "Lizenz gültig für " + c.Name + " (0 von 2 Plätzen belegt)."), (all.Ok, all.Message));
        // The email matches regardless of case.
        var check = await server.CheckAsync(token, a.Email!.ToUpperInvariant());
        Assert.Equal((true, c.Name, c.CustomerNo), (check.Ok, check.Company, check.CustomerNo));
        var act = await server.ActivateAsync(token, a.Email, "PC-1");
        Assert.Equal((true, "Platz für " + a.Email + " belegt."), (act.Ok, act.Message));
        Assert.Equal(a.Email, Assert.Single(await db.HoldersAsync(l)).Email);
        // A further check for the holder reports that they already hold a seat.
        Assert.Contains("bereits einen Platz", (await server.CheckAsync(token, a.Email)).Message);
        var acc = await server.LookupAccountAsync(a.Email!);
        Assert.Equal((a.Email, "Konto", c.Name, "admin", "eingeladen"), (acc!.Email, acc.Name, acc.Company, acc.Role, acc.Status));
    }

    [Fact]
    public async Task LicenseServer_RefusesForeignKeyFullLicenseAndChangedLicense()
    {
        var (c, l) = await CompanyWithLicense(seats: 1);
        var token = Token(c, l);
        using var other = new TestEnv();
        // A token signed with another TestEnv's key fails this server's verifier.
        var foreign = LicenseIssuer.Issue(c, l, other.Key, verifier: other.Verifier).Token;
        ILicenseServer server = Server;
        Assert.StartsWith("Lizenzschlüssel ungültig", (await server.CheckAsync(foreign, null)).Message);
        Assert.True((await server.ActivateAsync(token, (await Account(c)).Email, "PC-1")).Ok);
        var full = await server.ActivateAsync(token, (await Account(c)).Email, "PC-2");
        // With the single seat held, a second activation reports Ok false instead of throwing.
        Assert.Equal((false, "Alle 1 Plätze der Lizenz sind belegt."), (full.Ok, full.Message));
        // The token still carries 1 seat, so once the database says 2 the check reports a mismatch
        // on Plätze.
        await db.SetSeatsAsync(await Reload(l), 2);
        Assert.Equal("Der Schlüssel passt nicht zur Lizenz in der Datenbank (Plätze).", (await server.CheckAsync(token, null)).Message);
    }

    [Fact]
    public async Task AssignmentServer_SavesGetsAndUpdatesProfiles()
    {
        var (c, l) = await CompanyWithLicense();
        var uid = Guid.NewGuid().ToString();
        var server = Server;
        await server.SaveProfileAsync(Token(c, l), uid, "Büro",
            [new("talvitix-mail", "optional"), new("talvitix-mail", "required"), new("app:x1", "optional")]);
        var set = await server.GetByProfileAsync(uid);
        Assert.Equal((c.CustomerNo, c.Name, "Büro"), (set.CustomerNo, set.CustomerName, set.ProfileName));
        Assert.Equal(new[] { new ModuleAssignment("app:x1", "optional"), new("talvitix-mail", "required") }, set.Items);
        // The update replaces the whole module list rather than merging into it.
        await server.UpdateProfileAsync(uid, [new("talvitix-pdf", "required")]);
        Assert.Equal(new[] { new ModuleAssignment("talvitix-pdf", "required") }, Assert.Single(await server.GetByCustomerAsync(c.CustomerNo)).Items);
        // CompaniesAsync lists the company with its customer number.
        Assert.Contains(await server.CompaniesAsync(), x => x.Id == c.Id && x.CustomerNo == c.CustomerNo);
    }
}
