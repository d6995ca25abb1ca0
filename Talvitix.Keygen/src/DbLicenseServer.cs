/*
 * Checks signed license keys against the customer database and stores module assignments per
 * profile. Every public method opens its own connection, and most run parameterized commands
 * through Cmd. A check runs in a fixed order: the signature is verified first, then the license
 * row is looked up by the key's ID and compared with the key, then the account is looked up, and
 * last the seat count is checked. Activation repeats the full check before assign_license takes a
 * seat. Profile saves and updates replace a profile's module rows inside a transaction that locks
 * the profile row.
 */
using System.Security.Authentication;
using System.Text.RegularExpressions;

using Talvitix.Suite.Core;

using MySqlConnector;

namespace Talvitix.Keygen;

/// <summary>
/// Der Lizenz-Server, direkt gegen die bestehende Kunden-Datenbank.
///
/// Der Controller schlägt jeden Schlüssel unter den <i>Firmen</i> der Datenbank
/// nach: seine ID (<c>license_key_id</c>) muss zu genau einer vergebenen
/// Lizenz gehören und dazu passen — Edition, Module, Plätze. Die Plätze
/// belegt die Prozedur <c>assign_license</c>, nicht der Client.
/// </summary>
public sealed class DbLicenseServer : ILicenseServer, IAssignmentServer
{
    /// <summary>
    /// Connection string built once at construction; each call opens a fresh connection from it.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Used by every token verification, in Prepare and in SaveProfileAsync.
    /// </summary>
    private readonly SignatureVerifier verifier;

    public DbLicenseServer(string connectionString, SignatureVerifier verifier)
    {
        this.connectionString = connectionString;
        this.verifier = verifier;
    }

    /// <summary>Legt den Server an, sofern eine Zugangsdatei gefunden wird;
    /// sonst <c>null</c>.</summary>
    public static DbLicenseServer TryCreate(SignatureVerifier verifier)
    {
        // Two cases give null: no access file is found, or building the connection throws
        // InvalidOperationException.
        try
        {
            var path = DbAccess.FindAccessFile();
            return path == null ? null
                : new DbLicenseServer(DbAccess.BuildConnection(path, "VerifyCA"), verifier);
        }
        catch (InvalidOperationException)
        {
            return null; // kein konfigurierter Bezug
        }
    }

