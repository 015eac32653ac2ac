// Stand-in for Il2CppScheduleOne.DevUtilities: the game's singletons. A singleton registers itself when it wakes
// and forgets itself when destroyed.
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { Instance = (T)this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public partial class PersistentSingleton<T> : Singleton<T> where T : Singleton<T> { }

    public partial class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { Instance = (T)this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public partial class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { Instance = (T)this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
