/*
 * Reads and writes companies, licenses, accounts, license assignments, product keys, profiles,
 * device activations and key issuances in a MySQL database. Each public method opens its own
 * connection through OpenAsync and builds parameterised commands with Cmd. It runs inside Run,
 * which turns any MySqlException into a KeygenException with a readable German message. The
 * validating methods check their input before a connection is opened. EnsureReadyAsync refuses to
 * go on without the four core tables and creates license_issuances and product_keys, which the
 * issuance and product-key methods write to. Profile and activation reads check for their tables
 * first and return empty lists when the tables are missing.
 */
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Talvitix.Keygen;

// Zugriff auf die Rechte-Datenbank. Jede Anfrage baut ihre eigene Verbindung auf:
// der Keygen ist ein Werkzeug für eine Person, ein Pool wäre hier nur Ballast.
public sealed partial class LicenseDb(string connectionString)
{
    /// <summary>
    /// Trial length in days, counting the start day. CreateTrialAsync sets the end to today plus
    /// TrialDays - 1 = 6, so a trial starting on a Monday ends on the following Sunday, and both
    /// days are included.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>
    /// A feature id has 2 to 41 characters: a lowercase letter or digit first, then lowercase
    /// letters, digits or hyphens. 'mail' and 'pdf' pass, while '-mail' and 'x' fail.
    /// NormalizeFeatures lowercases ids before testing them, so 'Mail' still ends up as 'mail'.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,40}$")]
    private static partial Regex FeatureRegex();

    [GeneratedRegex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Pairs each stored feature id with a German display label. Every id here matches
    /// FeatureRegex, so each of them passes NormalizeFeatures.
    /// </summary>
    public static readonly (string Kennung, string Bezeichnung)[] KnownFeatures =
    [
        ("mail", "E-Mail (Mail Manager)"),
        ("passmanager", "Passwörter (PASS-Manager)"),
        ("micropam", "Serverzugänge (SRV-Manager / MicroPAM)"),
        ("wrkmanager", "Zeiterfassung (Work Manager)"),
        ("secmanager", "Sicherheit (Security Manager / Bastion)"),
        ("dsmanager", "Digital Signage (DS Manager)"),
        ("zip", "Dateimanager (ZIP Manager)"),
        ("pdf", "PDF (PDF Manager)"),
        ("browser", "Browser (TALVITIX Browser)"),
    ];

    // Kennungen reservierter App-Module sind mit dem Präfix markiert: "app:<ID>".
    private static readonly Regex ModuleKeyRx = new("^(app:)?[a-z0-9][a-z0-9-]{1,80}$", RegexOptions.Compiled);

    // ----- Verbindung & Fehler ---------------------------------

    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        // The connection is created outside the try so that it can be disposed when opening fails.
        // On success it goes to the caller, and every caller here releases it with await using.
        var conn = new MySqlConnection(connectionString);
        try { await conn.OpenAsync(ct); return conn; }
        catch (MySqlException ex) { await conn.DisposeAsync(); throw new KeygenException("Datenbank nicht erreichbar: " + ex.Message); }
    }

    // Übersetzt Datenbankfehler in verständliche Meldungen; SIGNAL-Meldungen (45000) gehen unverändert durch.
    private static async Task<T> Run<T>(Func<Task<T>> work)
    {
        // The catch order matters. A duplicate key is checked first. Next comes SQLSTATE 45000,
        // which SIGNAL in stored procedures raises and whose message is shown unchanged. Every
        // other database error gets a generic prefix. A KeygenException thrown inside work passes
        // through untouched, because only MySqlException is caught.
        try { return await work(); }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { throw new KeygenException("Eintrag existiert bereits (" + ex.Message + ")."); }
        catch (MySqlException ex) when (ex.SqlState == "45000") { throw new KeygenException(ex.Message); }
        catch (MySqlException ex) { throw new KeygenException("Datenbankfehler: " + ex.Message); }
    }

