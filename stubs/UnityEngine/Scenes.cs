// Stand-in of the Unity engine: scenes. The start registers each scene's builder, as a build's scene list would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name => SceneManager.Info(this)?.name;
        public bool isLoaded => SceneManager.Info(this)?.loaded ?? false;
        public bool IsValid() => SceneManager.Info(this) != null;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo { internal string name; internal bool loaded = true; }
        static readonly List<SceneInfo> scenes = new List<SceneInfo>();
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static Scene active;

        internal static SceneInfo Info(Scene scene) =>
            scene.handle > 0 && scene.handle <= scenes.Count && scenes[scene.handle - 1].loaded ? scenes[scene.handle - 1] : null;

        internal static Scene activeScene
        {
            get
            {
                if (!active.IsValid()) active = CreateScene("Untitled");
                return active;
            }
        }

        // The stand-in's own: what a build's scene list holds (a name and how to build that scene's objects).
        public static void RegisterScene(string name, Action build) => builders[name] = build;

        // The stand-in's own: loads the first scene of the build and makes it the active one.
        public static void StartWith(string name)
        {
            if (!builders.ContainsKey(name)) throw new ArgumentException("No scene named " + name + " is registered.");
            var scene = Load(name);
            SetActiveScene(scene);
        }

        static Scene Load(string name)
        {
            var scene = CreateScene(name);
            var previous = active;
            active = scene;
            try { builders[name](); }
            finally { active = previous; }
            return scene;
        }

        public static Scene CreateScene(string sceneName)
        {
            scenes.Add(new SceneInfo { name = sceneName });
            return new Scene { handle = scenes.Count };
        }

        public static Scene GetSceneByName(string name)
        {
            int index = scenes.FindLastIndex(s => s.loaded && s.name == name);
            return new Scene { handle = index + 1 };
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) throw new ArgumentException("SceneManager.SetActiveScene failed; invalid scene");
            active = scene;
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!scene.IsValid()) throw new ArgumentException("Scene to move to is invalid.");
            go.ownScene = scene;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogWarning($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var info in scenes.Where(s => s.loaded).ToArray()) UnloadSceneAsync(new Scene { handle = scenes.IndexOf(info) + 1 });
            // The scene is built at once, before this call returns, where Unity loads it over
            // later frames; in Single mode it also becomes active right away.
            var scene = Load(sceneName);
            if (mode == LoadSceneMode.Single) active = scene;
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var info = Info(scene);
            // Unlike Unity, which refuses to unload the only loaded scene, this unloads it as
            // well.
            if (info == null) return null;
            foreach (var root in PlayerLoop.All.OfType<Transform>().Where(t => t.parent == null && t.gameObject.scene == scene).ToArray())
                Object.Destroy(root.gameObject);
            info.loaded = false;
            return new AsyncOperation();
        }
    }
}
