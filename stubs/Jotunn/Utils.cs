// Small working replacement of Jotunn's logger (lines to standard output with their level) and
// asset utilities (PNG bytes into a texture).
using BepInEx.Logging;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.LoadImage(data);
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Jotunn's extension namespace, imported by the plug-in; none of its members is called.</summary>
    public static class GameObjectExtensions { }
}
