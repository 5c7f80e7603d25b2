using System.IO;

namespace ServiceForgeUltimate;

public static class SettingsStore
{
    /// <summary>The ServiceForge folder under the local application data folder, read at each access.</summary>
    public static string DataDirectory=>Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"ServiceForge");
}
