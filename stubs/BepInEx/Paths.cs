// Stand-in for BepInEx's folder paths: only the config folder, which the host may set.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Where the plug-ins' .cfg files go; by default a "config" folder under the current directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}
