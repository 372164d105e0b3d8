// Stand-in for Unity's meshes, renderers, materials, textures, cameras, render pipeline events
// and physics (part of the engine that can't be had here). Nothing is drawn: each keeps the
// state that is set on it, so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            // format and mipChain are not kept, and no pixel storage is made. Unity's texture
            // allocates its pixels and reports its format.
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG; the texture takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // markNonReadable is ignored and the decoded pixels are dropped, so only the size
                // is kept. Unity also fills the texture with the image.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlue);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader with that name. Unity's Shader.Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        /// <summary>A copy that keeps the source's shader, values and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty => values.Count == 0;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? (Color)v : default;
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>Copies the block's values over the materials'; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            if (properties != null)
                foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public Bounds localBounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => submeshes.Count;
            set => submeshes = Enumerable.Range(0, value).Select(i => i < submeshes.Count ? submeshes[i] : new int[0]).ToList();
        }

        public int[] triangles
        {
            get => submeshes.SelectMany(t => t).ToArray();
            // No index is checked against the vertices, and the bounds are not recomputed. Unity
            // logs an error for an out-of-range index and recalculates the bounds when triangles
            // are assigned.
            set => submeshes = new List<int[]> { value };
        }

        /// <summary>
        /// As with triangles, there is no index check and no bounds update. Unity's SetTriangles
        /// recalculates the bounds by default.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh) => submeshes[submesh] = indices;

        // Nothing is shaded here, so tangents are not kept.
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Camera : Behaviour { }

    /// <summary>Axis-aligned in the world: the box's own turn is not taken into account.</summary>
    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public static class Physics
    {
        /// <summary>Sweeps a sphere against the BoxColliders whose layer is in the mask and
        /// gives the nearest hit. A box the sphere starts in is not hit, as in Unity.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored, since nothing here is a trigger. The hit carries
            // only its distance, not the point, normal or collider that Unity fills in.
            hitInfo = default;
            float best = float.PositiveInfinity;
            direction = direction.normalized;
            foreach (var box in Engine.Live<BoxCollider>())
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
                Vector3 c = box.transform.position + box.center;
                Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                // The gap between the sphere at distance t and the box; convex in t, since the box is.
                float Gap(float t)
                {
                    Vector3 p = origin + direction * t;
                    var outside = new Vector3(Math.Max(Math.Abs(p.x - c.x) - half.x, 0),
                        Math.Max(Math.Abs(p.y - c.y) - half.y, 0), Math.Max(Math.Abs(p.z - c.z) - half.z, 0));
                    return outside.magnitude - radius;
                }
                if (Gap(0) <= 0) continue;
                // The nearest approach by ternary search, then the first touch before it by bisection.
                float lo = 0, hi = maxDistance;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (Gap(m1) < Gap(m2)) hi = m2;
                    else lo = m1;
                }
                if (Gap(lo) > 0) continue;
                float a = 0, b = lo;
                for (int i = 0; i < 60; i++)
                {
                    float m = (a + b) / 2;
                    if (Gap(m) > 0) a = m;
                    else b = m;
                }
                if (b < best)
                {
                    best = b;
                    hitInfo = new RaycastHit { distance = b };
                }
            }
            return best < float.PositiveInfinity;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1, ShadowsOnly = 3 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        /// <summary>One frame's rendering, raised by Engine.Step.</summary>
        internal static void Render(List<Camera> cameras)
        {
            beginContextRendering?.Invoke(default, cameras);
            endContextRendering?.Invoke(default, cameras);
        }

        internal static void Clear()
        {
            beginContextRendering = null;
            endContextRendering = null;
        }
    }
}
