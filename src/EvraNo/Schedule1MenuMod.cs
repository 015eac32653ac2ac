/*
 * Carries a client's Direct Place furniture request to the host and back, and keeps the presence
 * rosters and message framing that these relays depend on. A non-host client packs the item ID,
 * position and rotation into a newline payload, routes it as a host command and sets a timed wait
 * flag. The host parses the payload, checks distance, builds and network-spawns the item, and the
 * client then consumes one matching item from its inventory when approval arrives. Presence maps
 * hold player codes against their last-seen unscaled time and treat entries as stale after eight
 * seconds. Wire messages are pipe-delimited: REQ is handled only in the shared-world role and
 * APPLY only outside it, and each is deduplicated by a bounded key set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo

{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Releases the pending Direct Place lock once 2.5 seconds pass with no host reply, so a
        /// lost reply cannot block later requests. For example, a request at 10.0 checked at 12.6
        /// gives 2.6 &gt; 2.5, so the lock is cleared.
        /// </summary>
        private void ExpireDirectPlaceHostWaitIfNeeded()
        {
            if (!hostCommandDirectPlaceAwaitingHost)
            {
                return;
            }

            // Unscaled time keeps the timeout in real seconds even when the game's time scale is
            // changed or paused.
            if (Time.unscaledTime - hostCommandDirectPlaceRequestAt > 2.5f)
            {
                hostCommandDirectPlaceAwaitingHost = false;
                hostCommandDirectPlacePendingItemId = string.Empty;
                status = "Direct Place: host reply timed out; click again to retry.";
                MelonLogger.Warning("[HostBridge] Direct Place host reply timed out; request lock cleared.");
            }
        }


        /// <summary>
        /// Dispatches an authored Direct Place request to the current host. Returns
        /// true when the request was handled (sent successfully or already waiting).
        /// </summary>
        private bool RequestDirectPlaceViaHost(string itemId, Vector3 position, Quaternion rotation, bool surfacePlacement)
        {
            // Expiry runs first so that a stale lock from a dropped reply is released before the
            // duplicate-request check below.
            ExpireDirectPlaceHostWaitIfNeeded();
            // A false return here tells the caller this role does not relay through the host and
            // must place the item itself.
            if (!IsUglyMenuNonHostRole())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(itemId))
            {
                status = "Direct Place: held furniture ID is unavailable.";
                // Returns true although nothing was sent, so the caller does not fall back to
                // local placement; the status text reports the problem.
                return true;
            }

            float now = Time.unscaledTime;
            // Repeat clicks are swallowed while a request is under 1.5 seconds old. Between 1.5
            // and 2.5 seconds a new request goes out even though the wait flag is still set. For
            // example, a request sent at 10.0 blocks a click at 11.0, but a click at 12.0 (2.0
            // elapsed) resends.
            if (hostCommandDirectPlaceAwaitingHost && now - hostCommandDirectPlaceRequestAt < 1.5f)
            {
                status = "Direct Place: waiting for host placement.";
                return true;
            }

            // Nine fields in a fixed order: mode, trimmed ID, position x/y/z and rotation x/y/z/w.
            // The "R" round-trip format with the invariant culture lets the host's TryParse
            // recover the same floats in any locale. The order must match the field indexes read
            // in HostCreateRemoteDirectPlace.
            string payload =
                (surfacePlacement ? "surface" : "grid") + "\n" +
                itemId.Trim() + "\n" +
                position.x.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                position.y.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                position.z.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                rotation.x.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                rotation.y.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                rotation.z.ToString("R", CultureInfo.InvariantCulture) + "\n" +
                rotation.w.ToString("R", CultureInfo.InvariantCulture);

            // Stored before sending so that ApplyApprovedRemoteDirectPlace can fall back to this
            // ID and arm the ghost with this rotation when the reply comes back.
            hostCommandDirectPlacePendingItemId = itemId.Trim();
            hostCommandDirectPlacePendingRotation = rotation;
            // The wait flag is set only when the route reports a send and the nonce has advanced.
            // A send that leaves the nonce unchanged clears the flag instead.
            int requestNonce = hostCommandNonce;
            bool sent = RouteHostCommandIfClient("FURNITURE_DIRECT_PLACE", payload, "Direct Place");
            if (sent && hostCommandNonce != requestNonce)
            {
                hostCommandDirectPlaceAwaitingHost = true;
                hostCommandDirectPlaceRequestAt = now;
                UglyMenuQuietLog.Msg("[HostBridge] Direct Place request sent item=" + itemId.Trim() + " pos=" + position.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.z.ToString("0.00", CultureInfo.InvariantCulture));
            }
            else if (sent)
            {
                hostCommandDirectPlaceAwaitingHost = false;
            }
            // A false result leaves placement to the caller.
            return sent;
        }


        /// <summary>
        /// Creates a fresh default item instance with a quantity of one.
        /// </summary>
        private bool TryCreateDefaultFurnitureItem(string itemId, out ItemInstance item)
        {
            // The out value is cleared first, so every failure path returns false with a null
            // item.
            item = null;
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            try
            {
                // A null definition means the registry does not know the trimmed ID.
                ItemDefinition defn = Il2CppScheduleOne.Registry.GetItem(itemId.Trim());
                if (defn == null)
                {
                    return false;
                }

                object created;
                // GetDefaultInstance is called through the one-argument reflection helper with 1.
                // A failed call or a null result both count as failure.
                if (!TryInvokeOneArgWithResult(defn, "GetDefaultInstance", 1, out created) || created == null)
                {
                    return false;
                }

                item = created as ItemInstance;
                if (item == null)
                {
                    return false;
                }

                // The result of SetQuantity is ignored. The instance represents the single unit
                // being placed.
                TryInvokeOneArg(item, "SetQuantity", 1);
                return true;
            }
            catch
            {
                // Any exception during lookup or creation ends as false with the item reset.
                item = null;
                return false;
            }
        }


        /// <summary>
        /// Runs on the host: validates a client's Direct Place payload and creates the
        /// furniture at the requested position and rotation.
        /// </summary>
        private bool HostCreateRemoteDirectPlace(string senderCode, string payload, out string itemId)
        {
            // Cleared up front, then set to the trimmed ID before validation, so later failure
            // logs in the caller can still name the item.
            itemId = string.Empty;
            try
            {
                // A null payload is treated as empty. Fewer than nine fields is rejected, and any
                // fields beyond the ninth are ignored.
                string[] fields = (payload ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.None);
                if (fields.Length < 9)
                {
                    return false;
                }

                // Any mode other than "surface" (compared case-insensitively) takes the grid path.
                bool surfacePlacement = string.Equals(fields[0], "surface", StringComparison.OrdinalIgnoreCase);
                itemId = (fields[1] ?? string.Empty).Trim();
                float px, py, pz, qx, qy, qz, qw;
                // Parsing uses the same invariant culture the sender used. An empty ID or any
                // unparsable number rejects the whole request before anything is created.
                if (itemId.Length == 0
                    || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out px)
                    || !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out py)
                    || !float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out pz)
                    || !float.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out qx)
                    || !float.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out qy)
                    || !float.TryParse(fields[7], NumberStyles.Float, CultureInfo.InvariantCulture, out qz)
                    || !float.TryParse(fields[8], NumberStyles.Float, CultureInfo.InvariantCulture, out qw))
                {
                    return false;
                }

                Vector3 position = new Vector3(px, py, pz);
                Quaternion rotation = new Quaternion(qx, qy, qz, qw);
                // If the requester cannot be resolved, placement goes ahead without the distance
                // check below.
                Il2CppScheduleOne.PlayerScripts.Player requester = FindPlayerByHostCommandCode(senderCode);
                if (requester == null || requester.transform == null)
                {
                    // The requester's player object may not be resolved yet; placement continues.
                    MelonLogger.Warning("[HostBridge] Direct Place: requester object not resolved yet for " + senderCode + "; continuing with host-authoritative placement.");
                }
                else
                {
                    // Squared distance is compared to 80² = 6400, which avoids a square root. A
                    // point 90 units away gives 8100 and is rejected; one 50 units away gives 2500
                    // and passes.
                    float distSq = (requester.transform.position - position).sqrMagnitude;
                    const float maxDistSq = 80f * 80f;
                    if (distSq > maxDistSq)
                    {
                        MelonLogger.Warning("[HostBridge] Direct Place rejected: requested point is too far from " + senderCode);
                        return false;
                    }
                }

                ItemInstance item;
                // The item is created only after all validation, so rejected requests leave
                // nothing behind.
                if (!TryCreateDefaultFurnitureItem(itemId, out item) || item == null)
                {
                    MelonLogger.Warning("[HostBridge] Direct Place failed: host could not create item instance for " + itemId);
                    return false;
                }

                object buildManager = GetFurnitureBuildManager();
                if (buildManager == null)
                {
                    MelonLogger.Warning("[HostBridge] Direct Place failed: BuildManager unavailable on host.");
                    return false;
                }

                if (surfacePlacement)
                {
                    // With no surface available, the surface path fails quietly without logging.
                    Il2CppScheduleOne.Building.Surface surface = GetFurnitureMotelSurface();
                    if (surface == null)
                    {
                        return false;
                    }

                    // The item is created at the zero vector with identity rotation, then moved to
                    // the requested pose below.
                    BuildableItem created = InvokeCreateSurfaceItem(buildManager, item, surface, Vector3.zero, Quaternion.identity);
                    if (created == null)
                    {
                        return false;
                    }

                    try
                    {
                        // Pose errors are swallowed, so the item is still locked, spawned and
                        // recorded even if moving it failed.
                        created.transform.position = position;
                        created.transform.rotation = rotation;
                        created.SetCulled(false);
                    }
                    catch
                    {
                    }

                    // The rotation lock is registered before the network spawn, and both happen
                    // before the placement is recorded and the sound plays.
                    RegisterDirectPlaceRotationLock(created, rotation);
                    EnsureDirectPlaceNetworkSpawned(created, "remote surface");
                    RegisterOutsideSurfaceFurniturePlacement(created, surface, position, rotation, itemId);
                    PlayDirectFurniturePlacementSound(item, position);
                    UglyMenuQuietLog.Msg("[HostBridge] Player client ghost -> HOST PLACE surface item=" + itemId + " pos=" + position.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.z.ToString("0.00", CultureInfo.InvariantCulture));
                    return true;
                }
                else
                {
                    // The grid path needs the host's backing grid; without it nothing is created.
                    Il2CppScheduleOne.Tiles.Grid grid = GetFurnitureMotelGrid();
                    if (grid == null)
                    {
                        MelonLogger.Warning("[HostBridge] Direct Place failed: host could not resolve the Taco Ticklers backing grid.");
                        return false;
                    }

                    // The grid origin is derived from the world position by the helper; the
                    // constant is passed through unchanged.
                    Vector2 origin = GetFurnitureInternalOrigin(grid, position, 4784896);
                    // Grid rotation is always 0. The real orientation comes from the transform
                    // rotation and the rotation lock set below.
                    int gridRotation = 0;
                    GridItem created = InvokeCreateGridItem(buildManager, item, grid, origin, gridRotation);
                    if (created == null)
                    {
                        return false;
                    }

                    try
                    {
                        // A failing SetLocallyBuilt is isolated so the pose is still applied.
                        try { created.SetLocallyBuilt(); }
                        catch { }
                        created.transform.position = position;
                        created.transform.rotation = rotation;
                        created.SetCulled(false);
                        // Keeps the stored grid rotation equal to the 0 passed at creation.
                        TrySetMember(created, "_rotation", gridRotation);
                    }
                    catch
                    {
                    }

                    RegisterDirectPlaceRotationLock(created, rotation);
                    EnsureDirectPlaceNetworkSpawned(created, "remote grid");
                    RegisterOutsideFurniturePlacement(created, position, rotation, itemId);
                    PlayDirectFurniturePlacementSound(item, position);
                    UglyMenuQuietLog.Msg("[HostBridge] Player client ghost -> HOST PLACE grid item=" + itemId + " pos=" + position.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + position.z.ToString("0.00", CultureInfo.InvariantCulture));
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged with its type and message and reported as a
                // failed placement.
                MelonLogger.Warning("[HostBridge] Remote Direct Place failed: " + ex.GetType().Name + " - " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Client side of an approved placement: clears the wait state, arms the ghost rotation and
        /// removes one unit of the item from local inventory.
        /// </summary>
        private void ApplyApprovedRemoteDirectPlace(string itemId)
        {
            hostCommandDirectPlaceAwaitingHost = false;
            hostCommandDirectPlaceRequestAt = 0f;
            if (string.IsNullOrWhiteSpace(itemId))
            {
                // An approval without an ID falls back to the ID stored when the request was sent.
                itemId = hostCommandDirectPlacePendingItemId;
            }

            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null)
                {
                    status = "Direct Place: host placed it, but local inventory was unavailable.";
                    return;
                }

                ItemInstance sourceItem = null;
                try
                {
                    // The equipped slot is preferred when its item ID matches case-insensitively,
                    // so the held stack is the one reduced. Reading the ID is guarded separately.
                    HotbarSlot hot = inv.equippedSlot;
                    if (hot != null && hot.ItemInstance != null)
                    {
                        string cur = string.Empty;
                        try { cur = hot.ItemInstance.ID; } catch { }
                        if (string.Equals(cur, itemId, StringComparison.OrdinalIgnoreCase))
                        {
                            sourceItem = hot.ItemInstance;
                        }
                    }
                }
                catch { }

                // Otherwise a fresh default instance of the ID is built and handed to the consume
                // step.
                if (sourceItem == null)
                {
                    ItemDefinition defn = Il2CppScheduleOne.Registry.GetItem(itemId);
                    object created2;
                    if (defn != null && TryInvokeOneArgWithResult(defn, "GetDefaultInstance", 1, out created2))
                    {
                        sourceItem = created2 as ItemInstance;
                    }
                }

                // Host already completed the placement. Arm the prepared ghost rotation with
                // the requested rotation, then consume the local copy.
                preparedDirectPlaceGhostRotation = true;
                // The rotation comes from the pending request, not from the approval payload.
                preparedDirectPlaceGhostWorldRotation = hostCommandDirectPlacePendingRotation;
                object buildManagerForSound = GetFurnitureBuildManager();
                // Consumption is skipped when no source item was found, and the status reports
                // that the remove failed.
                bool localConsumed = sourceItem != null && ConsumePlacedFurnitureFromInventory(sourceItem, buildManagerForSound);
                status = localConsumed
                    ? "Host placed furniture at your ghost; inventory -1."
                    : "Host placed furniture at your ghost; inventory remove failed.";
            }
            catch (Exception ex)
            {
                status = "Direct Place: host placed furniture; local inventory update failed.";
                MelonLogger.Warning("[HostBridge] Direct Place client apply failed: " + ex.GetType().Name + " - " + ex.Message);
            }
            finally
            {
                // The pending ID is cleared on every exit, including the early return and the
                // exception path.
                hostCommandDirectPlacePendingItemId = string.Empty;
            }
        }

        /// <summary>
        /// Host-side check of a client's presence. An entry older than eight seconds is removed
        /// when read, so stale codes disappear lazily.
        /// </summary>
        private bool IsHostCommandUglyClientPresent(string playerCode)
        {
            if (string.IsNullOrWhiteSpace(playerCode))
            {
                return false;
            }

            float seenAt;
            // Keys are stored trimmed by the REQ handler, so the lookup trims as well.
            if (!hostCommandKnownUglyClients.TryGetValue(playerCode.Trim(), out seenAt))
            {
                return false;
            }

            // Presence expires when no fresh advertisement arrived within 8 seconds.
            if (Time.unscaledTime - seenAt > 8.0f)
            {
                hostCommandKnownUglyClients.Remove(playerCode.Trim());
                return false;
            }

            return true;
        }


        /// <summary>
        /// Builds this host's Ugly Client roster as newline-separated player codes.
        /// The host itself comes first, followed by clients with fresh presence.
        /// </summary>
        private string BuildHostCommandUglyPresencePayload()
        {
            // The host's own code goes first, then unexpired clients without duplicates. For
            // example, local "A", client "B" seen 2 seconds ago and "C" seen 10 seconds ago gives
            // "A\nB", and C is removed.
            List<string> list = new List<string>();
            string localCode = GetLocalHostCommandPlayerCode();
            if (!string.IsNullOrWhiteSpace(localCode))
            {
                list.Add(localCode.Trim());
            }

            float now = Time.unscaledTime;
            // Stale keys are collected and removed after the loop, because removing from a
            // Dictionary during its foreach throws.
            List<string> staleCodes = null;
            foreach (KeyValuePair<string, float> kv in hostCommandKnownUglyClients)
            {
                if (now - kv.Value > 8.0f)
                {
                    if (staleCodes == null)
                    {
                        staleCodes = new List<string>();
                    }
                    staleCodes.Add(kv.Key);
                    continue;
                }

                string code = kv.Key;
                if (!string.IsNullOrWhiteSpace(code) && !list.Contains(code.Trim()))
                {
                    list.Add(code.Trim());
                }
            }

            if (staleCodes != null)
            {
                for (int i = 0; i < staleCodes.Count; i++)
                {
                    hostCommandKnownUglyClients.Remove(staleCodes[i]);
                }
            }

            // An empty roster yields an empty string.
            return string.Join("\n", list.ToArray());
        }


        /// <summary>
        /// Sends the current roster to the target player code.
        /// Payloads are rebuilt at send time.
        /// </summary>
        private void SendHostCommandUglyPresenceSnapshot(string targetCode, int nonce)
        {
            // A blank target is dropped without sending anything.
            if (string.IsNullOrWhiteSpace(targetCode))
            {
                return;
            }

            // The roster is rebuilt here, so each snapshot reflects presence at send time.
            SendHostCommandApply(targetCode, nonce, "UGLY_PRESENCE_LIST", BuildHostCommandUglyPresencePayload());
        }

        /// <summary>
        /// Client-side mirror of the roster reported by the host, with the same eight-second expiry
        /// and removal on read.
        /// </summary>
        private bool IsHostReportedUglyPlayerPresent(string playerCode)
        {
            if (string.IsNullOrWhiteSpace(playerCode))
            {
                return false;
            }

            float seenAt;
            string code = playerCode.Trim();
            if (!hostCommandKnownUglyPlayersFromHost.TryGetValue(code, out seenAt))
            {
                return false;
            }

            if (Time.unscaledTime - seenAt > 8.0f)
            {
                hostCommandKnownUglyPlayersFromHost.Remove(code);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The local player is always reachable. The host consults its own roster, while clients
        /// consult the host-reported list.
        /// </summary>
        private bool IsOnlinePlayerUglyMenuReachable(string playerCode, bool isLocalPlayer)
        {
            if (isLocalPlayer)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(playerCode))
            {
                return false;
            }

            // The host checks its own roster; clients trust the host-reported list.
            if (IsUglyMenuHostRole())
            {
                return IsHostCommandUglyClientPresent(playerCode);
            }

            return IsHostReportedUglyPlayerPresent(playerCode);
        }

        /// <summary>
        /// The host sends a client-local spawn only when the lobby is a shared world and the target
        /// has both presence and relay capability seen within eight seconds; otherwise it returns
        /// false.
        /// </summary>
        private bool TryRelaySpawnerItemToUglyClient(string targetCode, string itemId, int quantity, int packagingIndex, int qualityIndex)
        {
            if (string.IsNullOrWhiteSpace(targetCode) || string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            object lobby;
            object lobbyObj;
            bool sharedWorld;
            if (!TryGetHostCommandLobbyCached(out lobby, out lobbyObj, out sharedWorld) || !sharedWorld)
            {
                return false;
            }

            if (!IsHostCommandUglyClientPresent(targetCode))
            {
                return false;
            }

            // Trust only clients that recently advertised item relay capability.
            float relayCapableAt;
            if (!hostCommandItemRelayCapableClients.TryGetValue(targetCode.Trim(), out relayCapableAt)
                || Time.unscaledTime - relayCapableAt > 8.0f)
            {
                // A missing or stale capability entry is removed; removing a missing key is
                // harmless.
                hostCommandItemRelayCapableClients.Remove(targetCode.Trim());
                return false;
            }

            int nonce = NextHostCommandApplyNonce();
            // Quantity is clamped to 1..999 in the payload, so 0 becomes 1 and 5000 becomes 999.
            string payload = itemId.Trim() + "\n"
                + Mathf.Clamp(quantity, 1, 999).ToString(CultureInfo.InvariantCulture) + "\n"
                + packagingIndex.ToString(CultureInfo.InvariantCulture) + "\n"
                + qualityIndex.ToString(CultureInfo.InvariantCulture);
            SendHostCommandApply(targetCode.Trim(), nonce, "ITEM_SPAWN_LOCAL", payload);
            UglyMenuQuietLog.Msg("[ITEM SPAWNER RELAY] Sent client-local spawn to " + targetCode
                + " item=" + itemId + " qty=" + quantity.ToString() + " packaging="
                + packagingIndex.ToString() + " quality=" + qualityIndex.ToString() + ".");
            return true;
        }

        /// <summary>
        /// Nonce 0 marks broadcasts and skips apply deduplication, so the counter steps over 0 if
        /// it ever reaches it after overflowing into negative values.
        /// </summary>
        private int NextHostCommandApplyNonce()
        {
            hostCommandApplyNonce++;
            if (hostCommandApplyNonce == 0) hostCommandApplyNonce = 1;
            return hostCommandApplyNonce;
        }

        private void SendHostCommandApply(string targetCode, int nonce, string command, string payload)
        {
            // Fields are prefix|APPLY|target|nonce|command|payload. Target and payload are encoded
            // so embedded pipes cannot split them; the command is not encoded and must contain no
            // '|'.
            string wire = HostCommandWirePrefix + "|APPLY|"
                + HostCommandEncode(targetCode ?? string.Empty) + "|"
                + nonce.ToString(CultureInfo.InvariantCulture) + "|"
                + command + "|"
                + HostCommandEncode(payload ?? string.Empty);
            // Prefer a native RPC addressed to the target player; otherwise fall back to the wire.
            if (!string.Equals(targetCode, "*", StringComparison.Ordinal)
                && TrySendHostCommandNativeTargetRpc(targetCode, wire))
            {
                return;
            }

            // The wire is used for "*" broadcasts and whenever the native targeted RPC fails.
            TrySendHostCommandWire(wire);
        }

        private void BroadcastHostCommandState(string command, string payload)
        {
            // Target "*" with nonce 0 reaches every client, bypasses the native path and skips
            // apply deduplication.
            SendHostCommandApply("*", 0, command, payload);
        }

        private void HandleHostCommandWireMessage(string wire)
        {
            // Messages without the prefix are ignored. The split check below then confirms the
            // first field is exactly the prefix.
            if (!wire.StartsWith(HostCommandWirePrefix + "|", StringComparison.Ordinal))
            {
                return;
            }

            string[] parts = wire.Split(new[] { '|' }, StringSplitOptions.None);
            // At least six fields are required; extra fields are ignored.
            if (parts.Length < 6 || !string.Equals(parts[0], HostCommandWirePrefix, StringComparison.Ordinal))
            {
                return;
            }

            string kind = parts[1];
            string target = HostCommandDecode(parts[2]);
            int nonce;
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out nonce))
            {
                // An unparsable nonce becomes 0. For REQ this gives the key "target#0"; for APPLY
                // it turns deduplication off.
                nonce = 0;
            }
            string command = parts[4] ?? string.Empty;
            string payload = HostCommandDecode(parts[5]);

            object lobby;
            object lobbyObj;
            bool sharedWorld;
            // Without a lobby nothing is handled, whatever the kind.
            if (!TryGetSharedWorldLobby(out lobby, out lobbyObj, out sharedWorld))
            {
                return;
            }

            // REQ is handled only in the shared-world role. The sender's presence is refreshed
            // before the duplicate check, so repeated requests still count as presence.
            if (string.Equals(kind, "REQ", StringComparison.Ordinal))
            {
                if (!sharedWorld) return;

                if (!string.IsNullOrWhiteSpace(target))
                {
                    hostCommandKnownUglyClients[target.Trim()] = Time.unscaledTime;
                }

                // Deduplication uses target#nonce. The set and FIFO queue keep only the 256 most
                // recent keys, so an evicted key would be processed again if it arrived later.
                string requestKey = target + "#" + nonce.ToString(CultureInfo.InvariantCulture);
                if (!hostCommandSeenRequests.Add(requestKey))
                {
                    return;
                }
                hostCommandSeenRequestOrder.Enqueue(requestKey);
                while (hostCommandSeenRequestOrder.Count > 256)
                {
                    string old = hostCommandSeenRequestOrder.Dequeue();
                    hostCommandSeenRequests.Remove(old);
                }

                ExecuteHostCommandRequest(target, nonce, command, payload);
                return;
            }

            // APPLY is handled only outside the shared-world role; any other kind is ignored.
            if (!string.Equals(kind, "APPLY", StringComparison.Ordinal) || sharedWorld)
            {
                return;
            }

            string localCode = GetLocalHostCommandPlayerCode();
            // Accepted only when addressed to "*" or to the local code, compared
            // case-insensitively.
            if (!string.Equals(target, "*", StringComparison.Ordinal)
                && !string.Equals(target, localCode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A current host is talking.
            MarkHostCommandHostPresent();

            // The key includes the command, so one nonce carrying different commands applies each
            // of them once.
            if (nonce != 0)
            {
                string applyKey = target + "#" + nonce.ToString(CultureInfo.InvariantCulture) + "#" + command;
                if (!hostCommandSeenApplies.Add(applyKey))
                {
                    return;
                }
                hostCommandSeenApplyOrder.Enqueue(applyKey);
                while (hostCommandSeenApplyOrder.Count > 256)
                {
                    string old = hostCommandSeenApplyOrder.Dequeue();
                    hostCommandSeenApplies.Remove(old);
                }
            }

            ApplyHostRelayedClientCommand(command, payload, nonce);
        }

        /// <summary>
        /// True only for "1", or "true" or "on" compared case-insensitively. Anything else,
        /// including null, is false.
        /// </summary>
        private static bool HostCommandParseBool(string payload)
        {
            return string.Equals(payload, "1", StringComparison.Ordinal)
                || string.Equals(payload, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(payload, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
