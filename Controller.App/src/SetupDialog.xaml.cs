/*
 * Runs first-time setup. Only a successful profile import sets ProfileApplied and closes the
 * dialog with true, while Skip closes it with false.
 */
using System.Windows;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Ersteinrichtung: ein Profil importieren oder den Schritt überspringen.
/// </summary>
public partial class SetupDialog
{
    public bool ProfileApplied { get; private set; }

    public SetupDialog() => InitializeComponent();

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // If the import flow reports failure, the dialog stays open so the user can try again or
        // skip.
        if (ProfileImportFlow.Run(this))
        {
            ProfileApplied = true;
            DialogResult = true;
        }
    }
    private void Skip_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
