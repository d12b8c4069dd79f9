using System.IO;
using Ixlador.Launcher.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Ixlador.Launcher.Tests;

/// <summary>
/// The launcher's jobs through LauncherController, as MainWindow uses it, against the stand-in
/// download server. One class, since the tests share XDG_DATA_HOME and launcher.json.
/// </summary>
public class LauncherJobsTests
{
    [Fact]
    public async Task RemoteTestPassesAgainstTheStandIn()
    {
        string folder = Temp();
        await using WebApplication server = await DownloadServer.Start(folder, 0, false, true);
        string report = Path.Combine(folder, "report.txt");
        await RemoteCheck.Run(server.Urls.First(), DownloadServer.Fingerprint, report);
        Assert.Equal(3, File.ReadLines(report).Count(line => line.StartsWith("PASS ")));
    }

    [Fact]
    public async Task InstallShowsTheServerStatusAndEndsInPlay()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder);
        using LauncherController controller = Controller(Config(server, "v1"));
        await controller.Refresh();
        Assert.Equal(LaunchMode.Install, controller.Mode);
        Assert.Equal(("online", 12), (controller.Snapshot.ServerStatus, controller.Snapshot.Players));
        Assert.Equal("Season one", Assert.Single(controller.Snapshot.News).Title);
        await controller.Install(false);
        Assert.Equal(LaunchMode.Play, controller.Mode);
        Assert.Equal("v1", controller.InstalledVersion);
    }

    [Fact]
    public async Task NewerManifestIsOfferedOrInstalledByAutoUpdate()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder);
        using LauncherController controller = Controller(Config(server, "v1"));
        await controller.Refresh();
        await controller.Install(false);
        File.Copy(Path.Combine(folder, "v2", "game", "windows", "manifest"), Path.Combine(folder, "v1", "game", "windows", "manifest"), true);
        controller.Settings.AutoUpdate = false;
        await controller.Refresh();
        Assert.Equal(LaunchMode.Update, controller.Mode);
        controller.Settings.AutoUpdate = true;
        await controller.Refresh();
        while (controller.Busy) await Task.Delay(10);
        Assert.Equal((LaunchMode.Play, "v2"), (controller.Mode, controller.InstalledVersion));
    }

    [Fact]
    public async Task PausedDownloadResumesToPlay()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder);
        using LauncherController controller = Controller(Config(server, "v2"));
        controller.Settings.LimitMb = 1;
        await controller.Refresh();
        Task install = controller.Install(false);
        while (controller.Percentage == 0 && !install.IsCompleted) await Task.Delay(10);
        controller.Pause();
        await install;
        Assert.Equal(LaunchMode.Paused, controller.Mode);
        controller.Settings.LimitMb = 0;
        await controller.Install(false);
        Assert.Equal((LaunchMode.Play, "v2"), (controller.Mode, controller.InstalledVersion));
    }

    [Fact]
    public async Task VerifyFindsADamagedFileAndRepairMendsIt()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder);
        using LauncherController controller = Controller(Config(server, "v1"));
        controller.Settings.Language = "en";
        await controller.Refresh();
        await controller.Install(false);
        await controller.Verify();
        Assert.Equal("All hashes matched.", controller.Message);
        await File.WriteAllBytesAsync(Path.Combine(controller.Settings.InstallRoot, "Ixlador", "content.bin"), [1]);
        await controller.Verify();
        Assert.Equal("1 file(s) missing or damaged.", controller.Message);
        await controller.Install(true);
        await controller.Verify();
        Assert.Equal("All hashes matched.", controller.Message);
    }

    [Fact]
    public async Task UninstallRemovesManagedFilesAndKeepsSaves()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder);
        using LauncherController controller = Controller(Config(server, "v1"));
        await controller.Refresh();
        await controller.Install(false);
        string save = Path.Combine(controller.Settings.InstallRoot, "Ixlador", "Saved", "save.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        await File.WriteAllTextAsync(save, "keep");
        await controller.Uninstall();
        Assert.False(File.Exists(Path.Combine(controller.Settings.InstallRoot, "Ixlador.exe")));
        Assert.True(File.Exists(save));
        Assert.Equal(LaunchMode.Install, controller.Mode);
    }

    [Fact]
    public async Task ChosenFolderIsKeptUnlessItHoldsTheProject()
    {
        using LauncherController controller = Controller(new LauncherConfig { ApiBase = "" });
        string project = Temp(), empty = Temp();
        Directory.CreateDirectory(project);
        await File.WriteAllTextAsync(Path.Combine(project, "Ixlador.uproject"), "{}");
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.SetFolder(project));
        Directory.CreateDirectory(empty);
        await controller.SetFolder(empty);
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixlador Launcher", "settings.json");
        Assert.Equal(empty, JsonState.Read<UserSettings>(settings)?.InstallRoot);
    }

    [Fact]
    public async Task LicensedManifestLeavesTheLauncherUnavailable()
    {
        string folder = Temp();
        await using WebApplication server = await Serve(folder, license: true);
        using LauncherController controller = Controller(Config(server, ""));
        controller.Settings.Language = "en";
        await controller.Refresh();
        Assert.Equal(LaunchMode.Unavailable, controller.Mode);
        Assert.True(controller.RequiresDownloadLicense);
        Assert.Equal("A license key is required to download.", controller.Message);
    }

    [Fact]
    public async Task PlayRefusesAnInvalidGameServerBeforeStarting()
    {
        using LauncherController controller = Controller(new LauncherConfig { ApiBase = "", GameServer = "host/path" });
        Assert.False(controller.StartGame());
        string packaged = Temp();
        Directory.CreateDirectory(Path.Combine(packaged, "Ixlador", "Binaries", "Win64"));
        await File.WriteAllTextAsync(Path.Combine(packaged, "Ixlador.exe"), "");
        await File.WriteAllTextAsync(Path.Combine(packaged, "Ixlador", "Binaries", "Win64", "Ixlador.exe"), "");
        await controller.SetFolder(packaged);
        Assert.Equal(LaunchMode.Play, controller.Mode);
        Assert.Throws<InvalidOperationException>(() => controller.StartGame());
    }

    [Fact]
    public void LinksFromLauncherJsonMatchWithoutCase()
    {
        using LauncherController controller = Controller(new LauncherConfig { Links = new() { ["Website"] = "https://other.example/" } });
        Assert.Equal("https://other.example/", controller.Link("website"));
    }

    private static string Temp() => Path.Combine(Path.GetTempPath(), "IxladorJobTest-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The stand-in with its v1 and v2 releases, and a status beside v1.
    /// </summary>
    private static async Task<WebApplication> Serve(string folder, bool license = false)
    {
        WebApplication server = await DownloadServer.Start(folder, 0, license, true);
        await File.WriteAllTextAsync(Path.Combine(folder, "v1", "status"),
            """{"serverStatus":"online","players":12,"gameVersion":"v1","news":[{"date":"2026-12-01","title":"Season one","description":"Open"}],"updates":[]}""");
        return server;
    }

    private static LauncherConfig Config(WebApplication server, string root) => new() { ApiBase = server.Urls.First() + "/" + root };

    /// <summary>
    /// A controller with its own data folder, reading the given launcher.json.
    /// </summary>
    private static LauncherController Controller(LauncherConfig config)
    {
        string data = Temp();
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        JsonState.Write(Path.Combine(AppContext.BaseDirectory, "launcher.json"), config);
        return new LauncherController();
    }
}
