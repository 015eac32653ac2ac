// Stand-in for UnityEngine rendering objects: Renderer/MeshRenderer with a material colour, MeshFilter and Mesh
// (bounds), Sprite.Create, GameObject.CreatePrimitive and the uGUI Image's
// pixelsPerUnitMultiplier. Nothing is drawn; the objects hold what the code writes and reads.
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material _material;
        public Material sharedMaterial { get => _material; set => _material = value; }
        public Material material { get => _material ??= new Material(); set => _material = value; }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public partial class GameObject
    {
        /// <summary>A primitive object: a unit mesh, a renderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Image
    {
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}

namespace UnityEngine
{
    /// <summary>As in Unity, a canvas lives on a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas { }
}
