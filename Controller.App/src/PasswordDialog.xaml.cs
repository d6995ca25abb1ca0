/*
 * Asks for a password in a modal window and exposes it through Password once the dialog closes
 * with a true result. The OK handler checks in a fixed order. An empty entry counts as no password
 * only when the dialog is optional, and is rejected otherwise. With confirmation, the length must
 * reach ProfileCodec.MinPasswordLength and both boxes must match.
 */
using System.Windows;
using System.Windows.Controls;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Passwort-Abfrage zum Exportieren und Importieren von Profilen.
/// Mit Bestätigung wird das Passwort wiederholt und auf Mindestlänge geprüft;
/// ohne Bestätigung wird es einmal abgefragt.
/// </summary>
public partial class PasswordDialog : FluentWindow
{
    /// <summary>Das eingegebene Passwort; null wenn abgebrochen wurde.</summary>
    public string? Password { get; private set; }

    private readonly bool _confirm;
    private readonly bool _optional;

    public PasswordDialog(string title, string prompt, bool confirm = false, bool optional = false)
    {
        InitializeComponent();
        Title = Bar.Title = title;
        Prompt.Text = prompt;
        _confirm = confirm;
        _optional = optional;
        if (confirm)
        {
            Pw2.Visibility = Visibility.Visible;
            Height = 340;
        }
        Loaded += (_, _) => Pw1.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var p = Pw1.Password;
        // An empty optional entry yields a null Password with a true result, so callers must read
        // DialogResult rather than Password to tell a cancel from a deliberate "no password".
        if (p.Length == 0 && _optional)
        {
            Password = null;
            DialogResult = true;
            return;
        }
        if (p.Length == 0) { Status.Text = "Bitte ein Passwort eingeben."; return; }
        // The length and match checks run only in confirm mode; without it any non-empty entry is
        // accepted, even one character.
        if (_confirm)
        {
            if (p.Length < ProfileCodec.MinPasswordLength)
            { Status.Text = $"Mindestens {ProfileCodec.MinPasswordLength} Zeichen."; return; }
            if (p != Pw2.Password)
            { Status.Text = "Die Passwörter stimmen nicht überein."; return; }
        }
        Password = p;
        DialogResult = true;
    }
}
