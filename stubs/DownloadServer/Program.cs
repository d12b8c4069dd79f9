// Stand-in for the launcher's download server and the root server that --remote-test checks,
// both outside this project. It serves a folder over HTTPS on 127.0.0.1 with a test certificate
// that only this machine trusts. No licence key is valid here: redeeming always answers 403.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: DownloadServer FOLDER PORT [--license] [--remote-fixture]");
    return 2;
}
WebApplication app = await DownloadServer.Start(args[0], port, args.Contains("--license"), args.Contains("--remote-fixture"));
Console.WriteLine($"{app.Urls.First()} {DownloadServer.Fingerprint}");
await app.WaitForShutdownAsync();
return 0;

public static class DownloadServer
{
    static readonly X509Certificate2 Certificate =
        X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "certificate.pfx"), null);

    /// <summary>The hex SHA-256 of the certificate: the pin that --remote-test takes.</summary>
    public static string Fingerprint => Certificate.GetCertHashString(HashAlgorithmName.SHA256);

    /// <summary>
    /// Serves the folder's files by path, with Range support, until the app is stopped. With
    /// license, the game manifest answers 401. With remoteFixture, it first writes the two
    /// releases that --remote-test installs.
    /// </summary>
    public static async Task<WebApplication> Start(string folder, int port, bool license, bool remoteFixture)
    {
        folder = Path.GetFullPath(folder);
        if (remoteFixture) WriteRemoteFixture(folder);
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Certificate)));
        WebApplication app = builder.Build();
        app.MapPost("/license/redeem", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        if (license) app.MapGet("/game/windows/manifest", () => Results.StatusCode(StatusCodes.Status401Unauthorized));
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(folder),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// v1 and v2 share Ixlador.exe; Ixlador/content.bin differs, and v2's is large enough that a
    /// download at 1 MB/s can be paused mid-transfer.
    /// </summary>
    static void WriteRemoteFixture(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        byte[] exe = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(Path.Combine(folder, "files", "exe"), exe);
        foreach ((string version, int size) in new[] { ("v1", 64 * 1024), ("v2", 512 * 1024) })
        {
            byte[] content = RandomNumberGenerator.GetBytes(size);
            File.WriteAllBytes(Path.Combine(folder, "files", version), content);
            object Describe(string path, byte[] bytes, string url) =>
                new { path, size = bytes.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(bytes)), url };
            string manifest = Path.Combine(folder, version, "game", "windows", "manifest");
            Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
            File.WriteAllText(manifest, JsonSerializer.Serialize(new
            {
                version,
                executable = "Ixlador.exe",
                files = new[] { Describe("Ixlador.exe", exe, "/files/exe"), Describe("Ixlador/content.bin", content, "/files/" + version) }
            }));
        }
    }
}
