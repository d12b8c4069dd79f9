using System.Text.Json.Serialization;

namespace Ixlador.Launcher.Services;

internal sealed class LauncherConfig
{
    public String ApiBase { get; set; } = "https://download.example/";
    public String Discord { get; set; } = "https://discord.gg/example";
    public String GameServer { get; set; } = "203.0.113.10:7787";

    /// <summary>
    /// Keys match case-insensitively, so "Website" and "website" name the same link.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<String, String> Links { get; set; } =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["website"] = "https://site.example/download"
        };
}
