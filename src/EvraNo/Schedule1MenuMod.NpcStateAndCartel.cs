/*
 * Lets the mod menu drive game NPCs and the cartel at runtime. It stages a two-NPC "talk" in two
 * phases, started by StartSelectedNpcConversation and then advanced by
 * ProcessPendingNpcConversation, which runs repeatedly. Both share the pendingNpcConversation
 * record, and the record's timestamps pace the work. It also does several other jobs: it resolves
 * and caches the selected NPC's Customer/Dealer components, toggles a forced "Fein Mode" on
 * customers, revives downed NPCs, keeps manually hostile NPCs targeting the local player, and
 * tears down an NPC's combat. Cartel status is read and written through reflection. Most game
 * calls are wrapped in empty catches, so one failing probe does not stop the steps after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;
using ScheduleOne = Il2CppScheduleOne;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using global::Il2CppScheduleOne.Employees;
using global::Il2CppScheduleOne.NPCs;
using global::Il2CppScheduleOne.Persistence;
using global::Il2CppScheduleOne.Persistence.Datas;
using global::Il2CppScheduleOne.ObjectScripts;
using global::Il2CppScheduleOne.VoiceOver;
using global::Il2CppScheduleOne.PlayerScripts;
using global::Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace EvraNo;

public sealed partial class Schedule1MenuMod : MelonMod
{
    /// <summary>
    /// Returns true only when a bool true is found, first on the public "Active" member and then on
    /// its compiler backing field. Null, a missing member or a non-bool value all give false.
    /// </summary>
    private bool IsNpcConversationBehaviourActive(object behaviour)
    {
        if (behaviour == null)
        {
            return false;
        }

        // The backing-field lookup below runs only when this member is missing, not a bool, or
        // false.
        if (TryGetMember(behaviour, "Active", out object activeValue) && activeValue is bool activeFlag && activeFlag)
        {
            return true;
        }

        if (TryGetMember(behaviour, "_Active_k__BackingField", out activeValue) && activeValue is bool backingFlag && backingFlag)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs three independent probes, each in its own try/catch: the NPC's current behaviour, then
    /// its Customer component, then its Dealer component. Any one that succeeds returns true, and
    /// if one throws the next is still checked.
    /// </summary>
    private bool IsNpcConversationDealActive(Il2CppScheduleOne.NPCs.NPC npc)
    {
        if (npc == null)
        {
            return false;
        }

        try
        {
            object behaviour = GetNpcConversationActiveBehaviour(npc);
            if (behaviour != null)
            {
                // Builds one searchable string from the behaviour's type name plus its "Name"
                // member and Unity object name when present. A type such as
                // "...Behaviour.AttendDealBehaviour" lowercases to a string that contains
                // "attenddeal".
                string behaviourType = behaviour.GetType().FullName ?? "";
                if (TryGetMember(behaviour, "Name", out object nameValue) && nameValue != null)
                {
                    behaviourType += " " + nameValue;
                }

                try
                {
                    if (behaviour is UnityEngine.Object unityBehaviour && !string.IsNullOrWhiteSpace(unityBehaviour.name))
                    {
                        behaviourType += " " + unityBehaviour.name;
                    }
                }
                catch
                {
                }

                string lowerBehaviour = behaviourType.ToLowerInvariant();
                if (lowerBehaviour.Contains("attenddeal") || lowerBehaviour.Contains("attend deal"))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppScheduleOne.Economy.Customer customer = npc.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>() : null;
            if (customer != null)
            {
                // If either member exists, any non-null contract counts as being on a deal.
                if (TryGetMember(customer, "CurrentContract", out object contractValue) || TryGetMember(customer, "_CurrentContract_k__BackingField", out contractValue))
                {
                    if (contractValue != null)
                    {
                        return true;
                    }
                }

                if (TryGetMember(customer, "pendingInstantDeal", out object pendingValue) && pendingValue is bool pendingDeal && pendingDeal)
                {
                    return true;
                }

                if ((TryGetMember(customer, "_attendDealBehaviour", out object attendValue) || TryGetMember(customer, "AttendDealBehaviour", out attendValue))
                    && IsNpcConversationBehaviourActive(attendValue))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppScheduleOne.Economy.Dealer dealer = npc.gameObject != null ? npc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Dealer>() : null;
            if (dealer != null)
            {
                // The dealer probes "currentContract" first, while the customer probe above starts
                // with "CurrentContract"; the two orders of lookup are kept as written.
                if (TryGetMember(dealer, "currentContract", out object contractValue) || TryGetMember(dealer, "CurrentContract", out contractValue))
                {
                    if (contractValue != null)
                    {
                        return true;
                    }
                }

                if ((TryGetMember(dealer, "_attendDealBehaviour", out object attendValue) || TryGetMember(dealer, "AttendDealBehaviour", out attendValue))
                    && IsNpcConversationBehaviourActive(attendValue))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Returns true with a user-facing reason when the NPC should not be pulled into a talk, and
    /// false with an empty reason otherwise. A null NPC counts as blocked.
    /// </summary>
    private bool TryGetNpcConversationBlockReason(Il2CppScheduleOne.NPCs.NPC npc, string npcName, out string reason)
    {
        reason = "";
        if (npc == null)
        {
            reason = "Talk: " + npcName + " is unavailable.";
            return true;
        }

        try
        {
            // Tries the typed properties first. If reading them throws, the catch retries the same
            // two checks through reflection by member name.
            if (npc.isInBuilding || npc.CurrentBuilding != null)
            {
                reason = "Talk skipped: " + npcName + " is inside a building.";
                return true;
            }
        }
        catch
        {
            bool indoor = TryGetMember(npc, "isInBuilding", out object building) && building is bool b && b;
            bool buildingRef = TryGetMember(npc, "CurrentBuilding", out object buildingObject) && buildingObject != null;
            if (indoor || buildingRef)
            {
                reason = "Talk skipped: " + npcName + " is inside a building.";
                return true;
            }
        }

        // The deal check runs only after the building check passes, so an indoor NPC reports
        // "inside a building" even when it is also on a deal.
        if (IsNpcConversationDealActive(npc))
        {
            reason = "Talk skipped: " + npcName + " is on a deal.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets up a conversation: the selected NPC walks to the nearest other usable NPC, and the
    /// result is stored in pendingNpcConversation for ProcessPendingNpcConversation to drive.
    /// Status text reports each early exit.
    /// </summary>
    private void StartSelectedNpcConversation()
    {
        Schedule1MenuMod.NpcEntry? selected = GetSelectedNpcEntry();
        if (!selected.HasValue)
        {
            status = "Talk: select an NPC first.";
            return;
        }

        Il2CppScheduleOne.NPCs.NPC npc1 = selected.Value.Npc as Il2CppScheduleOne.NPCs.NPC;
        // The registry entry may hold something other than an NPC. In that case its "NPC" member
        // is tried as a second source.
        if (npc1 == null && TryGetMember(selected.Value.Npc, "NPC", out object npcObject))
        {
            npc1 = npcObject as Il2CppScheduleOne.NPCs.NPC;
        }

        if (npc1 == null)
        {
            status = "Talk: selected NPC is unavailable.";
            return;
        }

        Il2CppScheduleOne.NPCs.NPC npc2 = null;
        float bestDistance = float.MaxValue;
        try
        {
            // Scans all NPCs, including inactive ones, and keeps the closest one that is not the
            // selected NPC, is active in the hierarchy and is conscious. Distances are compared
            // squared, so bestDistance is a squared value.
            Il2CppScheduleOne.NPCs.NPC[] npcs = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>(true);
            Vector3 p1 = npc1.transform.position;
            for (int index = 0; index < npcs.Length; index++)
            {
                Il2CppScheduleOne.NPCs.NPC candidate = npcs[index];
                // Identity is compared by native Pointer, because two managed wrappers can refer
                // to the same native NPC.
                if (candidate == null || candidate.Pointer == npc1.Pointer)
                {
                    continue;
                }

                try
                {
                    if (candidate.gameObject == null || !candidate.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                try
                {
                    // When IsConscious throws, the candidate is kept rather than skipped; only an
                    // explicit false excludes it.
                    if (!candidate.IsConscious)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                float distance;
                try
                {
                    Vector3 delta = candidate.transform.position - p1;
                    distance = delta.sqrMagnitude;
                }
                catch
                {
                    continue;
                }

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    npc2 = candidate;
                }
            }
        }
        catch
        {
        }

        if (npc2 == null)
        {
            status = "Talk: no conscious NPC found.";
            return;
        }

        // Display name fallback order is FullName, then the Unity object name, then the literal
        // "NPC".
        string secondName = "NPC";
        try
        {
            string candidateName = npc2.FullName;
            if (!string.IsNullOrWhiteSpace(candidateName))
            {
                secondName = candidateName;
            }
            else if (!string.IsNullOrWhiteSpace(npc2.name))
            {
                secondName = npc2.name;
            }
        }
        catch
        {
            try
            {
                secondName = npc2.name ?? "NPC";
            }
            catch
            {
            }
        }

        // Only the second NPC is checked for building or deal blocks; the selected NPC is not
        // checked here.
        if (TryGetNpcConversationBlockReason(npc2, secondName, out string npc2BlockReason))
        {
            status = npc2BlockReason;
            UglyMenuQuietLog.Msg("[UglyMenu NPC] TALK blocked secondNpc=" + secondName + " reason=" + npc2BlockReason);
            return;
        }

        // Clears any earlier conversation before its record is overwritten, so its behaviours and
        // movement get their end-of-talk handling.
        EndPendingNpcConversation(false);

        Vector3 selectedPosition = npc1.transform.position;
        Vector3 secondNpcPosition = npc2.transform.position;
        // Works out the horizontal direction from the selected NPC to the second one. If the two
        // are almost level-coincident, with a squared length of 0.0001 or less (about 0.01 units),
        // it falls back to the selected NPC's flattened forward vector, and then to world forward.
        Vector3 toSecondNpc = secondNpcPosition - selectedPosition;
        toSecondNpc.y = 0f;
        Vector3 approachDirection = toSecondNpc.sqrMagnitude > 0.0001f
            ? toSecondNpc.normalized
            : npc1.transform.forward;
        approachDirection.y = 0f;
        if (approachDirection.sqrMagnitude <= 0.0001f)
        {
            approachDirection = Vector3.forward;
        }
        approachDirection.Normalize();

        // The selected NPC is the traveler; the second NPC stays at its current point.
        Vector3 firstApproachPoint = secondNpcPosition - approachDirection * 1.15f;
        Vector3 secondApproachPoint = secondNpcPosition;
        firstApproachPoint.y = selectedPosition.y;
        secondApproachPoint.y = secondNpcPosition.y;
        // Each NPC's current behaviour is captured before suspension. The restore flags returned
        // here are stored so that ending the talk knows which behaviours to resume.
        object behaviour1 = GetNpcConversationActiveBehaviour(npc1);
        object behaviour2 = GetNpcConversationActiveBehaviour(npc2);
        bool restore1 = SuspendNpcConversationBehaviour(npc1, behaviour1);
        bool restore2 = SuspendNpcConversationBehaviour(npc2, behaviour2);
        // Unscaled time is used so the deadlines below still run when the game's time scale
        // changes. The refresh timers start at now, so the first processing pass acts at once.
        float now = UnityEngine.Time.unscaledTime;

        pendingNpcConversation = new Schedule1MenuMod.PendingNpcConversation
        {
            Npc1 = npc1,
            Npc2 = npc2,
            Name1 = selected.Value.Name,
            Name2 = secondName,
            TalkStarted = false,
            ApproachPoint1 = firstApproachPoint,
            ApproachPoint2 = secondApproachPoint,
            ApproachDeadline = now + 25f,
            NextApproachRefreshAt = now,
            NextControlRefreshAt = now,
            EndAt = 0f,
            NextTalkAt = 0f,
            TalkCount = 0,
            Behaviour1 = behaviour1,
            Behaviour2 = behaviour2,
            RestoreBehaviour1 = restore1,
            RestoreBehaviour2 = restore2,
            GestureTriggers1 = GetNpcConversationGestureTriggers(npc1),
            GestureTriggers2 = GetNpcConversationGestureTriggers(npc2)
        };

        try
        {
            // The second NPC is stopped and paused so it stays at the point the approach was aimed
            // at.
            if (npc2.Movement != null)
            {
                npc2.Movement.Stop();
                NpcMovementCompat.Pause(npc2.Movement);
            }
        }
        catch
        {
        }

        SetNpcConversationDestination(npc1, firstApproachPoint);
        status = "Talk: " + selected.Value.Name + " is approaching " + secondName + ".";
        // bestDistance is squared, so it is square-rooted for the logged start distance.
        UglyMenuQuietLog.Msg("[UglyMenu NPC] TALK approach " + selected.Value.Name + " -> " + secondName + " startDistance=" + Mathf.Sqrt(bestDistance).ToString("0.0") + "m targetDistance=1.15m secondNpcStationary=true");
    }

    /// <summary>
    /// Advances the pending conversation by one step and is meant to be called repeatedly. Before
    /// TalkStarted it steers the approach. After that it holds both NPCs facing each other and
    /// plays up to five alternating voice lines until EndAt.
    /// </summary>
    private void ProcessPendingNpcConversation()
    {
        Schedule1MenuMod.PendingNpcConversation pending = pendingNpcConversation;
        if (pending == null)
        {
            return;
        }

        // A vanished or unconscious participant ends the conversation at once. If the
        // consciousness read throws, the conversation continues.
        if (pending.Npc1 == null || pending.Npc2 == null)
        {
            EndPendingNpcConversation(true);
            return;
        }

        try
        {
            if (!pending.Npc1.IsConscious || !pending.Npc2.IsConscious)
            {
                EndPendingNpcConversation(true);
                return;
            }
        }
        catch
        {
        }

        float now = UnityEngine.Time.unscaledTime;
        // Every 0.2 s the captured behaviours are pushed back into a suspended state, in both
        // phases, so the game does not resume them mid-talk.
        if (now >= pending.NextControlRefreshAt)
        {
            pending.NextControlRefreshAt = now + 0.2f;
            KeepNpcConversationBehaviourSuspended(pending.Behaviour1);
            KeepNpcConversationBehaviourSuspended(pending.Behaviour2);
        }

        if (!pending.TalkStarted)
        {
            // The approach phase is given 25 s from StartSelectedNpcConversation before it gives
            // up.
            if (now >= pending.ApproachDeadline)
            {
                status = "Talk: approach timed out.";
                EndPendingNpcConversation(true);
                return;
            }

            Vector3 position1;
            Vector3 position2;
            try
            {
                position1 = pending.Npc1.transform.position;
                position2 = pending.Npc2.transform.position;
            }
            catch
            {
                EndPendingNpcConversation(true);
                return;
            }

            // Arrival counts when the traveler is within 0.28 units of its approach point, or
            // within 1.28 units of the second NPC. The second test is the 1.15 stand-off plus
            // 0.13, which catches an NPC that stops slightly off its point.
            float distance = HorizontalDistance(position1, position2);
            bool reachedApproachPoint = HorizontalDistance(position1, pending.ApproachPoint1) <= 0.28f
                                        || distance <= 1.28f;
            if (reachedApproachPoint)
            {
                // On arrival both NPCs are stopped and paused and turned to face each other. The
                // talk phase then starts with a 10 s end time and the first voice line due
                // immediately.
                try
                {
                    if (pending.Npc1.Movement != null)
                    {
                        pending.Npc1.Movement.Stop();
                        NpcMovementCompat.Pause(pending.Npc1.Movement);
                    }
                }
                catch
                {
                }

                try
                {
                    if (pending.Npc2.Movement != null)
                    {
                        pending.Npc2.Movement.Stop();
                        NpcMovementCompat.Pause(pending.Npc2.Movement);
                    }
                }
                catch
                {
                }

                FaceNpcToward(pending.Npc1, pending.Npc2);
                FaceNpcToward(pending.Npc2, pending.Npc1);
                pending.TalkStarted = true;
                pending.EndAt = now + 10f;
                pending.NextTalkAt = now;
                pending.TalkCount = 0;
                status = "Talk: " + pending.Name1 + " with " + pending.Name2 + " for 10s.";
                UglyMenuQuietLog.Msg("[UglyMenu NPC] TALK start " + pending.Name1 + " <-> " + pending.Name2 + " distance=" + distance.ToString("0.0") + "m seconds=10");
            }
            else
            {
                // While walking, every 0.2 s the second NPC is re-paused and the traveler's
                // destination is re-issued, in case the game's own logic moved either of them.
                if (now >= pending.NextApproachRefreshAt)
                {
                    pending.NextApproachRefreshAt = now + 0.2f;
                    try
                    {
                        if (pending.Npc2.Movement != null)
                        {
                            pending.Npc2.Movement.Stop();
                            NpcMovementCompat.Pause(pending.Npc2.Movement);
                        }
                    }
                    catch
                    {
                    }

                    SetNpcConversationDestination(pending.Npc1, pending.ApproachPoint1);
                }
            }

            return;
        }

        if (now >= pending.EndAt)
        {
            EndPendingNpcConversation(true);
            return;
        }

        // During the talk both NPCs are stopped on every call, but not re-paused, and they are
        // re-faced so they keep looking at each other.
        try
        {
            if (pending.Npc1.Movement != null)
            {
                pending.Npc1.Movement.Stop();
            }
        }
        catch
        {
        }

        try
        {
            if (pending.Npc2.Movement != null)
            {
                pending.Npc2.Movement.Stop();
            }
        }
        catch
        {
        }

        FaceNpcToward(pending.Npc1, pending.Npc2);
        FaceNpcToward(pending.Npc2, pending.Npc1);

        // Voice lines alternate by TalkCount parity: counts 0, 2 and 4 are the first NPC, and 1
        // and 3 are the second. At 2 s spacing the five lines fall at 0, 2, 4, 6 and 8 s, inside
        // the 10 s talk window.
        if (pending.TalkCount < 5 && now >= pending.NextTalkAt)
        {
            bool speakerIsFirst = (pending.TalkCount % 2) == 0;
            Il2CppScheduleOne.NPCs.NPC speaker = speakerIsFirst ? pending.Npc1 : pending.Npc2;
            string speakerName = speakerIsFirst ? pending.Name1 : pending.Name2;
            bool voicePlayed = PlayNpcConversationVoice(speaker);
            string[] gestureTriggers = speakerIsFirst ? pending.GestureTriggers1 : pending.GestureTriggers2;
            bool gesturePlayed = PlayNpcConversationGesture(speaker, gestureTriggers, pending.TalkCount);
            UglyMenuQuietLog.Msg("[UglyMenu NPC] TALK voice " + speakerName + " index=" + pending.TalkCount + " played=" + voicePlayed + " gesture=" + gesturePlayed);
            pending.TalkCount++;
            pending.NextTalkAt = now + 2f;
        }
    }

    /// <summary>
    /// Finds the Customer for a registry entry by trying, in order: the entry itself as a Customer,
    /// a Customer on the same GameObject, then a scan of every Customer in the scene. The scan
    /// matches on the same object, the same GameObject, or a "NPC" member that is reference-equal
    /// to the entry. Returns null if nothing matches.
    /// </summary>
    private Il2CppScheduleOne.Economy.Customer FindCustomerForNpcEntry(Schedule1MenuMod.NpcEntry selected)
    {
        try
        {
            Il2CppScheduleOne.Economy.Customer direct = selected.Npc as Il2CppScheduleOne.Economy.Customer;
            if (direct != null)
            {
                return direct;
            }
        }
        catch
        {
        }

        try
        {
            Component component = selected.Npc as Component;
            if (component != null && component.gameObject != null)
            {
                Il2CppScheduleOne.Economy.Customer onObject = component.gameObject.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                if (onObject != null)
                {
                    return onObject;
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppScheduleOne.Economy.Customer[] customers = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Economy.Customer>(true);
            for (int index = 0; index < customers.Length; index++)
            {
                Il2CppScheduleOne.Economy.Customer customer = customers[index];
                if (customer == null)
                {
                    continue;
                }

                if ((object)customer == selected.Npc)
                {
                    return customer;
                }

                try
                {
                    Component selectedComponent = selected.Npc as Component;
                    if ((object)selectedComponent != null && customer.gameObject == selectedComponent.gameObject)
                    {
                        return customer;
                    }
                }
                catch
                {
                }

                if (TryGetMember(customer, "NPC", out object linked) && linked != null && linked == selected.Npc)
                {
                    return customer;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Resolves the Customer and Dealer for the current selection once per registry key. The
    /// resolved flag lets a null result stay cached, so a non-customer NPC is not rescanned on
    /// every call. An empty or null selection resets the whole cache.
    /// </summary>
    private void EnsureSelectedNpcComponentCache(Schedule1MenuMod.NpcEntry? selected)
    {
        if (!selected.HasValue || selected.Value.Npc == null)
        {
            npcSelectedComponentCacheKey = string.Empty;
            npcSelectedComponentCacheResolved = false;
            npcSelectedCustomerCache = null;
            npcSelectedDealerCache = null;
            return;
        }

        string key = GetNpcRegistryObjectKey(selected.Value.Npc);
        // The key is compared ordinally. Selecting a different NPC gives a different key and
        // forces a fresh lookup.
        if (npcSelectedComponentCacheResolved && string.Equals(key, npcSelectedComponentCacheKey, StringComparison.Ordinal))
        {
            return;
        }

        npcSelectedComponentCacheKey = key;
        npcSelectedComponentCacheResolved = true;
        npcSelectedCustomerCache = FindCustomerForNpcEntry(selected.Value);
        npcSelectedDealerCache = ResolveDealerFromNpcEntry(selected);
    }

    private Il2CppScheduleOne.Economy.Customer GetSelectedNpcCustomerCached(Schedule1MenuMod.NpcEntry? selected)
    {
        EnsureSelectedNpcComponentCache(selected);
        return npcSelectedCustomerCache;
    }

    private Il2CppScheduleOne.Economy.Dealer GetSelectedNpcDealerCached(Schedule1MenuMod.NpcEntry? selected)
    {
        EnsureSelectedNpcComponentCache(selected);
        return npcSelectedDealerCache;
    }

    /// <summary>
    /// Fein Mode state is tracked only in fiendingTriggeredCustomers by Unity instance ID, not read
    /// from the game. Selections with no Customer report false.
    /// </summary>
    private bool IsSelectedNpcFiending()
    {
        Schedule1MenuMod.NpcEntry? selected = GetSelectedNpcEntry();
        if (!selected.HasValue)
        {
            return false;
        }

        Il2CppScheduleOne.Economy.Customer customer = GetSelectedNpcCustomerCached(selected);
        if (customer == null)
        {
            return false;
        }

        try
        {
            return fiendingTriggeredCustomers.Contains(customer.GetInstanceID());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Toggles Fein Mode on the selected customer. Enabling saves the original addiction, forces
    /// addiction to 1 and makes the customer request product while its position is held. Disabling
    /// undoes these steps and rejects the pending request offer.
    /// </summary>
    private void SetSelectedNpcFiending(bool enabled)
    {
        Schedule1MenuMod.NpcEntry? selected = GetSelectedNpcEntry();
        if (!selected.HasValue)
        {
            status = "NPC: select an NPC first.";
            return;
        }

        try
        {
            Il2CppScheduleOne.Economy.Customer customer = GetSelectedNpcCustomerCached(selected);
            if (customer == null)
            {
                status = "Fein Mode is only available for customer NPCs.";
                return;
            }

            int instanceId = customer.GetInstanceID();
            if (!enabled)
            {
                fiendingTriggeredCustomers.Remove(instanceId);
                CancelFiendingPositionHold(customer);
                // Addiction is restored only if a value was saved. The value is written to both
                // the property name and its compiler backing field name, since either may be the
                // one the reflection helper can set.
                if (npcManualFiendingOriginalAddiction.TryGetValue(instanceId, out float originalAddiction))
                {
                    TrySetMember(customer, "CurrentAddiction", originalAddiction);
                    TrySetMember(customer, "<CurrentAddiction>k__BackingField", originalAddiction);
                    npcManualFiendingOriginalAddiction.Remove(instanceId);
                }

                TryInvokeZeroArg(customer, "RejectProductRequestOffer", "PlayerRejectedProductRequest");
                status = "Fein Mode OFF: " + selected.Value.Name;
                return;
            }

            // The original value is saved only the first time. Enabling again while already on
            // keeps the true pre-Fein value instead of overwriting it with 1. If reading it
            // throws, 0 is saved.
            if (!npcManualFiendingOriginalAddiction.ContainsKey(instanceId))
            {
                float originalAddiction = 0f;
                try
                {
                    originalAddiction = customer.CurrentAddiction;
                }
                catch
                {
                }
                npcManualFiendingOriginalAddiction[instanceId] = originalAddiction;
            }

            fiendingTriggeredCustomers.Add(instanceId);
            TrySetMember(customer, "CurrentAddiction", 1f);
            TrySetMember(customer, "<CurrentAddiction>k__BackingField", 1f);
            // The order here is kept on purpose: the position hold starts before the product
            // request, and it is refreshed afterwards so the hold also applies to any state
            // RequestProduct sets up.
            BeginFiendingPositionHold(customer);
            TryInvokeOneArg(customer, "SetPotentialCustomerPoIEnabled", true);
            TryInvokeZeroArg(customer, "RequestProduct");
            RefreshFiendingPositionHold(customer);

            status = "Fein Mode ON: " + selected.Value.Name;
        }
        catch (Exception ex)
        {
            status = "Fein Mode error: " + ex.Message;
        }
    }

    /// <summary>
    /// Treats an NPC as down when its Health reports dead or knocked out, or health is at or below
    /// 0. Anything that is not an NPC, has no Health, or throws gives false.
    /// </summary>
    private bool IsNpcDeadOrKnockedOut(object npcObject)
    {
        try
        {
            Il2CppScheduleOne.NPCs.NPC npc = npcObject as Il2CppScheduleOne.NPCs.NPC;
            if (npc == null)
            {
                // An Il2Cpp object held under a base Unity type will not match the managed cast,
                // so TryCast is used to reach the NPC type.
                UnityEngine.Object unity = npcObject as UnityEngine.Object;
                if (unity != null)
                {
                    npc = unity.TryCast<Il2CppScheduleOne.NPCs.NPC>();
                }
            }

            if (npc == null || npc.Health == null)
            {
                return false;
            }

            return npc.Health.IsDead || npc.Health.IsKnockedOut || npc.Health.Health <= 0f;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the NPC was down and Revive was called. It tries the typed call first
    /// and, if that throws, a reflective zero-argument "Revive". Healthy NPCs return false without
    /// calling anything.
    /// </summary>
    private bool ReviveNpcObject(object npcObject)
    {
        if (npcObject == null)
        {
            return false;
        }

        try
        {
            Il2CppScheduleOne.NPCs.NPC npc = npcObject as Il2CppScheduleOne.NPCs.NPC;
            if (npc == null)
            {
                UnityEngine.Object unity = npcObject as UnityEngine.Object;
                if (unity != null)
                {
                    npc = unity.TryCast<Il2CppScheduleOne.NPCs.NPC>();
                }
            }

            if (npc == null || npc.Health == null || !IsNpcDeadOrKnockedOut(npc))
            {
                return false;
            }

            try
            {
                npc.Health.Revive();
                return true;
            }
            catch
            {
                return TryInvokeZeroArg(npc.Health, "Revive");
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The alive check comes first, so a false from ReviveNpcObject here means no Revive call
    /// succeeded rather than that the NPC was already fine.
    /// </summary>
    private void RefreshSelectedNpcAlive()
    {
        Schedule1MenuMod.NpcEntry? selected = GetSelectedNpcEntry();
        if (!selected.HasValue)
        {
            status = "NPC: select an NPC first.";
            return;
        }

        if (!IsNpcDeadOrKnockedOut(selected.Value.Npc))
        {
            status = "NPC is already alive: " + selected.Value.Name;
            return;
        }

        bool revived = ReviveNpcObject(selected.Value.Npc);
        status = revived ? "NPC revived: " + selected.Value.Name : "NPC revive method unavailable: " + selected.Value.Name;
    }

    /// <summary>
    /// Keeps NPCs flagged in npcManualHostilePointers fighting the local player, at most once per
    /// second. The timer advances before the player lookup, so a missing player also waits a full
    /// second before the next try.
    /// </summary>
    private void UpdateManualNpcHostiles()
    {
        if (npcManualHostilePointers.Count == 0)
        {
            return;
        }

        float now = UnityEngine.Time.unscaledTime;
        if (now < nextNpcManualHostileAt)
        {
            return;
        }

        nextNpcManualHostileAt = now + 1.0f;

        NetworkObject player = GetLocalPlayerNetworkObject();
        if (player == null)
        {
            return;
        }

        // The registry is refreshed before the scan so that the pruning at the end works on
        // current entries.
        RefreshNpcRegistry(true);
        HashSet<nint> found = new HashSet<nint>();
        for (int index = 0; index < liveNpcEntries.Count; index++)
        {
            object npcObject = liveNpcEntries[index].Npc;
            if (npcObject == null)
            {
                continue;
            }

            try
            {
                Il2CppScheduleOne.NPCs.NPC npc = npcObject as Il2CppScheduleOne.NPCs.NPC;
                if (npc == null)
                {
                    UnityEngine.Object unity = npcObject as UnityEngine.Object;
                    if (unity != null)
                    {
                        npc = unity.TryCast<Il2CppScheduleOne.NPCs.NPC>();
                    }
                }

                if (npc == null || npc.Behaviour == null || npc.Behaviour.CombatBehaviour == null)
                {
                    continue;
                }

                Il2CppScheduleOne.Combat.CombatBehaviour combat = npc.Behaviour.CombatBehaviour;
                // Membership is by the native pointer of the NPC's CombatBehaviour, not the NPC
                // itself.
                if (!npcManualHostilePointers.Contains(combat.Pointer))
                {
                    continue;
                }

                found.Add(combat.Pointer);
                // Unconscious NPCs are still recorded as found, so they stay flagged and resume
                // once they are conscious again.
                if (!npc.IsConscious)
                {
                    continue;
                }

                bool targetMissing = false;
                try
                {
                    // A target that cannot be read counts as missing, so the player is assigned as
                    // the target again.
                    targetMissing = (object)combat.Target == null;
                }
                catch
                {
                    targetMissing = true;
                }

                if (targetMissing)
                {
                    combat.SetTargetAndEnable_Server(player);
                }

                try
                {
                    combat.SetMovementSpeed(0.6f);
                }
                catch
                {
                }

                combat.MarkPlayerVisible();
            }
            catch
            {
            }
        }

        // Pointers whose NPC was not seen in this pass are dropped. An NPC that leaves the
        // registry stops being managed instead of lingering in the set.
        npcManualHostilePointers.RemoveWhere(pointer => !found.Contains(pointer));
    }

    /// <summary>
    /// Tears down an NPC's combat through every available route. Each step has its own try/catch,
    /// so a step that throws does not prevent the ones after it: coroutines are stopped, the target
    /// is cleared, weapons are unequipped, combat is ended, and the behaviour is deactivated and
    /// disabled server-side.
    /// </summary>
    private void ForceStopNpcCombatImmediate(Il2CppScheduleOne.NPCs.NPC npc, Il2CppScheduleOne.Combat.CombatBehaviour combat)
    {
        if (combat == null)
        {
            return;
        }

        try
        {
            combat.StopAllCoroutines();
        }
        catch
        {
        }

        try
        {
            combat.SetTarget(null);
        }
        catch
        {
        }

        try
        {
            // The target is cleared a second time through the property's setter found by
            // reflection, including a non-public setter. This covers the case where
            // SetTarget(null) threw or was not available.
            PropertyInfo targetProperty = combat.GetType().GetProperty("Target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo targetSetter = targetProperty != null ? targetProperty.GetSetMethod(true) : null;
            if (targetSetter != null)
            {
                targetSetter.Invoke(combat, new object[] { null });
            }
        }
        catch
        {
        }

        try
        {
            combat.ClearWeapon();
        }
        catch
        {
        }

        try
        {
            if (npc != null)
            {
                npc.UnequipAll();
            }
        }
        catch
        {
        }

        try
        {
            if (npc != null && npc.Avatar != null && npc.Avatar.CurrentEquippable != null)
            {
                npc.Avatar.CurrentEquippable.Unequip();
            }
        }
        catch
        {
        }

        try
        {
            combat.EndCombat();
        }
        catch
        {
        }

        try
        {
            combat.Deactivate_Server();
        }
        catch
        {
        }

        try
        {
            if (npc != null && npc.Behaviour != null)
            {
                // The behaviour is deactivated and then disabled at its own index on the NPC's
                // behaviour stack.
                npc.Behaviour.DeactivateBehaviour_Server(combat.BehaviourIndex);
                npc.Behaviour.DisableBehaviour_Server(combat.BehaviourIndex);
            }
        }
        catch
        {
        }

        try
        {
            combat.Deactivate();
        }
        catch
        {
        }

        try
        {
            // Coroutines are stopped again last, after all the calls above have run.
            combat.StopAllCoroutines();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Locates the cartel type by full or short name among the loaded types and returns its static
    /// instance. Returns null when the type is not loaded.
    /// </summary>
    private object GetNativeBenzieCartel()
    {
        Type cartelType = FindLoadedType("Il2CppScheduleOne.Cartel.Cartel", "Cartel");
        if (cartelType == null)
        {
            return null;
        }

        return GetStaticInstance(cartelType);
    }

    /// <summary>
    /// Prefers the cartel's own "GoonPool" member and otherwise falls back to a static instance of
    /// the GoonPool type.
    /// </summary>
    private object GetNativeBenzieGoonPool()
    {
        object cartel = GetNativeBenzieCartel();
        if (cartel != null && TryGetMember(cartel, "GoonPool", out object pool) && pool != null)
        {
            return pool;
        }

        Type poolType = FindLoadedType("Il2CppScheduleOne.Cartel.GoonPool", "GoonPool");
        if (poolType != null)
        {
            return GetStaticInstance(poolType);
        }

        return null;
    }

    /// <summary>
    /// Returns the cartel status as text, cached for 0.25 s unless force is set. The next-read time
    /// is set before reading, so failed reads are throttled too. A failed read keeps the last
    /// cached value, and "Unknown" is returned only if no value has ever been read.
    /// </summary>
    private string GetNativeBenzieCartelStatusName(bool force)
    {
        float now = UnityEngine.Time.unscaledTime;
        if (!force && !string.IsNullOrEmpty(benzieCartelUiStatus) && now < nextBenzieCartelUiStatusAt)
        {
            return benzieCartelUiStatus;
        }

        nextBenzieCartelUiStatusAt = now + 0.25f;

        try
        {
            object cartel = GetNativeBenzieCartel();
            if (cartel != null && TryGetMember(cartel, "Status", out object statusValue) && statusValue != null)
            {
                benzieCartelUiStatus = statusValue.ToString();
            }
        }
        catch
        {
        }

        if (!string.IsNullOrEmpty(benzieCartelUiStatus))
        {
            return benzieCartelUiStatus;
        }

        return "Unknown";
    }

    /// <summary>
    /// Changes the cartel status through the game's "SetStatus_Server" method with (newStatus,
    /// true). It does nothing beyond a status message when the instance is missing or the status
    /// already matches, compared case-insensitively.
    /// </summary>
    private void SetNativeBenzieCartelStatus(string newStatus)
    {
        try
        {
            object cartel = GetNativeBenzieCartel();
            if (cartel == null)
            {
                status = "Benzie Cartel: native cartel instance unavailable.";
                return;
            }

            // Forces a fresh read so the comparison is not made against a stale cached value.
            string currentStatus = GetNativeBenzieCartelStatusName(true);
            if (string.Equals(currentStatus, newStatus, StringComparison.OrdinalIgnoreCase))
            {
                benzieCartelUiStatus = newStatus;
                nextBenzieCartelUiStatusAt = UnityEngine.Time.unscaledTime + 0.25f;
                status = "Benzie Cartel: already " + newStatus + ".";
                return;
            }

            bool invoked = TryInvokeTwoArgs(cartel, "SetStatus_Server", newStatus, true);
            if (!invoked)
            {
                status = "Benzie Cartel: native SetStatus_Server failed.";
                return;
            }

            // After a successful call the requested status is cached for 0.5 s, longer than the
            // normal 0.25 s, so the menu shows the new value straight away.
            benzieCartelUiStatus = newStatus;
            nextBenzieCartelUiStatusAt = UnityEngine.Time.unscaledTime + 0.5f;
            status = "Benzie Cartel: " + currentStatus + " -> " + newStatus + ".";
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception, which gives the underlying message
            // when the failure comes wrapped in an outer exception.
            status = "Benzie Cartel status error: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Calls the first instance method with this name that takes exactly two parameters, converting
    /// each argument to the parameter type with ConvertForMember. Returns true once that call
    /// completes, even if its result is null. Any exception during conversion or the call returns
    /// false, and later overloads with the same name are not tried.
    /// </summary>
    private bool TryInvokeTwoArgsWithResult(object obj, string name, object first, object second, out object result)
    {
        result = null;
        if (obj == null || string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (method == null || method.Name != name)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 2)
                {
                    continue;
                }

                object convertedFirst = ConvertForMember(first, parameters[0].ParameterType);
                object convertedSecond = ConvertForMember(second, parameters[1].ParameterType);
                result = method.Invoke(obj, new object[] { convertedFirst, convertedSecond });
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Same lookup and conversion rules as the two-argument version, but for a method with exactly
    /// three parameters. The first name match with three parameters is the only one tried, and any
    /// exception returns false with a null result.
    /// </summary>
    private bool TryInvokeThreeArgsWithResult(object obj, string name, object first, object second, object third, out object result)
    {
        result = null;
        if (obj == null || string.IsNullOrEmpty(name))
        {
            return false;
        }

        try
        {
            MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (method == null || method.Name != name)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 3)
                {
                    continue;
                }

                object convertedFirst = ConvertForMember(first, parameters[0].ParameterType);
                object convertedSecond = ConvertForMember(second, parameters[1].ParameterType);
                object convertedThird = ConvertForMember(third, parameters[2].ParameterType);
                result = method.Invoke(obj, new object[] { convertedFirst, convertedSecond, convertedThird });
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
