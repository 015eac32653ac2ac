/*
 * Holds the menu's per-instance state, grouped by the tab or job that uses it: toggles, selected
 * indices, search text, caches of live game objects and the fields of multi-step actions still in
 * progress. Nothing here runs; the other partial parts of the class read and write these fields
 * every frame. The tab renderers depend on the starting values set here, such as -1 for no
 * selected row and empty collections for nothing loaded yet. Sets and maps keyed by GUIDs, item
 * ids or names ignore case, while the vehicle and remote-hire key sets use ordinal comparison, so
 * keys there that differ only in case stay distinct.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The state fields of the menu's tabs and jobs, grouped by the tab or job that owns them.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- Online restrictions and Misc --------]
        private bool miscPerfectPickpocket;
        private bool miscBunnyHop;
        private bool bunnyHopWasAirborne;
        private bool miscUsePlantGrowSpeed;
        private bool miscUseDealSuccessChance;
        private bool miscUseSampleSuccessChance;
        private bool miscDealsAnytime;
        private bool miscPawnTemperAlwaysZero;
        private bool miscPawnShopCounterOffer;
        private bool miscAllCustomersFiending;
        private bool onlineTimeScaleRestrictionActive;
        private float nextOnlineTimeScaleRestrictionProbe;
        #endregion

        #region [-------- Direct Place and the native grid save test --------]
        private float nextDirectPlaceClientGridManualClickAt;
        private float nextDirectPlaceSurfaceManualClickAt;
        /// <summary>
        /// Starts at -1, which no non-negative frame count equals.
        /// </summary>
        private int directPlaceSurfacePlacementFrame = -1;
        private Il2CppScheduleOne.EntityFramework.GridItem lastDirectPlacedFurniture;
        private string nativeGridCoordinateTestStatus = "";
        private Il2CppScheduleOne.Building.Surface nativeSurfaceNearestSurface;
        /// <summary>
        /// Starts at positive infinity, which every finite distance is smaller than; it pairs with
        /// the surface, point and label fields beside it.
        /// </summary>
        private float nativeSurfaceNearestDistance = float.PositiveInfinity;
        private Vector3 nativeSurfaceNearestPoint;
        private string nativeSurfaceNearestLabel = "";
        private Il2CppScheduleOne.Tiles.Grid nativeGridNearestRealGrid;
        private Il2CppScheduleOne.Tiles.Tile nativeGridNearestRealTile;
        /// <summary>
        /// Positive infinity to start, like the surface distance above; it belongs with the grid,
        /// tile and position fields around it.
        /// </summary>
        private float nativeGridNearestRealTileDistance = float.PositiveInfinity;
        private Vector3 nativeGridNearestRealTilePosition;
        private string nativeGridNearestRealGridLabel = "";
        private string nativeGridSaveOverrideItemGuid = "";
        private string nativeGridSaveOverrideGridGuid = "";
        private Vector2 nativeGridSaveOverrideCoordinate;
        private int nativeGridSaveOverrideRotation;
        private bool nativeGridSaveOverrideArmed;
        private bool nativeGridSaveOverrideApplied;
        private int nativeGridSaveOverrideApplyCount;
        /// <summary>Direct Place furniture outside any property, by item GUID.</summary>
        private readonly Dictionary<string, OutsideFurniturePlacement> outsideFurniturePlacements = new Dictionary<string, OutsideFurniturePlacement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>GUIDs of items saved or loaded with the encoded fake-grid coordinate.</summary>
        private readonly HashSet<string> outsideFurnitureFakeBackingGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region [-------- Vehicles --------]
        private float nextOwnedVehicleRefresh;
        /// <summary>
        /// Rows of the owned-vehicle list in the Vehicle Spawner tab, drawn in this order at 38
        /// pixels apart.
        /// </summary>
        private readonly List<OwnedVehicleEntry> ownedVehicleEntries = new List<OwnedVehicleEntry>();
        /// <summary>
        /// Index into ownedVehicleEntries; -1 selects no row. The owned list sets it when a row is
        /// clicked and highlights the row whose index equals it.
        /// </summary>
        private int ownedVehicleSelectedIndex = -1;
        /// <summary>
        /// These three key sets compare ordinally, so two keys differing only in case count as
        /// different vehicles.
        /// </summary>
        private readonly HashSet<string> deletedOwnedVehicleKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> menuSpawnedVehicleKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> pendingVehicleSpawnBaselineKeys = new HashSet<string>(StringComparer.Ordinal);
        private string pendingVehicleSpawnCode = "";
        private float pendingVehicleSpawnUntil;
        private int pendingVehicleSpawnColorIndex;
        private float pendingVehiclePaintNextCheck;
        /// <summary>
        /// Index into vehicleSpawnerPalette. The spawner tab clamps it into the palette's range
        /// before drawing and wraps it at both ends when stepping.
        /// </summary>
        private int vehicleSpawnerColorIndex;
        /// <summary>
        /// Index into liveVehicleDefs; -1 selects nothing, and the colour check bounds-tests it
        /// before indexing the list.
        /// </summary>
        private int vehicleSpawnerSelectedIndex = -1;
        /// <summary>The game's vehicle colour names, in the order of its colour enum.</summary>
        private string[] vehicleSpawnerPalette = new string[0];
        private readonly Dictionary<string, bool> vehicleColorSupportCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows of the spawn list; while it is empty the spawner tab shows "No vehicle types loaded
        /// yet."
        /// </summary>
        private readonly List<VehicleDef> liveVehicleDefs = new List<VehicleDef>();
        private float nextLiveVehicleDefsRefresh;
        /// <summary>
        /// While this is not null the delete button in the Vehicle Spawner tab reads "DELETING...".
        /// </summary>
        private object pendingOwnedVehicleDelete;
        private string pendingOwnedVehicleDeleteName = "";
        private string pendingOwnedVehicleDeleteCode = "";
        private float pendingOwnedVehicleDeleteStartedAt;
        private float pendingOwnedVehicleExitRetryAt;
        #endregion

        #region [-------- NPC --------]
        /// <summary>
        /// The NPC list that npcTabRowCache keys index into.
        /// </summary>
        private readonly List<NpcEntry> liveNpcEntries = new List<NpcEntry>();
        /// <summary>
        /// Chooses the empty-list text in the NPC tab: "Waiting for NPCs..." while false, "No NPC
        /// matches." once true.
        /// </summary>
        private bool npcRegistryLoaded;
        private int npcRegistryRevision;
        private float nextNpcRegistryRefresh;
        /// <summary>
        /// Index into liveNpcEntries; -1 selects none. It is set on every row click, in single or
        /// multi-select mode.
        /// </summary>
        private int npcSpawnerSelectedIndex = -1;
        private string npcSpawnerSelectedStableKey = "";
        private string npcSpawnerSelectedStableId = "";
        private string npcSpawnerSearch = "";
        /// <summary>
        /// Keys come from GetNpcSelectionKey and compare without case. Turning multi-select off in
        /// the NPC tab clears this set.
        /// </summary>
        private readonly HashSet<string> npcMultiSelectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool npcMultiSelectMode;
        private bool npcVisibleOnly;
        /// <summary>
        /// One pair per visible NPC row, in drawing order: Key is an index into liveNpcEntries and
        /// Value the distance in metres. A distance of float.MaxValue or more is left out of the
        /// label.
        /// </summary>
        private readonly List<KeyValuePair<int, float>> npcTabRowCache = new List<KeyValuePair<int, float>>();
        private string npcTabRowCacheSearch = "";
        private bool npcTabRowCacheVisibleOnly;
        /// <summary>
        /// Starts at -1, unequal to npcRegistryRevision's starting value of 0.
        /// </summary>
        private int npcTabRowCacheRevision = -1;
        private float nextNpcTabRowCacheRefresh;
        private string npcSelectedComponentCacheKey = "";
        private bool npcSelectedComponentCacheResolved;
        private Il2CppScheduleOne.Economy.Customer npcSelectedCustomerCache;
        private Il2CppScheduleOne.Economy.Dealer npcSelectedDealerCache;
        private readonly HashSet<int> fiendingTriggeredCustomers = new HashSet<int>();
        private readonly Dictionary<int, float> npcManualFiendingOriginalAddiction = new Dictionary<int, float>();
        private readonly HashSet<nint> npcManualHostilePointers = new HashSet<nint>();
        private float nextNpcManualHostileAt;
        private readonly List<PendingNpcPhoneUse> pendingNpcPhoneUses = new List<PendingNpcPhoneUse>();
        private PendingNpcConversation pendingNpcConversation;
        private string benzieCartelUiStatus = "";
        private float nextBenzieCartelUiStatusAt;
        private readonly List<DealerReloadDealRefresh> dealerReloadDealRefreshes = new List<DealerReloadDealRefresh>();
        private string dealerReloadDealRefreshSavePath = "";
        private int dealerReloadDealRefreshPhase;
        private float dealerReloadDealRefreshAt;
        #endregion

        #region [-------- Events and quests --------]
        /// <summary>
        /// Event rows; eventSelectedIndex indexes this list, with -1 for none.
        /// </summary>
        private readonly List<EventRecord> eventRecords = new List<EventRecord>();
        private int eventSelectedIndex = -1;
        private string eventSearch = "";
        private Vector2 eventScroll;
        private bool eventRegistryLoaded;
        private float nextEventRegistryRefresh;
        private string pendingNativeEventGroupId = "";
        private string pendingNativeEventLabel = "";
        private int pendingNativeEventStage = -1;
        private float pendingNativeEventNextAt;
        private float pendingNativeEventExpireAt;
        private readonly List<QuestRecord> questRecords = new List<QuestRecord>();
        /// <summary>
        /// Index into questRecords; -1 means none selected. The Quests tab bounds-checks it before
        /// reading a record.
        /// </summary>
        private int questSelectedIndex = -1;
        /// <summary>
        /// Zero-based page of nine quests. The Quests tab clamps it every frame, so a value left
        /// past the end after the list shrinks falls back to the last page.
        /// </summary>
        private int questPage;
        #endregion

        #region [-------- Spawnitems --------]
        private string search = "";
        /// <summary>
        /// An empty array rather than null, so loops over it, such as the Misc tab's packaging
        /// buttons, run zero times before the registry fills it.
        /// </summary>
        private ItemDef[] Items = new ItemDef[0];
        /// <summary>
        /// -1 selects no spawner item.
        /// </summary>
        private int modernSpawnerSelectedIndex = -1;
        private int modernSpawnerCategory;
        private Vector2 itemScroll;
        private bool spawnerRegistryLoaded;
        private float nextSpawnerRegistryRefresh;
        private string spawnerLastSelectedItemId = "";
        private int spawnerPackagingIndex;
        private int spawnerQualityIndex;
        private int spawnerClothingColorIndex;
        /// <summary>
        /// Kept as parallel lists: the value at an index matches the swatch at the same index.
        /// </summary>
        private readonly List<object> spawnerClothingColorValues = new List<object>();
        private readonly List<Color> spawnerClothingColorSwatches = new List<Color>();
        private string spawnerClothingColorItemId = "";
        private float spawnerStorageOpenWarningUntil;
        private string spawnerGiveTargetPlayerCode = "__ME__";
        private string spawnerGiveTargetPlayerName = "Me";
        private readonly HashSet<string> spawnerFavouriteItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool spawnerFavouritesLoaded;
        /// <summary>
        /// The Online tab's player roster. Null entries are skipped when drawn, and a null Name
        /// falls back to Code.
        /// </summary>
        private readonly List<OnlinePlayerEntry> onlinePlayers = new List<OnlinePlayerEntry>();
        private float nextOnlinePlayersRefresh;
        #endregion

        #region [-------- Properties and employees --------]
        /// <summary>
        /// The property and employee maps and the property set below all ignore case in their keys.
        /// </summary>
        private readonly Dictionary<string, InfiniteEmployeeRosterRecord> infiniteEmployeeRosters = new Dictionary<string, InfiniteEmployeeRosterRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EmployeeIdlePositionRecord> propertyEmployeeIdlePositions = new Dictionary<string, EmployeeIdlePositionRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PropertyGroupIdlePositionRecord> propertyGroupIdlePositions = new Dictionary<string, PropertyGroupIdlePositionRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PropertyDisposalPositionRecord> propertyCleanerDisposalPositions = new Dictionary<string, PropertyDisposalPositionRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> propertyBusinessNativeEmployeeCapacities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> infiniteEmployeeProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordinal, unlike the property maps, so claimed keys match case exactly.
        /// </summary>
        private readonly HashSet<string> pendingRemoteHireClaimedKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<PendingRemoteHirePlacement> pendingRemoteHirePlacements = new List<PendingRemoteHirePlacement>();
        /// <summary>
        /// The hireable roles in the game's employee-type order (filled from EEmployeeType by
        /// RefreshPropertyBusinessRegistry): Name is the menu's role name, Command the game's.
        /// </summary>
        private readonly List<PropertyEmployeeRole> propertyBusinessEmployeeRoles = new List<PropertyEmployeeRole>();
        private string propertyBusinessSelectedKey = "";
        private string propertyBusinessSelectedEmployeeKey = "";
        private string propertyBusinessSearch = "";
        private string propertyBusinessUnavailableRole = "";
        private float propertyBusinessUnavailableUntil;
        private Vector2 propertyBusinessScroll;
        private bool propertyBusinessRegistryLoaded;
        private string propertyEmployeePositionLoadedSavePath = "";
        private float propertyInfiniteEmployeeAssignmentGuardUntil;
        private float propertyEmployeeIdleRestoreReadyAt;
        private float propertyDisposalRestoreReadyAt;
        private float nextInfiniteEmployeeRosterSnapshotAt;
        private float nextPropertyEmployeePositionTick;
        #endregion
    }
}
