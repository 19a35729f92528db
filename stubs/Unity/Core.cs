// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Objects, game objects, components and behaviours, scriptable objects, resources and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed, pendingDestroy;
        string objectName = "";

        public Object() { Engine.objects.Add(this); }

        public string name
        {
            get { return this is Component c && c.go != null ? c.go.name : objectName; }
            set { if (this is Component c && c.go != null) c.go.name = value; else objectName = value; }
        }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Deferred to the end of the current frame (or of the next one when called between frames).</summary>
        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);
        public static void DontDestroyOnLoad(Object target) => SceneManager.Persist(target);
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>Live objects of the type; components only on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.OfType<T>().Where(o => !o.destroyed && !(o is GameObject g && !g.activeInHierarchy) && !(o is Component c && (c.go == null || !c.go.activeInHierarchy))).ToArray();

        /// <summary>Instantiate of an asset: a member-wise copy with a new identity.</summary>
        internal Object CopyAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++nextId; copy.destroyed = copy.pendingDestroy = false;
            Engine.objects.Add(copy);
            Engine.CopyFields(this, copy, null);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData scene;
        internal bool active = true;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any integer is kept as the layer here, while Unity takes only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, true)
        {
            foreach (Type type in components) AddComponent(type);
        }
        internal GameObject(string name, bool rect, bool root)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.go = this;
            components.Add(transform);
            if (root) SceneManager.AddRoot(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.Propagate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform)) ToRectTransform();
                return transform;
            }
            // Graphics and canvases live on rect transforms, as Unity's RequireComponent makes them.
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) ToRectTransform();
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.go = this;
            components.Add(component);
            if (component is Behaviour behaviour) Engine.Refresh(behaviour);
            return component;
        }

        void ToRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            RectTransform rect = new RectTransform { go = this, lp = old.lp, lr = old.lr, ls = old.ls, parentT = old.parentT, children = old.children };
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rect;
            else scene.roots[scene.roots.IndexOf(old)] = rect;
            foreach (Transform child in rect.children) child.parentT = rect;
            components[0] = transform = rect;
            old.destroyed = true;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            foreach (Component c in go.components) if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.children) if (includeInactive || child.go.active) Collect(child.go, includeInactive, found);
        }
        /// <summary>Skips inactive game objects unless asked to include them, as Unity does.</summary>
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) { T found = t.go.GetComponent<T>(); if (found != null) return found; }
            return default;
        }

        /// <summary>Active objects only; a name with '/' is a path down the hierarchy (a leading '/' starts at a root).</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject start in Engine.objects.OfType<GameObject>().ToArray())
            {
                if (start.destroyed || start.name != parts[0] || !start.activeInHierarchy || (name.StartsWith("/") && start.transform.parentT != null)) continue;
                Transform t = start.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.children.FirstOrDefault(c => c.name == parts[i] && c.go.active);
                if (t != null) return t.go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true, awoken, started, live;
        public bool enabled
        {
            get => enabledField;
            set { if (enabledField == value) return; enabledField = value; Engine.Refresh(this); }
        }
        /// <summary>True between OnEnable and OnDisable.</summary>
        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(instance, Engine.Message.Awake);
            Engine.Send(instance, Engine.Message.OnEnable);
            return instance;
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();
        /// <summary>Stand-in only: makes an asset loadable by Resources.Load under a path.</summary>
        public static void Register(string path, Object asset) => registry[path] = asset;
        /// <summary>
        /// Only assets given to Register are found, keyed by the exact path string, while Unity
        /// loads assets from the project's Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => registry.TryGetValue(path, out Object asset) && asset != null ? asset as T : null;
        /// <summary>Every live object, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.objects.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal int resumeFrame, endFrame;
        internal float resumeTime, resumeRealtime;
        internal Coroutine waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
