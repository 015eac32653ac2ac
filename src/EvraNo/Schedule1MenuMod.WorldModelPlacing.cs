/*
 * Places copies of existing world objects (vending machines, ATMs and recyclers) into the scene
 * and keeps their game behaviour working. Placing instantiates the chosen source inactive at the
 * ghost's pose and rebinds the clone's functional fields to children of the clone. It then
 * installs Harmony prefixes that divert interactions and impacts on objects whose native pointers
 * appear in the mod's functional dictionaries into pending queues. Next it activates the clone,
 * resets its network-initialisation state, network-spawns it and records it for the session.
 * Separate fallbacks throw out a cola pickup or a cash pickup with physics. The remaining helpers
 * cover deleting with undo, encoding placement text and floats for the save file, and pruning
 * records and undo entries.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.Harvesting;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Skateboarding;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Combat;
using HarmonyLib;
using UnityEngine.UI;
using TMPro;
using Il2CppScheduleOne.Money;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Spawns one pickup from the bound target's CukePrefab at spawnPoint and gives it a small
        /// push. Returns false when the binding, target or prefab is missing or anything throws.
        /// Returns true once the local instance exists, even when the network spawn fails.
        /// </summary>
        private bool SpawnNativeWorldVendingColaFallback(NativeWorldFunctionalBinding binding, Vector3 spawnPoint)
        {
            if (binding == null || binding.Target == null) return false;

            try
            {
                // The prefab is read from the target by member name, so a missing member and a
                // null value both end here.
                if (!TryGetMember(binding.Target, "CukePrefab", out var prefabObj) || prefabObj == null)
                {
                    LogNativeWorldEditAction("VENDING_COLA_FALLBACK_FAIL", "CukePrefab missing");
                    return false;
                }

                var prefab = prefabObj as NetworkedItemPickup;
                if (prefab == null || prefab.gameObject == null)
                {
                    LogNativeWorldEditAction("VENDING_COLA_FALLBACK_FAIL", "CukePrefab invalid");
                    return false;
                }

                // Root is optional for this fallback; without it the pickup uses identity
                // rotation, and world forward is used for its push.
                Quaternion rotation = binding.Root == null ? Quaternion.identity : binding.Root.transform.rotation;
                GameObject spawned = UnityEngine.Object.Instantiate(
                    prefab.gameObject,
                    spawnPoint,
                    rotation);

                if (spawned == null) return false;
                // The instance is activated explicitly so it is live whatever the active state of
                // the prefab asset.
                spawned.SetActive(true);

                // The network spawn result only goes to the log; the local object is kept either
                // way.
                bool networkSpawned = TrySpawnNetworkObject(spawned);
                var pickup = spawned.GetComponent<NetworkedItemPickup>();
                // Searches inactive children too, so a pickup component nested below the prefab
                // root is still found.
                if (pickup == null) pickup = spawned.GetComponentInChildren<NetworkedItemPickup>(true);
                if (pickup != null)
                {
                    // The spawned pickup is stored as the target's lastDroppedItem; the result of
                    // the set is ignored.
                    TrySetMember(binding.Target, "lastDroppedItem", pickup);
                }

                var rb = spawned.GetComponent<Rigidbody>();
                if (rb == null) rb = spawned.GetComponentInChildren<Rigidbody>(true);
                if (rb != null)
                {
                    Vector3 forward = binding.Root == null ? Vector3.forward : binding.Root.transform.forward;
                    // With forward (0,0,1) the velocity is (0,-0.25,0.55), a gentle push out of
                    // the machine and slightly downward.
                    rb.velocity = forward * 0.55f + Vector3.down * 0.25f;
                    // Adds a random spin whose magnitude is at most 2.5 rad/s.
                    rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 2.5f;
                }

                LogNativeWorldEditAction(
                    "VENDING_COLA_FALLBACK_SPAWN",
                    "networkSpawned=" + networkSpawned + " pos=" + spawnPoint + " root=" + (binding.Root == null ? "NULL" : binding.Root.name));
                return true;
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("VENDING_COLA_FALLBACK_ERROR", ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Throws out one cash pickup worth 10 from the target's CashPrefab. Root is required here,
        /// unlike the cola fallback, because the spawn offset and throw direction come from the
        /// root's axes. Returns false on any missing piece or exception.
        /// </summary>
        private bool SpawnNativeWorldCashFallback(NativeWorldFunctionalBinding binding)
        {
            if (binding == null || binding.Target == null || binding.Root == null) return false;

            try
            {
                if (!TryGetMember(binding.Target, "CashPrefab", out var prefabObj) || prefabObj == null)
                {
                    LogNativeWorldEditAction("FUNCTIONAL_CASH_FALLBACK_FAIL", "type=" + binding.Label + " CashPrefab missing");
                    return false;
                }

                var prefab = prefabObj as CashPickup;
                if (prefab == null || prefab.gameObject == null)
                {
                    LogNativeWorldEditAction("FUNCTIONAL_CASH_FALLBACK_FAIL", "type=" + binding.Label + " CashPrefab invalid");
                    return false;
                }

                // The label picks the member name: "ATM" reads lowercase cashSpawnPoint, and every
                // other label reads CashSpawnPoint, matching the field names rebound for each type
                // further down.
                string pointMember = binding.Label == "ATM" ? "cashSpawnPoint" : "CashSpawnPoint";
                // The bool result is ignored, so basePoint is used as the helper leaves it whether
                // or not the member was found.
                TryGetNativeWorldFunctionalSpawnPoint(binding.Target, pointMember, binding.Root, out Vector3 basePoint);
                Vector3 forward = binding.Root.transform.forward;
                Vector3 side = binding.Root.transform.right;
                // Jitters the spawn point by up to ±0.06 sideways and by -0.02 to +0.05
                // vertically, so repeated drops don't stack exactly.
                Vector3 spawnPoint = basePoint
                    + side * UnityEngine.Random.Range(-0.06f, 0.06f)
                    + Vector3.up * UnityEngine.Random.Range(-0.02f, 0.05f);

                GameObject spawned = UnityEngine.Object.Instantiate(
                    prefab.gameObject,
                    spawnPoint,
                    Quaternion.identity);

                if (spawned == null) return false;
                spawned.SetActive(true);
                // The amount of 10 is applied before the network spawn, so it is already set when
                // the object is spawned.
                ApplyCashAmountToSpawnedObject(spawned, 10f);

                bool networkSpawned = TrySpawnNetworkObject(spawned);
                var rb = spawned.GetComponent<Rigidbody>();
                if (rb == null) rb = spawned.GetComponentInChildren<Rigidbody>(true);
                if (rb != null)
                {
                    // Tosses the cash outward: 0.9–1.7 forward, 1.0–1.8 up and up to ±0.55
                    // sideways, plus a random spin up to 4 rad/s.
                    rb.velocity = forward * UnityEngine.Random.Range(0.9f, 1.7f)
                        + Vector3.up * UnityEngine.Random.Range(1.0f, 1.8f)
                        + side * UnityEngine.Random.Range(-0.55f, 0.55f);
                    rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 4.0f;
                }

                // remainingAfter is CashFallbackRemaining minus one, clamped at 0, and is computed
                // only for the log; this method never changes the counter.
                LogNativeWorldEditAction(
                    "FUNCTIONAL_CASH_FALLBACK_SPAWN",
                    "type=" + binding.Label
                    + " networkSpawned=" + networkSpawned
                    + " pos=" + spawnPoint
                    + " remainingAfter=" + Math.Max(0, binding.CashFallbackRemaining - 1));
                return true;
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction(
                    "FUNCTIONAL_CASH_FALLBACK_ERROR",
                    "type=" + binding.Label + " " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Installs the interact and impact prefixes once. A non-null Harmony instance counts as
        /// installed and returns at once. On an exception the field is reset to null so a later
        /// call tries again.
        /// </summary>
        private void InstallNativeWorldFunctionalBridgePatches()
        {
            if (nativeWorldFunctionalBridgeHarmony != null) return;

            try
            {
                nativeWorldFunctionalBridgeHarmony = new HarmonyLib.Harmony("evrano.worldedit.functionalbridge.v053aoc");

                // Each patch is applied only if both the target method and the prefix resolve; an
                // unresolved target shows up as false in the log line.
                MethodInfo interactTarget = AccessTools.Method(typeof(InteractableObject), "StartInteract");
                MethodInfo interactPrefix = AccessTools.Method(typeof(Schedule1MenuMod), nameof(NativeWorldFunctionalInteractPrefix));
                if (interactTarget != null && interactPrefix != null)
                {
                    nativeWorldFunctionalBridgeHarmony.Patch(interactTarget, prefix: new HarmonyMethod(interactPrefix));
                }

                // The overload of ReceiveImpact taking a single Impact is selected explicitly.
                MethodInfo impactTarget = AccessTools.Method(typeof(PhysicsDamageable), "ReceiveImpact", new Type[] { typeof(Impact) });
                MethodInfo impactPrefix = AccessTools.Method(typeof(Schedule1MenuMod), nameof(NativeWorldFunctionalImpactPrefix));
                if (impactTarget != null && impactPrefix != null)
                {
                    nativeWorldFunctionalBridgeHarmony.Patch(impactTarget, prefix: new HarmonyMethod(impactPrefix));
                }

                LogNativeWorldEditAction(
                    "FUNCTIONAL_BRIDGE_PATCH",
                    "installed=true interact=" + (interactTarget != null) + " impact=" + (impactTarget != null));
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_PATCH_ERROR", ex.GetType().Name + ": " + ex.Message);
                nativeWorldFunctionalBridgeHarmony = null;
            }
        }

        /// <summary>
        /// Harmony prefix for StartInteract. Returning true lets the original run; that happens
        /// when there is no mod instance, no object, or the object's native pointer is not in
        /// nativeWorldFunctionalInteractables. For registered objects the interaction is queued and
        /// the original is skipped, so the mod can handle it later.
        /// </summary>
        private static bool NativeWorldFunctionalInteractPrefix(InteractableObject __instance)
        {
            var mod = Instance;
            if (mod == null || __instance == null) return true;

            IntPtr ptr = IntPtr.Zero;
            // If reading the native pointer throws, ptr stays zero and the object is treated as
            // unregistered.
            try { ptr = ((Il2CppObjectBase)__instance).Pointer; } catch { }
            if (ptr == IntPtr.Zero || !mod.nativeWorldFunctionalInteractables.ContainsKey(ptr)) return true;

            // The method returns false even when the enqueue throws, so a registered object's
            // original StartInteract is still skipped.
            try { mod.nativeWorldPendingFunctionalInteracts.Enqueue(__instance); }
            catch { }
            return false;
        }

        /// <summary>
        /// Same diversion as the interact prefix, for ReceiveImpact on damageables listed in
        /// nativeWorldFunctionalDamageables. The damageable and its impact are queued together so
        /// the handler later has both.
        /// </summary>
        private static bool NativeWorldFunctionalImpactPrefix(PhysicsDamageable __instance, Impact impact)
        {
            var mod = Instance;
            if (mod == null || __instance == null) return true;

            IntPtr ptr = IntPtr.Zero;
            try { ptr = ((Il2CppObjectBase)__instance).Pointer; } catch { }
            if (ptr == IntPtr.Zero || !mod.nativeWorldFunctionalDamageables.ContainsKey(ptr)) return true;

            try
            {
                mod.nativeWorldPendingFunctionalImpacts.Enqueue(new NativeWorldPendingFunctionalImpact
                {
                    Damageable = __instance,
                    Impact = impact
                });
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Copies the functional wiring of a vending machine and of an ATM from the source onto the
        /// clone. Each type has its own try block, so a failure in one still lets the other run. A
        /// type is skipped unless both source and clone contain that component.
        /// </summary>
        private void RebindPlacedNativeWorldFunctionalReferences(GameObject sourceRoot, GameObject placedRoot)
        {
            if (sourceRoot == null || placedRoot == null) return;

            // Resolve every dependency from the source's serialized field and
            // rebind it to the same relative Unity path inside the clone.
            try
            {
                var sourceVendingMachine = sourceRoot.GetComponentInChildren<VendingMachine>(true);
                var clonedVendingMachine = placedRoot.GetComponentInChildren<VendingMachine>(true);
                if (sourceVendingMachine != null && clonedVendingMachine != null)
                {
                    // Each name goes through RebindNativeWorldFunctionalMember; the number that
                    // succeed is only logged.
                    string[] vendingFields = new string[]
                    {
                        "DoorMesh",
                        "PaySound",
                        "DispenseSound",
                        "Anim",
                        "ItemSpawnPoint",
                        "IntObj",
                        "AccessPoint",
                        "Damageable",
                        "CashSpawnPoint"
                    };
                    int reboundFields = 0;
                    for (int i = 0; i < vendingFields.Length; i++)
                    {
                        if (RebindNativeWorldFunctionalMember(
                            sourceRoot,
                            placedRoot,
                            sourceVendingMachine,
                            clonedVendingMachine,
                            vendingFields[i]))
                        {
                            reboundFields++;
                        }
                    }

                    // Prefab fields are copied as the same reference rather than resolved by path,
                    // so the clone spawns from the same prefab assets as the source.
                    if (TryGetMember(sourceVendingMachine, "CukePrefab", out var cukePrefab)
                        && TrySetMember(clonedVendingMachine, "CukePrefab", cukePrefab))
                    {
                        reboundFields++;
                    }
                    if (TryGetMember(sourceVendingMachine, "CashPrefab", out var vendingCashPrefab)
                        && TrySetMember(clonedVendingMachine, "CashPrefab", vendingCashPrefab))
                    {
                        reboundFields++;
                    }

                    // After rebinding, the clone's own IntObj and Damageable fields are preferred.
                    // If either is unset or of another type, the first matching component anywhere
                    // under placedRoot (inactive included) is used.
                    InteractableObject clonedVendingIntObj = null;
                    PhysicsDamageable clonedVendingDamageable = null;
                    if (TryGetMember(clonedVendingMachine, "IntObj", out var clonedVendingIntObjObj))
                    {
                        clonedVendingIntObj = clonedVendingIntObjObj as InteractableObject;
                    }
                    if (TryGetMember(clonedVendingMachine, "Damageable", out var clonedVendingDamageableObj))
                    {
                        clonedVendingDamageable = clonedVendingDamageableObj as PhysicsDamageable;
                    }
                    if (clonedVendingIntObj == null)
                    {
                        clonedVendingIntObj = placedRoot.GetComponentInChildren<InteractableObject>(true);
                    }
                    if (clonedVendingDamageable == null)
                    {
                        clonedVendingDamageable = placedRoot.GetComponentInChildren<PhysicsDamageable>(true);
                    }

                    // Runtime events are cleared before the binding is scheduled, while the clone
                    // is still inactive, which the "pre-start" tag marks.
                    ClearNativeWorldFunctionalRuntimeEvents(
                        clonedVendingIntObj,
                        clonedVendingDamageable,
                        "VendingMachine",
                        "pre-start");
                    // The label given here is what the cash fallback later compares against, so it
                    // must stay "VendingMachine" or "ATM" to pick the right spawn point member.
                    ScheduleNativeWorldFunctionalBinding(
                        placedRoot,
                        clonedVendingMachine,
                        "VendingMachine",
                        clonedVendingIntObj,
                        clonedVendingDamageable);

                    LogNativeWorldEditAction(
                        "VENDING_REFERENCE_PREP",
                        "rebound=" + reboundFields
                        + " intObjClone=" + (clonedVendingIntObj != null)
                        + " damageableClone=" + (clonedVendingDamageable != null));
                }
            }
            catch (Exception exVending)
            {
                LogNativeWorldEditAction(
                    "VENDING_REFERENCE_PREP_ERROR",
                    exVending.GetType().Name + ": " + exVending.Message);
            }

            try
            {
                // Uses the fully qualified ATM type; it is the same type that is used unqualified
                // further down through the Money namespace import.
                var sourceAtm = sourceRoot.GetComponentInChildren<Il2CppScheduleOne.Money.ATM>(true);
                var clonedAtm = placedRoot.GetComponentInChildren<Il2CppScheduleOne.Money.ATM>(true);
                if (sourceAtm != null && clonedAtm != null)
                {
                    // ATM fields are rebound to the child inside this exact
                    // clone, never to the source object.
                    string[] atmFields = new string[]
                    {
                        "intObj",
                        "camPos",
                        "accessPoint",
                        "cashSpawnPoint",
                        "damageable"
                    };
                    int reboundAtmFields = 0;
                    for (int i = 0; i < atmFields.Length; i++)
                    {
                        if (RebindNativeWorldFunctionalMember(
                            sourceRoot,
                            placedRoot,
                            sourceAtm,
                            clonedAtm,
                            atmFields[i]))
                        {
                            reboundAtmFields++;
                        }
                    }

                    // The ATM copies only CashPrefab by reference; its other fields go through the
                    // path-based rebind above.
                    if (TryGetMember(sourceAtm, "CashPrefab", out var cashPrefab)
                        && TrySetMember(clonedAtm, "CashPrefab", cashPrefab))
                    {
                        reboundAtmFields++;
                    }

                    InteractableObject clonedAtmIntObj = null;
                    PhysicsDamageable clonedAtmDamageable = null;
                    if (TryGetMember(clonedAtm, "intObj", out var atmIntObj))
                    {
                        clonedAtmIntObj = atmIntObj as InteractableObject;
                    }
                    if (TryGetMember(clonedAtm, "damageable", out var atmDamageable))
                    {
                        clonedAtmDamageable = atmDamageable as PhysicsDamageable;
                    }
                    if (clonedAtmIntObj == null)
                    {
                        clonedAtmIntObj = placedRoot.GetComponentInChildren<InteractableObject>(true);
                    }
                    if (clonedAtmDamageable == null)
                    {
                        clonedAtmDamageable = placedRoot.GetComponentInChildren<PhysicsDamageable>(true);
                    }

                    ClearNativeWorldFunctionalRuntimeEvents(
                        clonedAtmIntObj,
                        clonedAtmDamageable,
                        "ATM",
                        "pre-start");
                    ScheduleNativeWorldFunctionalBinding(
                        placedRoot,
                        clonedAtm,
                        "ATM",
                        clonedAtmIntObj,
                        clonedAtmDamageable);

                    LogNativeWorldEditAction(
                        "ATM_REFERENCE_PREP",
                        "rebound=" + reboundAtmFields
                        + " intObjClone=" + (clonedAtmIntObj != null)
                        + " damageableClone=" + (clonedAtmDamageable != null));
                }
            }
            catch (Exception exAtm)
            {
                LogNativeWorldEditAction(
                    "ATM_REFERENCE_PREP_ERROR",
                    exAtm.GetType().Name + ": " + exAtm.Message);
            }
        }

        /// <summary>
        /// Clears the two flags the caller names on the component, then invokes
        /// NetworkInitializeIfDisabled by name. Returns 1 when the invocation reports success and 0
        /// otherwise, including for a null component. The number of flags reset goes only to the
        /// log.
        /// </summary>
        private int ReinitializeKnownNativeWorldNetworkBehaviour(
            object component,
            string earlyField,
            string lateField,
            string label)
        {
            if (component == null) return 0;

            int flagsReset = 0;
            try
            {
                // Every step has its own try, so a failing flag set does not stop the other flag
                // or the invoke.
                if (TrySetMember(component, earlyField, false)) flagsReset++;
            }
            catch { }

            try
            {
                if (TrySetMember(component, lateField, false)) flagsReset++;
            }
            catch { }

            bool invoked = false;
            try
            {
                invoked = TryInvokeNoArg(component, "NetworkInitializeIfDisabled");
            }
            catch { }

            LogNativeWorldEditAction(
                "FUNCTIONAL_NETWORK_INIT",
                "type=" + label + " flagsReset=" + flagsReset + " invoked=" + invoked);
            return invoked ? 1 : 0;
        }

        /// <summary>
        /// Runs on the live clone after activation. It gives ATM and vending components fresh
        /// GUIDs, clears their in-use, broken and repair state, and reruns their network
        /// initialisation. Each component type sits in its own try block, so one failing does not
        /// stop the others.
        /// </summary>
        private void PreparePlacedNativeWorldFunctionalObject(GameObject placed)
        {
            if (placed == null) return;

            try
            {
                var atm = placed.GetComponentInChildren<ATM>(true);
                if (atm != null)
                {
                    // The direct call is tried first; if it throws, the same method is invoked by
                    // name instead.
                    try { atm.RegenerateGUID(); } catch { TryInvokeNoArg(atm, "RegenerateGUID"); }
                    TrySetMember(atm, "InUse", false);
                    TrySetMember(atm, "IsBroken", false);
                    // Zero days until repair together with IsBroken false leaves the clone usable
                    // straight away.
                    TrySetMember(atm, "DaysUntilRepair", 0);
                    ReinitializeKnownNativeWorldNetworkBehaviour(
                        atm,
                        "NetworkInitialize___EarlyScheduleOne.Money.ATMAssembly-CSharp.dll_Excuted",
                        "NetworkInitialize__LateScheduleOne.Money.ATMAssembly-CSharp.dll_Excuted",
                        "ATM");
                    LogNativeWorldEditAction("ATM_FUNCTIONAL_PREP", "found=true guid=" + atm.GUID);
                }
                else
                {
                    LogNativeWorldEditAction("ATM_FUNCTIONAL_PREP", "found=false");
                }
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("ATM_FUNCTIONAL_PREP_ERROR", ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var vending = placed.GetComponentInChildren<VendingMachine>(true);
                if (vending != null)
                {
                    try { vending.RegenerateGUID(); } catch { TryInvokeNoArg(vending, "RegenerateGUID"); }
                    TrySetMember(vending, "IsBroken", false);
                    TrySetMember(vending, "DaysUntilRepair", 0);
                    TrySetMember(vending, "purchaseInProgress", false);
                    // Unity's Instantiate keeps references to objects outside the copied
                    // hierarchy, so this field is cleared rather than left pointing at a pickup
                    // the source dropped.
                    TrySetMember(vending, "lastDroppedItem", null);
                    ReinitializeKnownNativeWorldNetworkBehaviour(
                        vending,
                        "NetworkInitialize___EarlyScheduleOne.ObjectScripts.VendingMachineAssembly-CSharp.dll_Excuted",
                        "NetworkInitialize__LateScheduleOne.ObjectScripts.VendingMachineAssembly-CSharp.dll_Excuted",
                        "VendingMachine");
                    LogNativeWorldEditAction("VENDING_FUNCTIONAL_PREP", "found=true guid=" + vending.GUID);
                }
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("VENDING_FUNCTIONAL_PREP_ERROR", ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // Recycler is resolved at runtime from two candidate names; if no type is found
                // the step is skipped without a log line.
                Type recyclerType = FindLoadedType("Il2CppScheduleOne.ObjectScripts.Recycler", "Recycler");
                if (recyclerType != null)
                {
                    Component recycler = null;
                    // The managed type is converted to its Il2Cpp type because the Type-taking
                    // GetComponentInChildren needs it; a throw leaves recycler null.
                    try { recycler = placed.GetComponentInChildren(Il2CppInterop.Runtime.Il2CppType.From(recyclerType), true); } catch { }
                    if (recycler != null)
                    {
                        ReinitializeKnownNativeWorldNetworkBehaviour(
                            recycler,
                            "NetworkInitialize___EarlyScheduleOne.ObjectScripts.RecyclerAssembly-CSharp.dll_Excuted",
                            "NetworkInitialize__LateScheduleOne.ObjectScripts.RecyclerAssembly-CSharp.dll_Excuted",
                            "Recycler");
                        LogNativeWorldEditAction("RECYCLER_FUNCTIONAL_PREP", "found=true");
                    }
                }
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("RECYCLER_FUNCTIONAL_PREP_ERROR", ex.GetType().Name + ": " + ex.Message);
            }

        }

        /// <summary>
        /// Turns the ghost preview into a real object, in this order: check the inputs, instantiate
        /// at the ghost pose, deactivate and rename, copy the source's world scale, install patches
        /// and rebind references, build the visual proxy and NPC obstacle, activate, prepare the
        /// functional parts, network-spawn, record, and stop placement. Any exception destroys the
        /// half-built clone and puts the error message in status.
        /// </summary>
        private void PlaceNativeWorldModel()
        {
            if (nativeWorldModelPlacementEntry == null || nativeWorldModelPlacementEntry.Source == null || nativeWorldModelGhost == null)
            {
                LogNativeWorldEditAction("PLACE_ABORT", "missing entry/source/ghost");
                return;
            }

            NativeWorldModelEntry entry = nativeWorldModelPlacementEntry;
            GameObject placed = null;

            try
            {
                LogNativeWorldEditAction(
                    "PLACE_BEGIN",
                    "name=" + entry.Name
                    + " path=" + entry.Path
                    + " ghostPos=" + nativeWorldModelGhost.transform.position
                    + " ghostRot=" + nativeWorldModelGhost.transform.rotation
                    + " groundSnap=" + nativeWorldModelGroundSnap
                    + " collision=" + nativeWorldModelCollision
                    + " ground=" + nativeWorldModelLastGroundPath
                    + " blocker=" + nativeWorldModelLastBlockerPath);

                // Keep the native object inactive while its functional
                // components are rebound.
                placed = UnityEngine.Object.Instantiate(
                    entry.Source,
                    nativeWorldModelGhost.transform.position,
                    nativeWorldModelGhost.transform.rotation);
                // A null result is turned into an exception so the catch path logs it and sets the
                // failure status.
                if (placed == null) throw new Exception("Unity Instantiate returned null.");
                try { placed.SetActive(false); } catch { }
                placed.name = entry.Name + " (UglyMenu Placed)";
                try {
                    // The clone has no parent, so its localScale is its world scale; a source of
                    // local scale 0.5 under a parent of scale 2 has lossyScale 1, and the clone
                    // gets 1.
                    placed.transform.localScale = entry.Source.transform.lossyScale;
                } catch { }

                // Patches are installed on the first placement; later calls return at once.
                InstallNativeWorldFunctionalBridgePatches();
                RebindPlacedNativeWorldFunctionalReferences(entry.Source, placed);

                // We intentionally do NOT destroy MeshRenderers here.

                int renderers = 0;
                int colliders = 0;
                int components = 0;
                try { renderers = placed.GetComponentsInChildren<MeshRenderer>(true).Length; } catch { }
                try { colliders = placed.GetComponentsInChildren<Collider>(true).Length; } catch { }
                try { components = placed.GetComponentsInChildren<Component>(true).Length; } catch { }

                LogNativeWorldEditAction(
                    "NATIVE_CLONE_CREATED",
                    "name=" + placed.name
                    + " renderers=" + renderers
                    + " colliders=" + colliders
                    + " components=" + components
                    + " pos=" + placed.transform.position
                    + " rot=" + placed.transform.rotation);

                // A null result means the proxy setup failed. It decides the status wording and
                // whether generated meshes are kept when placement stops.
                GameObject dynamicVisual = CreatePlacedNativeWorldModelVisual(placed);
                if (dynamicVisual != null)
                    LogNativeWorldEditAction(
                        "NATIVE_RENDERERS_LIVE",
                        "dynamic renderers kept; static batch renderers proxy-suppressed");
                else
                    LogNativeWorldEditAction(
                        "NATIVE_RENDERERS_KEPT",
                        "visual proxy setup failed; native clone remains visible if Unity supports it");

                TryAddNativeWorldNpcObstacle(placed);

                // Activation waits until rebinding, the visual proxy and the obstacle are in
                // place.
                try { placed.SetActive(true); } catch { }

                // Reinitialize the network-owned state of functional
                // components on the live clone.
                PreparePlacedNativeWorldFunctionalObject(placed);

                bool hasNetworkObject = false;
                bool networkSpawned = false;
                string networkPath = "";
                try
                {
                    // The root is checked first, then children including inactive ones; only the
                    // first NetworkObject found is spawned.
                    var no = placed.GetComponent<NetworkObject>();
                    if (no == null) no = placed.GetComponentInChildren<NetworkObject>(true);
                    if (no != null && no.gameObject != null)
                    {
                        hasNetworkObject = true;
                        try { networkPath = WorldEditModelUtility.GetWorldEditSafePath(no.gameObject); } catch { }
                        networkSpawned = TrySpawnNetworkObject(no.gameObject);
                    }
                }
                catch (Exception exNetwork) { LogNativeWorldEditAction("NETWORK_SPAWN_ERROR", exNetwork.GetType().Name + ": " + exNetwork.Message); }

                LogNativeWorldEditAction("NETWORK_SPAWN", "hasNetworkObject=" + hasNetworkObject + " spawned=" + networkSpawned + " path=" + networkPath);

                // The session list drives delete-last. The record keeps the source path and name
                // with the root, and a null path or name is stored as "".
                nativeWorldPlacedThisSession.Add(placed);
                nativeWorldPlacedRecords.Add(new NativeWorldPlacedRecord
                {
                    Root = placed,
                    SourcePath = entry.Path ?? "",
                    SourceName = entry.Name ?? ""
                });
                // The status says "Restored" while nativeWorldPersistenceRestoring is set;
                // otherwise it notes when the native renderer fallback was used.
                status = nativeWorldPersistenceRestoring
                    ? "Restored saved world model: " + entry.Name
                    : (dynamicVisual != null
                        ? "Placed world model: " + entry.Name
                        : "Placed world model: " + entry.Name + " (native renderer fallback)");
                LogNativeWorldEditAction("PLACE_SUCCESS", "name=" + entry.Name + " restored=" + nativeWorldPersistenceRestoring + " dynamicVisual=" + (dynamicVisual != null) + " placedCount=" + nativeWorldPlacedThisSession.Count);
                FlushNativeWorldEditActionLog();

                // Set just before stopping placement, so the stop call sees whether a proxy visual
                // was made.
                nativeWorldModelKeepGeneratedMeshesOnStop = (dynamicVisual != null);
                StopNativeWorldModelPlacement(false);
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("PLACE_ERROR", ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace);
                // placed is still null if Instantiate itself failed, so there is nothing to
                // destroy then.
                if (placed != null)
                {
                    try
                    {
                        UnityEngine.Object.Destroy(placed);
                    }
                    catch { }
                }
                status = "World Edit place failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Walks from newest to oldest and soft-deletes the first entry that still exists and is
        /// not already pending. Destroyed objects compare equal to null in Unity, so they are
        /// skipped.
        /// </summary>
        private void DeleteLastNativeWorldModelPlaced()
        {
            for (int i = nativeWorldPlacedThisSession.Count - 1; i >= 0; i--)
            {
                GameObject o = nativeWorldPlacedThisSession[i];
                if (o != null && !nativeWorldPendingDeleteRoots.Contains(o))
                {
                    string name = "";
                    try { name = o.name ?? ""; } catch { }
                    // Queue the deletion for the next save; the object is only
                    // disabled here so the delete can still be undone.
                    nativeWorldPendingDeleteRoots.Add(o);
                    try { o.SetActive(false); } catch { }
                    // The undo entry keeps the same object, so Undo Delete can re-enable it as
                    // long as the save has not committed the delete.
                    worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
                    {
                        Kind = WorldEditDeleteUndoKind.NativePlacedObject,
                        Object = o,
                        Label = name
                    });
                    status = "Deleted native World Edit furniture. Save the game to commit, or Undo Delete.";
                    LogNativeWorldEditAction("DELETE_LAST_PLACED", "name=" + name + " pendingSave=true");
                    return;
                }
            }

            status = "No placed world model to delete.";
            LogNativeWorldEditAction("DELETE_LAST_PLACED", "none");
        }

        /// <summary>
        /// Turns text into Base64 of its UTF-8 bytes, so names and paths with delimiters or
        /// newlines fit in a single placement-file field. Null becomes "". For example "Ab" encodes
        /// to "QWI=".
        /// </summary>
        private static string EncodeNativeWorldPlacementText(string value)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reverses the encoding. Null, empty or malformed Base64 all return "" instead of
        /// throwing.
        /// </summary>
        private static string DecodeNativeWorldPlacementText(string value)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(value ?? "");
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The "R" format with invariant culture gives text that parses back to the same float and
        /// always uses '.', for example 1.5f becomes "1.5" in any locale.
        /// </summary>
        private static string NativeWorldPlacementFloat(float value)
        {
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matching parser: NumberStyles.Float accepts a sign, a decimal point and an exponent such
        /// as "1E-05", always in invariant culture.
        /// </summary>
        private static bool TryParseNativeWorldPlacementFloat(string value, out float result)
        {
            return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Returns "" for a blank save path or when Path.Combine throws, for instance on invalid
        /// path characters.
        /// </summary>
        private string GetNativeWorldPlacementSavePath(string loadedSavePath)
        {
            if (string.IsNullOrWhiteSpace(loadedSavePath)) return "";
            try
            {
                return Path.Combine(loadedSavePath, NativeWorldPlacementSaveFile);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Removes every record for root. It also prunes any null record and any record whose root
        /// has been destroyed; walking backwards keeps the remaining indexes valid during RemoveAt.
        /// </summary>
        private void RemoveNativeWorldPlacedRecord(GameObject root)
        {
            for (int i = nativeWorldPlacedRecords.Count - 1; i >= 0; i--)
            {
                NativeWorldPlacedRecord record = nativeWorldPlacedRecords[i];
                if (record == null || record.Root == null || record.Root == root)
                    nativeWorldPlacedRecords.RemoveAt(i);
            }
        }

        /// <summary>
        /// Drops every undo entry that refers to root, so undo can no longer bring back that
        /// object; a null root does nothing.
        /// </summary>
        private void RemoveWorldEditUndoEntriesForObject(GameObject root)
        {
            if (root == null) return;
            for (int i = worldEditDeleteUndoStack.Count - 1; i >= 0; i--)
            {
                WorldEditDeleteUndoEntry entry = worldEditDeleteUndoStack[i];
                if (entry != null && entry.Object == root) worldEditDeleteUndoStack.RemoveAt(i);
            }
        }
}
}
