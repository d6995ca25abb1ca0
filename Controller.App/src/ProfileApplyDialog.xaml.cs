/*
 * Shows a progress window that starts applying a profile as soon as it loads, either from given
 * data and info or, through the second constructor, from a pending profile via ApplyPendingAsync.
 * Each ProfileStep the service reports becomes a StepVm appended to the visible list. When the run
 * ends, closing is unlocked, a restart button appears, and headline and subtitle summarise
 * failures and warnings from the ProfileReport.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>
/// Fortschrittsfenster: wendet ein Profil Schritt für Schritt an.
/// Die Arbeit läuft asynchron, die Fortschrittsmeldungen
/// des Service kommen als Schrittliste im Fenster an.
/// </summary>
public partial class ProfileApplyDialog : FluentWindow
{
    private readonly ProfileData _data;
    private readonly ProfileInfo _info;
    private readonly ProfileService _svc;
    /// <summary>
    /// Bound as ItemsSource and filled by the Progress callback, which Progress&lt;T&gt; posts to
    /// the context captured at creation, the UI thread here because RunAsync starts from Loaded.
    /// </summary>
    private readonly ObservableCollection<StepVm> _steps = new();
    /// <summary>
    /// Chooses the service method in RunAsync; when true, _data and _info remain unset.
    /// </summary>
    private readonly bool _pending;

    /// <summary>True, sobald der Anwendungsversuch abgeschlossen ist (auch bei Fehlern).</summary>
    public bool Applied { get; private set; }

    public ProfileApplyDialog(ProfileData data, ProfileInfo info, ProfileService svc)
    {
        InitializeComponent();
        _data = data;
        _info = info;
        _svc = svc;
        Title = Bar.Title = $"Profil „{data.Name}“ anwenden";
        Headline.Text = "Profil wird angewendet …";
        // The range takes exactly the first 35 characters, so the formatted fingerprint must be at
        // least that long.
        Sub.Text = $"Revision {data.Revision} · Aussteller {ProfileCodec.Pretty(info.IssuerFingerprint)[..35]} …";
        StepList.ItemsSource = _steps;
        Loaded += async (_, _) => await RunAsync();
        // While CloseBtn is disabled, every close attempt, title bar included, is cancelled until
        // RunAsync enables the button.
        Closing += (_, e) => { if (!CloseBtn.IsEnabled) e.Cancel = true; };
    }

    /// <summary>Erstanlauf: vorab geprüftes, noch verschlüsseltes Profil.</summary>
    public ProfileApplyDialog(PendingProfile pending, ProfileService svc)
    {
        InitializeComponent();
        _svc = svc;
        _pending = true;
        Title = Bar.Title = $"Profil „{pending.Name}“ einrichten";
        Headline.Text = "Ihr Arbeitsplatz wird eingerichtet …";
        Sub.Text = $"Profil „{pending.Name}“, Revision {pending.Revision}, bereitgestellt von Ihrer IT";
        StepList.ItemsSource = _steps;
        Loaded += async (_, _) => await RunAsync();
        Closing += (_, e) => { if (!CloseBtn.IsEnabled) e.Cancel = true; };
    }

    private async System.Threading.Tasks.Task RunAsync()
    {
        var progress = new Progress<ProfileStep>(s =>
        {
            _steps.Add(StepVm.From(s));
            // [^1] is the entry just added, keeping the newest step in view.
            StepList.ScrollIntoView(_steps[^1]);
        });
        ProfileReport report;
        try
        {
            report = _pending
                ? await _svc.ApplyPendingAsync(progress, server: App.LicenseServer)
                : await _svc.ApplyAsync(_data, _info, progress, default, App.LicenseServer, false, default, new NetApiDomainJoiner());
        }
        catch (Exception ex) when (
            ex is ProfileException or System.IO.IOException or InvalidOperationException)
        {
            _steps.Add(StepVm.From(new ProfileStep("Abbruch", StepStatus.Failed, ex.Message)));
            // A fresh report holding only the abort step stands in for the missing result, so the
            // summary below has a report to read.
            report = new ProfileReport();
            report.Steps.Add(new ProfileStep("Abbruch", StepStatus.Failed, ex.Message));
        }

        Ring.Visibility = Visibility.Collapsed;
        Applied = true;
        CloseBtn.IsEnabled = true;
        RestartBtn.Visibility = Visibility.Visible;
        Headline.Text = report.Success
            ? "Profil angewendet"
            : $"Profil angewendet, {report.Failed} Schritt(e) fehlgeschlagen";
        Sub.Text = report.Warnings > 0
            ? $"{report.Warnings} Hinweis(e). Der Controller muss neu gestartet werden, damit alles gilt."
            : "Der Controller muss neu gestartet werden, damit alles gilt.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Restart_Click(object sender, RoutedEventArgs e) => App.Restart();
}

/// <summary>Darstellung eines Schritts in der Fortschrittsliste.</summary>
public sealed record StepVm(string Title, string Detail, string Mark, Brush Brush)
{
    /// <summary>
    /// Any status other than Ok, Skipped or Warning, failures included, gets the red cross.
    /// </summary>
    public static StepVm From(ProfileStep s) => s.Status switch
    {
        StepStatus.Ok => new(s.Title, s.Detail, "✔", Brushes.LightGreen),
        StepStatus.Skipped => new(s.Title, s.Detail, "–", Brushes.Gray),
        StepStatus.Warning => new(s.Title, s.Detail, "!", Brushes.Orange),
        _ => new(s.Title, s.Detail, "✖", Brushes.OrangeRed),
    };
}
