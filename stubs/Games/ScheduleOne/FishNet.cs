// Stand-in for FishNet (the game's networking library, IL2CPP build): network behaviours and objects, and the
// network manager. The stand-in game runs offline as host: every object is spawned on the local server.
using UnityEngine;

namespace Il2CppFishNet.Object
{
    public partial class NetworkBehaviour : MonoBehaviour { }
    public partial class NetworkObject : MonoBehaviour { }
}

namespace Il2CppFishNet.Managing
{
    public partial class NetworkManager : MonoBehaviour { }
}
