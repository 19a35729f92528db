// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Cameras, renderers, meshes, materials, textures, sprites and animators: plain data and simple math, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardOpaque, AfterForwardOpaque, BeforeForwardAlpha, AfterForwardAlpha, AfterEverything }

    /// <summary>Records its draw calls; nothing executes them.</summary>
    public class CommandBuffer
    {
        internal readonly List<(Renderer renderer, Material material, int submesh)> draws = new List<(Renderer, Material, int)>();
        public string name { get; set; } = "";
        public void Clear() => draws.Clear();
        /// <summary>
        /// The shader pass is dropped, so every recorded draw looks the same whatever pass was
        /// asked for; Unity's command buffer keeps the pass with the draw.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => draws.Add((renderer, material, submeshIndex));
        public void Release() => draws.Clear();
    }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Raised by Engine.Frame for each enabled camera, after LateUpdate.</summary>
        public static CameraCallback onPreCull;
        readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// These always give the full screen in this stub; in Unity they follow the camera's
        /// viewport rect or its target texture, so aspect can differ there.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = Engine.objects.OfType<Camera>().Where(c => !c.destroyed && c.isActiveAndEnabled).ToArray();
                // Unity's Camera.main gives null when no enabled camera is tagged MainCamera,
                // instead of falling back to another camera.
                return cameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? cameras.FirstOrDefault();
            }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.evt == evt).Select(b => b.buffer).ToArray();

        /// <summary>OpenGL-style projection, as Unity reports it.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                    return new Matrix4x4 { m00 = 1 / (orthographicSize * aspect), m11 = 1 / orthographicSize, m22 = -2 / (f - n), m23 = -(f + n) / (f - n), m33 = 1 };
                float cot = 1 / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
                return new Matrix4x4 { m00 = cot / aspect, m11 = cot, m22 = (f + n) / (n - f), m23 = 2 * f * n / (n - f), m32 = -1 };
            }
        }
        /// <summary>World to camera space, which looks down -z (the transform's scale is ignored).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Quaternion q = transform.rotation;
                Vector3 p = transform.position, r = q * Vector3.right, u = q * Vector3.up, fw = q * Vector3.forward;
                return new Matrix4x4
                {
                    m00 = r.x, m01 = r.y, m02 = r.z, m03 = -Vector3.Dot(r, p),
                    m10 = u.x, m11 = u.y, m12 = u.z, m13 = -Vector3.Dot(u, p),
                    m20 = -fw.x, m21 = -fw.y, m22 = -fw.z, m23 = Vector3.Dot(fw, p),
                    m33 = 1
                };
            }
        }
        /// <summary>Pixels from the bottom-left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Matrix4x4 projection = projectionMatrix;
            float depth = -view.z, divide = orthographic || depth == 0 ? 1 : depth;
            float x = view.x * projection.m00 / divide, y = view.y * projection.m11 / divide;
            return new Vector3((x + 1) / 2 * pixelWidth, (y + 1) / 2 * pixelHeight, depth);
        }
        /// <summary>A ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Matrix4x4 projection = projectionMatrix;
            float x = (2 * pos.x / pixelWidth - 1) / projection.m00, y = (2 * pos.y / pixelHeight - 1) / projection.m11;
            Quaternion q = transform.rotation;
            if (orthographic) return new Ray(transform.position + q * new Vector3(x, y, nearClipPlane), q * Vector3.forward);
            Vector3 direction = q * new Vector3(x, y, 1);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>The world box of the mesh shown, or a point at the object without one.</summary>
        public Bounds bounds { get { Mesh mesh = ShownMesh; return mesh == null ? new Bounds(transform.position, Vector3.zero) : Bounds.ToWorld(transform, mesh.bounds); } }
        internal virtual Mesh ShownMesh => null;
    }
    public class MeshRenderer : Renderer { internal override Mesh ShownMesh => GetComponent<MeshFilter>()?.sharedMesh; }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh ShownMesh => sharedMesh;
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        Vector4[][] uvs = new Vector4[8][];

        /// <summary>Settable in the stand-in, so a host can make unreadable (native) meshes. Unreadable meshes give empty arrays.</summary>
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertexArray.Length;
        public Bounds bounds { get; set; }
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])vertexArray.Clone() : new Vector3[0];
            set
            {
                vertexArray = (Vector3[])value.Clone();
                Bounds b = new Bounds(vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in vertexArray) b.Encapsulate(v);
                bounds = b;
            }
        }
        public Vector3[] normals { get => isReadable ? (Vector3[])normalArray.Clone() : new Vector3[0]; set => normalArray = (Vector3[])value.Clone(); }
        public int[] triangles { get => isReadable ? submeshes.SelectMany(s => s).ToArray() : new int[0]; set { submeshes = new List<int[]> { (int[])value.Clone() }; } }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1); while (submeshes.Count < value) submeshes.Add(new int[0]); }
        }
        public void SetTriangles(int[] triangles, int submesh) => submeshes[submesh] = (int[])triangles.Clone();
        public Vector2[] uv4
        {
            get => isReadable && uvs[3] != null ? uvs[3].Select(v => (Vector2)v).ToArray() : new Vector2[0];
            set => uvs[3] = value.Select(v => (Vector4)v).ToArray();
        }
        public void SetUVs(int channel, List<Vector3> uvs) => this.uvs[channel] = uvs.Select(v => (Vector4)v).ToArray();
    }

    public sealed class Shader : Object
    {
        /// <summary>Settable in the stand-in, so a host can make an unsupported shader.</summary>
        public bool isSupported { get; set; } = true;
        /// <summary>
        /// This always gives a new shader with the asked name and never null; Unity returns null
        /// for a name it cannot find and returns the same object on repeated calls.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public Shader shader { get; set; }
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        internal bool readable = true;
        /// <summary>
        /// The format and mipChain arguments are ignored, and the pixels are held only as Color32;
        /// Unity keeps the format and allocates the mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, which Unity applies after uploading the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads only a PNG header: the texture takes the image's size with transparent pixels.
        /// Anything that is not a PNG fails.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            tex.readable = !markNonReadable;
            return true;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            // The pivot, extrude and meshType arguments are dropped, so a sprite's pivot cannot be
            // read back; Unity stores them with the sprite.
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in data: the state names of each layer; the first name is the layer's default state.</summary>
        public List<string[]> layers = new List<string[]>();
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        public int shortNameHash => hash;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, int> playing = new Dictionary<int, int>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => runtimeAnimatorController == null ? 0 : runtimeAnimatorController.layers.Count;
        /// <summary>A stable 32-bit FNV-1a hash of the name.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
        string[] Layer(int index) => index >= 0 && index < layerCount ? runtimeAnimatorController.layers[index] ?? new string[0] : new string[0];
        public bool HasState(int layerIndex, int stateID) => Layer(layerIndex).Any(s => StringToHash(s) == stateID);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string[] states = Layer(layerIndex);
            return new AnimatorStateInfo { hash = playing.TryGetValue(layerIndex, out int h) ? h : states.Length > 0 ? StringToHash(states[0]) : 0 };
        }
        /// <summary>Switches the layer (or every layer that has the state, for -1) to the state.</summary>
        public void Play(string stateName, int layer = -1)
        {
            int hash = StringToHash(stateName);
            // The layer switches at once, so GetCurrentAnimatorStateInfo reports the new state
            // straight away; Unity shows the new state only after the animator next updates, and
            // for layer -1 it plays the first matching state rather than changing every layer.
            for (int i = 0; i < layerCount; i++) if ((layer < 0 || layer == i) && HasState(i, hash)) playing[i] = hash;
        }
    }
}