    /// <summary>
    /// Every value goes to the server as a named parameter, never spliced into the SQL text. A null
    /// value is replaced by DBNull.Value, so the column receives SQL NULL.
    /// </summary>
    private static MySqlCommand Cmd(MySqlConnection conn, string sql, params (string Name, object? Value)[] p)
    {
        var cmd = new MySqlCommand(sql, conn);
        foreach (var (name, value) in p)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    // Prüft beim Start, ob das Schema vorhanden ist, legt fehlende Zusatztabellen an und
    // setzt abgelaufene Lizenzen auf 'abgelaufen'.
    public async Task EnsureReadyAsync(CancellationToken ct = default) => await Run<object?>(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Counts how many of the four core tables exist in the current schema. Below four, the
        // method stops before any CREATE runs, since the two new tables have foreign keys to
        // licenses and companies.
        var anzahl = Convert.ToInt32(await Cmd(conn,
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('companies','licenses','accounts','license_assignments')")
            .ExecuteScalarAsync(ct));
        if (anzahl < 4)
            throw new KeygenException("Das Schema fehlt. Bitte zuerst 'dotnet run --project tools/DbSetup -- init' ausführen.");

        // Die Ausstellungen: wer wann für welche Lizenz einen Schlüssel ausgestellt hat (nur dessen Prüfsumme).
        await Cmd(conn, """
            CREATE TABLE IF NOT EXISTS license_issuances (
              id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
              license_id BIGINT UNSIGNED NOT NULL,
              issued_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
              issued_by VARCHAR(120) NOT NULL,
              signing_key_id VARCHAR(16) NOT NULL,
              token_sha256 CHAR(64) NOT NULL COMMENT 'Prüfsumme des ausgestellten Schlüssels, nicht der Schlüssel selbst',
              expires_at DATE NULL,
              KEY ix_issuances_license (license_id),
              CONSTRAINT fk_issuances_license FOREIGN KEY (license_id) REFERENCES licenses (id) ON DELETE CASCADE
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
            """).ExecuteNonQueryAsync(ct);

        // Produktschlüssel der Einzelprodukte; die Zuordnung zu einer Firma ist optional.
        await Cmd(conn, """
            CREATE TABLE IF NOT EXISTS product_keys (
              id          BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
              product     VARCHAR(10) NOT NULL COMMENT 'WRK, SEC, DS, PASS',
              tier        ENUM('standard','premium') NOT NULL,
              license_key VARCHAR(20) NOT NULL,
              company_id  BIGINT UNSIGNED NULL,
              note        VARCHAR(300) NULL,
              issued_by   VARCHAR(120) NOT NULL,
              created_at  TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
              UNIQUE KEY uq_product_keys (product, license_key),
              KEY ix_product_keys_company (company_id),
              CONSTRAINT fk_product_keys_company FOREIGN KEY (company_id) REFERENCES companies (id) ON DELETE SET NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci
            """).ExecuteNonQueryAsync(ct);
        // Runs on every call, after the tables are in place. It sets active licenses whose end
        // date lies before today to 'abgelaufen'. Licenses with a NULL end date are never touched,
        // and 'gesperrt' ones keep their status.
        await Cmd(conn, "UPDATE licenses SET status = 'abgelaufen' WHERE status = 'aktiv' AND valid_until IS NOT NULL AND valid_until < CURDATE()").ExecuteNonQueryAsync(ct);
        // Run needs a result type, so methods without a result return a null object. Every
        // Task-returning method below does the same.
        return (object?)null;
    });

    // Zu einer Produktkennung ausgestellte Schlüssel vermerken. Schon vermerkte werden
    // übersprungen; zurück kommt die Zahl der neu eingetragenen.
    public Task<int> RecordProductKeysAsync(string product, string tier, IEnumerable<string> keys, long? companyId, string? note, string issuedBy, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // INSERT IGNORE reports 0 affected rows when the product and key pair already exists under
        // uq_product_keys, so n counts only new rows. Three keys, one of them already recorded,
        // give 2.
        var n = 0;
        // Each key is its own statement, with no transaction, so keys inserted before a failing
        // one remain. Every key in the batch gets the same company, note and issuer. A blank note
        // is stored as NULL; any other note is trimmed.
        foreach (var key in keys)
            n += await Cmd(conn, "INSERT IGNORE INTO product_keys (product, tier, license_key, company_id, note, issued_by) VALUES (@p, @t, @k, @c, @n, @by)",
                ("@p", product), ("@t", tier), ("@k", key), ("@c", companyId),
                ("@n", string.IsNullOrWhiteSpace(note) ? null : note.Trim()), ("@by", issuedBy)).ExecuteNonQueryAsync(ct);
        return n;
    });

