/*
 * Downloads a catalog entry's installer and extra files into a fresh work folder under the temp
 * directory, checking each file's size and SHA-256 while it streams in. It then builds an
 * InstallPlan holding the command line and the Authenticode result. PrepareAsync must run first.
 * RunAsync takes its plan, refuses an invalid installer (and an unsigned one unless allowed), and
 * waits for the process to end. PrepareAsync deletes the work folder itself on any failure; after
 * it returns, the folder belongs to the plan and Cleanup removes it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Talvitix.Suite.Core;

/// <summary>Prüft, holt und startet Software-Installationen – ohne Rückfragen zwischendurch.</summary>
public sealed class SoftwareInstaller
{
    private readonly SuitePaths _paths;
    private readonly HttpClient _http;

    public SoftwareInstaller(SuitePaths paths, HttpClient http)
    {
        _paths = paths;
        _http = http;
    }

    /// <summary>Lädt alle Dateien des Bausteins und bereitet den Aufruf vor. Prüft Größe und SHA-256 je Datei.</summary>
    /// <param name="values">Werte für die Platzhalter der Voreinstellungen; leer = Voreinstellung greift.</param>
    public async Task<InstallPlan> PrepareAsync(LoadedCatalog cat, SoftwareApp app,
        IProgress<double>? progress = null, CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? values = null)
    {
        // The GUID in "N" form (32 hex digits, no dashes) gives each preparation its own folder,
        // so two preparations don't share files.
        var work = Path.Combine(_paths.TempDir, "sw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The main installer goes first, followed by the extra files. Example of the progress
            // fraction: for sizes 30 MB and 10 MB, total is 40 MB, and 5 MB into the second file
            // reports (30+5)/40 = 0.875.
            var files = new List<SoftwareFile> { new() { File = app.File, Sha256 = app.Sha256, Size = app.Size } };
            files.AddRange(app.ExtraFiles);
            var total = files.Sum(f => f.Size);
            long done = 0;
            foreach (var f in files)
            {
                // Only the file-name part of the catalog path is kept, so files from sub-folders
                // land flat in the work folder. The prefix check rejects any name that would
                // resolve outside that folder.
                var target = Path.GetFullPath(Path.Combine(work, Path.GetFileName(f.File)));
                if (!target.StartsWith(work, StringComparison.OrdinalIgnoreCase))
                    throw new SoftwareException("Ungültiger Dateiname.");
                await DownloadAsync(cat.Store, f, target,
                    d => progress?.Report((done + d) / (double)total), ct);
                // This adds the catalog size, not the bytes read; the two are equal here because
                // DownloadAsync throws otherwise.
                done += f.Size;

                // Nur freigegebene Textdateien mit Platzhaltern sind Vorlagen – Programmdateien
                // darf niemand damit in veränderter Fassung installieren.
                if (f.Template || app.ExtraFiles.Any(x => x.Template && x.File == f.File))
                    File.WriteAllText(target, SettingTemplate.Render(File.ReadAllText(target), app.Settings, values, SettingTemplate.Target.Xml), new System.Text.UTF8Encoding(false));
            }

            var installer = Path.Combine(work, Path.GetFileName(app.File));
            // The signature is only recorded here; RunAsync decides whether it blocks the start.
            var sig = Authenticode.Check(installer);

            // Platzhalter der Voreinstellungen gelten auch für die Parameter des Aufrufs.
            var arguments = app.Settings.Count > 0 || app.SilentArgs.Contains("{{")
                ? SettingTemplate.Render(app.SilentArgs, app.Settings, values, SettingTemplate.Target.Arguments)
                : app.SilentArgs;
            // The limit applies to the rendered arguments, after the placeholders are filled in.
            if (arguments.Length > 2048)
                throw new SoftwareException("Die Installationsparameter sind zu lang.");
            // An msi package runs through msiexec from the system directory with /i. For example,
            // installer C:\w\a.msi with empty arguments gives /i "C:\w\a.msi" /qn /norestart. Any
            // other kind starts the downloaded file itself with the arguments unchanged.
            var (executable, prepared) = (app.Kind == "msi")
                ? (Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                   $"/i \"{installer}\" {(string.IsNullOrWhiteSpace(arguments) ? "/qn /norestart" : arguments)}")
                : (installer, arguments);

            return new InstallPlan(app, cat.Store, cat.Trust, work, installer, executable, prepared, sig);
        }
        catch
        {
            // A bare throw rethrows the original exception after the partial download has been
            // removed.
            TryDelete(work);
            throw;
        }
    }

    /// <summary>
    /// The progress callback receives the bytes read so far for this file only. PrepareAsync adds
    /// the earlier files' sizes to that count.
    /// </summary>
    private async Task DownloadAsync(SoftwareStore store, SoftwareFile f, string target,
        Action<long> progress, CancellationToken ct)
    {
        await using var src = await RemoteSource.OpenReadAsync(_http, store.Location, f.File, ct);
        using var sha = SHA256.Create();
        long total = 0;
        // Die Hash-Berechnung kommt in dieselbe Schleife, statt die Datei ein
        // zweites Mal von der Platte zu holen.
        await using var dest = File.Create(target);
        var buf = new byte[256 * 1024];
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            // The running count is checked before the chunk is hashed or written, so an oversized
            // file stops with at most its announced size on disk.
            total += n;
            // mehr als das Angekündigte wird gar nicht erst geschrieben – eine zu große
            // Datei darf den Plattenplatz nicht sprengen
            if (total > f.Size)
                throw new SoftwareException(f.File + ": Datei ist größer als im Katalog angegeben.");
            sha.TransformBlock(buf, 0, n, null, 0);
            await dest.WriteAsync(buf.AsMemory(0, n), ct);
            progress(total);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // A stream that is too short is caught only here, once the end has been reached.
        if (total != f.Size) throw new SoftwareException(f.File + ": Dateigröße stimmt nicht mit dem Katalog überein.");
        // ToHexString yields uppercase hex, so the comparison ignores case. On a mismatch, the
        // file stays until PrepareAsync's catch deletes the work folder.
        if (!Convert.ToHexString(sha.Hash!).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SoftwareException(f.File + ": SHA-256 stimmt nicht mit dem Katalog überein. Datei verworfen.");
    }

    /// <summary>Startet den Installer. Wartet auf das Ende, prüft den Rückgabewert.</summary>
    public async Task<int> RunAsync(InstallPlan plan, bool allowUnsigned, CancellationToken ct = default)
    {
        // An invalid signature always blocks. allowUnsigned only relaxes the Unsigned case, and
        // any other status passes.
        if (plan.Signature.Status == SignatureStatus.Invalid)
            throw new SoftwareException("Die Signatur des Installers ist ungültig (Datei verändert oder nicht vertrauenswürdig). " +
                                        "Installation blockiert.");
        if (plan.Signature.Status == SignatureStatus.Unsigned && !allowUnsigned)
            throw new SoftwareException("Der Installer ist nicht signiert. " +
                                        "Ohne ausdrückliche Freigabe wird er nicht gestartet.");

        var psi = new ProcessStartInfo(plan.Executable, plan.Arguments)
        {
            WorkingDirectory = plan.WorkDir,
            UseShellExecute = true,
        };
        // The runas verb takes effect only with UseShellExecute set to true, and it brings up the
        // elevation prompt.
        if (plan.App.RequiresAdmin) psi.Verb = "runas";

        try
        {
            using var p = Process.Start(psi) ?? throw new SoftwareException("Installer konnte nicht gestartet werden.");
            // The wait ends when the process exits, on cancellation, or after two hours, when
            // WaitAsync throws a TimeoutException.
            await p.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromHours(2), ct);
            var code = p.ExitCode;
            // 3010 and 1641 are the Windows Installer codes for success with a restart required or
            // initiated. They count as success and are returned to the caller.
            var ok = code is 0 or 3010 or 1641;
            if (!ok) throw new SoftwareException($"Installer meldet Fehlercode {p.ExitCode}.");
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is ERROR_CANCELLED, which is raised when the user declines the
            // elevation prompt.
            throw new SoftwareException("Abgebrochen: Administratorrechte wurden nicht erteilt.");
        }
        catch (Win32Exception ex)
        {
            throw new SoftwareException("Installer konnte nicht gestartet werden: " + ex.Message);
        }
        catch (TimeoutException)
        {
            throw new SoftwareException("Die Installation hat nach 2 Stunden nicht geendet.");
        }
    }


    /// <summary>
    /// Once PrepareAsync has returned, only this method removes the plan's work folder.
    /// </summary>
    public static void Cleanup(InstallPlan plan) => TryDelete(plan.WorkDir);

    private static void TryDelete(string dir)
    {
        // Deletion errors are swallowed, so cleanup never replaces the exception that led to it;
        // leftover files remain in the temp directory.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}


/// <summary>Ein kundeneigener Baustein aus einem privaten Software-Ordner.</summary>
public sealed record CustomModule(
    SoftwareStore Store, SoftwareApp App, CatalogTrust Trust,
    SoftwareState State, string InstalledVersion, bool Editable);

/// <summary>
/// LoadAsync fills this with the modules from all enabled stores, plus one message for each store
/// that failed to load.
/// </summary>
public sealed record CustomLoadResult(
    IReadOnlyList<CustomModule> Modules, IReadOnlyList<string> Errors);
