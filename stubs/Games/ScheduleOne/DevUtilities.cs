// Stand-in for Il2CppScheduleOne.DevUtilities: the game's singletons. A singleton registers itself when it wakes.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; protected set; }
        protected virtual void Awake() { Instance = (T)this; }
    }

    public partial class PersistentSingleton<T> : Singleton<T> where T : Singleton<T> { }

    public partial class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; protected set; }
        protected virtual void Awake() { Instance = (T)this; }
    }

    public partial class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; protected set; }
        protected virtual void Awake() { Instance = (T)this; }
    }
}
