using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixlador.Launcher.Services;

internal static class RemoteCheck
{
    private sealed class Immediate<T>(Action<T> report): IProgress<T>
    {
        public void Report(T v) { report(v); }
    }


    /// <summary>
    /// Records path, requested range start (0 when no Range header) and status of every request, so
    /// the test can prove what was fetched.
    /// </summary>
    private sealed class Observe(
        List<(string Path, Int64 Offset, HttpStatusCode Status)> calls,
        HttpMessageHandler inner): DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage req,
            CancellationToken ct)
        {
            HttpResponseMessage response = await base.SendAsync(req, ct);
            calls.Add((
                req.RequestUri!.AbsolutePath,
                req.Headers.Range?.Ranges.First().From ?? 0,
                response.StatusCode));
            return response;
        }

    }

    /// <summary>
    /// Installs v1, pauses and resumes a v2 update, then corrupts a file and repairs it, writing
    /// PASS notes and the call log to the report path.
    /// </summary>
    internal static async Task Run(String baseUrl, String fingerprint, String report)
    {
        Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri);
        // Pinning replaces chain validation below, so it is allowed only for HTTPS on a loopback
        // address.
        Check(uri is { Scheme: "https", IsLoopback: true },
            "Test trust is restricted to the local SSH tunnel.");
        Byte[] expected = Convert.FromHexString(fingerprint);
        List<(String Path, Int64 Offset, HttpStatusCode Status)> calls = [];
        HttpBackend Open(String version)
        {
            // Chain errors are ignored; the certificate must have no other policy error, be within
            // its validity window and match the pinned SHA-256 hash, compared in constant time.
            return new(
                baseUrl.TrimEnd('/') + "/" + version + "/",
                new Observe(calls, new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    ServerCertificateCustomValidationCallback = (_, cert, _, err) =>
                        cert is not null &&
                        (err & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 &&
                        DateTime.Now >= cert.NotBefore &&
                        DateTime.Now <= cert.NotAfter &&
                        CryptographicOperations.FixedTimeEquals(
                            expected,
                            cert.GetCertHash(HashAlgorithmName.SHA256))
                }));
        }

        using CancellationTokenSource limit = new(TimeSpan.FromSeconds(60));
        // One 60-second budget covers the whole run; exceeding it throws rather than counting as a
        // pause.
        CancellationToken ct = limit.Token;
        String folder = Path.Combine(
            Path.GetTempPath(),
            "IxladorRemoteFixture-" + Guid.NewGuid().ToString("N"));
        InstallStore store = new(folder);
        List<String> notes = [];
        Immediate<Transfer> quiet = new(_ => { });
        Manifest? first;
        using (HttpBackend backend = Open("v1"))
        {
            first = await backend.GetGameManifest(ct) ??
                throw new InvalidDataException("v1 manifest missing");
            await store.Install(first, backend, () => 0, quiet, ct);
            Check(await store.Verify(first, ct) == 0, "Initial integrity");
        }

        notes.Add("PASS Rootserver HTTPS manifest and install; SHA-256 verified");
        using CancellationTokenSource pause = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Boolean stopped = false;
        using (HttpBackend backend = Open("v2"))
        {
            Manifest? manifest = await backend.GetGameManifest(ct) ??
                throw new InvalidDataException("v2 manifest missing");
            try
            {
                await store.Install(manifest, backend, () => 1, new Immediate<Transfer>(t =>
                {
                    // Cancels on the first progress strictly between 0 and 100 percent, so the
                    // pause lands mid-transfer.
                    if(t.Percentage > 0 && t.Percentage < 100) pause.Cancel();
                }), pause.Token);
            }

            catch(OperationCanceledException)
                when(pause.IsCancellationRequested && !ct.IsCancellationRequested) { stopped = true; }
        }

        // A fresh store proves the pending receipt was persisted to disk, not just held in memory.
        store = new InstallStore(folder);
        Check(stopped && store.ReadReceipt()?.Pending?.Version == "v2", "No resumable receipt");
        using (HttpBackend backend = Open("v2"))
        {
            Manifest? manifest = await backend.GetGameManifest(ct) ??
                throw new InvalidDataException("v2 manifest missing");
            await store.Install(manifest, backend, () => 0, quiet, ct);
            Check(await store.Verify(manifest, ct) == 0, "Update integrity");
            // Requires one download of the unchanged file in total and a resumed v2 request with a
            // nonzero offset answered by HTTP 206.
            Check(calls.Count(r => r.Path == "/files/exe") == 1 &&
                calls.Any(r => r.Path == "/files/v2" && r.Offset > 0 &&
                    r.Status == HttpStatusCode.PartialContent),
                "No real range resume or downloaded unchanged file");
            notes.Add("PASS Transfer paused; reopened backend and receipt; resumed with actual HTTP 206; unchanged file skipped");
            // Overwrites content with a single byte so verification must report exactly one bad
            // file.
            await File.WriteAllBytesAsync(Path.Combine(folder, "Ixlador", "content.bin"),
                [1], ct);
            Check(await store.Verify(manifest, ct) == 1, "Bad file not detected");
            Int32 prior = calls.Count;
            await store.Install(manifest, backend, () => 0, quiet, ct);
            // The repair must issue exactly one request, for the damaged file only.
            Check(await store.Verify(manifest, ct) == 0 &&
                calls.Skip(prior).All(r => r.Path == "/files/v2") &&
                calls.Count == prior + 1,
                "Only damaged file should be fetched");
            notes.Add("PASS Corruption detected; only damaged file downloaded and repaired");
        }

        notes.AddRange(calls.Select(r => $"{(Int32)r.Status} {r.Path} offset={r.Offset}"));
        await File.WriteAllLinesAsync(report, notes, ct);
    }

    internal static void Check(Boolean success, String fail)
    {
        if(!success) throw new InvalidOperationException(fail);
    }
}
