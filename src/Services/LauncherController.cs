/*
 * Holds the launcher's state and drives its operations. It loads the launcher config and the user
 * settings, asks the HTTP backend for a status snapshot and a game manifest, and works out one
 * LaunchMode plus a message that the UI reads after each Changed event. Evaluate does that work:
 * it reads the install receipt from disk and picks the mode. Install, Verify, Uninstall, SetFolder
 * and the game's exit handler normally finish by calling it. Busy keeps long operations from
 * overlapping. The life token source cancels all work on Dispose, and a linked source per download
 * lets Pause stop only that install.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.Json;
using System.Windows;

namespace Ixlador.Launcher.Services;

internal sealed class LauncherController : IDisposable
{
    /// <summary>
    /// Per-user settings file in local application data, read by the constructor and written only
    /// by Save.
    /// </summary>
    private readonly string statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixlador Launcher", "settings.json");
    private readonly HttpBackend backend;
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Linked token source of the running Install, or null when no download is running; Pause
    /// cancels through it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// The started game process; while it has not exited, Evaluate reports Running.
    /// </summary>
    private Process? launched;
    /// <summary>
    /// Latest manifest from the backend. It is null when none is offered or a refresh failed, and
    /// then Install refuses to start.
    /// </summary>
    private Manifest? offered;
    /// <summary>
    /// Set when a download is cancelled while the controller is alive. It keeps Evaluate on Paused
    /// while a manifest is offered, until Install, Uninstall or SetFolder clears it.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Stops Refresh calls from overlapping; the finally block resets it.
    /// </summary>
    private bool refreshing;
    private bool disposed;
    private string? accessToken;

    /// <summary>
    /// Read from launcher.json beside the executable; a null result falls back to default values.
    /// </summary>
    internal LauncherConfig Config { get; } = JsonState.Read<LauncherConfig>(Path.Combine(AppContext.BaseDirectory, "launcher.json")) ?? new();
    internal LauncherSnapshot Snapshot { get; private set; } = LauncherSnapshot.Empty;
    internal UserSettings Settings { get; }
    internal LaunchMode Mode { get; private set; }
    internal bool Busy { get; private set; }
    internal string Message { get; private set; } = "";
    internal string? InstalledVersion { get; private set; }
    internal double Percentage { get; private set; }
    internal string TransferLabel { get; private set; } = "";

    internal event Action? Changed;

    /// <summary>
    /// Returns the English text only when Language is exactly "en"; any other value, null included,
    /// gives the German text.
    /// </summary>
    internal string T(string de, string en) => Settings.Language == "en" ? en : de;

    internal LauncherController()
    {
        // Settings must be loaded first, because TryDetectInstalled and Evaluate both read
        // InstallRoot.
        Settings = JsonState.Read<UserSettings>(statePath) ?? new UserSettings();
        try
        {
            // If HttpBackend rejects the configured base with InvalidDataException, the controller
            // is still built, with a backend that has no base address.
            backend = new HttpBackend(Config.ApiBase, null);
        }
        catch (InvalidDataException)
        {
            backend = new HttpBackend(null, null);
        }
        // The stored download license token is applied before any request is made.
        backend.SetDownloadToken(DownloadLicense.Read());
        // Auto-detection runs only while the user has not picked a folder, so a chosen folder is
        // never replaced.
        if (!Settings.PickedFolder) TryDetectInstalled();
        Evaluate();
    }

    private void TryDetectInstalled()
    {
        // Candidates are tried in order: the current setting, a Game folder beside the launcher,
        // then Program Files. The first packaged match is stored as a full path; if none matches,
        // InstallRoot stays as it was.
        string[] candidates =
        [
            Settings.InstallRoot,
            Path.Combine(AppContext.BaseDirectory, "Game"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ixlador")
        ];
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && LooksPackaged(candidate))
            {
                Settings.InstallRoot = Path.GetFullPath(candidate);
                return;
            }
        }
    }

    /// <summary>
    /// A folder counts as packaged only if it has both the root executable and the Win64 binary and
    /// no project file, so a source project with built executables fails.
    /// </summary>
    private static bool LooksPackaged(string root) =>
        File.Exists(Path.Combine(root, "Ixlador.exe"))
        && File.Exists(Path.Combine(root, "Ixlador", "Binaries", "Win64", "Ixlador.exe"))
        && !File.Exists(Path.Combine(root, "Ixlador.uproject"));

    internal void Save() => JsonState.Write(statePath, Settings);
    /// <summary>
    /// Returns the configured link only if it is an absolute https URI; an http or relative value
    /// gives null.
    /// </summary>
    internal string? Link(string key) => Config.Links.TryGetValue(key, out string? value) && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps ? value : null;

    internal async Task Refresh()
    {
        if (refreshing || disposed || string.IsNullOrWhiteSpace(Config.ApiBase)) return;
        refreshing = true;
        try
        {
            // Both requests run at once. WhenAll throws if either one fails, which ends in the
            // general catch below.
            Task<LauncherSnapshot?> snapshotTask = backend.GetSnapshot(life.Token);
            Task<Manifest?> manifestTask = backend.GetGameManifest(life.Token);
            await Task.WhenAll(snapshotTask, manifestTask);
            Snapshot = snapshotTask.Result ?? LauncherSnapshot.Empty;
            offered = manifestTask.Result;
            // offered is set before Validate. If Validate throws, the catch clears it again, so a
            // rejected manifest is not kept.
            if (offered != null) InstallStore.Validate(offered);
            // During a download or a pause, Evaluate would overwrite Downloading or Paused, so
            // listeners are only notified.
            if (Busy || paused)
            {
                Signal();
            }
            else
            {
                Evaluate();
                // Auto-update only starts for installs this launcher owns, and only after Evaluate
                // has seen a version differing from the offered manifest. It is not awaited, so
                // later refreshes still run during the download.
                if (Mode == LaunchMode.Update && Settings.AutoUpdate && OwnsInstall) _ = Install(false);
            }
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any failure other than cancellation by Dispose keeps the last snapshot but marks the
            // server unknown and drops the manifest, so Install is not offered from stale data.
            Snapshot = Snapshot with { ServerStatus = "unknown", Players = null };
            offered = null;
            if (Busy) Signal(); else Evaluate();
        }
        finally { refreshing = false; }
    }

    private void Evaluate(string? note = null)
    {
        // The receipt is read again from disk on every call; nothing is cached.
        Receipt? receipt = Store.ReadReceipt();
        InstalledVersion = receipt?.Installed?.Version;
        bool installed = receipt?.Installed != null && File.Exists(Store.Resolve(receipt.Installed.Executable));
        // Ein Aktualisieren überschreibt alte Dateien an festen Pfaden. Solange
        // kein Journal dies sauber abschließt, darf der vorhandene Build weder
        // als spielbar noch als Basis für den nächsten Update-Vergleich gelten.
        bool usable = receipt is null ? LooksPackaged(Settings.InstallRoot) : installed && receipt.Pending is null;
        // The first matching case wins. Example: receipt version 1.2, offered 1.3, executable
        // present and no pending journal gives Update; the same receipt with no manifest gives
        // Play; no receipt and no packaged files but a manifest gives Install.
        if (launched is { HasExited: false }) Mode = LaunchMode.Running;
        else if (paused && offered != null) Mode = LaunchMode.Paused;
        else if (offered != null && receipt?.Pending is not null) Mode = LaunchMode.Paused;
        else if (usable && receipt?.Installed != null && offered != null && receipt.Installed.Version != offered.Version) Mode = LaunchMode.Update;
        else if (usable) Mode = LaunchMode.Play;
        else if (offered != null) Mode = LaunchMode.Install;
        else Mode = LaunchMode.Unavailable;
        // An explicit note replaces the default text. For Unavailable, the default tells apart a
        // missing license, a missing API base, and no download offered.
        Message = note ?? Mode switch
        {
            LaunchMode.Play => T("Spiel ist bereit", "Game is ready"),
            LaunchMode.Update => T("Ein Update ist verfügbar", "An update is available"),
            LaunchMode.Install => T("Download bereit", "Ready to download"),
            LaunchMode.Paused => T("Download pausiert", "Download paused"),
            LaunchMode.Running => T("Mit dem Ixlador-Server verbinden …", "Connecting to the Ixlador server …"),
            _ => RequiresDownloadLicense ? T("Für den Download brauchst du einen Lizenzkey.", "A license key is required to download.") : Config.ApiBase == null ? T("Kein Downloadserver eingerichtet. Vorhandenes Spiel unter Einstellungen auswählen.", "No download server configured. Select an existing game in Settings.") : T("Derzeit ist kein Spiel-Download verfügbar.", "No game download is currently available.")
        };
        Signal();
    }

    /// <summary>
    /// A new InstallStore is built on every access from the current InstallRoot, so a folder change
    /// takes effect at once.
    /// </summary>
    private InstallStore Store => new(Settings.InstallRoot);
    internal bool OwnsInstall => Store.Owned;
    internal bool RequiresDownloadLicense => backend.RequiresLicense;
    internal bool CanSignOut => accessToken != null;

    internal async Task<string> RedeemDownloadLicense(string key)
    {
        // Der Beweis-Schlüssel wird erst mit dem Einlösen am Manifest freigeschaltet.
        string proof = DownloadLicense.Ensure();
        // A 204 applies the proof as the download token and refreshes. A 409 means already
        // redeemed, a 400 or 403 means invalid, and any other status reads as the service being
        // unavailable.
        HttpStatusCode result = await backend.Redeem(key, proof, life.Token);
        if (result == HttpStatusCode.NoContent)
        {
            backend.SetDownloadToken(proof);
            await Refresh();
            return T("Lizenzkey eingelöst.", "License key redeemed.");
        }

        return result == HttpStatusCode.Conflict
            ? T("Dieser Lizenzkey wurde bereits eingelöst.", "This license key was already redeemed.")
            : result is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
                ? T("Dieser Lizenzkey ist ungültig oder wurde gesperrt.", "This license key is invalid or revoked.")
                : T("Der Lizenzserver ist momentan nicht verfügbar.", "License service unavailable.");
    }

    internal async Task SignOut()
    {
        // Does nothing without a token. The token and the profile are cleared only after the
        // backend call returns.
        if (accessToken == null) return;
        await backend.SignOut(accessToken, life.Token);
        accessToken = null;
        Snapshot = Snapshot with { Profile = null };
        Signal();
    }

    internal bool StartGame(string? smokeLog = null)
    {
        // Returns false instead of throwing when not in Play mode or while busy.
        if (Mode != LaunchMode.Play || Busy) return false;
        // Ein ungültiger Serverwert darf niemals an den Spielprozess weitergereicht
        // oder als Teardown-Host für eine manipulierte lokale Konfiguration dienen.
        string server = Config.GameServer;
        if (!IPEndPoint.TryParse(server, out _)
            && (!Uri.TryCreate("udp://" + server, UriKind.Absolute, out Uri? uri)
                || uri.HostNameType != UriHostNameType.Dns
                || uri.Port is <= 0 or > 65535
                || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != ""))
            throw new InvalidOperationException("Ungültige Spielserver-Adresse.");
        Receipt? receipt = Store.ReadReceipt();
        // Uses the executable named in the receipt if there is one, otherwise the root executable;
        // the install root is the working directory.
        ProcessStartInfo start = new(receipt?.Installed is { } installed ? Store.Resolve(installed.Executable) : Path.Combine(Settings.InstallRoot, "Ixlador.exe")) { UseShellExecute = false, WorkingDirectory = Settings.InstallRoot };
        start.ArgumentList.Add(server);
        start.ArgumentList.Add("-windowed");
        start.ArgumentList.Add("-ResX=1280");
        start.ArgumentList.Add("-ResY=720");
        string inputIni = Path.Combine(Settings.InstallRoot, "Ixlador", "Config", "IxladorOnlineInput.ini");
        // The input ini argument is added only when that file exists.
        if (File.Exists(inputIni)) start.ArgumentList.Add($"-DefInputIni={inputIni}");
        start.ArgumentList.Add("-ExecCmds=t.MaxFPS 0,t.IdleWhenNotForeground 0,stat fps");
        // Smoke mode runs headless and without sound, with no window, and writes its log to the
        // given path.
        if (smokeLog != null)
        {
            start.CreateNoWindow = true;
            start.ArgumentList.Add("-nullrhi");
            start.ArgumentList.Add("-unattended");
            start.ArgumentList.Add("-NoSplash");
            start.ArgumentList.Add("-nosound");
            start.ArgumentList.Add($"-abslog={smokeLog}");
        }
        Process? process = Process.Start(start);
        // Process.Start may return null; no state has changed yet in that case.
        if (process == null) return false;
        // launched is set before Evaluate runs, so the mode becomes Running.
        launched = process;
        process.EnableRaisingEvents = true;
        // Das Exited-Ereignis kommt nicht auf der UI-Schleife an. Schon ein
        // spontan sehr schnell endender Prozess muss das wieder freigegebene
        // Aktualisieren nach Abschluss des Startvorgangs erreichen können.
        process.Exited += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Ignores the exit of a process that is no longer the tracked one.
            if (launched != process) return;
            launched = null;
            process.Dispose();
            if (!disposed) Evaluate();
        });
        Evaluate();
        return true;
    }

    internal void StopSmoke()
    {
        // Kills the whole process tree. An InvalidOperationException from a process that exited
        // after the check is ignored.
        Process? process = launched;
        if (process is { HasExited: false })
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        }
    }

    internal async Task Install(bool repair)
    {
        if (Busy || Mode == LaunchMode.Running) return;
        if (offered == null) { Evaluate(T("Kein Downloadmanifest verfügbar. Bestehende Dateien bleiben unverändert.", "No download manifest available. Existing files are unchanged.")); return; }
        // Refuses to write into a packaged folder that the store does not own.
        if (!OwnsInstall && LooksPackaged(Settings.InstallRoot)) { Evaluate(T("Vorhandene Installation ist nicht verwaltet. Wähle einen neuen, leeren Ordner.", "Existing installation is unmanaged. Select a new, empty folder.")); return; }
        // Store and manifest are captured here, so a later refresh or folder change cannot alter a
        // running install.
        InstallStore store = Store;
        Manifest manifest = offered;
        Busy = true; paused = false; Mode = LaunchMode.Downloading;
        Message = T("Spieldateien werden vorbereitet …", "Preparing game files …");
        Percentage = 0; TransferLabel = "";
        Signal();
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        // Published so Pause can cancel it; because it is linked to life, Dispose cancels it too.
        operation = cancel;
        string? note = null;
        try
        {
            // Updates are dropped once the operation has ended or the controller is disposed.
            // Example: 2,500,000 B/s with 100 s left shows "2.50 MB/s · 00:01:40"; with no
            // estimate, a dash is shown.
            IProgress<Transfer> progress = new Progress<Transfer>(p =>
            {
                if (!Busy || disposed) return;
                Percentage = p.Percentage; Message = $"{p.Percentage:F1} %";
                TransferLabel = $"{p.BytesPerSecond / 1e6:F2} MB/s  ·  " + (p.Remaining?.ToString(@"hh\:mm\:ss") ?? "—");
                Signal();
            });
            // The limit is passed as a delegate, so a change made during the download is still
            // read. Cancellation by Pause sets paused so Evaluate shows Paused; cancellation by
            // Dispose leaves it false. Any other error's message becomes the note.
            await store.Install(manifest, backend, () => Settings.LimitMb, progress, cancel.Token);
            note = repair ? T("Spieldateien repariert.", "Game files repaired.") : T("Spiel ist auf dem neuesten Stand.", "Game is up to date.");
        }
        catch (OperationCanceledException) { paused = !disposed; note = T("Download pausiert. Teilstücke bleiben erhalten.", "Download paused; partial files retained."); }
        catch (Exception ex) { note = ex.Message; }
        finally { operation = null; Busy = false; if (!disposed) Evaluate(note); }
    }

    internal void Pause()
    {
        // Cancels only while a download is running.
        if (Mode == LaunchMode.Downloading) operation?.Cancel();
    }

    internal async Task Verify()
    {
        if (Busy || Mode == LaunchMode.Running) return;
        // Hash checks need the manifest stored in the receipt; a folder that is only packaged can
        // be reported but not verified.
        Manifest? installed = Store.ReadReceipt()?.Installed;
        if (installed == null) { Evaluate(LooksPackaged(Settings.InstallRoot) ? T("Spiel-EXE und Spielordner vorhanden. Hash-Prüfung benötigt ein Installationsmanifest.", "Game executable and folder present. Hash checks require a manifest.") : T("Keine Installation zum Überprüfen gefunden.", "No installation found.")); return; }
        Busy = true; Mode = LaunchMode.Working; Signal();
        string? note = null;
        // Zero failures means every hash matched; otherwise the count leads the message.
        try { int failures = await Store.Verify(installed, life.Token); note = failures == 0 ? T("Alle Prüfsummen stimmen.", "All hashes matched.") : $"{failures} {T("Datei(en) fehlen oder sind beschädigt.", "file(s) missing or damaged.")}"; }
        finally { Busy = false; Evaluate(note); }
    }

    internal async Task Uninstall()
    {
        if (Busy || Mode == LaunchMode.Running) return;
        Busy = true; Mode = LaunchMode.Working; Signal();
        string? note = null;
        // paused is cleared as well, so a removed install does not show a stale Paused state.
        try { await Store.Uninstall(life.Token); note = T("Verwaltete Dateien entfernt. Spielstände blieben erhalten.", "Managed files removed. Saves were preserved."); }
        finally { Busy = false; paused = false; Evaluate(note); }
    }

    internal Task SetFolder(string path)
    {
        // Rejected while a download or the game is running, and also for a folder holding the
        // project file.
        if (Busy || Mode == LaunchMode.Running) throw new InvalidOperationException("Spiel oder Download läuft noch.");
        string full = Path.GetFullPath(path);
        if (File.Exists(Path.Combine(full, "Ixlador.uproject")))
            throw new InvalidOperationException("Bitte den Ordner der Windows-Testversion auswählen, nicht das Unreal-Projekt.");
        Settings.InstallRoot = full;
        // PickedFolder turns off constructor auto-detection on later starts.
        Settings.PickedFolder = true;
        paused = false;
        Save();
        Evaluate();
        // All work is synchronous; a completed Task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Listeners are not called after disposal.
    /// </summary>
    private void Signal() { if (!disposed) Changed?.Invoke(); }

    public void Dispose()
    {
        // Repeated calls do nothing. life is cancelled before the backend is disposed, so pending
        // work sees cancellation first.
        if (disposed) return;
        disposed = true;
        life.Cancel();
        backend.Dispose();
        life.Dispose();
    }
}
