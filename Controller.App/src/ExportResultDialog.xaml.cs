/*
 * Shows the result of a signed profile export: the target path, whether it was encrypted, the
 * fingerprint in pretty form, and an import command line ready to copy.
 */
using System.Windows;
using Talvitix.Suite.Core;

namespace Controller.App;

public partial class ExportResultDialog : Wpf.Ui.Controls.FluentWindow
{
    public ExportResultDialog(string name, string path, string fingerprint, bool encrypted)
    {
        InitializeComponent();
        Info.Text = $"Profil „{name}“ wurde nach\n{path}\nexportiert und signiert" +
            (encrypted ? " (verschlüsselt)." : " (nicht verschlüsselt).");
        FpBox.Text = ProfileCodec.Pretty(fingerprint);
        // The command holds the raw fingerprint, not the pretty form, and adds the password-file
        // placeholder only for encrypted exports.
        CmdBox.Text = $"SuiteController.exe --import-profile \"{path}\" --trust {fingerprint}" +
            (encrypted ? " --password-file \"<Datei mit dem Passwort>\"" : "");
        Note.Text = "Der Fingerabdruck sorgt dafür, dass nur Profile dieses Admin-Controllers akzeptiert werden. " +
            (encrypted ? "Das Passwort bitte nicht in der Kommandozeile übergeben, sondern aus einer geschützten Datei " +
                "(--password-file) oder der Umgebungsvariable TALVITIX_PROFILE_PASSWORD lesen lassen. " : "") +
            "Ein erneuter Import mit gleicher oder älterer Revision wird übersprungen (--force erzwingt ihn).";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, and it
        // is swallowed so the copy button does nothing instead of failing.
        try { Clipboard.SetText(CmdBox.Text); } catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