    /// <summary>
    /// Turns each (name, value) pair into a command parameter, and sends a null value as
    /// DBNull.Value so it reaches SQL as NULL.
    /// </summary>
    private static MySqlCommand Cmd(MySqlConnection c, string sql,
        params (string, object)[] p)
    {
        var cmd = new MySqlCommand(sql, c);
        foreach (var (name, v) in p) cmd.Parameters.AddWithValue(name, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// If opening fails, the connection is disposed before the exception is rethrown, so callers
    /// only ever receive an open connection.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        var c = new MySqlConnection(connectionString);
        try { await c.OpenAsync(ct); return c; }
        catch { await c.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Ergebnis für den nicht erreichbaren Server: ein Verbindungsfehler kommt
    /// als Server-Problem heraus und nicht als ungültiger Schlüssel.
    /// </summary>
    private static LicenseCheckResult Unreachable(Exception ex) => new(false,
        "Lizenzserver nicht erreichbar: " + (ex is MySqlException
            ? "Datenbankverbindung fehlgeschlagen"
            : ex.Message), false);

    /// <summary>Prüft die Signatur des Schlüssels; ist sie ungültig, steht
    /// das Ergebnis bereits fest.</summary>
    private async Task<(LicenseInfo Li, LicenseCheckResult Fail)> Prepare(string token)
    {
        // Verification uses the current UTC time and needs no database, so a bad signature is
        // rejected before any connection is opened.
        var li = LicenseToken.Verify(token, verifier, DateTimeOffset.UtcNow);
        // Exactly one element of the tuple is non-null: the verified info on success, or a
        // finished failure result otherwise.
        return li.Valid ? (li, null)
            : (null, new LicenseCheckResult(false, "Lizenzschlüssel ungültig: " + li.Error, true));
    }

    private static async Task<LicRow> FindLicense(MySqlConnection c, string keyId,
        CancellationToken ct)
    {
        // The subquery counts the seats in use in the same query that reads the license. The
        // column order here must match the positional reads below.
        await using var r = await Cmd(c,
            @"SELECT l.id, l.company_id, co.name, co.customer_no, l.edition, l.features, l.seats,
                     (SELECT COUNT(*) FROM license_assignments la WHERE la.license_id = l.id),
                     l.valid_until, l.status
                FROM licenses l JOIN companies co ON co.id = l.company_id
               WHERE l.license_key_id = @k",
            ("@k", keyId)).ExecuteReaderAsync(ct);
        // No row means the key ID is unknown; only the first row is read.
        if (!await r.ReadAsync(ct)) return null;
        // The COUNT(*) column is read with GetValue and Convert.ToInt32 because MySQL returns
        // COUNT as a 64-bit value. A NULL valid_until becomes a null Until, meaning no expiry.
        return new LicRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3),
            r.GetString(4), r.GetString(5), r.GetInt32(6), Convert.ToInt32(r.GetValue(7)),
            r.IsDBNull(8) ? null : r.GetDateTime(8), r.GetString(9));
    }

    /// <summary>Vergleicht den Datenbankzustand mit dem, was der Schlüssel
    /// beschreibt; <c>null</c>, wenn alles passt.</summary>
    private static string Mismatch(LicenseInfo li, LicRow lic)
    {
        // Any status other than "aktiv" fails, and the stored status word appears in the message.
        if (lic.Status != "aktiv")
            return $"Die Lizenz ist {lic.Status}.";
        // Compares only the date against the local date, so a license ending today still passes
        // until the day is over.
        if (lic.Until is { } until && until.Date < DateTime.Today)
            return $"Die Lizenz ist seit {until:dd.MM.yyyy} abgelaufen.";
        var p = li.Payload;
        // Edition names are compared without regard to case.
        if (!string.Equals(p.Edition, lic.Edition, StringComparison.OrdinalIgnoreCase))
            return "Der Schlüssel passt nicht zur Lizenz in der Datenbank (Edition).";
        // Both feature lists are trimmed, lowercased and sorted before comparing. Example: key
        // ["Export ", "basis"] and database "export, Basis,," both become [basis, export] and
        // match. Duplicates still count, so "a,a" does not match ["a"].
        var keyFeatures = p.Features.Select(f => f.Trim().ToLowerInvariant()).OrderBy(f => f).ToList();
        var dbFeatures = lic.Features.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToLowerInvariant()).OrderBy(f => f).ToList();
        if (!keyFeatures.SequenceEqual(dbFeatures))
            return "Der Schlüssel passt nicht zur Lizenz in der Datenbank (Module).";
        // The seat count in the key must equal the database value exactly.
        if (p.Seats != lic.Seats)
            return "Der Schlüssel passt nicht zur Lizenz in der Datenbank (Plätze).";
        return null;
    }

