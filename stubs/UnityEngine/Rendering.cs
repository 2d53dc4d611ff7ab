// Stand-in of the Unity engine: meshes, renderers, materials, shaders, textures, lights, cameras and screen capture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum TextAlignment { Left = 0, Center = 1 }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], normalValues = new Vector3[0];
        Vector2[] uvValues = new Vector2[0];
        Matrix4x4[] bindPoseValues = new Matrix4x4[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; private set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => positions.Length;
        /// <summary>
        /// Always 0 in this stub, so SetBlendShapeWeight never stores a weight; Unity reports the
        /// mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public Vector3[] normals => (Vector3[])normalValues.Clone();
        public Vector2[] uv => (Vector2[])uvValues.Clone();
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindPoseValues.Clone(); set => bindPoseValues = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set
            {
                positions = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                if (normalValues.Length > 0) Array.Resize(ref normalValues, positions.Length);
                if (uvValues.Length > 0) Array.Resize(ref uvValues, positions.Length);
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                var indices = value ?? new int[0];
                // Indices that do not make whole triangles, or that point past the vertices, are
                // ignored silently and leave the mesh as it was; Unity logs an error for them.
                if (!Valid(indices)) return;
                subMeshes.Clear();
                subMeshes.Add((int[])indices.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) return;
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) { if (inNormals != null && inNormals.Count == positions.Length) normalValues = inNormals.ToArray(); }
        /// <summary>
        /// Only UV channel 0 is stored and other channels are dropped, while Unity keeps channels 0
        /// to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0 && uvs != null && uvs.Count == positions.Length) uvValues = uvs.ToArray(); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (triangles == null || submesh < 0 || submesh >= subMeshes.Count) return;
            var indices = triangles.Select(i => i + baseVertex).ToArray();
            if (!Valid(indices)) return;
            subMeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subMeshes.Count ? (int[])subMeshes[submesh].Clone() : new int[0];

        bool Valid(int[] indices) => indices.Length % 3 == 0 && indices.All(i => i >= 0 && i < positions.Length);

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var result = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) result.Encapsulate(p);
            bounds = result;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (var indices in subMeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = positions[indices[i]], b = positions[indices[i + 1]], c = positions[indices[i + 2]];
                    var face = Vector3.Cross(b - a, c - a);
                    for (int k = 0; k < 3; k++) sums[indices[i + k]] += face;
                }
            normalValues = sums.Select(n => n.sqrMagnitude > 0f ? n.normalized : Vector3.zero).ToArray();
        }

        internal void CopyFrom(Mesh source, Matrix4x4 pointMatrix)
        {
            var normalMatrix = pointMatrix.inverse.transpose;
            positions = source.positions.Select(pointMatrix.MultiplyPoint3x4).ToArray();
            normalValues = source.normalValues.Select(n => normalMatrix.MultiplyVector(n).normalized).ToArray();
            uvValues = (Vector2[])source.uvValues.Clone();
            bindPoseValues = new Matrix4x4[0];
            indexFormat = source.indexFormat;
            subMeshes.Clear();
            subMeshes.AddRange(source.subMeshes.Select(s => (int[])s.Clone()));
            RecalculateBounds();
        }

        // A unit cube centred at the origin: four vertices per face, outward normals, clockwise front faces.
        internal static Mesh CreateBox()
        {
            var p = new List<Vector3>(); var n = new List<Vector3>(); var uvs = new List<Vector2>(); var t = new List<int>();
            foreach (var normal in new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward })
            {
                var u = Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
                var v = Vector3.Cross(u, normal);
                int start = p.Count;
                p.Add((normal - u - v) * 0.5f); p.Add((normal - u + v) * 0.5f); p.Add((normal + u + v) * 0.5f); p.Add((normal + u - v) * 0.5f);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(0f, 1f)); uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(1f, 0f));
                for (int i = 0; i < 4; i++) n.Add(normal);
                t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(p); mesh.SetNormals(n); mesh.SetUVs(0, uvs); mesh.SetTriangles(t, 0);
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        internal MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties?.Copy();

        public Bounds bounds => WorldBounds();

        // The mesh's local bounds through the matrix that places it in the world (an empty box at the position without a mesh).
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static Bounds Transformed(Bounds local, Matrix4x4 matrix)
        {
            Bounds result = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var point = matrix.MultiplyPoint3x4(corner);
                if (i == 0) result = new Bounds(point, Vector3.zero); else result.Encapsulate(point);
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? Transformed(mesh.bounds, transform.localToWorldMatrix) : base.WorldBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneValues = new Transform[0];
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get => (Transform[])boneValues.Clone(); set => boneValues = value == null ? new Transform[0] : (Transform[])value.Clone(); }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh && index >= 0 && index < sharedMesh.blendShapeCount) blendWeights[index] = value;
        }

        // Every vertex follows bone 0 through its bind pose (the renderer's own transform when there is no bone).
        Matrix4x4 SkinToWorld()
        {
            var poses = sharedMesh.bindposes;
            return boneValues.Length > 0 && boneValues[0] && poses.Length > 0
                ? boneValues[0].localToWorldMatrix * poses[0]
                : transform.localToWorldMatrix;
        }

        /// <summary>
        /// Unity skins each vertex by its bone weights and applies blend shapes. Here the whole
        /// mesh is moved by one matrix into this renderer's local space, and the result gets no
        /// bind poses.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (!sharedMesh) return;
            mesh.CopyFrom(sharedMesh, transform.worldToLocalMatrix * SkinToWorld());
        }

        internal override Bounds WorldBounds() => sharedMesh ? Transformed(sharedMesh.bounds, SkinToWorld()) : base.WorldBounds();
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }

        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
        public void SetPositions(Vector3[] positions)
        {
            if (positions != null) Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }

        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return base.WorldBounds();
            var matrix = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var result = new Bounds(matrix.MultiplyPoint3x4(points[0]), Vector3.zero);
            foreach (var p in points) result.Encapsulate(matrix.MultiplyPoint3x4(p));
            return result;
        }
    }

    public class Collider : Component { }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly string[] builtIn = { "_Color", "_MainTex", "_Cutoff", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap", "_BumpMap" };
        static readonly string[] universal = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Cutoff", "_Surface", "_Blend", "_Cull" };
        static readonly string[] universalLit = { "_Metallic", "_Smoothness", "_EmissionColor", "_EmissionMap", "_BumpMap" };

        internal readonly HashSet<string> properties;

        Shader(string name)
        {
            this.name = name;
            var known = name == "Standard" ? builtIn
                : name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal) ? (name.EndsWith("/Lit", StringComparison.Ordinal) ? universal.Concat(universalLit) : universal)
                : Enumerable.Empty<string>();
            properties = new HashSet<string>(known);
        }

        /// <summary>
        /// Fixed at true, where Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (found)
            {
                // An unknown name still yields a shader, cached per name, with no known
                // properties; Unity's Shader.Find returns null for a shader it cannot find.
                if (!found.TryGetValue(name, out var shader) || !shader) found[name] = shader = new Shader(name);
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out var id)) ids[name ?? ""] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses);
        }

        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Also true for any property set on this material, where Unity answers from the shader's
        /// declared properties alone.
        /// </summary>
        public bool HasProperty(string name) => shader.properties.Contains(name) || values.ContainsKey(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        // An unset colour reads as the shader's default: white for the main colour, black otherwise.
        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c
            : name == "_Color" || name == "_BaseColor" ? Color.white : Color.black;
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in values) copy.values[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class Texture : Object
    {
        internal Texture(int width, int height) { this.width = width; this.height = height; }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        internal Texture2D(int width, int height) : base(width, height) { }

        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public class RenderTexture : Texture
    {
        internal readonly int depth;
        internal readonly RenderTextureFormat format;
        internal bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
            this.depth = depth; this.format = format;
        }

        /// <summary>
        /// Only flags the texture as created; it holds no pixel storage, so nothing is ever drawn
        /// into it.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        internal float pixelsPerUnit;
        internal Vector4 border;

        Sprite() { }

        /// <summary>
        /// extrude and meshType are ignored, and no sprite mesh is built as Unity builds one.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Font : Object { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        float? aspectValue;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public RenderTexture targetTexture { get; set; }

        int PixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture ? targetTexture.height : Screen.height;

        // Set explicitly, or the target's (texture's, else the screen's) width over height.
        public float aspect { get => aspectValue ?? PixelWidth / (float)Math.Max(1, PixelHeight); set => aspectValue = value; }

        /// <summary>
        /// Takes the first active, enabled camera among live objects and ignores tags, where Unity
        /// returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => PlayerLoop.All.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);

        // Pixels from the bottom-left of the target; z is the distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var offset = position - transform.position;
            float x = Vector3.Dot(offset, transform.right), y = Vector3.Dot(offset, transform.up), z = Vector3.Dot(offset, transform.forward);
            // Built from the camera's axes rather than a projection matrix, with no viewport rect
            // applied. For example, a point 10 units ahead at fieldOfView 60 gives halfHeight 10 ×
            // tan 30° ≈ 5.77, so a point 5.77 up gives ny = 1 and lands at y = 720 on the screen.
            float halfHeight = orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float nx = x / (halfHeight * aspect), ny = y / halfHeight;
            return new Vector3((0.5f + 0.5f * nx) * PixelWidth, (0.5f + 0.5f * ny) * PixelHeight, z);
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public static class Graphics
    {
        // Nothing is drawn: the stand-in has no renderer.
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
    }

    public static class ScreenCapture
    {
        static uint[] crcTable;

        // Writes a blank (black) RGB PNG of superSize times the screen size, as the stand-in renders nothing.
        public static void CaptureScreenshot(string filename, int superSize)
        {
            // The file is written at once, within this call, where Unity writes it at the end of
            // the frame.
            int scale = Math.Max(1, superSize), width = Screen.width * scale, height = Screen.height * scale;
            var folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2;
            using var file = File.Create(filename);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", new byte[0]);
        }

        static void Chunk(Stream output, string type, byte[] data)
        {
            var typed = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) typed[i] = (byte)type[i];
            Array.Copy(data, 0, typed, 4, data.Length);
            var number = new byte[4];
            BigEndian(number, 0, (uint)data.Length); output.Write(number);
            output.Write(typed);
            BigEndian(number, 0, Crc(typed)); output.Write(number);
        }

        static void BigEndian(byte[] buffer, int offset, uint value)
        {
            for (int i = 0; i < 4; i++) buffer[offset + i] = (byte)(value >> (24 - 8 * i));
        }

        static uint Crc(byte[] data)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
