/*
 * Declares the launcher's mode states and the backend contract for fetching snapshots, manifests,
 * releases and profiles, signing out, and opening an artifact download from a byte offset.
 */
using System.Net.Http;

namespace Ixlador.Launcher.Services;

internal enum LaunchMode { Unavailable, Install, Update, Play, Running, Paused, Downloading, Working }

internal interface ILauncherBackend : IDisposable
{
    Task<LauncherSnapshot> GetSnapshot(CancellationToken ct);
    Task<Manifest> GetGameManifest(CancellationToken ct);
    Task<LauncherRelease> GetLauncherRelease(CancellationToken ct);
    Task<ProfileData> GetProfile(string accessToken, CancellationToken ct);
    Task SignOut(string accessToken, CancellationToken ct);
    Task<HttpResponseMessage> Open(Artifact file, long offset, CancellationToken ct);
}
