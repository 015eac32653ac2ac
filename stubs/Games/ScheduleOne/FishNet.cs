// Stand-in for FishNet (the game's networking library, IL2CPP build): network behaviours and objects, and the
// network manager. The stand-in game runs as the host of an offline session: objects are spawned on its server.
using UnityEngine;

namespace Il2CppFishNet.Object
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    }

    /// <summary>An object known to the network once spawned.</summary>
    public partial class NetworkObject : MonoBehaviour
    {
        private static int _nextId = 1;
        public bool IsSpawned { get; private set; }
        public int ObjectId { get; private set; } = -1;

        public void Spawn()
        {
            if (IsSpawned) return;
            IsSpawned = true;
            ObjectId = _nextId++;
        }
        public void Despawn() => IsSpawned = false;
    }
}

namespace Il2CppFishNet.Managing
{
    /// <summary>The network manager; the stand-in game is its own server.</summary>
    public partial class NetworkManager : MonoBehaviour
    {
    }
}
