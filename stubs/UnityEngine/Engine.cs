// Stand-in for the Unity player loop: the live objects, the messages Unity sends to MonoBehaviours
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnLevelWasLoaded),
// coroutines and Invoke, Instantiate's cloning, deferred Destroy, and [RuntimeInitializeOnLoadMethod]; a project
// behaviour's serialized arrays and lists start empty, as Unity's serializer leaves them.
// A host program (or a test) calls Engine.Initialize once, then Engine.Frame for each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static float fixedAccumulator;
        internal static Action<float> AutoSimulate;
        internal static Action<List<MonoBehaviour>> GUIPass;
        internal static Action FrameEnded;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies, BeforeSceneLoad first, and makes scene 0 active.</summary>
        public static void Initialize(params Assembly[] assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => new { m, a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() }).Where(x => x.a != null).ToList();
            foreach (var x in found.Where(x => x.a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad)) Invoke(x.m);
            SceneManager.LoadFirstScene();
            foreach (var x in found.Where(x => x.a.loadType != RuntimeInitializeLoadType.BeforeSceneLoad)) Invoke(x.m);
            startupObjects.AddRange(Objects);
        }
        static readonly List<GameObject> startupObjects = new List<GameObject>();
        static void Invoke(MethodInfo m)
        {
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Frame(float deltaTime)
        {
            DestroyDue(); // destroyed outside a frame (a test's own calls): gone before the frame, as at the end of one
            Time.BeginFrame(deltaTime);
            fixedAccumulator += deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Live()) if (mb.started) Send(mb, "FixedUpdate");
                if (Physics.autoSimulation) AutoSimulate?.Invoke(Time.fixedDeltaTime);
            }
            foreach (MonoBehaviour mb in Live()) if (!mb.started) { mb.started = true; Send(mb, "Start"); }
            // A behaviour made during this frame's Starts or Updates gets its Start (and first Update) next frame, as in Unity
            foreach (MonoBehaviour mb in Live()) if (mb.started) Send(mb, "Update");
            foreach (MonoBehaviour mb in AllBehaviours().Where(b => b && b.gameObject.activeInHierarchy))
            {
                RunInvokes(mb);
                foreach (Coroutine c in mb.coroutines.ToArray()) c.Step();
            }
            foreach (MonoBehaviour mb in Live()) if (mb.started) Send(mb, "LateUpdate");
            GUIPass?.Invoke(Live().ToList());
            EndOfFrame();
            FrameEnded?.Invoke();
        }

        static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.invokes.ToArray())
            {
                if (Time.time < inv.Value[0]) continue;
                if (inv.Value[1] < 0f) mb.invokes.Remove(inv); else inv.Value[0] += Mathf.Max(inv.Value[1], 1E-4f);
                Send(mb, inv.Key);
            }
        }

        internal static IEnumerable<MonoBehaviour> AllBehaviours()
        {
            return Objects.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>();
        }
        static IEnumerable<MonoBehaviour> Live()
        {
            return AllBehaviours().Where(b => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy).ToArray();
        }

        internal static void EndOfFrame()
        {
            DestroyDue();
            SceneManager.ApplyPendingLoad();
        }

        static void DestroyDue()
        {
            var due = pendingDestroy.Where(p => p.Value <= Time.time).ToList();
            foreach (var p in due) { pendingDestroy.Remove(p); if (p.Key) DestroyNow(p.Key); }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            string key = type.FullName + "::" + name;
            if (methods.TryGetValue(key, out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
            methods[key] = m;
            return m;
        }

        /// <summary>Sends a Unity message to one behaviour, as the engine does; exceptions are logged.</summary>
        public static void Send(MonoBehaviour mb, string name, object arg = null)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (r is IEnumerator e) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            if (type == typeof(RectTransform)) return RectTransform.Replace(go);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectValue = go;
            if (c is MonoBehaviour && type.Assembly != typeof(Object).Assembly) FillSerializedCollections(c);
            go.components.Add(c);
            return c;
        }

        // As Unity's serializer does, a project behaviour's serialized arrays and lists start empty, not null.
        static void FillSerializedCollections(Component c)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.GetValue(c) != null) continue;
                    Type ft = f.FieldType;
                    Type element = ft.IsArray ? ft.GetElementType() : ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) ? ft.GetGenericArguments()[0] : null;
                    if (element == null || !(element.IsSerializable || typeof(Object).IsAssignableFrom(element) || element.Assembly == typeof(Object).Assembly)) continue;
                    f.SetValue(c, ft.IsArray ? Array.CreateInstance(element, 0) : Activator.CreateInstance(ft));
                }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }

        static IEnumerable<GameObject> Hierarchy(GameObject go)
        {
            yield return go;
            foreach (Transform c in go.transform.children.ToArray())
                foreach (GameObject g in Hierarchy(c.gameObject)) yield return g;
        }

        internal static IEnumerable<Component> InChildren(Transform t, Type type, bool includeInactive)
        {
            return Hierarchy(t.gameObject).Where(g => includeInactive || g.activeInHierarchy || g.isAsset).SelectMany(g => g.components).Where(c => c && type.IsInstanceOfType(c));
        }

        internal static void SendEnable(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).ToList().Where(g => g.activeInHierarchy)) // inactive by its turn: not woken
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                    if (!mb.awoken) Awaken(mb); else if (mb.enabled) Send(mb, "OnEnable");
        }

        internal static void SendDisable(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).Where(g => g.activeInHierarchy).ToList())
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                var all = Hierarchy(go).ToList();
                foreach (GameObject g in all)
                    foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken && mb.enabled && g.activeInHierarchy && !mb.destroyed) Send(mb, "OnDisable");
                foreach (GameObject g in all)
                    foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                go.transform.parentValue?.children.Remove(go.transform);
                go.transform.parentValue = null;
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components) c.destroyed = true;
                    g.destroyed = true;
                    Objects.Remove(g);
                }
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnDisable");
                    if (mb.awoken) Send(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        /// <summary>Destroys every object made since Initialize and goes back to the first scene (a fresh start for a test).</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) if (go && go.transform.parent == null && !startupObjects.Contains(go)) DestroyNow(go);
            pendingDestroy.Clear();
            if (SceneManager.GetActiveScene().buildIndex != 0) SceneManager.LoadFirstScene();
        }

        /// <summary>The host's part of every scene that loads: makes the scene's own objects, awake before the level-loaded message.</summary>
        public static Action SceneObjects;

        internal static void LevelLoaded(int buildIndex)
        {
            foreach (GameObject go in Objects.Where(g => g.transform.parent == null && !g.dontDestroy).ToArray()) DestroyNow(go);
            SceneObjects?.Invoke();
            foreach (MonoBehaviour mb in Live()) Send(mb, "OnLevelWasLoaded", buildIndex);
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is Material material) return new Material(material) { name = material.name + "(Clone)" };
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            clone.dontDestroy = false;
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
                CopyFields(pair.Key, pair.Value, map);
            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, false);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (clone.activeInHierarchy)
            {
                var all = Hierarchy(clone).Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList();
                foreach (Component c in all) Awaken(c);
            }
            return original is Component oc ? map[oc] : clone;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false);
            map[src] = go;
            if (src.transform is RectTransform) RectTransform.Replace(go);
            go.activeSelfValue = src.activeSelfValue;
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            foreach (Component c in src.components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObjectValue = go;
                if (c is Behaviour b) SetEnabledSilently((Behaviour)copy, b.enabled);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.parentValue = dt;
                dt.children.Add(cc.transform);
            }
            return go;
        }

        static readonly FieldInfo enabledField = typeof(Behaviour).GetField("enabledValue", BindingFlags.Instance | BindingFlags.NonPublic);
        static void SetEnabledSilently(Behaviour b, bool value) { enabledField.SetValue(b, value); }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (t == typeof(Transform)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }
}
