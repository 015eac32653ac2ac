/*
 * Holds the state for a world the host publishes and clients apply, plus two helpers for placed
 * objects. The fields track sync times, furniture and RV revision counters on both the host and
 * client sides, and object maps keyed by guid. TrySpawnNetworkObject puts an object's FishNet
 * NetworkObject on the server. It tries the InstanceFinder's ServerManager first and falls back to
 * the object's own Spawn. ApplyCashAmountToSpawnedObject then writes a dollar value into the first
 * cash pickup found on a spawned object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        // Online shared world (host publishes, clients apply).
        private bool sharedWorldInLobby;
        private bool sharedWorldIsHost;
        private float nextSharedWorldSyncAt;
        private float sharedWorldNextFurnitureApplyAt;
        /// <summary>
        /// Keys compare ordinally, so method names are matched case-sensitively.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> sharedWorldMethodCache = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
        private bool sharedWorldHostRvKnown;
        private bool sharedWorldHostRvRepaired;
        private string sharedWorldLastFurnitureSnapshot = string.Empty;
        private int sharedWorldFurnitureRevision;
        private int sharedWorldFurnitureChunkCount;
        /// <summary>
        /// Client revisions start at -1, which always differs from the host counters' starting
        /// value of 0.
        /// </summary>
        private int sharedWorldClientFurnitureRevision = -1;
        private int sharedWorldFurnitureApplyPasses;
        private int sharedWorldRvRevision;
        private int sharedWorldClientRvRevision = -1;
        /// <summary>
        /// This and the guid maps below use ordinal comparison, so guids that differ only in case
        /// are separate entries.
        /// </summary>
        private readonly HashSet<string> sharedWorldClientFurnitureGuids = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> sharedWorldFurnitureMissingItemLogged = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> sharedWorldHostObservedFurnitureGuids = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> sharedWorldFurnitureNativeObjects = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> sharedWorldHostFurnitureObjects = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> sharedWorldFurnitureVisuals = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // World Edit action log (its writer is switched off, 34.cs).
        private int nativeWorldEditActionLogEvent;
        private string nativeWorldEditActionLogPath = "";
        private readonly StringBuilder nativeWorldEditPendingLog = new StringBuilder();

        /// <summary>
        /// Spawns the object's NetworkObject on the server (the host, or the local server of a
        /// single-player game). False when there is no server or no NetworkObject.
        /// </summary>
        private bool TrySpawnNetworkObject(GameObject gameObject)
        {
            if (gameObject == null) return false;
            try
            {
                Il2CppFishNet.Object.NetworkObject network = gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                if (network == null) return false;
                // An object that is already spawned counts as a success without any further call.
                if (network.IsSpawned) return true;
                // The server manager spawns it; without one, the object's own spawn route is used.
                object serverManager;
                // The type is looked up by its full name, with the short name as a second choice;
                // a null result skips straight to the object's own Spawn.
                Type finder = FindLoadedType("Il2CppFishNet.InstanceFinder", "InstanceFinder");
                // Spawn is tried with the NetworkObject alone, then with the NetworkObject and a
                // null second argument; the first call that succeeds ends the method.
                if (finder != null && TryGetStaticMember(finder, "ServerManager", out serverManager) && serverManager != null
                    && (TryInvokeOneArg(serverManager, "Spawn", network) || TryInvokeArgs(serverManager, "Spawn", network, null)))
                    return true;
                // Success here also requires IsSpawned afterwards, so a Spawn call that returns
                // without spawning still reports false.
                return TryInvokeNoArg(network, "Spawn") && network.IsSpawned;
            }
            catch (Exception ex)
            {
                // Any exception is logged quietly and reported as a failed spawn.
                SilentLog("[SharedWorld] network spawn failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Gives a spawned cash pickup its dollar value.</summary>
        private void ApplyCashAmountToSpawnedObject(GameObject spawned, float amount)
        {
            if (spawned == null) return;
            Component pickup = null;
            // The true argument includes inactive children; the first component whose IL2CPP type
            // name is exactly CashPickup is used.
            foreach (Component component in spawned.GetComponentsInChildren<Component>(true))
            {
                if (component != null && component.GetIl2CppType().Name == "CashPickup") { pickup = component; break; }
            }
            // The property name "Value" is tried before "value"; the log line covers both a
            // missing pickup and a value that could not be set.
            if (pickup == null || !(TrySetMember(pickup, "Value", amount) || TrySetMember(pickup, "value", amount)))
                SilentLog("[CASH] spawned object has no cash value to set.");
        }
    }
}
