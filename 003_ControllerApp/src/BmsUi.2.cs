using System.Windows;
using System.Windows.Controls;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Gemeinsamer Rahmen für die kleinen BMS-Fenster: ein Fluent-Fenster mit eigener Titelleiste
/// in der oberen Zeile und dem Inhalt darunter.
/// </summary>
internal static class BmsUi
{
    /// <summary>
    /// Row 0 holds the title bar and sizes to fit it. Row 1 takes the rest and is filled later
    /// through Body.
    /// </summary>
    public static FluentWindow Shell(Window? owner, string title, double w, double h)
    {
        var win = new FluentWindow { Title = title, Width = w, Height = h,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowBackdropType = WindowBackdropType.None,
            ExtendsContentIntoTitleBar = true };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        // Without a row set, the title bar sits in row 0. Maximize and minimize are hidden because
        // these are small fixed dialogs.
        grid.Children.Add(new TitleBar { Title = title, ShowMaximize = false, ShowMinimize = false });
        win.Content = grid;
        return win;
    }

    public static void Body(FluentWindow w, System.Windows.UIElement body)
    {
        // Works only on windows built by Shell, whose Content is that Grid. Anything else makes
        // the cast throw.
        var g = (Grid)w.Content!;
        Grid.SetRow(body, 1);
        g.Children.Add(body);
    }

    public static System.Windows.Controls.TextBlock Label(string t) => new() { Text = t, Margin = new Thickness(0, 10, 0, 3), FontWeight = FontWeights.SemiBold };
}