    /// <summary>
    /// Company holds the joined company name. It is null when the key has no company, including
    /// when the company was deleted, because the foreign key then sets company_id to NULL.
    /// </summary>
    public sealed record ProductKeyRow(long Id, string Product, string Tier, string Key, string? Company, string? Note, DateTime CreatedAt);

    public Task<List<ProductKeyRow>> ProductKeysAsync(string? product = null, int max = 200, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        await using var r = await Cmd(conn, """
            SELECT k.id, k.product, k.tier, k.license_key, c.name, k.note, k.created_at
            FROM product_keys k LEFT JOIN companies c ON c.id = k.company_id
            WHERE (@p IS NULL OR k.product = @p) ORDER BY k.id DESC LIMIT @m
            """, ("@p", product), ("@m", max)).ExecuteReaderAsync(ct);
        var ergebnis = new List<ProductKeyRow>();
        // Columns are read in SELECT order. The company name and the note may be NULL, so IsDBNull
        // is checked before reading them.
        while (await r.ReadAsync(ct))
            ergebnis.Add(new ProductKeyRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.GetDateTime(6)));
        return ergebnis;
    });

    // ----- Firmen ------------------------------------------------

    public Task<List<CompanyRow>> CompaniesAsync(CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // The two correlated subqueries count the licenses and accounts of each company; these
        // fill the last two CompanyRow values. Companies are sorted by name.
        await using var r = await Cmd(conn, """
            SELECT c.id, c.customer_no, c.name, c.billing_email, c.status,
                   (SELECT COUNT(*) FROM licenses l WHERE l.company_id = c.id), (SELECT COUNT(*) FROM accounts a WHERE a.company_id = c.id)
            FROM companies c ORDER BY c.name
            """).ExecuteReaderAsync(ct);
        var ergebnis = new List<CompanyRow>();
        while (await r.ReadAsync(ct))
            ergebnis.Add(new CompanyRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                r.GetString(4), r.GetInt32(5), r.GetInt32(6)));
        return ergebnis;
    });

    // Die Kundennummer wird vom Keygen vergeben (K-####): fortlaufend.
    public Task<CompanyRow> CreateCompanyAsync(string name, string? billingEmail, CancellationToken ct = default) => Run(async () =>
    {
        // The name is trimmed before the length check, so ' A ' counts as one character and is
        // rejected.
        name = name.Trim();
        if (name.Length < 2) throw new KeygenException("Bitte einen Firmennamen eintragen.");
        // An empty or whitespace billing email is allowed and is stored as NULL. Otherwise its
        // trimmed form must match EmailRegex.
        if (!string.IsNullOrWhiteSpace(billingEmail) && !EmailRegex().IsMatch(billingEmail.Trim()))
            throw new KeygenException("Die Rechnungs-E-Mail-Adresse ist ungültig.");
        await using var conn = await OpenAsync(ct);
        // Makes up to three attempts at a free customer number, since a number read by the SELECT
        // may already be taken by the time the INSERT runs.
        for (var versuch = 0; versuch < 3; versuch++)
        {
            // Takes the highest number among customer numbers of the form 'K-' plus digits, adds
            // one, then adds the attempt index. With no such rows, IFNULL gives 1000, so the first
            // company gets 1001. If K-1007 is the highest, the attempts use 1008, 1009 and 1010.
            var naechste = Convert.ToInt64(await Cmd(conn,
                "SELECT IFNULL(MAX(CAST(SUBSTRING(customer_no, 3) AS UNSIGNED)), 1000) + 1 FROM companies WHERE customer_no REGEXP '^K-[0-9]+$'")
                .ExecuteScalarAsync(ct)) + versuch;
            // The '0000' format pads to at least four digits and never cuts longer numbers: 1001
            // gives 'K-1001' and 12345 gives 'K-12345'.
            var kundennr = $"K-{naechste:0000}";
            // A duplicate key naming uq_companies_name means the company name is taken, which ends
            // the loop with a message. Any other duplicate key counts as a used customer number
            // and starts the next attempt.
            try
            {
                await Cmd(conn, "INSERT INTO companies (customer_no, name, billing_email) VALUES (@no, @n, @e)",
                    ("@no", kundennr), ("@n", name), ("@e", string.IsNullOrWhiteSpace(billingEmail) ? null : billingEmail.Trim())).ExecuteNonQueryAsync(ct);
                // LAST_INSERT_ID is scoped to the connection. That is why it runs on the same conn
                // right after the INSERT and returns this company's id.
                var id = Convert.ToInt64(await Cmd(conn, "SELECT LAST_INSERT_ID()").ExecuteScalarAsync(ct));
                // The returned row is built locally, with status 'aktiv' and zero licenses and
                // accounts, and is not read back from the database.
                return new CompanyRow(id, kundennr, name, billingEmail, "aktiv", 0, 0);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry && ex.Message.Contains("uq_companies_name"))
            { throw new KeygenException("Eine Firma „" + name + "“ gibt es schon."); }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { /* Nummer vergeben: nächster Versuch */ }
        }
        // Reached only after three duplicate customer numbers in a row.
        throw new KeygenException("Es konnte keine freie Kundennummer vergeben werden.");
    });

    // ----- Lizenzen ----------------------------------------------

    public Task<List<LicenseRow>> LicensesAsync(long companyId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Used comes from the subquery counting assignments. Licenses are sorted by start date,
        // newest first; ties go to the higher id.
        await using var r = await Cmd(conn, """
            SELECT l.id, l.company_id, l.license_key_id, l.edition, l.features, l.seats,
                   (SELECT COUNT(*) FROM license_assignments la WHERE la.license_id = l.id), l.price_per_seat_cents, l.valid_from, l.valid_until, l.status, l.notes
            FROM licenses l WHERE l.company_id = @c ORDER BY l.valid_from DESC, l.id DESC
            """, ("@c", companyId)).ExecuteReaderAsync(ct);
        var ergebnis = new List<LicenseRow>();
        // Convert.ToInt32 over GetValue accepts whatever integer type the server returns for
        // COUNT(*). The price, end date and notes may be NULL and map to null.
        while (await r.ReadAsync(ct))
            ergebnis.Add(new LicenseRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt32(5),
                Convert.ToInt32(r.GetValue(6)), r.IsDBNull(7) ? null : r.GetInt32(7), r.GetDateTime(8), r.IsDBNull(9) ? null : r.GetDateTime(9),
                r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11)));
        return ergebnis;
    });

    // Prüft die gewählten Module einer Produktlizenz und liefert den zu speichernden
    // Schalter-String: einzelne Module ("mail,passmanager") oder '*' bei der Suite.
    public static string NormalizeFeatures(string edition, IEnumerable<string> features)
    {
        // The 'suite' edition ignores the given features entirely and stores '*'. Any other
        // edition goes through the checks below; CreateLicenseAsync has already limited that case
        // to 'module'.
        if (edition == "suite") return "*";
        // Entries are trimmed and lowercased, blanks are dropped, and duplicates are removed while
        // keeping first order. For example, [' Mail ', 'mail', '', 'pdf'] becomes 'mail,pdf'.
        var liste = features.Select(f => f.Trim().ToLowerInvariant())
            .Where(f => f.Length > 0).Distinct().ToList();
        if (liste.Count == 0) throw new KeygenException("Bitte mindestens ein Modul wählen oder die Suite-Edition verwenden.");
        // Only the shape is checked. An id missing from KnownFeatures still passes if it matches
        // FeatureRegex.
        foreach (var f in liste)
            if (!FeatureRegex().IsMatch(f))
                throw new KeygenException("Ungültiger Modulname: '" + f + "'.");
        return string.Join(',', liste);
    }

    public Task<LicenseRow> CreateLicenseAsync(long companyId, string edition, IEnumerable<string> features, int seats, int? priceCents,
        DateTime validFrom, DateTime? validUntil, string? notes, CancellationToken ct = default) => Run(async () =>
    {
        // All checks run before a connection is opened. Seats must be between 1 and 100000. An end
        // date equal to the start date is allowed, which gives a one-day license. A null price is
        // allowed; only negative prices are refused.
        if (edition is not ("suite" or "module")) throw new KeygenException("Ungültige Edition.");
        if (seats is < 1 or > 100000) throw new KeygenException("Die Platzzahl muss zwischen 1 und 100000 liegen.");
        if (validUntil is { } bis && bis.Date < validFrom.Date) throw new KeygenException("Das Ende der Laufzeit liegt vor dem Beginn.");
        if (priceCents is < 0) throw new KeygenException("Der Preis darf nicht negativ sein.");
        var feat = NormalizeFeatures(edition, features);
        await using var conn = await OpenAsync(ct);
        // Up to five attempts, each with a fresh random key id. A duplicate key on the insert is
        // treated as an id collision and retried.
        for (var versuch = 0; versuch < 5; versuch++)
        {
            // Five random bytes give ten uppercase hex digits after 'L-'. That is 2^40, about 1.1
            // trillion, possible ids.
            var keyId = "L-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(5));
            try
            {
                // Only the date parts of start and end are stored. A null end date gives a license
                // without an end, which EnsureReadyAsync never expires.
                await Cmd(conn, """
                    INSERT INTO licenses (company_id, license_key_id, edition, features, seats, price_per_seat_cents, valid_from, valid_until, status, notes)
                    VALUES (@c, @k, @ed, @f, @s, @p, @from, @until, 'aktiv', @n)
                    """, ("@c", companyId), ("@k", keyId), ("@ed", edition), ("@f", feat), ("@s", seats), ("@p", priceCents),
                    ("@from", validFrom.Date), ("@until", validUntil?.Date), ("@n", string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()))
                    .ExecuteNonQueryAsync(ct);
                // Runs on the same connection right after the INSERT, because LAST_INSERT_ID is
                // scoped to the connection.
                var id = Convert.ToInt64(await Cmd(conn, "SELECT LAST_INSERT_ID()").ExecuteScalarAsync(ct));
                // The returned row is built locally, with Used 0 and status 'aktiv'.
                return new LicenseRow(id, companyId, keyId, edition, feat, seats, 0, priceCents, validFrom.Date, validUntil?.Date, "aktiv", notes);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { /* ID vergeben */ }
        }
        // Reached only after five id collisions in a row.
        throw new KeygenException("Es konnte keine freie Lizenz-ID erzeugt werden.");
    });

    public Task SetLicenseStatusAsync(LicenseRow l, string status, CancellationToken ct = default) => Run(async () =>
    {
        // Only 'aktiv' and 'gesperrt' can be set here. The status 'abgelaufen' is set by
        // EnsureReadyAsync.
        if (status is not ("aktiv" or "gesperrt")) throw new KeygenException("Ungültiger Status.");
        // Reactivation is refused when the end date in the passed row lies before today. An end
        // date of today, or none at all, is accepted. The check uses the row as given, not a fresh
        // read.
        if (status == "aktiv" && l.ValidUntil is { } bis && bis.Date < DateTime.Today)
            throw new KeygenException("Die Laufzeit ist abgelaufen. Bitte zuerst verlängern.");
        await using var conn = await OpenAsync(ct);
        await Cmd(conn, "UPDATE licenses SET status = @s WHERE id = @id", ("@s", status), ("@id", l.Id)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task ExtendLicenseAsync(LicenseRow l, DateTime newUntil, CancellationToken ct = default) => Run(async () =>
    {
        // The new end may equal the start date; a date before the start is refused.
        if (newUntil.Date < l.ValidFrom.Date) throw new KeygenException("Das neue Ende liegt vor dem Beginn.");
        await using var conn = await OpenAsync(ct);
        // Besides the new date, an 'abgelaufen' license becomes 'aktiv' again when the new end is
        // today or later. 'aktiv' and 'gesperrt' licenses keep their status. Extending to a date
        // already past leaves 'abgelaufen' unchanged.
        await Cmd(conn, "UPDATE licenses SET valid_until = @u, status = IF(status = 'abgelaufen' AND @u >= CURDATE(), 'aktiv', status) WHERE id = @id",
            ("@u", newUntil.Date), ("@id", l.Id)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task SetSeatsAsync(LicenseRow l, int seats, CancellationToken ct = default) => Run(async () =>
    {
        // The lower bound is the larger of 1 and the assignments counted in the passed row: at
        // least 5 seats with 5 holders, at least 1 with none.
        if (seats < Math.Max(1, l.Used)) throw new KeygenException($"Es sind schon {l.Used} Plätze vergeben. Weniger Plätze sind nicht möglich.");
        await using var conn = await OpenAsync(ct);
        await Cmd(conn, "UPDATE licenses SET seats = @s WHERE id = @id", ("@s", seats), ("@id", l.Id)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    // ----- Konten & Zuweisung --------------------------------------

    public Task<List<AccountRow>> AccountsAsync(long companyId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // The subquery builds a comma-separated list of the account's license key ids, ordered by
        // license id. GROUP_CONCAT yields NULL for an account without assignments, which becomes
        // null in AccountRow. Accounts are sorted by role, then email.
        await using var r = await Cmd(conn, """
            SELECT a.id, a.company_id, a.email, a.display_name, a.role, a.status,
                   (SELECT GROUP_CONCAT(l.license_key_id ORDER BY l.id SEPARATOR ', ') FROM license_assignments la JOIN licenses l ON l.id = la.license_id WHERE la.account_id = a.id)
            FROM accounts a WHERE a.company_id = @c ORDER BY a.role, a.email
            """, ("@c", companyId)).ExecuteReaderAsync(ct);
        var ergebnis = new List<AccountRow>();
        while (await r.ReadAsync(ct))
            ergebnis.Add(new AccountRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6)));
        return ergebnis;
    });

    public Task CreateAccountAsync(long companyId, string email, string displayName, string role, CancellationToken ct = default) => Run(async () =>
    {
        // The email is trimmed and lowercased before it is checked and stored, so different
        // casings of one address are stored identically.
        email = email.Trim().ToLowerInvariant();
        if (!EmailRegex().IsMatch(email)) throw new KeygenException("Bitte eine gültige E-Mail-Adresse eintragen.");
        if (string.IsNullOrWhiteSpace(displayName)) throw new KeygenException("Bitte einen Namen eintragen.");
        // Only 'admin' and 'user' are accepted as roles.
        if (role is not ("admin" or "user")) throw new KeygenException("Ungültige Rolle.");
        await using var conn = await OpenAsync(ct);
        // A duplicate key on this insert is reported as the email already having an account.
        try
        {
            await Cmd(conn, "INSERT INTO accounts (company_id, email, display_name, role) VALUES (@c, @e, @n, @r)",
                ("@c", companyId), ("@e", email), ("@n", displayName.Trim()), ("@r", role)).ExecuteNonQueryAsync(ct);
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { throw new KeygenException("Ein Konto mit " + email + " gibt es schon."); }
        return (object?)null;
    });

    // Konten werden hier nicht gelöscht, nur im Status geändert.
    public Task SetAccountStatusAsync(AccountRow a, string status, CancellationToken ct = default) => Run(async () =>
    {
        // Accepts the three account states 'eingeladen', 'aktiv' and 'gesperrt'.
        if (status is not ("eingeladen" or "aktiv" or "gesperrt")) throw new KeygenException("Ungültiger Status.");
        await using var conn = await OpenAsync(ct);
        await Cmd(conn, "UPDATE accounts SET status = @s WHERE id = @id", ("@s", status), ("@id", a.Id)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task AssignAsync(LicenseRow l, AccountRow a, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // The procedure receives the license key id and the email, not the row ids. Its SIGNAL
        // errors reach the user through Run's SQLSTATE 45000 branch. A duplicate key is reported
        // as the account already holding a seat of this license.
        try
        {
            // Die Prozedur prüft die Lizenz selbst und meldet Fehler per SIGNAL.
            await Cmd(conn, "CALL assign_license(@k, @e)", ("@k", l.KeyId), ("@e", a.Email)).ExecuteNonQueryAsync(ct);
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { throw new KeygenException(a.Email + " belegt diesen Platz schon."); }
        return (object?)null;
    });

    public Task UnassignAsync(LicenseRow l, AccountRow a, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Removing a pair that is not assigned affects no rows and raises no error.
        await Cmd(conn, "DELETE FROM license_assignments WHERE license_id = @l AND account_id = @a", ("@l", l.Id), ("@a", a.Id)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task<List<AccountRow>> HoldersAsync(LicenseRow l, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Reads the accounts assigned to this license, sorted by email. The last AccountRow value
        // is set to this license's key id instead of the full list that AccountsAsync builds.
        await using var r = await Cmd(conn,
            "SELECT a.id, a.company_id, a.email, a.display_name, a.role, a.status FROM license_assignments la JOIN accounts a ON a.id = la.account_id WHERE la.license_id = @l ORDER BY a.email",
            ("@l", l.Id)).ExecuteReaderAsync(ct);
        var ergebnis = new List<AccountRow>();
        while (await r.ReadAsync(ct))
            ergebnis.Add(new AccountRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), l.KeyId));
        return ergebnis;
    });

    // ----- Testlizenz ------------------------------------------------

    // Suite, kostenfrei, 7 Tage ab heute.
    public Task<LicenseRow> CreateTrialAsync(long companyId, int seats, string? note, CancellationToken ct = default)
        => CreateLicenseAsync(companyId, "suite", [], seats, 0, DateTime.Today, DateTime.Today.AddDays(TrialDays - 1),
            (("[Test] " + note).Trim()), ct);

    // ----- Firmen bearbeiten ------------------------------------------------

    public Task UpdateCompanyAsync(long id, string name, string? billingEmail, string status, CancellationToken ct = default)
        => Run(async () =>
    {
        name = name.Trim();
        // The name is trimmed before the length check, as in CreateCompanyAsync.
        if (name.Length < 2) throw new KeygenException("Bitte einen Firmennamen eintragen.");
        // Companies accept 'aktiv', 'gesperrt' and 'gekündigt', unlike licenses and accounts.
        if (status is not ("aktiv" or "gesperrt" or "gekündigt")) throw new KeygenException("Ungültiger Status.");
        // An empty or whitespace billing email clears the stored value to NULL.
        if (!string.IsNullOrWhiteSpace(billingEmail) && !EmailRegex().IsMatch(billingEmail.Trim()))
            throw new KeygenException("Die Rechnungs-E-Mail-Adresse ist ungültig.");
        await using var conn = await OpenAsync(ct);
        try
        {
            // A duplicate key on this update is reported as the new name already belonging to
            // another company.
            await Cmd(conn, "UPDATE companies SET name = @n, billing_email = @e, status = @s WHERE id = @id",
                ("@n", name), ("@e", string.IsNullOrWhiteSpace(billingEmail) ? null : billingEmail.Trim()), ("@s", status), ("@id", id)).ExecuteNonQueryAsync(ct);
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry) { throw new KeygenException("Eine Firma „" + name + "“ gibt es schon."); }
        return (object?)null;
    });

    // ----- Profile --------------------------------
    //
    // Ein Profil ist ein Modul-Paket einer Firma. Gibt es die Tabellen noch nicht,
    // kommt einfach eine leere Liste zurück.

    public Task<List<ProfileRow>> ProfilesAsync(long companyId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Only the 'profiles' table is looked up in information_schema before its rows are read.
        var hatProfile = Convert.ToInt32(await Cmd(conn, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'profiles'").ExecuteScalarAsync(ct));
        if (hatProfile == 0) return [];
        // Each profile row carries the number of its module entries from the subquery. Profiles
        // are sorted by name.
        await using var r = await Cmd(conn, """
            SELECT p.id, p.company_id, p.profile_uid, p.name, (SELECT COUNT(*) FROM profile_modules m WHERE m.profile_id = p.id), p.updated_at
            FROM profiles p WHERE p.company_id = @c ORDER BY p.name
            """, ("@c", companyId)).ExecuteReaderAsync(ct);
        var ergebnis = new List<ProfileRow>();
        while (await r.ReadAsync(ct))
            ergebnis.Add(new ProfileRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), Convert.ToInt32(r.GetValue(4)), r.GetDateTime(5)));
        return ergebnis;
    });

    public Task<List<ProfileModuleRow>> ProfileModulesAsync(long profileId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Returns the module key and mode as stored, sorted by module key.
        await using var r = await Cmd(conn, "SELECT module_key, mode FROM profile_modules WHERE profile_id = @p ORDER BY module_key", ("@p", profileId)).ExecuteReaderAsync(ct);
        var ergebnis = new List<ProfileModuleRow>();
        while (await r.ReadAsync(ct)) ergebnis.Add(new ProfileModuleRow(r.GetString(0), r.GetString(1)));
        return ergebnis;
    });

    // mode 'required'/'optional' trägt einen Modul-Eintrag ein oder ändert ihn; null nimmt ihn heraus.
    public Task SetProfileModuleAsync(long profileId, string moduleKey, string? mode, CancellationToken ct = default) => Run(async () =>
    {
        // The key is trimmed and lowercased before the check, so ' App:Ab1 ' becomes 'app:ab1' and
        // passes. ModuleKeyRx then allows an optional 'app:' prefix followed by 2 to 81
        // characters.
        moduleKey = moduleKey.Trim().ToLowerInvariant();
        if (!ModuleKeyRx.IsMatch(moduleKey)) throw new KeygenException("Ungültiger Modulschlüssel (z. B. talvitix-mail oder app:<ID>).");
        // Only null, 'required' and 'optional' are accepted as modes.
        if (mode is not (null or "required" or "optional")) throw new KeygenException("Ungültiger Modus.");
        await using var conn = await OpenAsync(ct);
        // A null mode deletes the entry. Otherwise the INSERT adds it, and on a duplicate key only
        // its mode is overwritten.
        if (mode is null)
            await Cmd(conn, "DELETE FROM profile_modules WHERE profile_id = @p AND module_key = @k", ("@p", profileId), ("@k", moduleKey)).ExecuteNonQueryAsync(ct);
        else
            await Cmd(conn, "INSERT INTO profile_modules (profile_id, module_key, mode) VALUES (@p, @k, @m) ON DUPLICATE KEY UPDATE mode = @m", ("@p", profileId), ("@k", moduleKey), ("@m", mode)).ExecuteNonQueryAsync(ct);
        // updated_at is bumped after either branch, even when the delete removed nothing.
        await Cmd(conn, "UPDATE profiles SET updated_at = CURRENT_TIMESTAMP WHERE id = @p", ("@p", profileId)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task RenameProfileAsync(long profileId, string name, CancellationToken ct = default) => Run(async () =>
    {
        name = name.Trim();
        // The trimmed name must have at least two characters.
        if (name.Length < 2) throw new KeygenException("Bitte einen Profilnamen eintragen.");
        await using var conn = await OpenAsync(ct);
        await Cmd(conn, "UPDATE profiles SET name = @n WHERE id = @id", ("@n", name), ("@id", profileId)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    public Task DeleteProfileAsync(long profileId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // An id that does not exist affects no rows and raises no error.
        await Cmd(conn, "DELETE FROM profiles WHERE id = @id", ("@id", profileId)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    // ----- Aktivierungen (Seats) ---------------------------
    //
    // Eine Aktivierung bindet einen Platz einer Lizenz an ein Gerät. Gibt es die Tabelle
    // noch nicht, kommt eine leere Liste zurück.

    public Task<List<ActivationRow>> ActivationsAsync(long licenseId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Checks that license_activations exists before querying it.
        var hat = Convert.ToInt32(await Cmd(conn,
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'license_activations'").ExecuteScalarAsync(ct));
        if (hat == 0) return [];
        // Inner joins to licenses and accounts supply the key id and email for each activation.
        // Activations are listed newest first.
        await using var r = await Cmd(conn, """
            SELECT x.id, l.license_key_id, a.email, x.machine, x.activated_at
            FROM license_activations x JOIN licenses l ON l.id = x.license_id JOIN accounts a ON a.id = x.account_id
            WHERE x.license_id = @l ORDER BY x.activated_at DESC
            """, ("@l", licenseId)).ExecuteReaderAsync(ct);
        var ergebnis = new List<ActivationRow>();
        while (await r.ReadAsync(ct))
            ergebnis.Add(new ActivationRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDateTime(4)));
        return ergebnis;
    });

    public Task RevokeActivationAsync(long activationId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Removes one device binding by its id, which frees that seat. An unknown id is not an
        // error.
        await Cmd(conn, "DELETE FROM license_activations WHERE id = @id", ("@id", activationId)).ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    // ----- Ausstellungen vermerken ----------------------

    public Task RecordIssuanceAsync(long licenseId, string issuedBy, string signingKeyId, string tokenSha256, DateTime? expires, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Stores the checksum passed as tokenSha256, together with the signer key id and the
        // issuer, but never the key itself. A null expiry stays NULL; otherwise only its date part
        // is stored. This needs the license_issuances table that EnsureReadyAsync creates.
        await Cmd(conn, "INSERT INTO license_issuances (license_id, issued_by, signing_key_id, token_sha256, expires_at) VALUES (@l, @by, @k, @h, @e)",
            ("@l", licenseId), ("@by", issuedBy), ("@k", signingKeyId), ("@h", tokenSha256), ("@e", expires?.Date))
            .ExecuteNonQueryAsync(ct);
        return (object?)null;
    });

    // Zählt, wie oft für eine Lizenz ein Schlüssel ausgestellt wurde.
    public Task<int> IssuanceCountAsync(long licenseId, CancellationToken ct = default) => Run(async () =>
    {
        await using var conn = await OpenAsync(ct);
        // Returns 0 for a license without issuances, and also for an id that does not exist.
        return Convert.ToInt32(await Cmd(conn, "SELECT COUNT(*) FROM license_issuances WHERE license_id = @l", ("@l", licenseId)).ExecuteScalarAsync(ct));
    });
}
