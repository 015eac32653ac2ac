// Stand-in for UnityEngine.AI: NavMeshObstacle (a shape that carves the navigation mesh; it holds its settings).
namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// This only stores the flag, whereas Unity's obstacle carves the NavMesh.
        /// </summary>
        public bool carving { get; set; }
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float moveThreshold { get => carvingMoveThreshold; set => carvingMoveThreshold = value; }
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public float timeToStationary { get => carvingTimeToStationary; set => carvingTimeToStationary = value; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
