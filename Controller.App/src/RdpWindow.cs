/*
 * Shows an RDP session from an HTML5 gateway in an embedded WebView2 browser and keeps that
 * browser on the gateway. On the first Loaded it creates the WebView2 environment, turns off
 * browser extras and attaches handlers before navigating to the given URL. A certificate error is
 * accepted only when the server certificate's SHA-256 matches the supplied fingerprint. Navigation
 * is held to the URL's origin, new windows are suppressed, and every permission except clipboard
 * read is denied. If the runtime cannot start, the window shows a notice and closes.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>Native WebView2-Sitzung des HTML5-Gateways.</summary>
public sealed class RdpWindow : FluentWindow
{
    /// <summary>
    /// A dark background is shown until the first page paints.
    /// </summary>
    private readonly WebView2 _web = new() { DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x15, 0x16, 0x1a) };
    public RdpWindow(Window owner, string url, string fingerprint, string title)
    {
        Title = title;
        Width = 1280;
        Height = 800;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowBackdropType = WindowBackdropType.None;
        ExtendsContentIntoTitleBar = true;
        var grid = new System.Windows.Controls.Grid();
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        grid.Children.Add(new TitleBar { Title = title });
        System.Windows.Controls.Grid.SetRow(_web, 1);
        grid.Children.Add(_web);
        Content = grid;

        // Computed once from the start URL, and every later navigation is compared against it.
        var origin = new Uri(url).GetLeftPart(UriPartial.Authority);
        var started = false;
        Loaded += async (_, _) =>
        {
            // Loaded kann mehrfach feuern.
            if (started) return;
            started = true;
            try
            {
                // A null browser folder selects the installed runtime. The user data folder under
                // the temp path is shared by every window of this class.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Path.GetTempPath(), "TALVITIX-Suite-WebView2"));
                await _web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                or System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                System.Windows.MessageBox.Show(this, "Für die Anzeige von RDP-Sitzungen wird die Microsoft Edge WebView2-Laufzeit gebraucht. " +
                                      "Sie ist auf diesem Rechner nicht vorhanden." + Environment.NewLine + Environment.NewLine +
                                      "Download: https://developer.microsoft.com/microsoft-edge/webview2/" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "RDP-Sitzung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                // Returning here keeps the code below from touching CoreWebView2, which is not
                // available after this failure.
                Close();
                return;
            }

            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Runs only for certificates that WebView2 rejects; a certificate it accepts never
            // reaches this check.
            core.ServerCertificateErrorDetected += (_, e) =>
            {
                try
                {
                    var pem = e.ServerCertificate.ToPemEncoding();
                    // Drops the PEM header and footer lines and decodes the rest to DER, the bytes
                    // the fingerprint is taken over.
                    var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")))
                        .Trim());
                    // Yields 64 lowercase hex characters with no separators. The expected
                    // fingerprint must have exactly that form apart from case, so a
                    // colon-separated value never matches, because FixedTimeEquals returns false
                    // when the lengths differ.
                    var fp = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
                    e.Action = CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(fp),
                        System.Text.Encoding.ASCII.GetBytes(fingerprint.ToLowerInvariant()))
                        ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                        : CoreWebView2ServerCertificateErrorAction.Cancel;
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                {
                    // Certificate data that cannot be parsed blocks the page.
                    e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                }
            };
            core.NavigationStarting += (_, e) =>
            {
                // The target's own scheme, user info, host and port must equal the origin; a text
                // prefix would also pass a longer host name or an address with user info.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
                    || !string.Equals(target.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Marking the request handled without supplying a window means pop-ups and links meant
            // for a new window open nothing.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) =>
            {
                // Only ClipboardRead keeps its default state and is left to WebView2's normal
                // handling. Any other request is denied.
                if (e.PermissionKind != CoreWebView2PermissionKind.ClipboardRead) e.State = CoreWebView2PermissionState.Deny;
            };
            // Navigation comes last, so all the handlers above are in place for the first request.
            core.Navigate(url);
        };
        // Releases the browser control's resources together with the window.
        Closed += (_, _) => _web.Dispose();
    }
}
