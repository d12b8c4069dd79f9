using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Ixlador.Launcher.Services;
using Microsoft.Win32;

namespace Ixlador.Launcher;

public partial class MainWindow : Window
{
    private readonly LauncherController controller = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(1) };

    public MainWindow()
    {
        InitializeComponent();
        // Settings change only here, so the controls are filled once, before their handlers save.
        AutoUpdateBox.IsChecked = controller.Settings.AutoUpdate;
        CloseOnPlayBox.IsChecked = controller.Settings.CloseOnPlay;
        LimitBox.Text = controller.Settings.LimitMb.ToString();
        LanguageBox.ItemsSource = new[] { "de", "en" };
        LanguageBox.SelectedItem = controller.Settings.Language;
        AutoUpdateBox.Click += Settings_Changed;
        CloseOnPlayBox.Click += Settings_Changed;
        LimitBox.TextChanged += Settings_Changed;
        LanguageBox.SelectionChanged += Settings_Changed;
        controller.Changed += () => Dispatcher.InvokeAsync(Redraw);
        Loaded += async (_, _) => { await Run(controller.Refresh); timer.Start(); };
        timer.Tick += async (_, _) => await Run(controller.Refresh);
        Closed += (_, _) => { timer.Stop(); controller.Dispose(); };
        Redraw();
    }

    private string T(string de, string en) => controller.T(de, en);

    private void Redraw()
    {
        LauncherSnapshot snapshot = controller.Snapshot;
        StatusText.Text = $"{T("Server", "Server")}: {snapshot.ServerStatus}  ·  {T("Spieler", "Players")}: {snapshot.Players?.ToString() ?? "—"}  ·  {T("Spielversion", "Game version")}: {snapshot.GameVersion ?? "—"}  ·  {T("Installiert", "Installed")}: {controller.InstalledVersion ?? "—"}";
        ProfileText.Text = snapshot.Profile is { } profile ? $"{profile.Name}  ·  {T("Spielzeit", "Playtime")}: {profile.Playtime}" : "";
        NewsText.Text = string.Join("\n\n", snapshot.News.Select(news => $"{news.Date}  {news.Title}\n{news.Description}")
            .Concat(snapshot.Updates.Select(update => $"{update.Date}  {update.Version}  {update.Title}\n{update.Description}"
                + string.Concat((update.Features ?? []).Select(feature => "\n+ " + feature))
                + string.Concat((update.Fixes ?? []).Select(fix => "\n• " + fix)))));
        Progress.Value = controller.Percentage;
        MessageText.Text = controller.Message;
        TransferText.Text = controller.TransferLabel;
        MainButton.Content = controller.Mode switch
        {
            LaunchMode.Install => T("Installieren", "Install"),
            LaunchMode.Update => T("Aktualisieren", "Update"),
            LaunchMode.Paused => T("Fortsetzen", "Resume"),
            LaunchMode.Downloading => T("Pausieren", "Pause"),
            LaunchMode.Play => T("Spielen", "Play"),
            LaunchMode.Running => T("Spiel läuft", "Game running"),
            LaunchMode.Working => T("Bitte warten …", "Please wait …"),
            _ => T("Nicht verfügbar", "Unavailable")
        };
        MainButton.IsEnabled = controller.Mode is not (LaunchMode.Running or LaunchMode.Working or LaunchMode.Unavailable);
        VerifyButton.Content = T("Überprüfen", "Verify");
        RepairButton.Content = T("Reparieren", "Repair");
        UninstallButton.Content = T("Deinstallieren", "Uninstall");
        FolderButton.Content = T("Ordner wählen", "Choose folder");
        SignOutButton.Content = T("Abmelden", "Sign out");
        SignOutButton.Visibility = controller.CanSignOut ? Visibility.Visible : Visibility.Collapsed;
        LicensePanel.Visibility = controller.RequiresDownloadLicense ? Visibility.Visible : Visibility.Collapsed;
        RedeemButton.Content = T("Lizenzkey einlösen", "Redeem license key");
        AutoUpdateBox.Content = T("Automatisch aktualisieren", "Update automatically");
        CloseOnPlayBox.Content = T("Beim Spielstart schließen", "Close when the game starts");
        LimitLabel.Text = T("Limit MB/s (0 = keins)", "Limit MB/s (0 = none)");
        LanguageLabel.Text = T("Sprache", "Language");
    }

    /// <summary>
    /// Shows the message of a failed call in the window instead of ending the program.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        ErrorText.Text = "";
        try { await action(); }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
    }

    private async void Main_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        switch (controller.Mode)
        {
            case LaunchMode.Install or LaunchMode.Update or LaunchMode.Paused: await controller.Install(false); break;
            case LaunchMode.Downloading: controller.Pause(); break;
            case LaunchMode.Play: if (controller.StartGame() && controller.Settings.CloseOnPlay) Close(); break;
        }
    });

    private async void Verify_Click(object sender, RoutedEventArgs e) => await Run(controller.Verify);

    private async void Repair_Click(object sender, RoutedEventArgs e) => await Run(() => controller.Install(true));

    private async void Uninstall_Click(object sender, RoutedEventArgs e) => await Run(controller.Uninstall);

    private async void Folder_Click(object sender, RoutedEventArgs e) => await Run(() =>
    {
        OpenFolderDialog dialog = new();
        return dialog.ShowDialog(this) == true ? controller.SetFolder(dialog.FolderName) : Task.CompletedTask;
    });

    private async void Website_Click(object sender, RoutedEventArgs e) => await Run(() => Open(controller.Link("website")));

    private async void Discord_Click(object sender, RoutedEventArgs e) => await Run(() => Open(controller.Config.Discord));

    private static Task Open(string? url)
    {
        if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await Run(controller.SignOut);

    private async void Redeem_Click(object sender, RoutedEventArgs e) => await Run(async () => LicenseMessage.Text = await controller.RedeemDownloadLicense(LicenseKey.Text));

    private async void Settings_Changed(object sender, RoutedEventArgs e) => await Run(() =>
    {
        controller.Settings.AutoUpdate = AutoUpdateBox.IsChecked == true;
        controller.Settings.CloseOnPlay = CloseOnPlayBox.IsChecked == true;
        if (int.TryParse(LimitBox.Text, out int limit) && limit >= 0) controller.Settings.LimitMb = limit;
        controller.Settings.Language = (string)LanguageBox.SelectedItem;
        controller.Save();
        Redraw();
        return Task.CompletedTask;
    });
}
