// Stand-in for BoneLib: Player (the local player's rig manager, physics and controller rigs, head and
// controllers) and HelperMethods.SpawnCrate (places a spawnable crate's object through the game's spawner).
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        private static RigManager _rig;

        /// <summary>The local player's rig: the first rig in the level (other players' bodies come later).</summary>
        public static RigManager RigManager
        {
            get
            {
                if (_rig == null) _rig = UnityEngine.Object.FindObjectOfType<RigManager>();
                return _rig;
            }
        }
        public static PhysicsRig PhysicsRig => RigManager != null ? RigManager.physicsRig : null;
        public static ControllerRig ControllerRig => RigManager != null ? RigManager.ControllerRig : null;
        public static Transform Head => PhysicsRig != null ? PhysicsRig.m_head : null;
        public static BaseController LeftController => ControllerRig != null ? ControllerRig.leftController : null;
        public static BaseController RightController => ControllerRig != null ? ControllerRig.rightController : null;
    }

    public static class HelperMethods
    {
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
                                      Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            GameObject go = AssetSpawner.Spawn(barcode, position, rotation, scale);
            if (go == null) throw new ArgumentException("No spawnable crate with barcode " + barcode);
            spawnAction?.Invoke(go);
        }
    }
}
