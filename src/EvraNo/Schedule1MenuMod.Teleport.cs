/*
 * Gathers teleport targets and turns between phone map and world coordinates for the menu. The
 * targets are positions saved per loaded save, properties, businesses, shops, dead drops and the
 * places of active deal and dead-drop quests, and each is handed to TeleportTo. Saved teleports
 * are read only when the save scope changes, through EnsureCustomTeleportScopeLoaded, and
 * SaveCustomTeleports rewrites the whole list, one line per row. CacheTeleportLocations rebuilds
 * the known places and forces a shop rescan first. Quest helpers read members by trying several
 * candidate names. The map helpers invert the game's world to map conversion and fit a linear
 * calibration for each axis from paired samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>A teleport row: a saved position or a known place of the world.</summary>
        private sealed class TeleportEntry
        {
            /// <summary>
            /// For saved rows this is stored as Base64, and the Base64 alphabet has no '|', so a
            /// name can never break the field split on load.
            /// </summary>
            public string Name;
            public string Category;
            /// <summary>
            /// For known places this is already 0.5 units above the found position, because
            /// AddTeleportLocation adds that lift.
            /// </summary>
            public Vector3 Position;
        }

        /// <summary>A marker drawn on the full-screen map. Kind: 0 place, 1 deal, 2 dead drop.</summary>
        private sealed class StandaloneMapOverlayMarker
        {
            public Vector3 WorldPosition;
            public string Label;
            public int Kind;
        }

        /// <summary>A shop of the world: its component and display name.</summary>
        private sealed class ShopMenuEntry
        {
            public Component Shop;
            public string Name;
        }

        // Teleport tab.
        private string teleportFilter = "";
        /// <summary>
        /// Text for the next saved teleport's name; SaveCurrentCustomTeleport clears it after each
        /// save.
        /// </summary>
        private string customTeleportName = "";
        private Vector2 teleportScroll;
        private readonly List<TeleportEntry> customTeleports = new List<TeleportEntry>();
        private readonly List<TeleportEntry> teleportLocations = new List<TeleportEntry>();
        /// <summary>
        /// Scope that customTeleports was read for. It starts null, so the first
        /// EnsureCustomTeleportScopeLoaded call always reads, because GetCustomTeleportScope never
        /// returns null.
        /// </summary>
        private string customTeleportLoadedScope;
        private readonly List<ShopMenuEntry> shopEntries = new List<ShopMenuEntry>();
        /// <summary>
        /// Unscaled time until which RefreshShopEntries reuses a non-empty shop list.
        /// </summary>
        private float nextShopEntriesRefreshAt;

        // Phone Map TP.
        private bool standaloneMapOpen;
        private bool mapTapTeleportEnabled;
        private bool mapTapMouseDown;
        private bool mapCalibrationPending;
        private bool mapTapViewRestorePending;
        /// <summary>
        /// Parallel to mapCalibrationVisual: index i of both lists forms one sample pair.
        /// AddMapCalibrationSample appends to both together, and FitMapCalibrationAxis reads only
        /// up to the shorter count.
        /// </summary>
        private readonly List<Vector2> mapCalibrationUtility = new List<Vector2>();
        private readonly List<Vector2> mapCalibrationVisual = new List<Vector2>();
        private GameObject cachedMapPlayerMarker;
        private KeyCode mapTeleportToggleKey = KeyCode.C;
        private MapApp cachedMapTapApp;
        private MapPositionUtility cachedMapPositionUtility;

        // Full-screen map. The active calibration starts at the baked values, so the visible
        // to utility conversion never divides by zero before a load.
        private float standaloneMapActiveScaleX = StandaloneMapBakedScaleX;
        private float standaloneMapActiveScaleY = StandaloneMapBakedScaleY;
        private float standaloneMapActiveOffsetX = StandaloneMapBakedOffsetX;
        private float standaloneMapActiveOffsetY = StandaloneMapBakedOffsetY;
        private float standaloneMapAutoCloseAt;
        private float standaloneMapNextOverlayMarkerRefreshAt;
        private float standaloneMapPostTeleportCalibrationAt;
        private bool standaloneMapHasSavedCalibration;
        private bool standaloneMapRecalibrationMode;
        private bool standaloneMapPostTeleportCalibrationPending;
        private bool standaloneMapMouseDown;
        private bool standaloneMapInputCaptured;
        private string standaloneMapCalibrationStatus = "";
        private Rect standaloneMapScreenRect;
        private Rect standaloneMapSourceLocalRect;
        private GameObject standaloneMapRenderCameraObject;
        private GameObject standaloneMapSpriteObject;
        private Camera standaloneMapRenderCamera;
        private SpriteRenderer standaloneMapSpriteRenderer;
        private int standaloneMapRevealAfterFrame;
        private PlayerMovement standaloneMapMovement;
        private PlayerCamera standaloneMapCamera;
        private PlayerInventory standaloneMapInventory;
        private PunchController standaloneMapPunchController;
        private bool standaloneMapOriginalCanMove = true;
        private bool standaloneMapOriginalCanJump = true;
        private bool standaloneMapOriginalCanLook = true;
        private bool standaloneMapOriginalHotbarEnabled = true;
        private bool standaloneMapOriginalEquippingEnabled = true;
        private bool standaloneMapOriginalPunchingEnabled = true;
        private bool standaloneMapPreviousCursorVisible;
        private CursorLockMode standaloneMapPreviousCursorLock;
        private Vector2 standaloneMapMouseDownPosition;
        private Vector2 standaloneMapPostTeleportCalibrationVisual;
        private readonly List<StandaloneMapOverlayMarker> standaloneMapOverlayMarkers = new List<StandaloneMapOverlayMarker>();

        #region Teleport tab
        /// <summary>
        /// Gives "GLOBAL" when no game is loaded or the key is blank, else "SAVE." plus the key; a
        /// key "abc" becomes "SAVE.abc", and the store key is then "SAVE.abc.CustomTeleports".
        /// </summary>
        private string GetCustomTeleportScope()
        {
            string savePath = GetLoadedSaveFolderPathForTeleports();
            string scope = string.IsNullOrWhiteSpace(savePath) ? string.Empty : GetPropertyEmployeeSaveScopeKey(savePath);
            return string.IsNullOrWhiteSpace(scope) ? "GLOBAL" : "SAVE." + scope;
        }

        /// <summary>
        /// Any exception, or a manager that reports no loaded game, yields an empty path, which
        /// GetCustomTeleportScope turns into the global scope.
        /// </summary>
        private string GetLoadedSaveFolderPathForTeleports()
        {
            try
            {
                Il2CppScheduleOne.Persistence.LoadManager manager = GetFurnitureLoadManager();
                if (manager != null && manager.IsGameLoaded) return manager.LoadedGameFolderPath;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Saved teleports belong to the loaded save (or to no save on the title screen); they are
        /// read again whenever that scope changes.
        /// </summary>
        private void EnsureCustomTeleportScopeLoaded()
        {
            string scope = GetCustomTeleportScope();
            // Same scope means the list in memory already belongs to it, so the store is not read
            // again.
            if (string.Equals(scope, customTeleportLoadedScope, StringComparison.Ordinal)) return;
            customTeleportLoadedScope = scope;
            // Cleared before reading so rows of the previous scope never carry over into the new
            // one.
            customTeleports.Clear();
            foreach (string line in UglyMenuUnifiedSaveStore.ReadLines(scope + ".CustomTeleports"))
            {
                // Line format is Base64 name, x, y, z. A line with fewer than four fields or a
                // coordinate that does not parse is skipped, and fields after the fourth are
                // ignored.
                string[] f = line.Split('|');
                float x, y, z;
                if (f.Length < 4 || !TryParseInvariant(f[1], out x) || !TryParseInvariant(f[2], out y) || !TryParseInvariant(f[3], out z)) continue;
                TeleportEntry entry = new TeleportEntry();
                // A name that is not valid Base64 drops only that row; the rest still load.
                try { entry.Name = Encoding.UTF8.GetString(Convert.FromBase64String(f[0])); }
                catch { continue; }
                entry.Category = "Saved";
                entry.Position = new Vector3(x, y, z);
                customTeleports.Add(entry);
            }
            // Known places are built only while their list is empty, so a later scope change keeps
            // the places already found.
            if (teleportLocations.Count == 0) CacheTeleportLocations();
        }

        private void SaveCustomTeleports()
        {
            // Without this, a save before any load would write under the key ".CustomTeleports"
            // instead of the current scope.
            if (string.IsNullOrEmpty(customTeleportLoadedScope)) customTeleportLoadedScope = GetCustomTeleportScope();
            List<string> lines = new List<string>();
            foreach (TeleportEntry entry in customTeleports)
            {
                // A null name is written as empty. A row named "Home" starts with "SG9tZQ==",
                // followed by the three coordinates, each after a '|'.
                lines.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Name ?? string.Empty)) + "|" +
                          FloatInvariant(entry.Position.x) + "|" + FloatInvariant(entry.Position.y) + "|" + FloatInvariant(entry.Position.z));
            }
            // The whole list replaces the stored lines each time, in the order rows were added.
            UglyMenuUnifiedSaveStore.WriteLines(customTeleportLoadedScope + ".CustomTeleports", lines.ToArray());
        }

        private void SaveCurrentCustomTeleport()
        {
            Vector3 position;
            // No player position means no loaded game, so nothing is saved and the status explains
            // why.
            if (!TryGetCurrentPlayerPosition(out position))
            {
                status = "Save Position: load a save first.";
                return;
            }
            // Loading first matters: otherwise, after a scope change, the rewrite would replace
            // the stored rows with a list holding only the new entry.
            EnsureCustomTeleportScopeLoaded();
            TeleportEntry entry = new TeleportEntry();
            // A blank name becomes "Saved N" with N the count plus one, so two existing rows give
            // "Saved 3"; otherwise the typed name is trimmed.
            entry.Name = string.IsNullOrWhiteSpace(customTeleportName) ? "Saved " + (customTeleports.Count + 1).ToString(CultureInfo.InvariantCulture) : customTeleportName.Trim();
            entry.Category = "Saved";
            entry.Position = position;
            customTeleports.Add(entry);
            SaveCustomTeleports();
            customTeleportName = "";
            status = "Saved teleport: " + entry.Name;
        }

        /// <summary>An empty filter keeps every row; otherwise the name or the category must contain it.</summary>
        private bool TeleportMatches(TeleportEntry entry, string filter)
        {
            if (entry == null) return false;
            // Only the entry text is lowered here, so the caller must pass the filter already
            // lowercased for case-insensitive matching.
            if (string.IsNullOrEmpty(filter)) return true;
            return (entry.Name ?? string.Empty).ToLowerInvariant().Contains(filter) ||
                   (entry.Category ?? string.Empty).ToLowerInvariant().Contains(filter);
        }

        /// <summary>
        /// Known places: owned or purchasable properties and businesses, shops and dead drops,
        /// sorted by category and name.
        /// </summary>
        private void CacheTeleportLocations()
        {
            teleportLocations.Clear();
            try
            {
                // An exception anywhere in this scan ends it but keeps the property rows already
                // added. Positions within 0.1 units of the world origin (squared length at most
                // 0.01) are treated as having no real place.
                foreach (Il2CppScheduleOne.Property.Property property in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>())
                {
                    Vector3 p;
                    if (property == null || !TryGetWorldPosition(property, out p) || p.sqrMagnitude <= .01f) continue;
                    // Business or property is decided by the runtime type name containing
                    // "Business" in any case.
                    bool business = property.GetType().Name.IndexOf("Business", StringComparison.OrdinalIgnoreCase) >= 0;
                    AddTeleportLocation(GetBestObjectName(property) ?? "Property", business ? "Business" : "Property", p);
                }
            }
            catch { }
            // Forced, so the shops are rescanned even inside the 5 s reuse window.
            RefreshShopEntries(true);
            foreach (ShopMenuEntry shop in shopEntries)
            {
                Vector3 p;
                if (shop != null && TryGetWorldPosition(shop.Shop, out p) && p.sqrMagnitude > .01f) AddTeleportLocation(shop.Name, "Shop", p);
            }
            // The dead drop type is looked up by name at run time; when it is not found, no dead
            // drop rows are added.
            Type dropType = FindLoadedType("Il2CppScheduleOne.Economy.DeadDrop", "DeadDrop");
            if (dropType != null)
            {
                foreach (UnityEngine.Object drop in UnityEngine.Object.FindObjectsOfType(dropType))
                {
                    Vector3 p;
                    if (TryResolveDeadDropPosition(drop, out p)) AddTeleportLocation(GetBestObjectName(drop) ?? "Dead Drop", "Dead Drop", p);
                }
            }
            // Ordered by category, then by name, both ignoring case, so Business rows come before
            // Dead Drop, Property and Shop rows.
            teleportLocations.Sort((a, b) =>
            {
                int c = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // The count covers known places only, not saved teleports.
            status = "Locations: " + teleportLocations.Count.ToString(CultureInfo.InvariantCulture) + " found.";
        }

        private void AddTeleportLocation(string name, string category, Vector3 position)
        {
            TeleportEntry entry = new TeleportEntry();
            // A blank name falls back to the category, so an unnamed shop row reads "Shop".
            entry.Name = string.IsNullOrWhiteSpace(name) ? category : name.Trim();
            entry.Category = category;
            // The 0.5 unit lift is applied once here; the quest teleports add the same lift
            // themselves.
            entry.Position = position + Vector3.up * 0.5f;
            teleportLocations.Add(entry);
        }

        /// <summary>Shops of the world, found at most every 5 s unless forced.</summary>
        private void RefreshShopEntries(bool force)
        {
            // Reuse happens only when not forced, the list is non-empty and the window is still
            // open; an empty list is always rescanned.
            if (!force && shopEntries.Count > 0 && Time.unscaledTime < nextShopEntriesRefreshAt) return;
            // The window is restarted before the scan, so the next unforced call within 5 s
            // returns early, unless this scan found no shop.
            nextShopEntriesRefreshAt = Time.unscaledTime + 5f;
            shopEntries.Clear();
            Type shopType = FindLoadedType("Il2CppScheduleOne.UI.Shop.ShopInterface", "ShopInterface");
            if (shopType == null) return;
            foreach (UnityEngine.Object shop in UnityEngine.Object.FindObjectsOfType(shopType))
            {
                Component component = shop as Component;
                if (component == null) continue;
                object name;
                ShopMenuEntry entry = new ShopMenuEntry();
                entry.Shop = component;
                // Takes the ShopName member when it is a non-blank string, trimmed; otherwise the
                // object's best name, else "Shop".
                entry.Name = TryGetMember(shop, "ShopName", out name) && name is string && !string.IsNullOrWhiteSpace((string)name) ? ((string)name).Trim() : (GetBestObjectName(shop) ?? "Shop");
                shopEntries.Add(entry);
            }
            shopEntries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Teleports to the dead drop of the first active "collect dead drop" quest.</summary>
        private void TeleportToCollectDeadDrop()
        {
            Vector3 position;
            if (TryGetActiveDeadDropMapMarker(out position))
            {
                // Same 0.5 unit lift that AddTeleportLocation gives known places.
                TeleportTo(position + Vector3.up * 0.5f, "dead drop");
                return;
            }
            status = "No dead drop to collect right now.";
        }

        /// <summary>Teleports to the customer of the first active deal quest.</summary>
        private void TeleportToOngoingDeal()
        {
            // Inactive objects are included in the search, so activity is judged by
            // IsQuestObjectActive on both the quest and the entry. The first match in search order
            // wins.
            foreach (Il2CppScheduleOne.Quests.QuestEntry entry in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Quests.QuestEntry>(true))
            {
                if (entry == null) continue;
                object quest = entry.ParentQuest;
                Vector3 position;
                // The title is computed only to classify the quest as a deal; the entry is skipped
                // unless the quest is a deal and both quest and entry are active.
                if (!IsCustomerDealQuest(quest, GetQuestDisplayTitle(quest)) || !IsQuestObjectActive(quest) || !IsQuestObjectActive(entry)) continue;
                // An active deal whose position cannot be resolved is passed over, and the search
                // goes on to later entries.
                if (TryResolveMapQuestEntryPosition(entry, quest, out position))
                {
                    TeleportTo(position + Vector3.up * 0.5f, "ongoing deal");
                    return;
                }
            }
            status = "No ongoing deal right now.";
        }
        #endregion

        #region Quests for the map and teleports
        private string GetQuestDisplayTitle(object quest)
        {
            if (quest == null) return string.Empty;
            object title;
            // Title sources are tried in order: the GetQuestTitle method, then a title or Title
            // member, then the object's best name, and every string result is trimmed.
            if (TryInvokeZeroArgWithResult(quest, "GetQuestTitle", out title) && title is string) return ((string)title).Trim();
            if ((TryGetMember(quest, "title", out title) || TryGetMember(quest, "Title", out title)) && title is string) return ((string)title).Trim();
            return GetBestObjectName(quest) ?? string.Empty;
        }

        /// <summary>A customer deal is a contract quest, or a quest titled as a deal.</summary>
        private bool IsCustomerDealQuest(object quest, string title)
        {
            if (quest == null) return false;
            string typeName = quest.GetType().Name;
            // A type name containing "Contract" or "Deal" in any case is enough; otherwise a title
            // such as "Weekly deal" also counts.
            if (typeName.IndexOf("Contract", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Deal", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return (title ?? string.Empty).IndexOf("deal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsCollectDeadDropQuestTitle(string title)
        {
            // Case-insensitive substring match, so "Collect Dead Drop" matches; a null title never
            // does.
            return (title ?? string.Empty).IndexOf("dead drop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Active when the quest or entry state reads "Active"; an object without a state counts
        /// as active while its GameObject is.
        /// </summary>
        private bool IsQuestObjectActive(object questObject)
        {
            if (questObject == null) return false;
            object state;
            // The state is compared by its string form, so an enum value named Active matches and
            // any other value is inactive. A null state falls through to the GameObject check.
            if ((TryGetMember(questObject, "State", out state) || TryGetMember(questObject, "QuestState", out state)) && state != null)
                return string.Equals(state.ToString(), "Active", StringComparison.OrdinalIgnoreCase);
            Component component = questObject as Component;
            // An object that has no state and is not a Component is never active.
            return component != null && component.gameObject.activeInHierarchy;
        }

        private object GetDeadDropFromQuest(object quest)
        {
            if (quest == null) return null;
            // The first non-null member among these names wins, tried in this order.
            string[] names = { "Drop", "DeadDrop", "dropLocation", "DropLocation" };
            for (int i = 0; i < names.Length; i++)
            {
                object drop;
                if (TryGetMember(quest, names[i], out drop) && drop != null) return drop;
            }
            return null;
        }

        private bool TryResolveDeadDropPosition(object deadDrop, out Vector3 position)
        {
            position = Vector3.zero;
            if (deadDrop == null) return false;
            // The direct position is tried first; a result near the origin falls through to a
            // member search that starts at depth 0, and that result must also lie away from the
            // origin.
            if (TryGetWorldPosition(deadDrop, out position) && position.sqrMagnitude > .01f) return true;
            return TryResolveWorldPositionRecursive(deadDrop, out position, 0) && position.sqrMagnitude > .01f;
        }

        /// <summary>
        /// Where a deal takes place: the object's own position, else its customer's, else any
        /// position found through its members.
        /// </summary>
        private bool TryResolveDealTargetPosition(object target, out Vector3 position)
        {
            position = Vector3.zero;
            if (target == null) return false;
            if (TryGetWorldPosition(target, out position) && position.sqrMagnitude > .01f) return true;
            object customer;
            // Second try is the target's Customer member, accepted only if its position also lies
            // away from the origin.
            if (TryGetMember(target, "Customer", out customer) && customer != null && TryGetWorldPosition(customer, out position) && position.sqrMagnitude > .01f) return true;
            return TryResolveWorldPositionRecursive(target, out position, 0) && position.sqrMagnitude > .01f;
        }
        #endregion

        #region Phone Map TP
        /// <summary>Releases a map icon left selected by a press, so the next click reaches the map.</summary>
        private void ClearMapPoiPressBlock()
        {
            // The selection is cleared only when the selected object is a map icon and an event
            // system exists; any other selection is left alone.
            GameObject selected = PhoneMapUiHelper.GetSelectedUiGameObjectForMapBlocker();
            if (selected != null && PhoneMapUiHelper.IsMapPoiObjectForBlocker(selected) && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        }

        private Player GetActualLocalPlayerForTeleport()
        {
            // Any exception while reading Player.Local gives null, so callers must handle a
            // missing player.
            try { return Player.Local; }
            catch { return null; }
        }

        /// <summary>The local player's own movement: the singleton, else the one under the local player.</summary>
        private PlayerMovement GetExactLocalPlayerMovement()
        {
            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement != null) return movement;
                Player player = GetActualLocalPlayerForTeleport();
                // The fallback searches inactive children as well.
                return player == null ? null : player.gameObject.GetComponentInChildren<PlayerMovement>(true);
            }
            catch { return null; }
        }

        private bool TryGetMapContentRect(MapApp app, out RectTransform contentRect)
        {
            contentRect = null;
            if (app == null) return false;
            // Candidate member names are tried in order, and the first one holding a RectTransform
            // wins.
            string[] names = { "ContentRect", "contentRect", "MapContent", "Content" };
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (TryGetMember(app, names[i], out value) && value is RectTransform)
                {
                    contentRect = (RectTransform)value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inverts the game's world to map conversion. MapPositionUtility is linear in world x/z,
        /// so three probes give its origin and axes, and the 2x2 system is solved for the point.
        /// With a player position the height is the player's.
        /// </summary>
        private bool TryMapLocalToWorld(Vector2 utilityMapLocal, out Vector3 world, bool log)
        {
            world = Vector3.zero;
            MapPositionUtility utility = GetMapPositionUtility();
            if (utility == null) return false;
            try
            {
                // Three probes, the origin and points 1000 units along world x and z, give the
                // linear map's offset and its two axis vectors.
                Vector2 origin = utility.GetMapPosition(Vector3.zero);
                Vector2 ax = utility.GetMapPosition(new Vector3(1000f, 0f, 0f)) - origin;
                Vector2 az = utility.GetMapPosition(new Vector3(0f, 0f, 1000f)) - origin;
                float det = ax.x * az.y - ax.y * az.x;
                // A near-zero determinant means the axes are parallel, so no unique world point
                // exists and the conversion fails.
                if (Mathf.Abs(det) < 1e-6f) return false;
                Vector2 d = utilityMapLocal - origin;
                // Solves d = u*ax + v*az by Cramer's rule. With origin (0,0), ax (1,0), az (0,1)
                // and point (0.5,-0.25), this gives u 0.5 and v -0.25, so world x is 500 and z is
                // -250.
                float u = (d.x * az.y - d.y * az.x) / det;
                float v = (ax.x * d.y - ax.y * d.x) / det;
                Vector3 player;
                // The map carries no height, so y is the player's height, or 0 when there is no
                // player position.
                world = new Vector3(u * 1000f, TryGetCurrentPlayerPosition(out player) ? player.y : 0f, v * 1000f);
                if (log) SilentLog("Map TP utility " + utilityMapLocal + " -> world " + world);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the game's conversion are logged and reported as failure rather
                // than thrown.
                SilentLog("Map TP conversion failed: " + ex.Message);
                return false;
            }
        }

        private void AddMapCalibrationSample(Vector2 utility, Vector2 visual)
        {
            mapCalibrationUtility.Add(utility);
            mapCalibrationVisual.Add(visual);
        }

        /// <summary>
        /// Least-squares fit of visual = utility * scale + offset on one axis over all samples.
        /// With fewer than two distinct samples the baked values are returned.
        /// </summary>
        private void FitMapCalibrationAxis(bool xAxis, out float scale, out float offset)
        {
            // The baked values are the result whenever the fit cannot be made.
            scale = xAxis ? StandaloneMapBakedScaleX : StandaloneMapBakedScaleY;
            offset = xAxis ? StandaloneMapBakedOffsetX : StandaloneMapBakedOffsetY;
            int n = Mathf.Min(mapCalibrationUtility.Count, mapCalibrationVisual.Count);
            // Fewer than two samples cannot fix both a slope and an offset.
            if (n < 2) return;
            double su = 0, sv = 0, suu = 0, suv = 0;
            for (int i = 0; i < n; i++)
            {
                double u = xAxis ? mapCalibrationUtility[i].x : mapCalibrationUtility[i].y;
                double v = xAxis ? mapCalibrationVisual[i].x : mapCalibrationVisual[i].y;
                su += u; sv += v; suu += u * u; suv += u * v;
            }
            double denominator = n * suu - su * su;
            // The denominator is zero when every sample has the same u, as with two samples taken
            // at one point.
            if (Math.Abs(denominator) < 1e-9) return;
            // Least-squares slope and intercept. Samples (0,10) and (1,12) give su 1, sv 22, suu 1
            // and suv 12, so the denominator is 1, the scale 2 and the offset (22-2)/2 = 10, which
            // reproduces both samples.
            double s = (n * suv - su * sv) / denominator;
            scale = (float)s;
            offset = (float)((sv - s * su) / n);
        }
        #endregion
    }
}
