// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// The frame loop and object life cycle (stand-in only: Engine), plus Time, Input, Screen, Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only: drives the engine. Frame plays one frame as Unity's player loop does; Reset
    /// empties the world between runs.
    /// </summary>
    public static class Engine
    {
        internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>Types whose own fields are engine bookkeeping, never copied by Instantiate.</summary>
        static readonly Type[] Bookkeeping = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };
        /// <summary>Every live object in creation order; destroyed ones are dropped at the end of a frame.</summary>
        internal static readonly List<Object> objects = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Queue<Object> destroyQueue = new Queue<Object>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static bool inFrame, atEndOfFrame, destroyedAny;

        /// <summary>
        /// Destroys every game object (with OnDisable/OnDestroy) except the hierarchies registered
        /// with Resources, which are prefabs; other assets (scriptable objects, sprites, materials)
        /// stay, as assets do. Then starts an empty scene and resets Time and Input. Scene builders
        /// and Resources stay registered.
        /// </summary>
        public static void Reset()
        {
            HashSet<Object> prefabs = new HashSet<Object>(Resources.registry.Values.OfType<GameObject>());
            foreach (Object o in objects.ToArray()) if (o is GameObject go && !go.destroyed && go.transform.parentT == null && !prefabs.Contains(go)) DestroyNow(go);
            objects.RemoveAll(o => o.destroyed);
            coroutines.Clear();
            destroyQueue.Clear();
            destroyedAny = false;
            SceneManager.Reset();
            Time.Reset();
            Input.Reset();
            Physics.ignored.Clear();
        }

        /// <summary>
        /// One frame: a pending scene load, Time, Start, Update, coroutines, LateUpdate,
        /// Camera.onPreCull per enabled camera, the canvas mesh rebuild, end-of-frame coroutines,
        /// then the destruction queued by Object.Destroy.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            if (inFrame) throw new InvalidOperationException("Engine.Frame is already running.");
            inFrame = true;
            try
            {
                SceneManager.LoadPending();
                Time.Advance(deltaTime);
                foreach (MonoBehaviour b in Looping())
                    if (!b.started && b.live) { b.started = true; if (Send(b, Message.Start) is IEnumerator routine) StartCoroutine(b, routine); }
                foreach (MonoBehaviour b in Looping()) if (b.started && b.live) Send(b, Message.Update);
                RunCoroutines();
                foreach (MonoBehaviour b in Looping()) if (b.started && b.live) Send(b, Message.LateUpdate);
                foreach (Camera camera in objects.OfType<Camera>().ToArray())
                    if (camera.isActiveAndEnabled && Camera.onPreCull != null)
                        try { Camera.onPreCull(camera); } catch (Exception e) { Debug.LogException(e); }
                UI.Graphic.RebuildDirty();
                atEndOfFrame = true;
                RunCoroutines();
                while (destroyQueue.Count > 0) DestroyNow(destroyQueue.Dequeue());
                if (destroyedAny) { objects.RemoveAll(o => o.destroyed); destroyedAny = false; }
                Input.EndFrame();
            }
            finally { inFrame = atEndOfFrame = false; }
        }

        public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }

        static MonoBehaviour[] Looping()
        {
            return objects.OfType<MonoBehaviour>().Where(b => !b.destroyed && HasLoop(Messages(b.GetType()))).ToArray();
        }
        static bool HasLoop(MethodInfo[] m) => m[(int)Message.Start] != null || m[(int)Message.Update] != null || m[(int)Message.LateUpdate] != null;

        /// <summary>Message methods of a type, public or private, declared on it or a base class.</summary>
        static MethodInfo[] Messages(Type type)
        {
            if (messages.TryGetValue(type, out MethodInfo[] found)) return found;
            string[] names = Enum.GetNames(typeof(Message));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && t != typeof(Object) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(names[i], Declared, null, Type.EmptyTypes, null);
            return messages[type] = found;
        }

        /// <summary>
        /// Calls a message through MethodInfo.Invoke, which runs any Harmony patch on it. An
        /// exception is logged, as Unity does, and does not stop the frame.
        /// </summary>
        internal static object Send(Object target, Message message)
        {
            MethodInfo method = Messages(target.GetType())[(int)message];
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        /// <summary>Brings a behaviour in line with its object's state: Awake once active, then OnEnable or OnDisable.</summary>
        internal static void Refresh(Behaviour b)
        {
            if (b.go == null || b.destroyed) return;
            if (b is MonoBehaviour m && !b.go.activeInHierarchy) StopCoroutines(m);
            if (!b.awoken && b.go.activeInHierarchy) { b.awoken = true; Send(b, Message.Awake); }
            bool wanted = b.enabledField && !b.destroyed && b.go.activeInHierarchy;
            if (wanted && !b.live) { b.live = true; Send(b, Message.OnEnable); }
            else if (!wanted && b.live) { b.live = false; Send(b, Message.OnDisable); }
        }

        /// <summary>Refreshes every behaviour under an object whose activeInHierarchy changed.</summary>
        internal static void Propagate(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (Transform child in go.transform.children.ToArray()) if (child.go.active) Propagate(child.go);
        }

        internal static void QueueDestroy(Object o)
        {
            if (o is null || o.destroyed || o.pendingDestroy) return;
            o.pendingDestroy = true;
            destroyQueue.Enqueue(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                List<GameObject> tree = new List<GameObject>();
                Subtree(go, tree);
                if (go.activeInHierarchy) { go.active = false; Propagate(go); }
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour m) StopCoroutines(m);
                        if (c is Behaviour b && b.awoken && !b.destroyed) Send(b, Message.OnDestroy);
                    }
                go.transform.Detach();
                foreach (GameObject g in tree) { g.destroyed = true; foreach (Component c in g.components) c.destroyed = true; }
            }
            else if (o is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            else if (o is Component c)
            {
                if (c is MonoBehaviour m) StopCoroutines(m);
                if (c is Behaviour b)
                {
                    if (b.live) { b.live = false; Send(b, Message.OnDisable); }
                    if (b.awoken) Send(b, Message.OnDestroy);
                }
                c.go?.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                if (o is ScriptableObject) { Send(o, Message.OnDisable); Send(o, Message.OnDestroy); }
                o.destroyed = true;
            }
            destroyedAny = true;
        }

        static void Subtree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.children) Subtree(child.go, tree);
        }

        /// <summary>
        /// Instantiate: a game object (or a component's game object) is cloned with its hierarchy,
        /// its components' fields copied and references inside the hierarchy pointed at the copies;
        /// any other object is copied member-wise.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.go;
            if (source == null) { Object asset = original.CopyAsset(); asset.name = original.name + "(Clone)"; return asset; }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, map, true);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            if (placed) { clone.transform.position = position; clone.transform.rotation = rotation; }
            if (clone.activeInHierarchy) Propagate(clone);
            return original is Component component ? map[component] : clone;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, bool root)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform, root) { active = source.active, tag = source.tag, layer = source.layer };
            copy.transform.CopyLocal(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = copy;
                copy.components.Add(n);
                if (c is Behaviour b) ((Behaviour)n).enabledField = b.enabledField;
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform t = CloneTree(child.go, map, false).transform;
                t.parentT = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        /// <summary>Copies every instance field declared below the engine's base classes.</summary>
        internal static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && Array.IndexOf(Bookkeeping, t) < 0; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared)) f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        /// <summary>Objects are remapped into the clone; arrays, lists, dictionaries and events get copies of their own.</summary>
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Events.UnityEventBase e) return e.Copy();
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                if (array.Rank == 1 && !array.GetType().GetElementType().IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            Type type = value?.GetType();
            if (type == null || !type.IsGenericType) return value;
            if (type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in (IDictionary)value) dictionary[entry.Key] = CopyValue(entry.Value, map);
                return dictionary;
            }
            return value;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                bool ready = c.endOfFrame ? atEndOfFrame && Time.frameCount >= c.endFrame
                    : !atEndOfFrame && (c.waitFor != null ? c.waitFor.done : Time.frameCount >= c.resumeFrame && Time.time >= c.resumeTime && Time.realtimeSinceStartup >= c.resumeRealtime);
                if (ready) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs a coroutine to its next wait. A nested IEnumerator runs to completion first.</summary>
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) c.done = true; continue; }
                c.waitFor = null; c.endOfFrame = false;
                c.resumeFrame = Time.frameCount + 1;
                c.resumeTime = c.resumeRealtime = float.NegativeInfinity;
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine other: c.waitFor = other; return;
                    case WaitForSeconds wait: c.resumeTime = Time.time + wait.seconds; return;
                    case WaitForSecondsRealtime wait: c.resumeRealtime = Time.realtimeSinceStartup + wait.seconds; return;
                    case WaitForEndOfFrame _: c.endOfFrame = true; c.endFrame = inFrame && !atEndOfFrame ? Time.frameCount : Time.frameCount + 1; return;
                    default: return;
                }
            }
        }
    }

    public class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>Simulated: the sum of the frames' unscaled time, so runs are repeatable.</summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = .02f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            unscaledTime += dt; time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1; fixedDeltaTime = .02f; }
    }

    public class Input
    {
        static Vector3 mouse;
        static Vector2 scroll;
        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta => scroll;
        /// <summary>Stand-in only: where the pointer is, in screen pixels.</summary>
        public static void SetMousePosition(Vector3 position) => mouse = position;
        /// <summary>Stand-in only: the wheel movement of the next frame (cleared when that frame ends).</summary>
        public static void SetScrollDelta(Vector2 delta) => scroll = delta;
        internal static void EndFrame() => scroll = Vector2.zero;
        internal static void Reset() { mouse = Vector3.zero; scroll = Vector2.zero; }
    }

    public class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Application
    {
        /// <summary>TABS_TFT_DATA, or a folder under the system's temporary path.</summary>
        public static string persistentDataPath
        {
            get { string path = Environment.GetEnvironmentVariable("TABS_TFT_DATA"); return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "tabs-tft-data") : path; }
        }
        /// <summary>There is no player to close; the request is only logged.</summary>
        public static void Quit() => Debug.Log("Application.Quit");
    }

    public class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Exception] " + exception);
    }
}
