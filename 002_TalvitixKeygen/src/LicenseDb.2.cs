using MySqlConnector;

namespace Talvitix.Keygen;

/// <summary>
/// Datenzugriff auf die Lizenz-Datenbank: Firmen (Mieter), Lizenzen, Konten und Zuweisungen,
/// dazu die Ausstellungen von Lizenz-Schlüsseln und die erzeugten Produkt-Schlüssel.
/// </summary>
public sealed partial class LicenseDb
{
    /// <summary>
    /// Module keys with display labels; each key satisfies FeatureRegex.
    /// </summary>
    public static readonly (string Key, string Label)[] KnownFeatures =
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
    private readonly string cs;

    public LicenseDb(string connectionString)
    {
        cs = connectionString;
    }

    /// <summary>
    /// Lower-case letters, digits and hyphens, 2 to 41 characters, not starting with a hyphen.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9][a-z0-9-]{1,40}$")]
    private static partial System.Text.RegularExpressions.Regex FeatureRegex();

    /// <summary>
    /// Only requires one @ and a dot in the domain, with no whitespace; it is a plausibility check.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial System.Text.RegularExpressions.Regex EmailRegex();

    /// <summary>
    /// The connection is disposed on a failed open so that it is not leaked; the caller owns the
    /// returned connection.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new MySqlConnection(cs);
        try
        {
            await conn.OpenAsync(ct);
            return conn;
        }
        catch (MySqlException ex)
        {
            await conn.DisposeAsync();
            throw new KeygenException($"Datenbank nicht erreichbar: {ex.Message}");
        }
    }

    /// <summary>
    /// Every public operation goes through here so that driver errors reach callers only as
    /// KeygenException. SQLSTATE 45000 is the state raised by SIGNAL in stored procedures, so its
    /// message is passed through unchanged as a user-facing text.
    /// </summary>
    private static async Task<T> Run<T>(Func<Task<T>> work)
    {
        try
        {
            return await work();
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
        {
            throw new KeygenException($"Eintrag existiert bereits ({ex.Message}).");
        }
        catch (MySqlException ex) when (ex.SqlState == "45000")
        {
            throw new KeygenException(ex.Message);
        }
        catch (MySqlException ex)
        {
            throw new KeygenException($"Datenbankfehler: {ex.Message}");
        }
    }

    private static MySqlCommand Cmd(MySqlConnection c, string sql, params (string Name, object? Value)[] p)
    {
        var cmd = new MySqlCommand(sql, c);
        foreach (var (name, value) in p)
        {
            // A null value is sent as DBNull so that optional parameters become SQL NULL.
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return cmd;
    }

    /// <summary>
    /// Prüft, ob das Schema angelegt ist (das Anlegen ist Aufgabe des DbSetup-Werkzeugs),
    /// legt die Tabellen für Ausstellungen und Produkt-Schlüssel an und markiert abgelaufene Lizenzen.
    /// </summary>
    public async Task EnsureReadyAsync(CancellationToken ct = default) =>
        await Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            var have = Convert.ToInt32(await Cmd(conn,
                "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('companies','licenses','accounts','license_assignments')")
                .ExecuteScalarAsync(ct));
            // Four is the number of tables named in the query; fewer means DbSetup has not run,
            // and this method does not create them.
            if (have < 4)
            {
                throw new KeygenException("Das Schema fehlt. Bitte zuerst 'dotnet run --project tools/DbSetup -- init' ausführen.");
            }

            // Only a checksum of the token is kept; rows disappear together with their licence.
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

            // A key is unique per product; deleting a company keeps its keys with company_id set
            // to NULL.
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

            // Abgelaufene Lizenzen markieren.
            await Cmd(conn,
                    "UPDATE licenses SET status = 'abgelaufen' WHERE status = 'aktiv' AND valid_until IS NOT NULL AND valid_until < CURDATE()")
                .ExecuteNonQueryAsync(ct);

            return 0;
        });

    /// <summary>
    /// Nimmt erzeugte Produkt-Schlüssel (WRK/SEC/DS/PASS) in die Tabelle product_keys auf.
    /// INSERT IGNORE: ein doppelt übergebener Schlüssel wird nicht zweimal gezählt.
    /// </summary>
    public Task<int> RecordProductKeysAsync(string product, string tier, IEnumerable<string> keys,
        long? companyId, string? note, string issuedBy, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            var recorded = 0;
            // Each key is inserted separately; INSERT IGNORE reports 0 affected rows for a key
            // that already exists for this product, so the count is only new keys.
            foreach (var key in keys)
            {
                recorded += await Cmd(conn,
                        "INSERT IGNORE INTO product_keys (product, tier, license_key, company_id, note, issued_by) VALUES (@p, @t, @k, @c, @n, @by)",
                        ("@p", product), ("@t", tier), ("@k", key), ("@c", companyId),
                        ("@n", string.IsNullOrWhiteSpace(note) ? null : note.Trim()), ("@by", issuedBy))
                    .ExecuteNonQueryAsync(ct);
            }

            return recorded;
        });

    public sealed record ProductKeyRow(long Id, string Product, string Tier, string Key,
        string? Company, string? Note, DateTime CreatedAt);

    public Task<List<ProductKeyRow>> ProductKeysAsync(string? product = null, int max = 200, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await using var r = await Cmd(conn, """
                SELECT k.id, k.product, k.tier, k.license_key, c.name, k.note, k.created_at
                FROM product_keys k LEFT JOIN companies c ON c.id = k.company_id
                WHERE (@p IS NULL OR k.product = @p) ORDER BY k.id DESC LIMIT @m
                """, ("@p", product), ("@m", max)).ExecuteReaderAsync(ct);
            var list = new List<ProductKeyRow>();
            while (await r.ReadAsync(ct))
            {
                list.Add(new ProductKeyRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.GetDateTime(6)));
            }

            return list;
        });

    /// <summary>Firmen mit Lizenz- und Konto-Anzahl.</summary>
    public Task<List<CompanyRow>> CompaniesAsync(CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await using var r = await Cmd(conn, """
                SELECT c.id, c.customer_no, c.name, c.billing_email, c.status,
                       (SELECT COUNT(*) FROM licenses l WHERE l.company_id = c.id), (SELECT COUNT(*) FROM accounts a WHERE a.company_id = c.id)
                FROM companies c ORDER BY c.name
                """).ExecuteReaderAsync(ct);
            var list = new List<CompanyRow>();
            while (await r.ReadAsync(ct))
            {
                list.Add(new CompanyRow(r.GetInt64(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4), r.GetInt32(5), r.GetInt32(6)));
            }

            return list;
        });

    /// <summary>Firma anlegen. Die Kundennummer (K-1001, …) wird automatisch vergeben.</summary>
    public Task<CompanyRow> CreateCompanyAsync(string name, string? billingEmail, CancellationToken ct = default) =>
        Run(async () =>
        {
            name = name.Trim();
            if (name.Length < 2)
            {
                throw new KeygenException("Bitte einen Firmennamen eintragen.");
            }

            if (!string.IsNullOrWhiteSpace(billingEmail) && !EmailRegex().IsMatch(billingEmail.Trim()))
            {
                throw new KeygenException("Die Rechnungs-E-Mail-Adresse ist ungültig.");
            }

            await using var conn = await OpenAsync(ct);
            // Customer numbers are computed from MAX without a lock, so two concurrent inserts can
            // pick the same number; a duplicate on the customer number retries up to three times,
            // each attempt adding the attempt index to the computed value.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Next number is the highest purely numeric "K-" suffix plus one, or 1001 on an
                // empty table; non-matching customer numbers are ignored. Example: K-1001 and
                // K-1007 present gives 1008.
                var next = Convert.ToInt64(await Cmd(conn,
                        "SELECT IFNULL(MAX(CAST(SUBSTRING(customer_no, 3) AS UNSIGNED)), 1000) + 1 FROM companies WHERE customer_no REGEXP '^K-[0-9]+$'")
                    .ExecuteScalarAsync(ct)) + attempt;
                // The format pads to at least four digits only; numbers above 9999 simply grow
                // longer, e.g. 10000 gives K-10000.
                var no = $"K-{next:0000}";
                try
                {
                    await Cmd(conn, "INSERT INTO companies (customer_no, name, billing_email) VALUES (@no, @n, @e)",
                            ("@no", no), ("@n", name), ("@e", string.IsNullOrWhiteSpace(billingEmail) ? null : billingEmail.Trim()))
                        .ExecuteNonQueryAsync(ct);
                    var id = Convert.ToInt64(await Cmd(conn, "SELECT LAST_INSERT_ID()").ExecuteScalarAsync(ct));
                    // The returned row carries the untrimmed billing email, while the stored value
                    // is trimmed or NULL.
                    return new CompanyRow(id, no, name, billingEmail, "aktiv", 0, 0);
                }
                catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry && ex.Message.Contains("uq_companies_name"))
                {
                    throw new KeygenException($"Eine Firma „{name}“ gibt es schon.");
                }
                catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    // Kundennummer-Kollision — neue Nummer beim nächsten Durchlauf.
                }
            }

            throw new KeygenException("Es konnte keine freie Kundennummer vergeben werden.");
        });

    /// <summary>
    /// Gespeicherte Lizenzen einer Firma mit der Anzahl der Kontozuweisungen (Used).
    /// </summary>
    public Task<List<LicenseRow>> LicensesAsync(long companyId, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await using var r = await Cmd(conn, """
                SELECT l.id, l.company_id, l.license_key_id, l.edition, l.features, l.seats,
                       (SELECT COUNT(*) FROM license_assignments la WHERE la.license_id = l.id), l.price_per_seat_cents, l.valid_from, l.valid_until, l.status, l.notes
                FROM licenses l WHERE l.company_id = @c ORDER BY l.valid_from DESC, l.id DESC
                """, ("@c", companyId)).ExecuteReaderAsync(ct);
            var list = new List<LicenseRow>();
            while (await r.ReadAsync(ct))
            {
                // The count subquery is converted through GetValue and Convert rather than read as
                // Int32 directly.
                list.Add(new LicenseRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt32(5), Convert.ToInt32(r.GetValue(6)),
                    r.IsDBNull(7) ? null : r.GetInt32(7), r.GetDateTime(8),
                    r.IsDBNull(9) ? null : r.GetDateTime(9), r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11)));
            }

            return list;
        });

    /// <summary>
    /// Normalisiert die Modulliste für ein Lizenz-Token: Die Suite ergibt "*", sonst eine
    /// deduplizierte, durch Komma getrennte Liste von Modulschlüsseln. Lehnt alles andere
    /// mit einer KeygenException ab.
    /// </summary>
    public static string NormalizeFeatures(string edition, IEnumerable<string> features)
    {
        // The suite edition ignores the feature list completely, even an empty one.
        if (edition == "suite")
        {
            return "*";
        }

        // Entries are trimmed, lower-cased, blanks dropped and duplicates removed while keeping
        // first-seen order, so " PDF,pdf" yields "pdf". Names are only matched against the
        // pattern, not against KnownFeatures.
        var list = features.Select(f => f.Trim().ToLowerInvariant()).Where(f => f.Length > 0).Distinct().ToList();
        if (list.Count == 0)
        {
            throw new KeygenException("Bitte mindestens ein Modul wählen oder die Suite-Edition verwenden.");
        }

        foreach (var f in list)
        {
            if (!FeatureRegex().IsMatch(f))
            {
                throw new KeygenException($"Ungültiger Modulname: '{f}'.");
            }
        }

        return string.Join(',', list);
    }

    /// <summary>Lizenz für eine Firma ausstellen (Suite oder eine Modulmenge).</summary>
    public Task<LicenseRow> CreateLicenseAsync(long companyId, string edition, IEnumerable<string> features,
        int seats, int? priceCents, DateTime validFrom, DateTime? validUntil, string? notes,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            if (edition is not ("suite" or "module"))
            {
                throw new KeygenException("Ungültige Edition.");
            }

            if (seats is < 1 or > 100000)
            {
                throw new KeygenException("Die Platzzahl muss zwischen 1 und 100000 liegen.");
            }

            if (validUntil is { } untilValid && untilValid.Date < validFrom.Date)
            {
                throw new KeygenException("Das Ende der Laufzeit liegt vor dem Beginn.");
            }

            if (priceCents is < 0)
            {
                throw new KeygenException("Der Preis darf nicht negativ sein.");
            }

            var feat = NormalizeFeatures(edition, features);
            await using var conn = await OpenAsync(ct);
            // Key ids are 5 random bytes as 10 upper-case hex digits, so a clash on the unique key
            // is rare; a clash is retried with fresh bytes, up to five times.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var keyId = "L-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(5));
                try
                {
                    await Cmd(conn, """
                        INSERT INTO licenses (company_id, license_key_id, edition, features, seats, price_per_seat_cents, valid_from, valid_until, status, notes)
                        VALUES (@c, @k, @ed, @f, @s, @p, @from, @until, 'aktiv', @n)
                        """, ("@c", companyId), ("@k", keyId), ("@ed", edition), ("@f", feat), ("@s", seats),
                        ("@p", priceCents), ("@from", validFrom.Date), ("@until", validUntil?.Date),
                        ("@n", string.IsNullOrWhiteSpace(notes) ? null : notes.Trim())).ExecuteNonQueryAsync(ct);
                    var id = Convert.ToInt64(await Cmd(conn, "SELECT LAST_INSERT_ID()").ExecuteScalarAsync(ct));
                    // Used starts at 0 because a new licence has no assignments yet; notes are
                    // returned untrimmed, while the stored value is trimmed or NULL.
                    return new LicenseRow(id, companyId, keyId, edition, feat, seats, 0, priceCents, validFrom.Date,
                        validUntil?.Date, "aktiv", notes);
                }
                catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    // ID-Kollision — neu würfeln.
                }
            }

            throw new KeygenException("Es konnte keine freie Lizenz-ID erzeugt werden.");
        });

    public Task SetLicenseStatusAsync(LicenseRow l, string status, CancellationToken ct = default) =>
        Run(async () =>
        {
            if (status is not ("aktiv" or "gesperrt"))
            {
                throw new KeygenException("Ungültiger Status.");
            }

            // Reactivating is refused when the stored end lies before today; expired licences must
            // be extended first, which reactivates them itself.
            if (status == "aktiv" && l.ValidUntil is { } until && until.Date < DateTime.Today)
            {
                throw new KeygenException("Die Laufzeit ist abgelaufen. Bitte zuerst verlängern.");
            }

            await using var conn = await OpenAsync(ct);
            await Cmd(conn, "UPDATE licenses SET status = @s WHERE id = @id", ("@s", status), ("@id", l.Id))
                .ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Laufzeit verlängern — eine abgelaufene Lizenz wird dabei wieder aktiv, wenn das neue Ende nicht in der Vergangenheit liegt.</summary>
    public Task ExtendLicenseAsync(LicenseRow l, DateTime newUntil, CancellationToken ct = default) =>
        Run(async () =>
        {
            if (newUntil.Date < l.ValidFrom.Date)
            {
                throw new KeygenException("Das neue Ende liegt vor dem Beginn.");
            }

            await using var conn = await OpenAsync(ct);
            await Cmd(conn,
                    "UPDATE licenses SET valid_until = @u, status = IF(status = 'abgelaufen' AND @u >= CURDATE(), 'aktiv', status) WHERE id = @id",
                    ("@u", newUntil.Date), ("@id", l.Id))
                .ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Platzzahl ändern — nur, solange man nicht unter die Anzahl der vergebenen Plätze geht.</summary>
    public Task SetSeatsAsync(LicenseRow l, int seats, CancellationToken ct = default) =>
        Run(async () =>
        {
            // The lower bound is the larger of 1 and the seats already in use, so the count never
            // drops below the assignments. Example: Used 3 allows 3 or more, Used 0 still requires
            // at least 1. Used comes from the row passed in and can be stale; no upper limit is
            // applied here, unlike at creation.
            if (seats < Math.Max(1, l.Used))
            {
                throw new KeygenException($"Es sind schon {l.Used} Plätze vergeben. Weniger Plätze sind nicht möglich.");
            }

            await using var conn = await OpenAsync(ct);
            await Cmd(conn, "UPDATE licenses SET seats = @s WHERE id = @id", ("@s", seats), ("@id", l.Id))
                .ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Konten einer Firma mit der Liste ihrer Lizenz-IDs (Zuweisungen).</summary>
    public Task<List<AccountRow>> AccountsAsync(long companyId, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await using var r = await Cmd(conn, """
                SELECT a.id, a.company_id, a.email, a.display_name, a.role, a.status,
                       (SELECT GROUP_CONCAT(l.license_key_id ORDER BY l.id SEPARATOR ', ') FROM license_assignments la JOIN licenses l ON l.id = la.license_id WHERE la.account_id = a.id)
                FROM accounts a WHERE a.company_id = @c ORDER BY a.role, a.email
                """, ("@c", companyId)).ExecuteReaderAsync(ct);
            var list = new List<AccountRow>();
            while (await r.ReadAsync(ct))
            {
                list.Add(new AccountRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                    r.IsDBNull(6) ? null : r.GetString(6)));
            }

            return list;
        });

    /// <summary>Konto anlegen.</summary>
    public Task CreateAccountAsync(long companyId, string email, string displayName, string role,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            // Email is lower-cased before storing, so duplicate detection works across case
            // differences.
            email = email.Trim().ToLowerInvariant();
            if (!EmailRegex().IsMatch(email))
            {
                throw new KeygenException("Bitte eine gültige E-Mail-Adresse eintragen.");
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new KeygenException("Bitte einen Namen eintragen.");
            }

            if (role is not ("admin" or "user"))
            {
                throw new KeygenException("Ungültige Rolle.");
            }

            await using var conn = await OpenAsync(ct);
            try
            {
                await Cmd(conn, "INSERT INTO accounts (company_id, email, display_name, role) VALUES (@c, @e, @n, @r)",
                    ("@c", companyId), ("@e", email), ("@n", displayName.Trim()), ("@r", role)).ExecuteNonQueryAsync(ct);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                throw new KeygenException($"Ein Konto mit {email} gibt es schon.");
            }

            return 0;
        });

    public Task SetAccountStatusAsync(AccountRow a, string status, CancellationToken ct = default) =>
        Run(async () =>
        {
            if (status is not ("eingeladen" or "aktiv" or "gesperrt"))
            {
                throw new KeygenException("Ungültiger Status.");
            }

            await using var conn = await OpenAsync(ct);
            await Cmd(conn, "UPDATE accounts SET status = @s WHERE id = @id", ("@s", status), ("@id", a.Id))
                .ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Konto über die Prozedur assign_license einem Platz der Lizenz zuweisen.</summary>
    public Task AssignAsync(LicenseRow l, AccountRow a, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            try
            {
                // The procedure is called with the licence key id and the account email, not the
                // numeric ids.
                await Cmd(conn, "CALL assign_license(@k, @e)", ("@k", l.KeyId), ("@e", a.Email))
                    .ExecuteNonQueryAsync(ct);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                throw new KeygenException($"{a.Email} belegt diesen Platz schon.");
            }

            return 0;
        });

    public Task UnassignAsync(LicenseRow l, AccountRow a, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            // Deleting a non-existing assignment affects no rows and raises no error.
            await Cmd(conn, "DELETE FROM license_assignments WHERE license_id = @l AND account_id = @a",
                    ("@l", l.Id), ("@a", a.Id)).ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Zugewiesene Konten einer Lizenz.</summary>
    public Task<List<AccountRow>> HoldersAsync(LicenseRow l, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await using var r = await Cmd(conn, """
                SELECT a.id, a.company_id, a.email, a.display_name, a.role, a.status FROM license_assignments la JOIN accounts a ON a.id = la.account_id WHERE la.license_id = @l ORDER BY a.email
                """, ("@l", l.Id)).ExecuteReaderAsync(ct);
            var list = new List<AccountRow>();
            while (await r.ReadAsync(ct))
            {
                // The licence key id is filled from the given licence instead of being read from
                // the database.
                list.Add(new AccountRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), l.KeyId));
            }

            return list;
        });

    /// <summary>Ausstellung eines Lizenz-Tokens protokollieren (Datum, Schlüssel-Prüfsumme, Signier-Schlüssel).</summary>
    public Task RecordIssuanceAsync(long licenseId, string issuedBy, string signingKeyId, string tokenSha256,
        DateTime? expires, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            await Cmd(conn,
                    "INSERT INTO license_issuances (license_id, issued_by, signing_key_id, token_sha256, expires_at) VALUES (@l, @by, @k, @h, @e)",
                    ("@l", licenseId), ("@by", issuedBy), ("@k", signingKeyId), ("@h", tokenSha256),
                    ("@e", expires?.Date))
                .ExecuteNonQueryAsync(ct);
            return 0;
        });

    /// <summary>Wie oft wurde diese Lizenz schon als Schlüssel ausgestellt?</summary>
    public Task<int> IssuanceCountAsync(long licenseId, CancellationToken ct = default) =>
        Run(async () =>
        {
            await using var conn = await OpenAsync(ct);
            var n = await Cmd(conn, "SELECT COUNT(*) FROM license_issuances WHERE license_id = @l", ("@l", licenseId))
                .ExecuteScalarAsync(ct);
            return Convert.ToInt32(n);
        });
}

public sealed record CompanyRow(long Id, string CustomerNo, string Name, string? BillingEmail, string Status, int LicenseCount, int AccountCount);
public sealed record LicenseRow(long Id, long CompanyId, string KeyId, string Edition, string Features, int Seats, int Used,
    int? PricePerSeatCents, DateTime ValidFrom, DateTime? ValidUntil, string Status, string? Notes);
public sealed record AccountRow(long Id, long CompanyId, string Email, string DisplayName, string Role, string Status, string? LicenseKeys);
