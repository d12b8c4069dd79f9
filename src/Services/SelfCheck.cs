/*
 * Runs an end-to-end check of InstallStore against an in-memory HTTP handler and writes one PASS
 * line per scenario to a report file. The same store and root are reused throughout, so each step
 * depends on the state the earlier one left: install, interrupted update, resume, corruption
 * repair, uninstall, then reinstall. Any failed expectation throws, so the report is written only
 * when every scenario passes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Ixlador.Launcher.Services;
internal static class SelfCheck
{
    /// <summary>
    /// Invokes the callback synchronously inside Report, unlike Progress&lt;T&gt;, so the cancel
    /// below happens while the transfer is still in progress.
    /// </summary>
    private sealed class Immediate<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public Immediate(Action<T> report) => _report = report;

        public void Report(T value) => _report(value);
    }

    private sealed class Fixture : HttpMessageHandler
    {
        private readonly Dictionary<string, byte[]> _files;
        /// <summary>
        /// Records every request, including ones answered with 404, so the checks can count
        /// downloads per path and look for resumed ranges.
        /// </summary>
        internal readonly List<(string Path, long Range)> Requests = [];

        public Fixture(Dictionary<string, byte[]> files) => _files = files;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var path = req.RequestUri!.AbsolutePath;
            long offset;
            if (req.Headers.Range is null) offset = 0;
            else
            {
                // Only the first range is honoured; a range with no From value, such as a suffix
                // range, is served from offset 0.
                var range = req.Headers.Range.Ranges.First();
                offset = range.From.GetValueOrDefault();
            }
            Requests.Add((path, offset));
            if (!_files.TryGetValue(path, out var content)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            // A nonzero offset returns 206 with the tail of the content, e.g. offset 512 on the 1
            // MiB file gives bytes 512-1048575/1048576.
            var response = new HttpResponseMessage(offset == 0 ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(content, (int)offset, content.Length - (int)offset)
            };
            if (offset > 0) response.Content.Headers.ContentRange = new(offset, content.Length - 1, content.Length);
            return Task.FromResult(response);
        }
    }
    internal static async Task Run(string report)
    {
        var root = Path.Combine(Path.GetTempPath(), "IxladorLauncherTest-" + Guid.NewGuid().ToString("N"));
        var lines = new List<string>();
        var exe = new byte[] { 1, 3, 4 };
        var old = new byte[] { 1, 8, 7 };
        // 1 MiB of random bytes gives a hash different from the old content and a transfer large
        // enough to stop part-way.
        var fresh = new byte[1024 * 1024];
        System.Security.Cryptography.RandomNumberGenerator.Fill(fresh);
        var files = new Fixture(new() {
            ["/files/exe"] = exe, ["/files/old"] = old, ["/files/fresh"] = fresh
        });
        using var http = new HttpBackend("https://fixture.invalid/", files);
        // Both manifests share the same executable entry, so the update should fetch only the
        // changed content file.
        var first = new Manifest("1", "Ixlador.exe", new List<Artifact> { Describe("Ixlador.exe", exe, "files/exe"), Describe("Ixlador/content.bin", old, "files/old") });
        var second = new Manifest("2", "Ixlador.exe", new List<Artifact> { Describe("Ixlador.exe", exe, "files/exe"), Describe("Ixlador/content.bin", fresh, "files/fresh") });
        var store = new InstallStore(root);
        var progress = new Immediate<Transfer>(_ => { });
        await store.Install(first, http, () => 0, progress, default);
        Expect(await store.Verify(first, default) == 0, "Initial integrity");
        lines.Add("PASS Install and SHA-256 verify");
        using var stop = new CancellationTokenSource();
        var canceled = false;
        try
        {
            // Cancels on the first report strictly between 0 and 100 percent, which leaves a
            // partially downloaded file behind.
            await store.Install(second, http, () => 1, new Immediate<Transfer>(p => { if (p.Percentage > 0 && p.Percentage < 100) stop.Cancel(); }), stop.Token);
        }
        catch (OperationCanceledException)
        {
            canceled = true;
        }
        // The receipt must still name version 2 as pending, which is what lets the next Install
        // resume instead of restarting.
        Expect(canceled && store.ReadReceipt()?.Pending?.Version == "2", "Pause did not leave resumable state");
        await store.Install(second, http, () => 0, progress, default);
        Expect(files.Requests.Any(x => x.Path == "/files/fresh" && x.Range > 0), "Resume did not request byte range");
        // Counts requests up to this point only: the first install fetched the executable, and
        // neither update call may fetch it again.
        Expect(files.Requests.Count(x => x.Path == "/files/exe") == 1, "Unchanged file was downloaded again");
        Expect(await store.Verify(second, default) == 0, "Updated integrity");
        lines.Add("PASS Changed files only, pause and HTTP Range resume");
        await File.WriteAllBytesAsync(Path.Combine(root, "Ixlador", "content.bin"), [1]);
        // These checks treat Verify's result as a count of bad files: 0 when intact, 1 after one
        // file is overwritten.
        Expect(await store.Verify(second, default) == 1, "Corruption not detected");
        await store.Install(second, http, () => 0, progress, default);
        Expect(await store.Verify(second, default) == 0, "Repair failed");
        lines.Add("PASS Corruption detection and repair");
        var traversalRefused = false;
        // Swaps in a relative path that climbs out of the root; Validate is expected to throw
        // InvalidDataException.
        try { InstallStore.Validate(first with { Files = new() { first.Files[0], first.Files[1] with { Path = "../keep.txt" } } }); }
        catch (InvalidDataException) { traversalRefused = true; }
        Expect(traversalRefused, "Path traversal not rejected");
        var unmanaged = Path.Combine(root, "Unmanaged");
        Directory.CreateDirectory(unmanaged);
        await File.WriteAllTextAsync(Path.Combine(unmanaged, "keep.txt"), "keep");
        var refused = false;
        // The target folder holds a file the store did not install, so Install must refuse and
        // leave it untouched.
        try { await new InstallStore(unmanaged).Install(first, http, () => 0, progress, default); }
        catch (InvalidOperationException) { refused = true; }
        Expect(refused && File.Exists(Path.Combine(unmanaged, "keep.txt")), "Existing installation overwritten");
        lines.Add("PASS Unsafe paths and unmanaged folders refused");
        Directory.CreateDirectory(Path.Combine(root, "Ixlador", "Saved"));
        await File.WriteAllTextAsync(Path.Combine(root, "Ixlador", "Saved", "save.txt"), "keep");
        await store.Uninstall(default);
        // Uninstall must remove managed files such as the executable but keep unmanaged saves
        // under the game folder.
        Expect(!File.Exists(Path.Combine(root, "Ixlador.exe")) && File.Exists(Path.Combine(root, "Ixlador", "Saved", "save.txt")), "Uninstall preservation");
        lines.Add("PASS Uninstall preserves saves");
        await store.Install(first, http, () => 0, progress, default);
        Expect(await store.Verify(first, default) == 0, "Reinstall failed after uninstall");
        lines.Add("PASS Reinstall after uninstall");
        await File.WriteAllLinesAsync(report, lines);
    }

    internal static void Expect(bool success, string fail)
    {
        // Throws with the scenario's message, which ends Run before the report is written.
        if (!success) throw new InvalidOperationException(fail);
    }

    /// <summary>
    /// Builds an artifact entry with the content's length and its uppercase hex SHA-256, as served
    /// from the given relative URL.
    /// </summary>
    internal static Artifact Describe(string path, byte[] content, string url)
        => new(path, content.LongLength, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)), url);
}
