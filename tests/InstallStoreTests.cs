using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Ixlador.Launcher.Services;
using Xunit;

namespace Ixlador.Launcher.Tests;

public class InstallStoreTests
{
    [Fact]
    public async Task SelfTestWritesItsSixPassLines()
    {
        string report = Path.GetTempFileName();
        await SelfCheck.Run(report);
        string[] lines = await File.ReadAllLinesAsync(report);
        Assert.Equal(6, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }

    [Fact]
    public void ValidateRefusesManifestsThatMustNotBeInstalled()
    {
        Artifact exe = SelfCheck.Describe("Ixlador.exe", [1, 2], "files/exe");
        Manifest good = new("1", "Ixlador.exe", [exe]);
        InstallStore.Validate(good);
        Manifest[] bad =
        [
            good with { Files = [exe, exe with { Path = "" }] },
            good with { Files = [exe, exe with { Path = Path.GetFullPath("other.txt") }] },
            good with { Files = [exe, exe with { Path = "Ixlador/../../keep.txt" }] },
            good with { Files = [exe, exe with { Path = "ixlador.EXE" }] },
            good with { Files = [exe with { Size = -1 }] },
            good with { Files = [exe with { Sha256 = "abc" }] },
            good with { Files = [exe with { Sha256 = new string('g', 64) }] },
            good with { Executable = "Missing.exe" },
        ];
        Assert.All(bad, manifest => Assert.Throws<InvalidDataException>(() => InstallStore.Validate(manifest)));
    }

    [Fact]
    public async Task HashMismatchDeletesPartialAndKeepsPending()
    {
        string root = Folder();
        byte[] content = RandomNumberGenerator.GetBytes(1000);
        Manifest manifest = new("1", "Ixlador.exe", [SelfCheck.Describe("Ixlador.exe", content, "files/exe") with { Sha256 = new string('0', 64) }]);
        using HttpBackend backend = Serve(new() { ["/files/exe"] = content }, []);
        InstallStore store = new(root);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.Install(manifest, backend, () => 0, new Progress<Transfer>(), default));
        Assert.False(File.Exists(Path.Combine(root, "Ixlador.exe.part")));
        Assert.False(File.Exists(Path.Combine(root, "Ixlador.exe")));
        Assert.Equal("1", store.ReadReceipt()?.Pending?.Version);
        Assert.Null(store.ReadReceipt()?.Installed);
    }

    [Fact]
    public async Task RangeAnsweredWithWholeFileStartsPartialOver()
    {
        string root = Folder();
        byte[] content = RandomNumberGenerator.GetBytes(5000);
        Manifest manifest = new("1", "Ixlador.exe", [SelfCheck.Describe("Ixlador.exe", content, "files/exe")]);
        Directory.CreateDirectory(root);
        await File.WriteAllBytesAsync(Path.Combine(root, "Ixlador.exe.part"), content[..1200]);
        List<long> offsets = [];
        using HttpBackend backend = Serve(new() { ["/files/exe"] = content }, offsets);
        InstallStore store = new(root);
        JsonState.Write(Path.Combine(root, "launcher-receipt.json"), new Receipt("Ixlador", null, manifest));
        await store.Install(manifest, backend, () => 0, new Progress<Transfer>(), default);
        Assert.Equal([1200L], offsets);
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(root, "Ixlador.exe")));
        Assert.Equal(0, await store.Verify(manifest, default));
    }

    private static string Folder() => Path.Combine(Path.GetTempPath(), "IxladorStoreTest-" + Guid.NewGuid().ToString("N"));

    private static HttpBackend Serve(Dictionary<string, byte[]> files, List<long> offsets) => new("https://fixture.invalid/", new WholeFiles(files, offsets));

    /// <summary>
    /// Answers every request with the whole file and 200, as a server without Range support does.
    /// </summary>
    private sealed class WholeFiles(Dictionary<string, byte[]> files, List<long> offsets) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            offsets.Add(request.Headers.Range?.Ranges.First().From ?? 0);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(files[request.RequestUri!.AbsolutePath]) });
        }
    }
}
