// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Scenes: loading at the start of the next frame, scene builders, and the DontDestroyOnLoad set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal readonly int handle;
        internal readonly string name;
        internal bool loaded = true;
        internal readonly List<Transform> roots = new List<Transform>();
        internal SceneData(int handle, string name) { this.handle = handle; this.name = name; }
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && data.loaded;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active, persistent;
        static string pending;
        static int nextHandle;

        static SceneManager() { Reset(); }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in only: the code that fills a scene when it loads. An unregistered name loads an empty scene.</summary>
        public static void RegisterScene(string name, Action build) => builders[name] = build;
        /// <summary>Takes effect at the start of the next Engine.Frame.</summary>
        public static void LoadScene(string sceneName) => pending = sceneName;
        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));

        internal static void AddRoot(GameObject go) { go.scene = active; active.roots.Add(go.transform); }

        internal static void Persist(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parentT != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            if (go.scene == persistent) return;
            go.scene.roots.Remove(go.transform);
            go.scene = persistent;
            persistent.roots.Add(go.transform);
        }

        /// <summary>Unloads the loaded scenes (destroying their objects), builds the new one and raises sceneLoaded.</summary>
        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            foreach (SceneData scene in loaded)
            {
                foreach (Transform root in scene.roots.ToArray()) Engine.DestroyNow(root.gameObject);
                scene.loaded = false;
            }
            loaded.Clear();
            active = new SceneData(++nextHandle, name);
            loaded.Add(active);
            if (builders.TryGetValue(name, out Action build))
                try { build(); } catch (Exception e) { Debug.LogException(e); }
            if (sceneLoaded != null)
                foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
                    try { handler(new Scene(active), LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Reset()
        {
            foreach (SceneData scene in loaded) scene.loaded = false;
            loaded.Clear();
            pending = null;
            active = new SceneData(++nextHandle, "Untitled");
            loaded.Add(active);
            persistent = new SceneData(-1, "DontDestroyOnLoad");
        }
    }
}
