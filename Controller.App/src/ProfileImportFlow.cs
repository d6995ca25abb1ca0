/*
 * Runs the interactive import of a signed profile file: it picks a path, loads and inspects the
 * file, stops on a bad signature, asks the user to trust an unknown issuer by fingerprint, asks
 * for a password when the profile is encrypted, opens and re-verifies it, checks that the switch
 * is allowed, shows a preview and hands the profile to the apply dialog. Every failed or cancelled
 * step returns false, so nothing is applied. Trust in a new issuer is held in a local flag and
 * stored only after the preview is accepted. The return value comes from the apply dialog's
 * Applied flag.
 */
using System.Linq;
using System.Windows;
using Talvitix.Suite.Core;

namespace Controller.App
{
    /// <summary>
    /// Importiert ein signiertes Profil: Signatur prüfen, dem Aussteller vertrauen,
    /// entschlüsseln, Vorschau zeigen, dann anwenden.
    /// </summary>
    public static class ProfileImportFlow
    {
        /// <summary>
        /// Liefert true, wenn das Profil tatsächlich angewendet wurde.
        /// </summary>
        public static bool Run(Window owner, string? path = null)
        {
            // Without the right to import, the flow stops with a warning before any file dialog
            // opens.
            if (!App.CanImportProfile)
            {
                MessageBox.Show("Ein Profil zu importieren braucht Administratorrechte. Bitte den Controller als Windows-Administrator starten (Rechtsklick > Als Administrator ausführen) oder einen Admin-Controller verwenden.",
                    "Profil importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // A path from the caller skips the picker. Otherwise, cancelling the picker ends the
            // flow with false.
            if (path is null)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Profil wählen",
                    Filter = "TALVITIX-Profil (*.inzprofile)|*.inzprofile|Alle Dateien|*.*"
                };
                if (dlg.ShowDialog(owner) != true)
                {
                    return false;
                }
                path = dlg.FileName;
            }
            // Only the service from the admin context is used. The second tuple item is discarded.
            var (service, _) = App.CreateAdminContext();

            ProfileFile file;
            ProfileInfo info;
            // Loading the raw file and inspecting it share one handler. A ProfileException from
            // either call is shown as a warning and ends the import.
            try
            {
                file = ProfileFile.Load(path);
                info = service.Inspect(path);
            }
            catch (ProfileException ex)
            {
                MessageBox.Show(ex.Message, "Profil importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // An invalid signature is reported as an error and stops the import before any trust
            // question is asked.
            if (!info.SignatureValid)
            {
                MessageBox.Show("Die Signatur des Profils ist ungültig. Die Datei wurde verändert oder ist beschädigt und wird nicht importiert.",
                    "Profil importieren", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Aussteller nur mit Sicht auf den Fingerabdruck vertrauen.
            var trustedNow = false;
            // An issuer that is already trusted skips the dialog and leaves trustedNow false, so
            // Remember is not called later.
            if (!service.Trust.IsTrusted(info, null))
            {
                // Pretty formats the fingerprint so the user can compare it with the one shown at
                // export.
                var fp = ProfileCodec.Pretty(info.IssuerFingerprint);
                var answer = MessageBox.Show(
                    $"Dieses Profil stammt von einem unbekannten Aussteller.\n\n" +
                    $"Profil: {info.Name} (Revision {info.Revision})\n" +
                    $"Fingerabdruck des Ausstellers:\n{fp}\n\n" +
                    "Importieren Sie nur, wenn dieser Fingerabdruck mit dem übereinstimmt, den der Admin-Controller beim Export angezeigt hat.\n\n" +
                    "Dem Aussteller vertrauen und fortfahren?",
                    "Aussteller bestätigen",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    return false;
                }
                // The user's consent is only kept in this flag at this point. A later cancel at
                // the password or preview step discards it.
                trustedNow = true;
            }

            // The password stays null for an unencrypted profile and is passed to Open as null.
            string? password = null;
            if (info.Encrypted)
            {
                var dlg = new PasswordDialog("Profil entschlüsseln",
                    $"Das Profil „{info.Name}“ ist verschlüsselt. Bitte das Passwort eingeben.",
                    confirm: false)
                {
                    Owner = owner
                };
                if (dlg.ShowDialog() != true)
                {
                    return false;
                }
                password = dlg.Password;
            }

            // Die Signatur wird beim Öffnen erneut geprüft.
            ProfileData profile;
            try
            {
                // Open takes the loaded file, the password and a verifier from FromEmbedded. Any
                // ProfileException from decrypting or verifying is shown as a warning and ends the
                // import.
                profile = ProfileCodec.Open(file, password, SignatureVerifier.FromEmbedded());
            }
            catch (ProfileException ex)
            {
                MessageBox.Show(ex.Message, "Profil importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                // Passing false for freshInstall means a profile that would replace the one
                // provided or applied on this machine is refused here.
                service.RequireSwitchAllowed(profile, info, freshInstall: false);
            }
            catch (ProfileException ex)
            {
                MessageBox.Show(ex.Message, "Profil importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // In the preview, a null feed, license or role reads as unchanged. A non-null role is
            // shown as user controller only when it equals "user", and as admin controller
            // otherwise. A missing user shows a dash.
            var preview =
                $"Profil „{profile.Name}“, Revision {profile.Revision}\n\n" +
                $"• Feed-Adresse: {(profile.Controller.Feed is null ? "unverändert" : "wird gesetzt")}\n" +
                $"• Lizenz: {(profile.Controller.License is null ? "unverändert" : "wird aktiviert")}\n" +
                $"• Module: {profile.Modules.Count} ({string.Join(", ", profile.Modules.Select(m => m.Id))})\n" +
                $"• Softwarequellen: {profile.Stores.Count}\n" +
                $"• Programme aus Quellen: {profile.CustomApps.Count}\n" +
                $"• Nutzer: {(profile.User is null ? "–" : profile.User.Email)}\n" +
                $"• Verbindungen der Arbeitsumgebung: {profile.Workspace.Count}\n" +
                $"• Moduleinstellungen: {profile.ModuleSettings.Count}\n" +
                $"• Controller-Rolle: {(profile.Controller.Role is null ? "unverändert" : profile.Controller.Role == "user" ? "Benutzer-Controller" : "Admin-Controller")}" +
                "\n\nJetzt anwenden?";
            if (MessageBox.Show(preview, "Profil anwenden",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            if (trustedNow)
            {
                // Erst nach der Bestätigung des gesamten Importverlaufs persistieren.
                service.Trust.Remember(info.IssuerFingerprint);
            }

            // The apply dialog does the actual work. Its Applied flag becomes the result, so
            // closing it without applying yields false.
            var wizard = new ProfileApplyDialog(profile, info, service) { Owner = owner };
            wizard.ShowDialog();
            return wizard.Applied;
        }
    }
}
