// Stand-in for the Unity engine's services: Time, Debug (to the console), PlayerPrefs (kept in a file),
// Input (keys the host was given), Application, Screen, Cursor, Resources (TextAsset from text files,
// GameObject from prefab files, blank named placeholders for art) and scenes (UnityEngine.SceneManagement).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static float levelLoadTime;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float unscaledTime { get { return time; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
        internal static void LevelLoaded() { levelLoadTime = time; }
        internal static void BeginFrame(float dt) { deltaTime = dt * timeScale; time += deltaTime; frameCount++; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static event Action<string, LogType> LogWritten;
        static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            string line = type == LogType.Log ? text : type + ": " + text;
            lock (Console.Out) Console.Out.WriteLine(line);
            LogWritten?.Invoke(text, type);
        }
        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, context); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, context); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, context); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogException(Exception e) { Write(LogType.Exception, e, null); }
        public static void LogException(Exception e, Object context) { Write(LogType.Exception, e, context); }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void Break() { }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        /// <summary>The file the preferences are kept in (the environment variable UNITY_PLAYERPREFS names another).</summary>
        public static string FilePath = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS") ?? Path.Combine(AppContext.BaseDirectory, "playerprefs.txt");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) values[Uri.UnescapeDataString(line.Substring(0, i))] = Uri.UnescapeDataString(line.Substring(i + 1));
                    }
                return values;
            }
        }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue) { return Values.TryGetValue(key, out string v) ? v : defaultValue; }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { return Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue; }
        public static void SetString(string key, string value) { Values[key] = value; }
        public static void SetInt(string key, int value) { Values[key] = value.ToString(CultureInfo.InvariantCulture); }
        public static void SetFloat(string key, float value) { Values[key] = value.ToString("R", CultureInfo.InvariantCulture); }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void DeleteAll() { Values.Clear(); }
        public static void Save()
        {
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }

    public static class Application
    {
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isQuitting { get; private set; }
        public static string dataPath { get { return AppContext.BaseDirectory; } }
        public static string persistentDataPath { get { return AppContext.BaseDirectory; } }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() { isQuitting = true; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset() : this("") { }
        public TextAsset(string text) { content = text; }
        public string text { get { return content; } }
        public byte[] bytes { get { return System.Text.Encoding.UTF8.GetBytes(content); } }
    }

    public static class Resources
    {
        /// <summary>The folder Resources.Load reads: Resources beside the program.</summary>
        public static string Root = Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (loaded.TryGetValue(key, out Object cached) && cached) return cached;
            Object result = null;
            string file = Path.Combine(Root, path);
            if ((type == typeof(GameObject) || type == typeof(Object)) && File.Exists(file + ".prefab")) result = LoadPrefab(path, file + ".prefab");
            else if (type == typeof(TextAsset) || type == typeof(Object))
            {
                string found = new[] { ".txt", ".bytes", ".json", ".csv" }.Select(e => file + e).FirstOrDefault(File.Exists);
                if (found != null) result = new TextAsset(File.ReadAllText(found)) { name = Path.GetFileName(path) };
            }
            else if (typeof(Component).IsAssignableFrom(type) && File.Exists(file + ".prefab")) result = LoadPrefab(path, file + ".prefab").GetComponent(type);
            else if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject) && !type.IsAbstract)
            {
                // Art is not shipped: a blank placeholder named after its path.
                result = (Object)Activator.CreateInstance(type, true);
                result.name = Path.GetFileName(path);
            }
            if (result != null) loaded[key] = result;
            return result;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)).Replace('\\', '/'))).Where(o => o != null).Distinct().ToArray();
        }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        // A prefab file holds one line an object: its path from the root, a colon, then its component types. An indented
        // line under an object sets one of its values, as the inspector holds them: Type.member = value, where Type is one
        // of its components (or UnityEngine.GameObject) and the member may go on into what it holds (sharedMaterial.
        // _EmissionColor sets the material's colour, main.startLifetime a particle system's). A value is a number, true or
        // false, an enum name, (x, y, z) for a vector or colour, (time, value) keys for a curve, or for an object the path
        // of one in this prefab or a Resources path. Values are set once the whole prefab is built.
        static GameObject LoadPrefab(string path, string file)
        {
            GameObject root = null, go = null;
            var values = new List<KeyValuePair<GameObject, string>>();
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (char.IsWhiteSpace(raw[0])) { values.Add(new KeyValuePair<GameObject, string>(go, line)); continue; }
                int colon = line.IndexOf(':');
                string objPath = (colon < 0 ? line : line.Substring(0, colon)).Trim();
                string[] parts = objPath.Split('/');
                if (root == null) go = root = new GameObject(parts[0], true);
                else
                {
                    Transform parent = parts.Length > 2 ? root.transform.Find(string.Join("/", parts.Skip(1).Take(parts.Length - 2))) : root.transform;
                    go = new GameObject(parts[parts.Length - 1], true);
                    go.transform.parentValue = parent;
                    parent.children.Add(go.transform);
                }
                if (colon < 0) continue;
                foreach (string typeName in line.Substring(colon + 1).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    Type t = FindType(typeName);
                    if (t == null) { Debug.LogError("Prefab " + path + ": unknown component type " + typeName); continue; }
                    if (go.GetComponent(t) == null || t == typeof(Transform)) go.AddComponent(t);
                }
            }
            foreach (var value in values) SetValue(root, value.Key, value.Value);
            if (root != null) root.name = Path.GetFileName(path);
            return root;
        }

        static void SetValue(GameObject root, GameObject go, string line)
        {
            int eq = line.IndexOf('=');
            string[] names = line.Substring(0, eq).Trim().Split('.');
            string text = line.Substring(eq + 1).Trim();
            int n = names.Length;
            Type type = null;
            while (type == null && --n > 0) type = FindType(string.Join(".", names.Take(n)));
            object target = type == typeof(GameObject) ? go : (object)go.GetComponent(type);
            for (; n < names.Length - 1; n++) target = Member(target, names[n], out _, null);
            if (target is Material material) { material.SetColor(names[n], (Color)Parse(text, typeof(Color), root)); return; }
            Member(target, names[n], out Type memberType, null);
            Member(target, names[n], out _, Parse(text, memberType, root));
        }

        // Gets a field or property of the object (public or not), or sets it when value is given.
        static object Member(object target, string name, out Type type, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo f = t.GetField(name, flags);
                PropertyInfo p = f == null ? t.GetProperty(name, flags) : null;
                if (f == null && p == null) continue;
                type = f != null ? f.FieldType : p.PropertyType;
                if (value != null) { if (f != null) f.SetValue(target, value); else p.SetValue(target, value); }
                return f != null ? f.GetValue(target) : p.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().FullName, name);
        }

        static object Parse(string text, Type type, GameObject root)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (text != root.name && !text.StartsWith(root.name + "/")) return Load(text, type);
                Transform t = text == root.name ? root.transform : root.transform.Find(text.Substring(root.name.Length + 1));
                return type == typeof(GameObject) ? t.gameObject : type == typeof(Transform) ? t : (object)t.GetComponent(type);
            }
            if (type.IsEnum) return Enum.Parse(type, text);
            MethodInfo fromNumber = type.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsPrimitive);
            if (fromNumber != null) return fromNumber.Invoke(null, new[] { Convert.ChangeType(text, fromNumber.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture) });
            object[][] groups = System.Text.RegularExpressions.Regex.Matches(text, @"\(([^)]*)\)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Value.Split(',').Select(x => (object)float.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            if (type == typeof(AnimationCurve)) return new AnimationCurve(groups.Select(g => new Keyframe((float)g[0], (float)g[1])).ToArray());
            if (groups.Length == 1) return Activator.CreateInstance(type, groups[0]);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(name);
                if (t != null) return t;
            }
            return null;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keyboard and mouse: the host presses and releases keys; a key pressed in a frame is "down" in that frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static int downFrame = -1, upFrame = -1;
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return downFrame == Time.frameCount && down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return upFrame == Time.frameCount && up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static float GetAxis(string name) { return axes.TryGetValue(name, out float v) ? v : 0f; }
        public static float GetAxisRaw(string name) { return GetAxis(name); }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { return downFrame == Time.frameCount && down.Count > 0; } }

        /// <summary>Presses a key for the coming frame (the host's keyboard).</summary>
        public static void Press(KeyCode key)
        {
            if (downFrame != Time.frameCount + 1) { down.Clear(); downFrame = Time.frameCount + 1; }
            held.Add(key); down.Add(key);
        }
        public static void Release(KeyCode key)
        {
            if (upFrame != Time.frameCount + 1) { up.Clear(); upFrame = Time.frameCount + 1; }
            held.Remove(key); up.Add(key);
        }
        public static void SetAxis(string name, float value) { axes[name] = value; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int index;
        internal string pathValue;
        public int buildIndex { get { return index; } }
        public string path { get { return pathValue ?? ""; } }
        public string name { get { return System.IO.Path.GetFileName(path); } }
        public bool IsValid() { return pathValue != null; }
        public bool isLoaded { get { return IsValid() && SceneManager.GetActiveScene().index == index; } }
        public GameObject[] GetRootGameObjects() { int i = index; return Engine.Objects.Where(g => g.transform.parent == null && g.sceneValue.index == i).ToArray(); }
        public static bool operator ==(Scene a, Scene b) { return a.index == b.index && a.pathValue == b.pathValue; }
        public static bool operator !=(Scene a, Scene b) { return !(a == b); }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return index; }
    }

    /// <summary>Scenes are not written: loading one makes it active, destroys what is not kept and sends OnLevelWasLoaded.
    /// Build indices come from BuildSettings.txt beside the program (one scene path a line).</summary>
    public static class SceneManager
    {
        static string[] build;
        static Scene active = new Scene { index = -1 };
        static Scene? pending;
        static readonly List<AsyncOperation> pendingOps = new List<AsyncOperation>();
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static string[] Build
        {
            get
            {
                if (build != null) return build;
                string file = Path.Combine(AppContext.BaseDirectory, "BuildSettings.txt");
                build = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray() : new string[0];
                return build;
            }
        }
        public static int sceneCountInBuildSettings { get { return Build.Length; } }
        public static int sceneCount { get { return 1; } }
        public static Scene GetActiveScene() { return active; }
        public static Scene GetSceneByBuildIndex(int i) { return i >= 0 && i < Build.Length ? new Scene { index = i, pathValue = Build[i] } : new Scene { index = -1 }; }
        public static Scene GetSceneByName(string name) { return GetSceneByBuildIndex(IndexOf(name)); }
        public static Scene GetSceneByPath(string path) { return GetSceneByName(path); }
        static int IndexOf(string name)
        {
            for (int i = 0; i < Build.Length; i++)
                if (Build[i] == name || Path.GetFileName(Build[i]) == name || Build[i] == name + ".unity") return i;
            return -1;
        }

        public static void LoadScene(int index) { LoadScene(index, LoadSceneMode.Single); }
        public static void LoadScene(int index, LoadSceneMode mode)
        {
            Scene s = GetSceneByBuildIndex(index);
            if (!s.IsValid()) { Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been added to the build settings."); return; }
            pending = s;
        }
        public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            int i = IndexOf(name);
            if (i < 0) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings."); return; }
            LoadScene(i, mode);
        }
        public static AsyncOperation LoadSceneAsync(string name) { return LoadSceneAsync(name, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) { LoadScene(name, mode); return Op(); }
        public static AsyncOperation LoadSceneAsync(int index) { LoadScene(index); return Op(); }
        static AsyncOperation Op() { var op = new AsyncOperation(); if (pending.HasValue) pendingOps.Add(op); else op.Complete(); return op; }

        internal static void LoadFirstScene() { if (Build.Length > 0) { pending = GetSceneByBuildIndex(0); ApplyPendingLoad(); } }

        internal static void ApplyPendingLoad()
        {
            if (!pending.HasValue) return;
            active = pending.Value;
            pending = null;
            Time.LevelLoaded();
            Engine.LevelLoaded(active.index);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            foreach (AsyncOperation op in pendingOps.ToArray()) op.Complete();
            pendingOps.Clear();
        }
    }
}
