// Stand-in for Unity's player loop and engine services (UnityEngine, UnityEngine.SceneManagement): Time, Screen,
// Input and KeyCode, Camera projection, scene loading, and the EngineLoop frame driver the host and tests call.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);

        /// <summary>Stand-in extra: a press or release; its GetKeyDown/GetKeyUp edge holds during the next frame only.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && _held.Add(key)) _pendingDown.Add(key);
            else if (!down && _held.Remove(key)) _pendingUp.Add(key);
        }

        internal static void BeginFrame()
        {
            _down.UnionWith(_pendingDown);
            _up.UnionWith(_pendingUp);
            _pendingDown.Clear();
            _pendingUp.Clear();
        }

        internal static void EndFrame()
        {
            _down.Clear();
            _up.Clear();
        }

        internal static void Reset()
        {
            _held.Clear();
            _pendingDown.Clear();
            _pendingUp.Clear();
            EndFrame();
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first active, enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>Viewport point (0..1 across the screen) with z the depth along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 d = Quaternion.Inverse(t.rotation) * (position - t.position);
            // Dividing by a negative depth mirrors points behind the camera, as Unity's projection does.
            float z = Mathf.Abs(d.z) < 1e-6f ? (d.z < 0f ? -1e-6f : 1e-6f) : d.z;
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = d.x / (z * tanHalf * aspect);
            float ny = d.y / (z * tanHalf);
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, d.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    /// <summary>Stand-in extra: drives frames of the player loop for the host and the tests.</summary>
    public static class EngineLoop
    {
        private static List<string> _guiLines = new List<string>();

        /// <summary>From the last OnGUI pass: labels, buttons as "[text]", window titles as "== title ==".</summary>
        public static IReadOnlyList<string> GuiLines => _guiLines;

        /// <summary>GUILayout.Button(text) answers true in the next frame's OnGUI pass.</summary>
        public static void Click(string text) => GUILayout.PendingClicks.Add(text);

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.BeginFrame();
            GUILayout.BeginFrame();

            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.Alive && !mb._started && mb.isActiveAndEnabled)
                {
                    mb._started = true;
                    Lifecycle.Call(mb, "Start");
                }
            }
            Run("Update");
            Run("LateUpdate");

            foreach (Object o in World.Snapshot())
                if (o is TMPro.TMP_Text text && text.Alive && text.havePropertiesChanged && text.isActiveAndEnabled)
                    text.ForceMeshUpdate();
            Canvas.RaiseWillRender();

            var lines = new List<string>();
            GUILayout.Lines = lines;
            Run("OnGUI");
            GUILayout.Lines = null;
            _guiLines = lines;

            Input.EndFrame();
            GUILayout.EndFrame();
        }

        /// <summary>Frames of 1/60 s: Mathf.RoundToInt(seconds * 60) of them.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds * 60f);
            for (int i = 0; i < frames; i++) Frame(1f / 60f);
        }

        /// <summary>Destroys every object and clears time, input, GUI, the static events and the scene hook.</summary>
        public static void Reset()
        {
            World.DestroyAll();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Input.Reset();
            GUILayout.PendingClicks.Clear();
            GUILayout.EndFrame();
            _guiLines = new List<string>();
            Canvas.ClearWillRender();
            SceneManager.ResetState();
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in World.Snapshot())
                if (o is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        // Only started behaviours get Update, LateUpdate and OnGUI; ones made during the frame wait for their Start.
        private static void Run(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (mb._started && mb.isActiveAndEnabled) Lifecycle.Call(mb, message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene("");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in hook, set by the game stand-in: builds the named scene's objects.</summary>
        public static Action<string> BuildScene;

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, builds the new scene, raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
                if (go.transform.parent == null && !go._keepOnLoad) Object.Destroy(go);
            _active = new Scene(sceneName);
            BuildScene?.Invoke(sceneName);
            if (sceneLoaded == null) return;
            foreach (Delegate handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    ((Action<Scene, LoadSceneMode>)handler)(_active, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        internal static void ResetState()
        {
            sceneLoaded = null;
            BuildScene = null;
            _active = new Scene("");
        }
    }
}
