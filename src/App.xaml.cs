/*
 * Picks the startup path from the command-line arguments. Three exact argument shapes run a
 * headless check that writes a report file and exits with a code. Any other arguments open the
 * main window. Each headless path sets explicit shutdown mode, so the app stays alive while the
 * awaited check runs, and writes failures as "FAIL" plus the exception text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Ixlador.Launcher.Services;
namespace Ixlador.Launcher;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The list pattern matches only exactly four arguments; any other count falls through to
        // the next check.
        if (e.Args is ["--remote-test", var address, var fingerprint, var report])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { await RemoteCheck.Run(address, fingerprint, report); Shutdown(0); }
            catch (Exception ex) { await File.WriteAllTextAsync(report, "FAIL " + ex); Shutdown(1); }
            return;
        }
        if (e.Args is ["--self-test", var result])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { await SelfCheck.Run(result); Shutdown(0); }
            catch (Exception ex) { await File.WriteAllTextAsync(result, "FAIL " + ex); Shutdown(1); }
            return;
        }
        if (e.Args is ["--launch-test", var log, var launchReport])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            using var controller = new LauncherController();
            var exit = 1;
            try
            {
                if (!controller.StartGame(log)) throw new InvalidOperationException("Existing Ixlador game was not detected or started.");
                // Polls 60 times at 500 ms, which gives the game about 30 seconds to reach the
                // city.
                for (var i = 0; i < 60; i++)
                {
                    await Task.Delay(500);
                    if (!File.Exists(log)) continue;
                    // FileShare.ReadWrite lets the log be read while the game still holds it open
                    // for writing.
                    using var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); using var reader = new StreamReader(file);
                    var text = await reader.ReadToEndAsync();
                    // The whole log is reread on each poll, and all three markers must be present.
                    if (text.Contains("Welcomed by server") && text.Contains("Load map complete /Game/Hood/Stadt") && text.Contains("NeutralFullbody ready"))
                    {
                        await File.WriteAllTextAsync(launchReport, "PASS Existing game detected; launcher started packaged Ixlador.exe; public server accepted travel into Stadt.");
                        exit = 0; break;
                    }
                }
                if (exit != 0) await File.WriteAllTextAsync(launchReport, "FAIL Expected connection and city-load markers were not observed.");
            }
            catch (Exception ex) { await File.WriteAllTextAsync(launchReport, "FAIL " + ex); }
            finally { controller.StopSmoke(); }
            // Exit stays 1 on a timeout or an exception, and StopSmoke has already run in either
            // case.
            Shutdown(exit);
            return;
        }
        try { MainWindow = new MainWindow(); MainWindow.Show(); }
        catch (Exception ex)
        {
            // Window creation failures are logged under local app data, and exit code 2 sets them
            // apart from test results.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixlador Launcher", "startup-error.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, ex.ToString()); Shutdown(2);
        }
    }
}
