// Stand-in for Unity.Netcode's NetworkManager: the session this game instance runs (host or client).
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }

        private void Awake() { Singleton = this; }

        /// <summary>
        /// Always returns true and starts no transport, unlike real Netcode.
        /// </summary>
        public bool StartHost() { IsHost = IsServer = IsClient = true; return true; }
        public bool StartClient() { IsClient = true; IsHost = IsServer = false; return true; }
        public void Shutdown() { IsHost = IsServer = IsClient = false; }
    }
}
