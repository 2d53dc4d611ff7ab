// Stand-in of the Unity engine: Resources, reading the placeholder art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        sealed class Node
        {
            public string name { get; set; }
            public float[] position { get; set; }
            public float[] euler { get; set; }
            public float[] scale { get; set; }
            public string[] components { get; set; }
            public string material { get; set; }
            public Node[] children { get; set; }
            public Clip[] clips { get; set; }
            internal Mesh mesh;
            internal Material shared;
        }

        sealed class Clip
        {
            public string name { get; set; }
            public float length { get; set; }
        }

        sealed class Prefab
        {
            public GameObject asset;
            public AnimationClip[] clips;
        }

        static readonly Dictionary<string, Prefab> prefabs = new Dictionary<string, Prefab>();
        static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            // Only GameObject prefabs load, and so do requests typed as a base of GameObject; any
            // other asset type gives null here, where Unity would also load textures, audio clips
            // and other assets.
            if (!typeof(T).IsAssignableFrom(typeof(GameObject))) return null;
            return Prefabbed(path)?.asset as T;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            // Only animation clips are gathered here, from the prefabs found under the folder; any
            // other type gives an empty array, where Unity returns every asset of that type in the
            // folder.
            if (typeof(T) != typeof(AnimationClip)) return new T[0];
            var folder = Path.Combine(Root, path ?? "");
            var files = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => Path.GetRelativePath(Root, f)[..^5].Replace(Path.DirectorySeparatorChar, '/'))
                : new[] { path };
            return files.Select(Prefabbed).Where(p => p != null).SelectMany(p => p.clips).Cast<T>().ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only fonts come back here, one per name, made on first request; every other built-in
            // type gives null.
            if (typeof(T) != typeof(Font)) return null;
            lock (builtins)
            {
                if (!builtins.TryGetValue(path ?? "", out var font)) builtins[path ?? ""] = font = new Font { name = path ?? "" };
                return (T)font;
            }
        }

        static Prefab Prefabbed(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (prefabs)
            {
                if (prefabs.TryGetValue(path, out var known)) return known;
                var file = Path.Combine(Root, path + ".json");
                Prefab prefab = null;
                if (File.Exists(file))
                {
                    var node = JsonSerializer.Deserialize<Node>(File.ReadAllText(file));
                    prefab = new Prefab
                    {
                        asset = Build(node, true),
                        clips = (node.clips ?? new Clip[0]).Select(c => new AnimationClip { name = c.name ?? "", length = c.length }).ToArray()
                    };
                    prefab.asset.prefabBuilder = () => Build(node, false);
                }
                return prefabs[path] = prefab;
            }
        }

        // Builds the node tree; the first (asset) build makes each node's mesh and material, and
        // every scene copy shares them, as instances of a Unity prefab share its assets.
        static GameObject Build(Node root, bool asset)
        {
            var skins = new List<(Node, SkinnedMeshRenderer)>();
            var top = Build(root, null, asset, skins);
            var all = top.GetComponentsInChildren<Transform>(true);
            foreach (var (node, skin) in skins)
            {
                var bones = all.Where(t => t != top.transform && t != skin.transform).ToArray();
                skin.bones = bones;
                if (asset)
                {
                    node.mesh ??= Box(node.name);
                    node.mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray();
                }
                skin.sharedMesh = node.mesh;
            }
            return top;
        }

        static GameObject Build(Node node, Transform parent, bool asset, List<(Node, SkinnedMeshRenderer)> skins)
        {
            var go = new GameObject(node.name ?? "") { isAsset = asset };
            var transform = go.transform;
            if (parent != null) transform.SetParent(parent, false);
            if (node.position != null) transform.localPosition = Vector(node.position);
            if (node.euler != null) transform.localRotation = Quaternion.Euler(Vector(node.euler));
            if (node.scale != null) transform.localScale = Vector(node.scale);
            foreach (var component in node.components ?? new string[0])
                switch (component)
                {
                    case "MeshFilter": go.AddComponent<MeshFilter>().sharedMesh = node.mesh ??= Box(node.name); break;
                    case "MeshRenderer": go.AddComponent<MeshRenderer>().sharedMaterial = Plain(node); break;
                    case "SkinnedMeshRenderer":
                        var skin = go.AddComponent<SkinnedMeshRenderer>();
                        skin.sharedMaterial = Plain(node);
                        skins.Add((node, skin));
                        break;
                    case "Animator": go.AddComponent<Animator>(); break;
                    default: throw new FormatException("Unknown placeholder component: " + component);
                }
            foreach (var child in node.children ?? new Node[0]) Build(child, transform, asset, skins);
            return go;
        }

        static Mesh Box(string name)
        {
            var mesh = Mesh.CreateBox();
            mesh.name = name ?? "";
            return mesh;
        }

        static Material Plain(Node node) => node.shared ??= new Material(Shader.Find("Standard")) { name = node.material ?? node.name ?? "" };

        static Vector3 Vector(float[] v) => new Vector3(v.Length > 0 ? v[0] : 0f, v.Length > 1 ? v[1] : 0f, v.Length > 2 ? v[2] : 0f);
    }
}
