/*
 * Implements the World tab: freeze time, clock shifts and set time, weather, time scale, the money
 * features, the ESP label cache and the saved Direct Place preferences. Each toggle goes through a
 * RequestOrApply wrapper that first offers the command to RouteHostCommandIfClient; when that call
 * takes the command, a client's request is sent on, and the host later runs
 * ExecuteHostRelayedWorldCommand with the same command name and payload. Otherwise the wrapper
 * applies the change locally. Per-frame jobs (UpdateWorldMoneyFeatures, RefreshWorldEspCache)
 * throttle themselves with timestamps on Time.unscaledTime, so they keep their pace while the Time
 * Scale slider slows or speeds the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>One ESP label: an NPC or a player within range.</summary>
        private sealed class WorldEspEntry
        {
            public Transform Target;
            public string Label;
            public bool IsPlayer;
            public float Distance;
        }

        /// <summary>
        /// Rebuilt by RefreshWorldEspCache: cleared, filled, sorted nearest first, then cut to the
        /// label limit.
        /// </summary>
        private readonly List<WorldEspEntry> worldEspEntries = new List<WorldEspEntry>();
        /// <summary>
        /// Next Time.unscaledTime at which an unforced ESP refresh may run.
        /// </summary>
        private float nextWorldEspRefreshAt;
        /// <summary>
        /// Gate for the half-second tick of the vending printer and cash rain; the ATM reset runs
        /// before this gate.
        /// </summary>
        private float nextWorldMoneyFeatureAt;
        /// <summary>
        /// A second gate inside the half-second tick, holding vending drops to at most one round
        /// every 2 s.
        /// </summary>
        private float nextVendingMoneyPrintAt;
        /// <summary>
        /// The section key under which the two placement preferences are written and read.
        /// </summary>
        private const string FurniturePlacementPreferencesKey = "GLOBAL.FurniturePlacement";

        // RV Repair Mode, kept per save and reapplied on load.
        private float nextNativeRvResolveAt;
        private int nativeRvRepairApplyAttempts;
        private bool nativeRvRepairApplyPending;
        private bool nativeRvRepairSavedState;
        private bool nativeRvRepairSavedStateKnown;
        private float nativeRvRepairNextApplyAt;
        private string nativeRvRepairLoadedSavePath = string.Empty;
        private readonly List<GameObject> nativeRvRepairHiddenObjects = new List<GameObject>();

        #region World tab: host relay wrappers
        /// <summary>
        /// A "1"/"0" payload is what ExecuteHostRelayedWorldCommand reads as on/off; the third
        /// argument is the label for the feature.
        /// </summary>
        private void RequestOrApplyFreezeTime(bool freeze)
        {
            if (RouteHostCommandIfClient("WORLD_FREEZE_TIME", freeze ? "1" : "0", "Freeze Time")) return;
            ApplyWorldFreezeTime(freeze);
        }

        private void RequestOrApplyRvRepairMode(bool repaired)
        {
            if (RouteHostCommandIfClient("WORLD_RV_REPAIR", repaired ? "1" : "0", "RV Repair Mode")) return;
            ApplyNativeRvRepairMode(repaired);
        }

        private void RequestOrApplyUnlimitedAtm(bool enabled)
        {
            if (RouteHostCommandIfClient("WORLD_UNLIMITED_ATM", enabled ? "1" : "0", "Unlimited ATM Deposit")) return;
            worldUnlimitedAtmDeposit = enabled;
            status = "Unlimited ATM Deposit: " + (enabled ? "ON" : "OFF");
        }

        private void RequestOrApplyVendingMoneyPrinter(bool enabled)
        {
            if (RouteHostCommandIfClient("WORLD_VENDING_PRINTER", enabled ? "1" : "0", "Vending Machine Money Printer")) return;
            worldVendingMoneyPrinter = enabled;
            status = "Vending Machine Money Printer: " + (enabled ? "ON" : "OFF");
        }

        private void RequestOrApplyWorldCashRain(bool enabled)
        {
            if (RouteHostCommandIfClient("WORLD_CASH_RAIN", enabled ? "1" : "0", "Raining Cash")) return;
            worldCashRain = enabled;
            status = "Raining Cash: " + (enabled ? "ON" : "OFF");
        }

        private void RequestOrApplyWeather(bool rain)
        {
            // The payload is the weather word itself, and the host passes it unchanged to
            // ApplyWeatherCommand.
            if (RouteHostCommandIfClient("WORLD_WEATHER", rain ? "rain" : "clear", rain ? "Force Rain" : "Stop Rain")) return;
            ApplyWeatherCommand(rain ? "rain" : "clear", true);
        }

        private void RequestOrShiftWorldTime(int hours)
        {
            // The hour count is sent as invariant text; the label is "-1 Hour" for any negative
            // count and "+1 Hour" otherwise.
            if (RouteHostCommandIfClient("WORLD_SHIFT_TIME", hours.ToString(CultureInfo.InvariantCulture), hours < 0 ? "-1 Hour" : "+1 Hour")) return;
            ShiftWorldTime(hours);
        }

        private void RequestOrSetWorldTime()
        {
            // The slider card shows its maximum (1200) while the text does not parse.
            float shown;
            // The value sent is a whole number in 0..1200: "845.6" becomes "846", "-5" becomes
            // "0", and unparsable text becomes "1200".
            string text = float.TryParse(worldTimeText, out shown) ? Mathf.RoundToInt(Mathf.Clamp(shown, 0f, 1200f)).ToString(CultureInfo.InvariantCulture) : "1200";
            if (RouteHostCommandIfClient("WORLD_SET_TIME", text, "World Time")) return;
            NativeSetWorldTimeFromText(text, true);
        }

        /// <summary>Time scale is offline only, so it never goes through the host.</summary>
        private void RequestOrApplyTimeScale()
        {
            // In a multiplayer session the game speed is left alone and no command is relayed.
            if (IsUglyMenuMultiplayerSession())
            {
                status = "Time Scale is offline only.";
                return;
            }
            // Read as the slider card reads it: text that does not parse is the card's maximum.
            float scale;
            // Clamped to 0.05..10: "0" gives 0.05, "25" gives 10. The text is rewritten with up to
            // two decimals, so 0.125 is applied but shown as "0.13", and the next Apply uses 0.13.
            if (!float.TryParse(worldTimeScaleText, out scale)) scale = 10f;
            scale = Mathf.Clamp(scale, 0.05f, 10f);
            Time.timeScale = scale;
            worldTimeScaleText = scale.ToString("0.##");
            status = "Time Scale: " + worldTimeScaleText;
        }

        /// <summary>
        /// Has no multiplayer check; it sets Time.timeScale to 1 in any session.
        /// </summary>
        private void RequestOrResetWorldTimeScale()
        {
            Time.timeScale = 1f;
            worldTimeScaleText = "1";
            status = "Time Scale reset.";
        }

        /// <summary>
        /// The host's side of the world commands a client sends through RouteHostCommandIfClient.
        /// </summary>
        private void ExecuteHostRelayedWorldCommand(string command, string payload)
        {
            // Only the exact text "1" means on; any other payload, including null, turns a toggle
            // off.
            bool on = string.Equals(payload, "1", StringComparison.Ordinal);
            switch (command ?? string.Empty)
            {
                case "WORLD_FREEZE_TIME": ApplyWorldFreezeTime(on); break;
                case "WORLD_RV_REPAIR": ApplyNativeRvRepairMode(on); break;
                // These three reuse the local wrappers, which set the flag and status when the
                // routing call does not take the command.
                case "WORLD_UNLIMITED_ATM": RequestOrApplyUnlimitedAtm(on); break;
                case "WORLD_VENDING_PRINTER": RequestOrApplyVendingMoneyPrinter(on); break;
                case "WORLD_CASH_RAIN": RequestOrApplyWorldCashRain(on); break;
                case "WORLD_WEATHER": ApplyWeatherCommand(payload, true); break;
                // Zero is the fallback value passed in; a shift of 0 hours sets the clock to its
                // current time.
                case "WORLD_SHIFT_TIME": ShiftWorldTime(ParseIntValue(payload, 0)); break;
                case "WORLD_SET_TIME": NativeSetWorldTimeFromText(payload, true); break;
                // Unknown commands are logged and otherwise ignored.
                default:
                    UglyMenuQuietLog.Msg("[HostBridge] Unknown relayed command " + command);
                    break;
            }
        }
        #endregion

        #region World tab: local actions
        private Il2CppScheduleOne.GameTime.TimeManager GetNativeTimeManager()
        {
            return NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
        }

        /// <summary>Stops (or restarts) the game clock through the TimeManager's progression multiplier.</summary>
        private void ApplyWorldFreezeTime(bool freeze)
        {
            Il2CppScheduleOne.GameTime.TimeManager timeManager = GetNativeTimeManager();
            if (timeManager == null)
            {
                status = "Freeze Time: TimeManager not ready.";
                return;
            }
            // 0 stops the clock and 1 runs it at normal speed; unfreezing always writes 1,
            // whatever multiplier was there before.
            timeManager.TimeProgressionMultiplier = freeze ? 0f : 1f;
            worldFreezeTime = freeze;
            status = "Freeze Time: " + (freeze ? "ON" : "OFF");
        }

        /// <summary>
        /// Turns a minute count into HHMM, wrapping to one day. C#'s % keeps the sign, so negatives
        /// need the added 1440: -30 becomes 1410, which gives 2330; 1470 becomes 30, which gives 30
        /// (00:30).
        /// </summary>
        private static int WrapHhmm(int totalMinutes)
        {
            totalMinutes %= 1440;
            if (totalMinutes < 0) totalMinutes += 1440;
            return totalMinutes / 60 * 100 + totalMinutes % 60;
        }

        /// <summary>Moves the clock by whole hours, wrapping past midnight (e.g. 2330 + 1 h = 0030).</summary>
        private void ShiftWorldTime(int hours)
        {
            Il2CppScheduleOne.GameTime.TimeManager timeManager = GetNativeTimeManager();
            if (timeManager == null)
            {
                status = "World Time: TimeManager not ready.";
                return;
            }
            // CurrentTime is HHMM; it is converted to minutes before shifting. At 0015 with -1 h:
            // 15 - 60 = -45, which wraps to 1395, giving 2315.
            int hhmm = timeManager.CurrentTime;
            int next = WrapHhmm(hhmm / 100 * 60 + hhmm % 100 + hours * 60);
            // Padded to four digits, so 30 is passed as "0030".
            NativeSetWorldTimeFromText(next.ToString("0000", CultureInfo.InvariantCulture), true);
        }

        /// <summary>
        /// Per frame: the money features of the World tab. Unlimited ATM Deposit clears the weekly
        /// deposit total; the vending money printer makes each machine drop cash every 2 s; Raining
        /// Cash drops a $10 bill near the player every 0.5 s.
        /// </summary>
        private void UpdateWorldMoneyFeatures()
        {
            // When all three features are off, nothing below runs, which avoids the
            // FindObjectsOfType scans.
            if (!worldUnlimitedAtmDeposit && !worldVendingMoneyPrinter && !worldCashRain) return;
            // The money features change shared world state, so they run only where that check
            // allows.
            if (!ShouldExecuteHostAuthoritativeWorldActionsLocally()) return;
            if (worldUnlimitedAtmDeposit)
            {
                // Runs every frame, before the half-second gate, so each ATM's WeeklyDepositSum is
                // zeroed again every frame.
                Type atmType = FindLoadedType("Il2CppScheduleOne.Money.ATM", "ATM");
                if (atmType != null)
                {
                    foreach (UnityEngine.Object atm in UnityEngine.Object.FindObjectsOfType(atmType))
                        TrySetMemberIncludingStatic(atm, "WeeklyDepositSum", 0f);
                }
            }
            // Everything below runs at most every 0.5 s.
            if (Time.unscaledTime < nextWorldMoneyFeatureAt) return;
            nextWorldMoneyFeatureAt = Time.unscaledTime + 0.5f;
            Type vendingType = FindLoadedType("Il2CppScheduleOne.ObjectScripts.VendingMachine", "VendingMachine");
            // The machines are found even with the printer off, because cash rain borrows the
            // first machine's CashPrefab.
            UnityEngine.Object[] machines = vendingType == null ? new UnityEngine.Object[0] : UnityEngine.Object.FindObjectsOfType(vendingType);
            // The 2 s timer is checked only on the half-second ticks, so rounds come every 2 to
            // 2.5 s.
            if (worldVendingMoneyPrinter && Time.unscaledTime >= nextVendingMoneyPrintAt)
            {
                nextVendingMoneyPrintAt = Time.unscaledTime + 2f;
                foreach (UnityEngine.Object machine in machines)
                {
                    Component component = machine as Component;
                    if (component == null) continue;
                    Vector3 point;
                    // When the machine has no readable CashSpawnPoint, cash appears one unit above
                    // its origin.
                    if (!TryGetNativeWorldFunctionalSpawnPoint(machine, "CashSpawnPoint", component.gameObject, out point)) point = component.transform.position + Vector3.up;
                    SpawnWorldCash(machine, point, 10f);
                }
            }
            if (worldCashRain)
            {
                Vector3 player;
                // Without any vending machine there is no cash prefab to copy, so rain stops; with
                // one, a single bill falls per tick.
                if (machines.Length == 0 || !TryGetCurrentPlayerPosition(out player)) return;
                // A point 6 units above the player and up to 4 units away on each horizontal axis.
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-4f, 4f), 6f, UnityEngine.Random.Range(-4f, 4f));
                SpawnWorldCash(machines[0], player + offset, 10f);
            }
        }

        /// <summary>Drops a cash pickup from the source's CashPrefab, worth the given amount.</summary>
        private bool SpawnWorldCash(object source, Vector3 position, float amount)
        {
            // Returns false when the source has no CashPrefab member or it is not a Component. The
            // callers here ignore the result.
            object prefabObj;
            if (!TryGetMember(source, "CashPrefab", out prefabObj)) return false;
            Component prefab = prefabObj as Component;
            if (prefab == null) return false;
            // The copy is made from the prefab's whole GameObject and placed without rotation; its
            // amount is set before TrySpawnNetworkObject is called.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab.gameObject, position, Quaternion.identity);
            ApplyCashAmountToSpawnedObject(spawned, amount);
            TrySpawnNetworkObject(spawned);
            return true;
        }
        #endregion

        #region World tab: ESP cache
        /// <summary>
        /// Rebuilds the ESP label list: NPCs and/or other players within the ESP range (0 means no
        /// limit), nearest first, at most Max Labels. Without force it refreshes at most every 0.5 s.
        /// </summary>
        private void RefreshWorldEspCache(bool force)
        {
            // A forced call skips the wait but still restarts the 0.5 s timer.
            if (!force && Time.unscaledTime < nextWorldEspRefreshAt) return;
            nextWorldEspRefreshAt = Time.unscaledTime + 0.5f;
            // Cleared before the player check, so with no local position the ESP list is empty
            // rather than stale.
            worldEspEntries.Clear();
            Vector3 origin;
            if (!TryGetCurrentPlayerPosition(out origin)) return;
            float range;
            // Unparsable text means 100 units. A range of 0 or less fails the range > 0 test in
            // AddWorldEspEntry and so sets no limit.
            if (!TryParseInvariant(worldEspRangeText, out range)) range = 100f;
            // Limited to 1..50: "200" gives 50, "0" gives 1, and unparsable text gives 50.
            int maxLabels = Mathf.Clamp(ParseIntValue(worldEspMaxLabelsText, 50), 1, 50);
            if (worldNpcEsp)
            {
                foreach (NPC npc in UnityEngine.Object.FindObjectsOfType<NPC>())
                    AddWorldEspEntry(npc, false, origin, range);
            }
            if (worldPlayerEsp)
            {
                Player local = Player.Local;
                foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
                {
                    // The local player is skipped by reference, so only others get labels.
                    if (player != local) AddWorldEspEntry(player, true, origin, range);
                }
            }
            // Sorted before trimming, so the labels that remain are the nearest ones.
            worldEspEntries.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            if (worldEspEntries.Count > maxLabels) worldEspEntries.RemoveRange(maxLabels, worldEspEntries.Count - maxLabels);
            // Only forced refreshes report, so the periodic refresh never overwrites the status
            // line.
            if (force) status = "ESP: " + worldEspEntries.Count.ToString(CultureInfo.InvariantCulture) + " label(s).";
        }

        private void AddWorldEspEntry(Component target, bool isPlayer, Vector3 origin, float range)
        {
            // Disabled or destroyed targets get no label.
            if (target == null || !target.gameObject.activeInHierarchy) return;
            float distance = Vector3.Distance(origin, target.transform.position);
            if (range > 0f && distance > range) return;
            WorldEspEntry entry = new WorldEspEntry();
            entry.Target = target.transform;
            // Falls back to a generic label when no name can be found.
            entry.Label = GetBestObjectName(target) ?? (isPlayer ? "Player" : "NPC");
            entry.IsPlayer = isPlayer;
            entry.Distance = distance;
            worldEspEntries.Add(entry);
        }
        #endregion

        #region Direct Place preferences
        private void SaveFurniturePlacementPreferences()
        {
            // Two key=value lines under one key; each write replaces both values together.
            UglyMenuUnifiedSaveStore.WriteLines(FurniturePlacementPreferencesKey, new[]
            {
                "DirectPlace=" + (persistentDirectPlaceEnabled ? "1" : "0"),
                "GridSnap=" + (persistentGridSnapEnabled ? "1" : "0")
            });
        }

        private void LoadFurniturePlacementPreferences()
        {
            // Lines are matched exactly; others are ignored, a missing line keeps the current
            // value, and if a key repeats the last line wins.
            foreach (string line in UglyMenuUnifiedSaveStore.ReadLines(FurniturePlacementPreferencesKey))
            {
                if (line == "DirectPlace=1") persistentDirectPlaceEnabled = true;
                else if (line == "DirectPlace=0") persistentDirectPlaceEnabled = false;
                else if (line == "GridSnap=1") persistentGridSnapEnabled = true;
                else if (line == "GridSnap=0") persistentGridSnapEnabled = false;
            }
        }

        /// <summary>
        /// Once a save is playable (host or offline): turns Direct Place and Grid Snap back on as
        /// they were saved.
        /// </summary>
        private void ApplyPersistentFurniturePlacementPreferences()
        {
            // Non-host roles keep the game's own placement mode.
            if (IsUglyMenuNonHostRole()) return;
            if (persistentDirectPlaceEnabled && activeFurniturePlacementTest != 1) EnableFurniturePlacementTest(1);
            // Grid Snap needs placement mode 1, so it turns that on even when Direct Place was
            // saved off.
            if (persistentGridSnapEnabled && nativeMotelGridTest != FT_FALLBACK_GRID)
            {
                if (activeFurniturePlacementTest != 1) EnableFurniturePlacementTest(1);
                SetNativeMotelGridTest(FT_FALLBACK_GRID);
            }
        }
        #endregion
    }
}