    /// <summary>
    /// Returns the first failing step, in this order: signature, known key, Mismatch, account
    /// exists, same company, not blocked, seat available.
    /// </summary>
    public async Task<LicenseCheckResult> CheckAsync(string token, string accountEmail,
        CancellationToken ct = default)
    {
        var (li, fail) = await Prepare(token);
        if (fail != null) return fail;

        try
        {
            // Disposed when the method returns, including on the early returns below.
            await using var c = await OpenAsync(ct);
            var lic = await FindLicense(c, li.Payload.Id, ct);
            if (lic == null)
                return new LicenseCheckResult(false,
                    "Dieser Lizenzschlüssel ist beim Server nicht bekannt.", true);

            var mismatch = Mismatch(li, lic);
            if (mismatch != null)
                return new LicenseCheckResult(false, mismatch, true,
                    Company: lic.Company, CustomerNo: lic.CustomerNo);

            // With no account given, the result only confirms the license and reports seat usage;
            // no seat is checked or taken.
            if (string.IsNullOrWhiteSpace(accountEmail))
                return new LicenseCheckResult(true,
                    $"Lizenz gültig für {lic.Company} ({lic.Used} von {lic.Seats} Plätzen belegt).",
                    true, Company: lic.Company, CustomerNo: lic.CustomerNo);

            // The address is trimmed and lowercased inside LookupAsync, so the case of the input
            // does not matter.
            var acc = await LookupAsync(c, accountEmail, ct);
            if (acc == null)
                return new LicenseCheckResult(false,
                    "Für " + accountEmail + " gibt es kein Konto beim Server.", true,
                    Company: lic.Company, CustomerNo: lic.CustomerNo);
            // An account from another company is rejected, even if the license still has free
            // seats.
            if (acc.Value.CompanyId != lic.CompanyId)
                return new LicenseCheckResult(false,
                    "Das Konto " + accountEmail + " gehört zu einer anderen Firma als die Lizenz.",
                    true, acc.Value.Account, lic.Company, lic.CustomerNo);
            // Only the status "gesperrt" blocks the account; any other status passes.
            if (acc.Value.Account.Status == "gesperrt")
                return new LicenseCheckResult(false,
                    "Das Konto " + accountEmail + " ist gesperrt.",
                    true, acc.Value.Account, lic.Company, lic.CustomerNo);

            // Hat das Konto schon einen Platz, ist alles gut — egal wie voll der ist.
            var already = Convert.ToInt32(await Cmd(c,
                @"SELECT COUNT(*) FROM license_assignments la JOIN accounts a ON a.id = la.account_id
                   WHERE la.license_id = @l AND a.email = @e",
                ("@l", lic.Id), ("@e", acc.Value.Account.Email)).ExecuteScalarAsync(ct)) > 0;
            // An account that already holds a seat is accepted even when every seat is taken.
            if (already)
                return new LicenseCheckResult(true,
                    "Lizenz gültig, " + accountEmail + " hat bereits einen Platz.", true,
                    acc.Value.Account, lic.Company, lic.CustomerNo);
            // Example: Seats 5, Used 5 means full. Seats 5, Used 4 means one seat is free. Nothing
            // is written here.
            if (lic.Used >= lic.Seats)
                return new LicenseCheckResult(false,
                    $"Alle {lic.Seats} Plätze der Lizenz sind belegt.", true,
                    acc.Value.Account, lic.Company, lic.CustomerNo);
            return new LicenseCheckResult(true,
                $"Lizenz gültig für {lic.Company}; ein Platz ist frei ({lic.Used} von {lic.Seats} belegt).",
                true, acc.Value.Account, lic.Company, lic.CustomerNo);
        }
        catch (Exception ex) when (ex is MySqlException or TimeoutException or InvalidOperationException)
        {
            // Database, timeout and invalid-operation errors become an Unreachable result instead
            // of an exception.
            return Unreachable(ex);
        }
    }

    /// <summary>
    /// Returns null when no account row matches. The company ID is returned alongside the account
    /// so callers can compare it with the license.
    /// </summary>
    private static async Task<(long CompanyId, ServerAccount Account)?> LookupAsync(
        MySqlConnection c, string email, CancellationToken ct)
    {
        await using var r = await Cmd(c,
            @"SELECT a.company_id, a.email, a.display_name, co.name, a.role, a.status
                FROM accounts a JOIN companies co ON co.id = a.company_id WHERE a.email = @e",
            ("@e", email.Trim().ToLowerInvariant())).ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return (r.GetInt64(0), new ServerAccount(r.GetString(1), r.GetString(2),
            r.GetString(3), r.GetString(4), r.GetString(5)));
    }

    /// <summary>
    /// Lookup errors return null, the same as an unknown address, so callers cannot tell the two
    /// apart.
    /// </summary>
    public async Task<ServerAccount> LookupAccountAsync(string email,
        CancellationToken ct = default)
    {
        try
        {
            await using var c = await OpenAsync(ct);
            return (await LookupAsync(c, email, ct))?.Account;
        }
        catch (Exception ex) when (ex is MySqlException or TimeoutException or InvalidOperationException)
        {
            // Covers only the three exception types listed; anything else propagates.
            return null;
        }
    }

