namespace Ixlador.Launcher.Services;

internal sealed record LauncherSnapshot(
    string ServerStatus,
    int? Players,
    string? GameVersion,
    List<News> News,
    List<Release> Updates,
    ProfileData? Profile)
{
    /// <summary>
    /// A fresh instance per access, so callers may mutate the lists without sharing state.
    /// </summary>
    internal static LauncherSnapshot Empty =>
        new("unknown", null, null, [], [], null);
}
