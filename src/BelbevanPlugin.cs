using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BriviVan
{
    [BepInPlugin("PrefabBaker", "BriviVan", "0.9.0")]
    public sealed class BelbevanPlugin : BaseUnityPlugin
    {
        internal static BelbevanPlugin Instance { get; private set; }
        internal static bool VerboseDiagnostics { get; set; } = false;
        private Harmony harmony;
        private const float ProgressCooldownSeconds = 5f;
        private static float lastProgressTime = -1000f;
        internal static void ShowBakeProgress(string message)
        {
            if (Player.m_localPlayer == null) return;
            var now = Time.realtimeSinceStartup;
            if (now - lastProgressTime < ProgressCooldownSeconds) return;
            lastProgressTime = now;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"[PrefabBaker] {message}");
        }
        internal static void ShowBakeCompletion(string message)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"[PrefabBaker] {message}");
            lastProgressTime = Time.realtimeSinceStartup;
        }
        private void Awake()
        {
            Instance = this;
            harmony = new Harmony("PrefabBaker.patches");
            harmony.PatchAll(typeof(BelbevanPlugin).Assembly);
            BriviVan.Register();
            RollingPin.Register();
            Logger.LogInfo("PrefabBaker initialized.");
        }
        private void Update()
        {
            RollingPin.UpdateHighlights();
        }
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            RollingPin.Unregister();
            SnapSearch.Cleanup();
            SnapReceiver.Clear();
            if (Instance == this) Instance = null;
        }
    }
}