    /// <summary>
    /// The full CheckAsync runs first, so a key that fails any check never reaches the writes
    /// below.
    /// </summary>
    public async Task<LicenseCheckResult> ActivateAsync(string token, string accountEmail,
        string machine, CancellationToken ct = default)
    {
        // CheckAsync opens and closes its own connection, so the database can change between this
        // check and the writes that follow.
        var baseCheck = await CheckAsync(token, accountEmail, ct);
        if (!baseCheck.Ok) return baseCheck;
        // The token already verified inside CheckAsync; verifying it again only recovers the
        // payload ID.
        var (li, _) = await Prepare(token);

        try
        {
            // Creates the activations table on first use; every later call leaves it unchanged.
            await using var c = await OpenAsync(ct);
            // Installation festhalten.
            await Cmd(c, @"CREATE TABLE IF NOT EXISTS license_activations (
  id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  license_id BIGINT UNSIGNED NOT NULL,
  account_id BIGINT UNSIGNED NOT NULL,
  machine VARCHAR(120) NOT NULL,
  activated_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_act_license (license_id), KEY ix_act_account (account_id),
  CONSTRAINT fk_act_license FOREIGN KEY (license_id) REFERENCES licenses (id) ON DELETE CASCADE,
  CONSTRAINT fk_act_account FOREIGN KEY (account_id) REFERENCES accounts (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci")
                .ExecuteNonQueryAsync(ct);
            // Konto auslegen: belegt es schon einen Platz, reicht das —
            // sonst prüft und belegt die Datenbank in einem Aufruf (Logik: assign_license).
            var key = accountEmail.Trim().ToLowerInvariant();
            // The address is matched in its normalized form, the same key that is passed to
            // assign_license and to the activation insert.
            var already = Convert.ToInt32(await Cmd(c,
                @"SELECT COUNT(*) FROM license_assignments la
                   JOIN licenses l ON l.id = la.license_id
                   JOIN accounts a ON a.id = la.account_id
                  WHERE l.license_key_id = @k AND a.email = @e",
                ("@k", li.Payload.Id), ("@e", key)).ExecuteScalarAsync(ct)) > 0;
            // Only accounts without a seat go to assign_license, which checks and takes the seat
            // in a single database call.
            if (!already)
            {
                // A duplicate-key error is ignored because the seat now exists. Errors with
                // SQLSTATE 45000 become a failed result that carries the database message.
                try
                {
                    await Cmd(c, "CALL assign_license(@k, @e)",
                        ("@k", li.Payload.Id), ("@e", key)).ExecuteNonQueryAsync(ct);
                }
                catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    // parallele Aktivierung: der konkurrierende Aufruf war schneller
                }
                catch (MySqlException ex) when (ex.SqlState == "45000")
                {
                    // Returning here skips the activation insert, so a refused seat records no
                    // installation.
                    return new LicenseCheckResult(false, ex.Message, true);
                }
            }
            // The insert selects the license and account by key ID and address, so if either row
            // is missing it writes nothing and raises no error. The machine name is cut to 120
            // characters to fit its column.
            await Cmd(c, @"INSERT INTO license_activations (license_id, account_id, machine)
                SELECT l.id, a.id, @m FROM licenses l, accounts a
                 WHERE l.license_key_id = @k AND a.email = @e",
                ("@m", machine.Length > 120 ? machine[..120] : machine),
                ("@k", li.Payload.Id), ("@e", key)).ExecuteNonQueryAsync(ct);
            // Account, company and customer number are taken from the earlier check result.
            return new LicenseCheckResult(true, "Platz für " + key + " belegt.", true,
                baseCheck.Account, baseCheck.Company, baseCheck.CustomerNo);
        }
        catch (Exception ex) when (ex is MySqlException or TimeoutException or InvalidOperationException)
        {
            return Unreachable(ex);
        }
    }

    // ── Modulzuordnungen je Profil (ModuleAssignment) ─────────────────────

    private static async Task EnsureAssignmentTables(MySqlConnection c, CancellationToken ct)
    {
        // Profiles are unique by profile_uid, and a company that still owns profiles cannot be
        // deleted.
        await Cmd(c, @"CREATE TABLE IF NOT EXISTS profiles (
  id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  profile_uid VARCHAR(64) NOT NULL,
  company_id BIGINT UNSIGNED NOT NULL,
  name VARCHAR(120) NOT NULL,
  created_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  UNIQUE KEY uq_profiles_uid (profile_uid), KEY ix_profiles_company (company_id),
  CONSTRAINT fk_profiles_company FOREIGN KEY (company_id) REFERENCES companies (id) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci").ExecuteNonQueryAsync(ct);
        // The primary key (profile_id, module_key) allows one row per key in a profile, which is
        // why ReplaceItems merges duplicate keys first.
        await Cmd(c, @"CREATE TABLE IF NOT EXISTS profile_modules (
  profile_id BIGINT UNSIGNED NOT NULL,
  module_key VARCHAR(160) NOT NULL COMMENT 'Feed-Modul-ID oder app:<Programm-ID>',
  mode ENUM('required','optional') NOT NULL,
  PRIMARY KEY (profile_id, module_key),
  CONSTRAINT fk_pm_profile FOREIGN KEY (profile_id) REFERENCES profiles (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci").ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Allows an optional "app:" prefix and then 2 to 81 characters of lowercase letters, digits
    /// and hyphens, starting with a letter or digit. Example: "app:crm" matches; "CRM" and "a" do
    /// not.
    /// </summary>
    private static readonly Regex KeyRx =
        new("^(app:)?[a-z0-9][a-z0-9-]{1,80}$", RegexOptions.Compiled);

    /// <summary>
    /// Runs before any connection is opened, so a single bad item rejects the whole list and
    /// nothing is written.
    /// </summary>
    private static void CheckItems(IReadOnlyList<ModuleAssignment> items)
    {
        foreach (var i in items)
        {
            if (!KeyRx.IsMatch(i.Key))
                throw new InvalidOperationException("Ungültiger Modulschlüssel '" + i.Key + "'.");
            if (i.Mode != "required" && i.Mode != "optional")
                throw new InvalidOperationException("Ungültiger Modus '" + i.Mode + "'.");
        }
    }

    private static async Task ReplaceItems(MySqlConnection c, MySqlTransaction tx,
        long profileId, IReadOnlyList<ModuleAssignment> items, CancellationToken ct)
    {
        // Deletes all existing rows first, so after the call the profile holds exactly the given
        // items, and an empty list clears it.
        var del = new MySqlCommand("DELETE FROM profile_modules WHERE profile_id = @p", c, tx);
        del.Parameters.Add(new MySqlParameter("@p", profileId));
        await del.ExecuteNonQueryAsync(ct);
        // Merges items that share a key, and "required" wins. Example: (x, optional) and (x,
        // required) become one row, (x, required).
        foreach (var i in items.GroupBy(x => x.Key)
            .Select(g => g.OrderByDescending(x => x.Mode == "required").First()))
        {
            var ins = new MySqlCommand(
                "INSERT INTO profile_modules (profile_id, module_key, mode) VALUES (@p, @k, @m)", c, tx);
            ins.Parameters.Add(new MySqlParameter("@p", profileId));
            ins.Parameters.Add(new MySqlParameter("@k", i.Key));
            ins.Parameters.Add(new MySqlParameter("@m", i.Mode));
            await ins.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Legt ein Profil an oder ändert es, berechtigt über die Signatur eines
    /// Lizenzschlüssels der Firma.
    /// </summary>
    public async Task SaveProfileAsync(string licenseToken, string profileUid, string name,
        IReadOnlyList<ModuleAssignment> items, CancellationToken ct = default)
    {
        // Checks the items, then the token signature, and only then opens a connection.
        CheckItems(items);
        var li = LicenseToken.Verify(licenseToken, verifier, DateTimeOffset.UtcNow);
        if (!li.Valid) throw new InvalidOperationException("Lizenzschlüssel ungültig: " + li.Error);
        await using var c = await OpenAsync(ct);
        await EnsureAssignmentTables(c, ct);
        // Looked up outside the transaction; it only supplies the company that the profile must
        // belong to.
        var lic = await FindLicense(c, li.Payload.Id, ct)
            ?? throw new InvalidOperationException("Lizenz beim Server unbekannt.");
        // Every write below runs in this transaction. If any step throws, the transaction is
        // disposed without a commit and nothing is kept.
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            // FOR UPDATE locks an existing profile row, so concurrent saves for the same UID run
            // one after the other.
            var existing = new MySqlCommand(
                "SELECT id, company_id FROM profiles WHERE profile_uid = @u FOR UPDATE", c, tx);
            existing.Parameters.Add(new MySqlParameter("@u", profileUid));
            long id;
            await using (var r = await existing.ExecuteReaderAsync(ct))
            {
                if (await r.ReadAsync(ct))
                {
                    id = r.GetInt64(0);
                    // Throws before any write when the profile belongs to a different company.
                    if (r.GetInt64(1) != lic.CompanyId)
                        throw new InvalidOperationException("Dieses Profil gehört zu einem anderen Kunden.");
                }
                else
                    id = 0;
            }
            // An id of 0 means no profile was found, since auto-increment IDs start at 1.
            if (id == 0)
            {
                var ins = new MySqlCommand(
                    "INSERT INTO profiles (profile_uid, company_id, name) VALUES (@u, @c, @n)", c, tx);
                ins.Parameters.Add(new MySqlParameter("@u", profileUid));
                ins.Parameters.Add(new MySqlParameter("@c", lic.CompanyId));
                ins.Parameters.Add(new MySqlParameter("@n", name.Length > 120 ? name[..120] : name));
                await ins.ExecuteNonQueryAsync(ct);
                // LAST_INSERT_ID is tracked per connection, so it returns this insert's ID.
                var last = await new MySqlCommand("SELECT LAST_INSERT_ID()", c, tx).ExecuteScalarAsync(ct);
                id = Convert.ToInt64(last);
            }
            else
            {
                var upd = new MySqlCommand(
                    "UPDATE profiles SET name = @n WHERE id = @i", c, tx);
                // Only the name is updated; the profile's company is never changed here.
                upd.Parameters.Add(new MySqlParameter("@n", name.Length > 120 ? name[..120] : name));
                upd.Parameters.Add(new MySqlParameter("@i", id));
                await upd.ExecuteNonQueryAsync(ct);
            }
            await ReplaceItems(c, tx, id, items, ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Reads in two passes: profiles first, then the modules of each profile. The first reader must
    /// be closed before another command can run on the same connection. The filter text comes from
    /// the callers in this class; its values are passed as parameters.
    /// </summary>
    private static async Task<List<AssignmentSet>> ReadSets(MySqlConnection c, string where,
        params (string, object)[] p)
    {
        var sets = new List<(long Id, AssignmentSet Set)>();
        await using (var r = await Cmd(c,
            @"SELECT p.id, p.profile_uid, p.name, co.customer_no, co.name
                FROM profiles p JOIN companies co ON co.id = p.company_id
              WHERE " + where + " ORDER BY p.name", p).ExecuteReaderAsync())
        {
            // Each set gets a new List so that the second pass can cast Items back to List and add
            // to it.
            while (await r.ReadAsync())
                sets.Add((r.GetInt64(0), new AssignmentSet(r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetString(4), new List<ModuleAssignment>())));
        }
        foreach (var (id, set) in sets)
        {
            await using var r = await Cmd(c,
                "SELECT module_key, mode FROM profile_modules WHERE profile_id = @i ORDER BY module_key",
                ("@i", id)).ExecuteReaderAsync();
            // Modules are added in module_key order; profiles stay sorted by name.
            while (await r.ReadAsync())
                ((List<ModuleAssignment>)set.Items).Add(new ModuleAssignment(r.GetString(0), r.GetString(1)));
        }
        // Drops the internal IDs and keeps only the sets.
        return sets.Select(x => x.Set).ToList();
    }

    public async Task<AssignmentSet> GetByProfileAsync(string profileUid,
        CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await EnsureAssignmentTables(c, ct);
        // profile_uid is unique, so there is at most one set; null when there is none.
        return (await ReadSets(c, "p.profile_uid = @u", ("@u", profileUid))).FirstOrDefault();
    }

    public async Task<IReadOnlyList<AssignmentSet>> GetByCustomerAsync(string customerNo,
        CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await EnsureAssignmentTables(c, ct);
        // Returns every profile of the customer, or an empty list.
        return await ReadSets(c, "co.customer_no = @n", ("@n", customerNo));
    }

    public async Task<IReadOnlyList<ServerCompany>> CompaniesAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // Companies whose name starts with "ZZ-" are left out of the list.
        await using var r = await Cmd(c,
            "SELECT id, customer_no, name FROM companies WHERE name NOT LIKE 'ZZ-%' ORDER BY name")
            .ExecuteReaderAsync(ct);
        var list = new List<ServerCompany>();
        while (await r.ReadAsync(ct))
            list.Add(new ServerCompany(r.GetInt64(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    /// <summary>
    /// Identifies the profile by its UID alone and changes only its modules; no token is checked
    /// and the name is not touched.
    /// </summary>
    public async Task UpdateProfileAsync(string profileUid, IReadOnlyList<ModuleAssignment> items,
        CancellationToken ct = default)
    {
        CheckItems(items);
        await using var c = await OpenAsync(ct);
        await EnsureAssignmentTables(c, ct);
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            var sel = new MySqlCommand("SELECT id FROM profiles WHERE profile_uid = @u FOR UPDATE", c, tx);
            sel.Parameters.Add(new MySqlParameter("@u", profileUid));
            // ExecuteScalar returns null when no row matches, so an unknown UID throws and nothing
            // is deleted.
            var id = await sel.ExecuteScalarAsync(ct)
                ?? throw new InvalidOperationException("Profil beim Server unbekannt.");
            await ReplaceItems(c, tx, Convert.ToInt64(id), items, ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Holds one row from FindLicense. Used is the seat count at read time, and Until is null when
    /// the license has no end date.
    /// </summary>
    private sealed record LicRow(long Id, long CompanyId, string Company, string CustomerNo,
        string Edition, string Features, int Seats, int Used, DateTime? Until, string Status);
}
