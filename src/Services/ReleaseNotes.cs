/*
 * Declares immutable records for news entries, release notes with feature and fix lists, and
 * profile data.
 */
using System.Net.Http;
using System.Text.Json;

namespace Ixlador.Launcher.Services;

internal sealed record News(string Date, string Title, string Description);
internal sealed record Release(string Date, string Version, string Title, string Description, string[] Features, string[] Fixes);
internal sealed record ProfileData(string Name, string Playtime, string[] Linked);
