/*
 * Locates an access file and turns its DATA section into a MySQL connection string. FindAccessFile
 * checks the base directory and each parent, then one path in the user profile; BuildConnection
 * reads that section's key-value lines and requires four keys.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using MySqlConnector;

namespace Talvitix.Keygen;

public static class DbAccess
{
    public static string? FindAccessFile()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null) { var f = Path.Combine(dir.FullName, "ibm_access.txt"); if (File.Exists(f)) return f; dir = dir.Parent; }
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talvitix", "ibm_access.txt");
        return File.Exists(home) ? home : null;
    }

    public static string BuildConnection(string file, string sslMode = "VerifyCA")
    {
        var vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inData = false;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // A short line ending in a colon switches sections, for example "DATABASE:" turns
            // reading on. A short entry with an empty value, like "Pass:", is also taken as a
            // header and ends the section.
            if (line.EndsWith(':') && line.Length < 20) { inData = line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inData) continue;
            var i = line.IndexOf(':');
            // Splits at the first colon, so values may contain colons, and a repeated key keeps
            // its last value.
            if (i > 0) vals[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        string Need(string k) => vals.TryGetValue(k, out var v) ? v : throw new InvalidOperationException($"In der Zugangsdatei fehlt im Abschnitt DATABASE der Eintrag '{k}'.");

        var host = Need("host"); var user = Need("User"); var pass = Need("Pass"); var db = Need("Database").TrimEnd();
        // An sslMode naming no MySqlSslMode member makes Enum.Parse throw.
        var b = new MySqlConnectionStringBuilder
        {
            Server = host, UserID = user, Password = pass, Database = db, Port = 3306,
            SslMode = Enum.Parse<MySqlSslMode>(sslMode, ignoreCase: true),
            ConnectionTimeout = 15, CharacterSet = "utf8mb4",
        };
        return b.ConnectionString;
    }
}
