using System.IO;

namespace Ixlador.Launcher.Services;

internal sealed class UserSettings
{
    public Boolean PickedFolder { get; set; }

    /// <summary>
    /// Defaults to a per-user folder under local application data; PickedFolder records whether the
    /// user chose another.
    /// </summary>
    public String InstallRoot { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixlador Launcher",
            "Game");

    public Boolean AutoUpdate { get; set; } = true;
    public Boolean AutoUpdateLauncher { get; set; } = true;
    public Boolean CloseOnPlay { get; set; }
    /// <summary>
    /// Zero when unset; how zero is treated is left to the code that reads it.
    /// </summary>
    public Int32 LimitMb { get; set; }
    public String Language { get; set; } = "de";
}
