// The plug-in's start, loaded by BepInEx: it binds the settings, patches the game, creates the overlay and the
// downed manager, drives them every frame and draws the debug console.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterPlayerDistance
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "BetterPlayerDistance";
        public const string PluginName = "BetterPlayerDistance";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        public static OverlayManager Overlay;

        private Harmony _harmony;
        private DownedManager _downed;
        private bool _showConsole;
        private Rect _consoleRect = new Rect(20f, 20f, 260f, 280f);
        private readonly List<GameObject> _fakes = new List<GameObject>();

        /// <summary>Logged only while Enable Debug Tools is on, so a normal start prints just the load line.</summary>
        public static void LogDebug(string message)
        {
            if (Configuration.DebugMode != null && Configuration.DebugMode.Value)
                Log.LogInfo(message);
        }

        private void Awake()
        {
            Log = Logger;
            Configuration.Initialize(Config);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Overlay = new OverlayManager();
            _downed = new DownedManager();
            DeathTimerSync.Register();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>Runs once every plug-in is loaded: hooks TimeTheme before the first night, not at the first label.</summary>
        private void Start()
        {
            _ = ThemeBridge.Installed;
        }

        private void Update()
        {
            // Null when Awake stopped early, for example on a config that failed to migrate.
            if (Overlay == null) return;
            Overlay.UpdateInput();
            DeathTimerSync.Tick();
            if (Configuration.DebugMode.Value && Input.GetKeyDown(Configuration.DebugMenuKey.Value))
                _showConsole = !_showConsole;
        }

        private void LateUpdate()
        {
            if (Overlay == null) return;
            Overlay.LateUpdate();
            _downed.LateUpdate();
        }

        private void OnDestroy()
        {
            DeathTimerSync.Unregister();
            Overlay?.Dispose();
            _downed?.Dispose();
            _harmony?.UnpatchAll(_harmony.Id);
            Overlay = null;
        }

        private void OnGUI()
        {
            if (!_showConsole || !Configuration.DebugMode.Value) return;
            _consoleRect = GUILayout.Window(GetInstanceID(), _consoleRect, DrawConsole, "BetterPlayerDistance Debug");
        }

        private void DrawConsole(int id)
        {
            GUILayout.Label($"Labels: {Overlay.ActiveCount}");
            GUILayout.Label($"Font: {Overlay.CurrentFontName}");
            GUILayout.Label($"Vanilla slots: {VanillaNames.ResolvedSlotCount}");
            if (GUILayout.Button("Spawn fake player")) SpawnFake();
            if (GUILayout.Button("Toggle fake crown")) Overlay.ToggleFakeHostCrown();
            if (GUILayout.Button("Previous font")) Overlay.CycleFont(-1);
            if (GUILayout.Button("Next font")) Overlay.CycleFont(1);
            if (GUILayout.Button("Mark fakes dead")) _downed.MarkAllFakeTargetsDead();
            if (GUILayout.Button("Clear fakes")) ClearFakes();
            GUI.DragWindow();
        }

        /// <summary>A stand-in player 5 units in front of the camera, with a label and a downed countdown.</summary>
        private void SpawnFake()
        {
            Camera cam = CameraCache.Current;
            if (cam == null) return;
            var fake = new GameObject("Fake " + (_fakes.Count + 1));
            fake.transform.position = cam.transform.position + cam.transform.forward * 5f;
            _fakes.Add(fake);
            Overlay.RegisterFakeTarget(fake, fake.name);
            _downed.RegisterFakeTarget(fake, fake.transform, fake.name, Color.HSVToRGB(_fakes.Count * 0.27f % 1f, 0.75f, 1f));
        }

        private void ClearFakes()
        {
            _downed.ClearFakeTargets();
            foreach (GameObject fake in _fakes)
            {
                Overlay.UnregisterTarget(fake);
                Destroy(fake);
            }
            _fakes.Clear();
        }
    }

    /// <summary>
    /// Players who join after the first scan get labels when their character starts, and lose them when it is
    /// destroyed.
    /// </summary>
    [HarmonyPatch(typeof(Character))]
    internal static class CharacterPatches
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(Character __instance) => Plugin.Overlay?.RegisterCharacter(__instance);

        [HarmonyPatch("OnDestroy")]
        [HarmonyPrefix]
        private static void OnDestroy_Prefix(Character __instance) => Plugin.Overlay?.UnregisterCharacter(__instance.gameObject);
    }
}
