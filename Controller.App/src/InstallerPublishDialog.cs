/*
 * Lets the user check the name, version, publisher and silent-install arguments of a detected
 * installer before it is released as a module. The dialog fills its boxes from the given
 * SoftwareApp. Only when the OK button's checks pass does it write the trimmed values back into
 * that same object, expose it as Result and close with a true DialogResult. Cancel closes with
 * false and leaves the object untouched. Because it sets DialogResult, it must be opened with
 * ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvitix.Suite.Core;

namespace Controller.App;

public sealed class InstallerPublishDialog : Window
{
    /// <summary>
    /// Stays null until OK is confirmed. After that it is the same instance that was passed in,
    /// already updated.
    /// </summary>
    public SoftwareApp? Result { get; private set; }

    public InstallerPublishDialog(Window? owner, SoftwareApp app)
    {
        Title        = "Installer als Modul vorbereiten";
        Width        = 560;
        SizeToContent = SizeToContent.Height;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode   = ResizeMode.NoResize;

        var name = new TextBox { Text = app.Name };
        var ver  = new TextBox { Text = app.Version };
        var pub  = new TextBox { Text = app.Publisher ?? "" };
        var args = new TextBox { Text = app.SilentArgs };
        var p = new StackPanel { Margin = new Thickness(20) };

        string? type = app.InstallerType;
        // The size is shown in MiB with at most one decimal; for example, 5,767,168 bytes gives
        // 5.5 MB. The installer type is added in parentheses only when it is known.
        p.Children.Add(new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            Text = $"Datei: {app.File}   ·   Typ: {app.Kind}{(type != null ? " (" + type + ")" : "")}   ·   {app.Size / 1048576.0:0.#} MB" });
        p.Children.Add(BmsUi.Label("Name"));   p.Children.Add(name);
        p.Children.Add(BmsUi.Label("Version")); p.Children.Add(ver);
        p.Children.Add(BmsUi.Label("Hersteller")); p.Children.Add(pub);
        p.Children.Add(BmsUi.Label("Parameter für die stille Installation"));
        p.Children.Add(args);
        // Guessed arguments take precedence for the hint, then MSI, and otherwise the
        // unknown-installer text.
        p.Children.Add(new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Text = app.ArgsGuessed
                 ? "Die Parameter wurden aus dem Installertyp vermutet. Bitte vor der Freigabe prüfen."
                 : app.Kind == "msi"
                   ? "MSI: Standardparameter /qn /norestart."
                   : "Kein bekannter Installertyp: die Parameter bitte selbst eintragen (z. B. /S oder /quiet)." });

        var err = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap,
                                  Margin = new Thickness(0, 8, 0, 0) };
        p.Children.Add(err);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                   HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Wpf.Ui.Controls.Button { Content = "Abbrechen", Margin = new Thickness(0, 0, 8, 0) };
        var ok     = new Wpf.Ui.Controls.Button { Content = "Freigeben und hochladen", Appearance = Wpf.Ui.Controls.ControlAppearance.Primary };
        row.Children.Add(cancel); row.Children.Add(ok);
        p.Children.Add(row);

        // Cancelling leaves app unchanged and Result null.
        cancel.Click += (_, _) => DialogResult = false;
        ok.Click += (_, _) =>
        {
            // Name and version must not be blank. The publisher may be empty and is then stored as
            // null.
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(ver.Text))
            { err.Text = "Name und Version sind nötig."; return; }
            // The arguments must be a single line of at most 1024 characters, counted before
            // trimming.
            if (args.Text.Contains('\n') || args.Text.Contains('\r') || args.Text.Length > 1024)
            { err.Text = "Ungültige Parameter."; return; }
            app.Name         = name.Text.Trim();
            app.Version      = ver.Text.Trim();
            app.Publisher    = string.IsNullOrWhiteSpace(pub.Text) ? null : pub.Text.Trim();
            app.SilentArgs   = args.Text.Trim();
            // Cleared because the user has now confirmed the arguments, so the guessed-arguments
            // hint no longer applies to this app.
            app.ArgsGuessed  = false;
            Result           = app;
            DialogResult     = true;
        };
        Content = p;
    }
}
