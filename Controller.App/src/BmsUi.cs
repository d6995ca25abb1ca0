/*
 * Builds the shared window frame for the BMS sub-windows: Shell creates a FluentWindow whose
 * content is a two-row grid with the title bar in the top row, and Body places the content below
 * it. Body must be called on a window made by Shell.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Controller.App;

/// <summary>
/// Die gemeinsame Oberfläche der BMS-Teilfenster: ein Fenster mit Titelleiste
/// oben und dem Inhaltsbereich darunter.
/// </summary>
internal static class BmsUi
{
  public static FluentWindow Shell(Window? owner, string title, double w, double h)
  {
    var win = new FluentWindow { Title = title, Width = w, Height = h, Owner = owner,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      WindowBackdropType = WindowBackdropType.None, ExtendsContentIntoTitleBar = true };
    var root = new Grid();
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // The star row takes all the height the title bar leaves free.
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    root.Children.Add(new TitleBar { Title = title, ShowMaximize = false, ShowMinimize = false });
    win.Content = root;
    return win;
  }

  public static void Body(FluentWindow w, UIElement body)
  {
    // The cast fails if the content is not the grid Shell set up.
    var root = (Grid)w.Content!;
    Grid.SetRow(body, 1);
    root.Children.Add(body);
  }

  public static System.Windows.Controls.TextBlock Label(string t) => new()
  { Text = t, Margin = new Thickness(0, 10, 0, 3), FontWeight = FontWeights.SemiBold };
}
