// Stand-in for more of UnityEngine's rendering objects: a renderer's material array, world bounds (its mesh's bounds
// moved by its transform), property blocks and shadow/probe settings (the enums of UnityEngine.Rendering); a
// material's shader and main texture; mesh colliders, sprite renderers, Graphics.DrawMesh;
// a sprite's bounds and texture rect; Transform.localToWorldMatrix/worldToLocalMatrix.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public partial class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader carrying that name here. Unity's Shader.Find returns null
        /// when no shader of that name is present.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material
    {
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>A copy of the source material's settings.</summary>
        public Material(Material source)
        {
            // Only these fields are copied here. Unity's copy constructor copies all of the source
            // material's properties and keywords.
            name = source.name; color = source.color; shader = source.shader;
            mainTexture = source.mainTexture; mainTextureScale = source.mainTextureScale;
        }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    /// <summary>Immediate mesh draws: each call is recorded for the frame it was made in.</summary>
    public static partial class Graphics
    {
        public static int DrawFrame { get; private set; }
        public static int DrawsThisFrame { get; private set; }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) =>
            DrawMesh(mesh, matrix, material, layer, camera, submeshIndex, null);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            if (mesh == null || material == null) return;
            if (DrawFrame != Time.frameCount) { DrawFrame = Time.frameCount; DrawsThisFrame = 0; }
            // Nothing is drawn here; a call only raises the count kept for the current frame.
            DrawsThisFrame++;
        }
    }

    /// <summary>Per-renderer values drawn over the material's: a plain name → value store.</summary>
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
        public bool isEmpty => Values.Count == 0;
        public void Clear() => Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Values.Clear();
            foreach (var pair in other.Values) Values[pair.Key] = pair.Value;
        }
    }

    public partial class Renderer
    {
        private Material[] _materials;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public Material[] sharedMaterials
        {
            get => _materials != null && _materials.Length > 0 && _materials[0] == sharedMaterial ? (Material[])_materials.Clone()
                : sharedMaterial != null ? new[] { sharedMaterial } : new Material[0];
            set { _materials = value == null ? null : (Material[])value.Clone(); sharedMaterial = _materials != null && _materials.Length > 0 ? _materials[0] : null; }
        }
        /// <summary>
        /// This gives the same shared Material objects, so an edit reaches every renderer using
        /// them. Unity's renderer.materials gives copies instanced for this renderer instead.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public bool enabled { get; set; } = true;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);

        /// <summary>World-space bounds: the mesh's local bounds through the transform, or a point at the object.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public partial class Sprite
    {
        public Rect textureRect => rect;
        /// <summary>Local bounds in world units around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                Vector3 size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                Vector3 center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
