// Stand-in for the rest of UnityEngine that the plug-in and the game stand-in touch, written
// for this project: Time, Input (key state the host sets for one frame), Cursor, Debug,
// Physics (flat ground at height 0), scenes, and the types that only render, which keep
// their values and do nothing more.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// Fixed at one sixtieth of a second here, unlike Unity, where deltaTime is the measured
        /// length of the last frame.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }

        internal static void BeginFrame()
        {
            frameCount++;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Key and mouse state. The host sets it for one frame with PressForFrame and MoveMouseForFrame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _pendingKeys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _frameKeys = new HashSet<KeyCode>();
        private static Vector2 _pendingMouse;
        private static Vector2 _frameMouse;

        public static bool GetKey(KeyCode key)
        {
            return _frameKeys.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            // Same as GetKey here, so a key set for two frames running reads as pressed in both,
            // unlike Unity, where GetKeyDown is true only in the frame the key goes down.
            return _frameKeys.Contains(key);
        }

        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X")
                return _frameMouse.x;
            if (axisName == "Mouse Y")
                return _frameMouse.y;
            // Other axis names give 0 here, where Unity reads the axes set up in its input
            // settings.
            return 0f;
        }

        /// <summary>Stand-in extra: the keys all go down in the next frame and are held for it.</summary>
        public static void PressForFrame(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys)
                _pendingKeys.Add(k);
        }

        /// <summary>Stand-in extra: the mouse moves by this much in the next frame.</summary>
        public static void MoveMouseForFrame(float dx, float dy)
        {
            _pendingMouse = new Vector2(dx, dy);
        }

        internal static void BeginFrame()
        {
            _frameKeys.Clear();
            _frameKeys.UnionWith(_pendingKeys);
            _pendingKeys.Clear();
            _frameMouse = _pendingMouse;
            _pendingMouse = Vector2.zero;
        }

        internal static void EndFrame()
        {
            _frameKeys.Clear();
            _frameMouse = Vector2.zero;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    /// <summary>The stand-in world is flat ground at height 0 on every layer.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            // Ignores layerMask and hits only the plane at height 0, so rays that point level or
            // up, or start below it, miss; Unity tests colliders on the masked layers.
            if (dir.y >= 0f || origin.y < 0f)
                return false;
            float distance = origin.y / -dir.y;
            if (distance > maxDistance)
                return false;
            hitInfo.point = origin + dir * distance;
            hitInfo.point.y = 0f;
            hitInfo.normal = Vector3.up;
            hitInfo.distance = distance;
            return true;
        }
    }

    public partial class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public partial class ScriptableObject : Object
    {
    }

    public partial class Texture2D : Object
    {
        private static Texture2D _white;

        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture
        {
            get { return _white ?? (_white = new Texture2D(4, 4) { name = "UnityWhite" }); }
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Pivot and pixelsPerUnit are dropped here, unlike Unity, where they set the sprite's
            // pivot and size.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
        public AdditionalCanvasShaderChannels additionalShaderChannels;

        /// <summary>The outermost canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                        top = c;
                }
                return top;
            }
        }

        /// <summary>
        /// Empty here, unlike Unity, where it updates the layout of every canvas.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    /// <summary>
    /// Scenes are built by builders that the game's stand-in registers; a single load first
    /// destroys every root object not marked DontDestroyOnLoad.
    /// </summary>
    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>(StringComparer.Ordinal);
        private static readonly List<Scene> _loaded = new List<Scene> { new Scene { name = "Startup", handle = 1 } };
        private static int _nextHandle = 2;
        private static Scene _active = _loaded[0];

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return _active;
        }

        /// <summary>Stand-in extra: the builder runs when the scene of that name loads.</summary>
        public static void RegisterScene(string sceneName, Action build)
        {
            _builders[sceneName] = build;
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Action build;
            if (sceneName == null || !_builders.TryGetValue(sceneName, out build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.All.ToArray())
                {
                    if (!go._destroyed && !go._isPrefab && go.transform.parent == null
                        && go._sceneHandle != DontDestroyOnLoadHandle)
                        EngineLoop.DestroyNow(go);
                }
                _loaded.Clear();
            }
            Scene scene = new Scene { name = sceneName, handle = _nextHandle++ };
            _loaded.Add(scene);
            if (mode == LoadSceneMode.Single)
                _active = scene;
            Scene previous = _active;
            _active = scene;
            // The builder runs and sceneLoaded fires inside this call, unlike Unity, where a
            // LoadScene call finishes loading in the next frame.
            build();
            _active = mode == LoadSceneMode.Single ? scene : previous;
            if (sceneLoaded != null)
                sceneLoaded(scene, mode);
        }

        internal static Scene GetSceneByHandle(int handle)
        {
            foreach (Scene s in _loaded)
            {
                if (s.handle == handle)
                    return s;
            }
            if (handle == DontDestroyOnLoadHandle)
                return new Scene { name = "DontDestroyOnLoad", handle = handle };
            return default(Scene);
        }
    }
}
