/*
 * Describes each supported connection type and which fields it uses: protocol key, kind, display
 * label, default port, and whether host, port, user, URL and TLS apply. ResourceCatalog holds
 * these in one fixed table. Get finds an entry by key, and KindLabel turns a kind into its German
 * display label.
 */
namespace Talvitix.Suite.Core;

/// <summary>
/// Host, Port and User default to true and Url and Tls to false, so each catalog entry names only
/// where it differs. For example, sqlite switches off host, port and user and sets SecretLabel to
/// null. DefaultPort 0 is used where an entry gives no port.
/// </summary>
public sealed record ResourceType(string Key, ResourceKind Kind, string Label, int DefaultPort = 0, string PathLabel = null, bool Host = true, bool Port = true, bool User = true, string SecretLabel = "Passwort", bool Url = false, bool Tls = false, string Hint = null);

/// <summary>
/// Typen von Arbeitsumgebungen.
/// </summary>
public static class ResourceCatalog
{
    /// <summary>
    /// Keys are all distinct. Entry order matters because Get falls back to Types[0], the
    /// PostgreSQL entry.
    /// </summary>
    public static readonly IReadOnlyList<ResourceType> Types = new ResourceType[]
    {
        // Datenbank
        new("postgresql", ResourceKind.Database, "PostgreSQL", 5432, "Datenbank", Tls: true),
        new("mysql",      ResourceKind.Database, "MySQL / MariaDB", 3306, "Datenbank", Tls: true),
        new("sqlserver",  ResourceKind.Database, "Microsoft SQL Server", 1433, "Datenbank", Tls: true),
        new("sqlite",     ResourceKind.Database, "SQLite (Datei)", PathLabel: "Dateipfad", Host: false, Port: false, User: false, SecretLabel: null),

        // SIEM / Protokoll-Ziel
        new("syslog-tcp", ResourceKind.Siem, "Syslog (TCP)", 514, User: false, SecretLabel: null),
        new("syslog-udp", ResourceKind.Siem, "Syslog (UDP)", 514, User: false, SecretLabel: null, Hint: "UDP lässt sich nicht prüfen; getestet wird nur, ob der Name aufgelöst wird."),
        new("syslog-tls", ResourceKind.Siem, "Syslog (TLS)", 6514, User: false, SecretLabel: null),
        new("splunk",     ResourceKind.Siem, "Splunk (HEC)", 8088, User: false, SecretLabel: "HEC-Token", Url: true, Tls: true),
        new("elastic",    ResourceKind.Siem, "Elasticsearch / OpenSearch", 9200, User: true, SecretLabel: "Passwort oder API-Key", Url: true, Tls: true),
        new("graylog",    ResourceKind.Siem, "Graylog", 12201, User: false, SecretLabel: "Token (optional)", Url: true, Tls: true),
        new("wazuh",      ResourceKind.Siem, "Wazuh", 55000, User: true, SecretLabel: "Passwort", Url: true, Tls: true),

        // Dateiablage
        new("smb",        ResourceKind.FileShare, "Windows-Freigabe (SMB)", PathLabel: "Pfad, z. B. \\\\server\\freigabe", Host: false, Port: false, User: false, SecretLabel: null, Hint: "Zugriff mit dem Windows-Konto, unter dem der Controller läuft."),
        new("sftp",       ResourceKind.FileShare, "SFTP", 22, PathLabel: "Basisverzeichnis"),
        new("webdav",     ResourceKind.FileShare, "WebDAV", 443, PathLabel: "Pfad", Url: true, Tls: true),

        // Verzeichnis
        new("ldap",       ResourceKind.Directory, "LDAP / Active Directory", 636, PathLabel: "Basis-DN (z. B. DC=firma,DC=local)", Tls: true),

        // E-Mail
        new("smtp",       ResourceKind.Mail, "SMTP-Server", 587, Tls: true),

        // Weitere Anwendung oder API, von der Module Daten beziehen
        new("webhook",    ResourceKind.Api, "Webhook / REST-API", 443, Host: false, Port: false, User: false, SecretLabel: "Token / API-Key", Url: true)
    };

    /// <summary>
    /// Keys are compared with ordinal, case-sensitive string equality, and any miss returns the
    /// first entry instead of null. For example, Get("ftp"), Get("MySQL") and Get(null) all yield
    /// the PostgreSQL entry, which has kind Database and port 5432.
    /// </summary>
    public static ResourceType Get(string key) =>
        Types.FirstOrDefault(t => t.Key == key) ?? Types[0];

    /// <summary>
    /// The discard arm maps ResourceKind.Api and any other value to "API".
    /// </summary>
    public static string KindLabel(ResourceKind k) => k switch
    {
        ResourceKind.Database => "Datenbank",
        ResourceKind.Siem => "SIEM",
        ResourceKind.FileShare => "Dateifreigabe",
        ResourceKind.Directory => "Verzeichnisdienst",
        ResourceKind.Mail => "Mailserver",
        _ => "API"
    };
}
