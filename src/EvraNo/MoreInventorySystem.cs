/*
 * Provides extra paged storage by spawning the game's Huge Storage Closet furniture as hidden grid
 * items, one per page, and opening each one's StorageEntity in the native StorageMenu. Tick drives
 * the work each frame: it probes for save changes, creates the first page, performs delayed page
 * opens, restores the cursor and keeps the menu title renamed. DrawGUI draws Back/Next IMGUI
 * buttons while a page is open. All state is static and is cleared whenever the loaded save path
 * or identity changes. Page GUIDs and each page's item JSON are written to the unified save store
 * after a game save and read back on the next load, so existing closets are found again by GUID
 * instead of being spawned again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace EvraNo
{
    // Extra Storage using the game's own Huge Storage Closet.
    // Each page is a real furniture item placed on a grid. Pages are moved far below the world and
    // their renderers/colliders are disabled, so only the storage menu shows their contents.
    internal static partial class MoreInventorySystem
    {
        /// <summary>
        /// Exact item name that FindHugeStorageDefinition matches first; also the title text that
        /// EnsureStorageMenuTitle replaces.
        /// </summary>
        private const string TargetStorageName = "Huge Storage Closet";
        /// <summary>
        /// World Y that every page root is moved to; HidePageObject skips the move when the root is
        /// already within 0.01 of it.
        /// </summary>
        private const float HiddenWorldY = -20000f;
        /// <summary>
        /// Title shown on the storage menu while a page is open.
        /// </summary>
        private const string DisplayStorageName = "Extra Storage";
        /// <summary>
        /// Subfolder under the MelonLoader user data UglyMenu folder that holds the older per-save
        /// page files.
        /// </summary>
        private const string PersistentFolderName = "MoreInventorySaves";

        /// <summary>
        /// Set once by Initialize; the public entry points call Initialize first, so the preference
        /// is loaded before any other use.
        /// </summary>
        private static bool initialized;
        private static bool enabled;
        /// <summary>
        /// Zero-based page index; shown to the player as currentPage + 1.
        /// </summary>
        private static int currentPage;
        /// <summary>
        /// Unscaled time before which UpdateSaveContext skips its probe; it is set 0.75 s ahead
        /// after each probe and reset to 0 to force one.
        /// </summary>
        private static float nextSaveProbeAt;
        /// <summary>
        /// Throttles Tick's retries of EnsurePage(0) to one per second while no pages exist.
        /// </summary>
        private static float nextInitialPageAttemptAt;
        /// <summary>
        /// Time at which pendingOpenPage may be opened; SwitchPage sets it 0.08 s after closing the
        /// menu.
        /// </summary>
        private static float pendingOpenAt;
        /// <summary>
        /// The index in this list is the page number. Entries may be placeholders holding only a
        /// Guid loaded from disk, or nothing at all, until EnsurePage fills them.
        /// </summary>
        private static readonly List<StoragePage> pages = new List<StoragePage>();
        /// <summary>
        /// Empty means no save is loaded, which blocks page creation and opening.
        /// </summary>
        private static string loadedSavePath = string.Empty;
        private static string loadedSaveIdentity = string.Empty;
        /// <summary>
        /// -1 means no page is waiting to open.
        /// </summary>
        private static int pendingOpenPage = -1;
        private static string lastStatus = string.Empty;
        /// <summary>
        /// Records the per-user file path last read or written; cleared when the save changes.
        /// </summary>
        private static string lastPersistentPagePath = string.Empty;

        /// <summary>
        /// Win32 cursor calls used to put the pointer back where it was after the menu is closed
        /// and reopened during a page switch.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Matches the Win32 POINT layout: two 32-bit ints, X then Y, in declaration order.
        /// </summary>
        private struct NativePoint
        {
            internal int X;
            internal int Y;
        }

        /// <summary>
        /// Cursor position captured by CaptureCursorForPageSwitch; it is meaningful only while
        /// hasSavedCursorPosition is true.
        /// </summary>
        private static NativePoint savedCursorPosition;
        private static bool hasSavedCursorPosition;
        /// <summary>
        /// Remaining SetCursorPos repetitions; Tick sets this to 5 after a successful delayed open.
        /// </summary>
        private static int cursorRestorePasses;
        private static float nextCursorRestoreAt;
        /// <summary>
        /// Cached title text component, so later title checks can skip the full child scan.
        /// </summary>
        private static Component storageTitleText;
        private static float nextTitleEnsureAt;
        /// <summary>
        /// Cached menu that GetStorageMenu returns while its GameObject is still in a valid scene.
        /// </summary>
        private static Il2CppScheduleOne.UI.StorageMenu storageMenu;
        /// <summary>
        /// Cloned native buttons and their GameObjects built by EnsurePagingControls; all six
        /// references are cleared when the save changes.
        /// </summary>
        private static Component backButton;
        private static Component nextButton;
        private static Component pageButton;
        private static GameObject backObject;
        private static GameObject nextObject;
        private static GameObject pageObject;
        /// <summary>
        /// Delegates attached to the cloned buttons' onClick, kept referenced in static fields.
        /// </summary>
        private static UnityEngine.Events.UnityAction backAction;
        private static UnityEngine.Events.UnityAction nextAction;

        /// <summary>
        /// One page: the placed grid item, its storage entity, and the furniture GUID that persists
        /// across loads. Item and Storage stay null until the page is spawned or resolved.
        /// </summary>
        private sealed class StoragePage
        {
            internal Il2CppScheduleOne.EntityFramework.GridItem Item;
            internal Il2CppScheduleOne.Storage.StorageEntity Storage;
            internal string Guid = string.Empty;
        }

        internal static bool Enabled
        {
            get { return enabled; }
        }

        /// <summary>
        /// Never returns null to callers, even if lastStatus is cleared.
        /// </summary>
        internal static string LastStatus
        {
            get { return lastStatus ?? string.Empty; }
        }

        internal static int CurrentPage
        {
            get { return currentPage; }
        }

        internal static int PageCount
        {
            get { return pages.Count; }
        }

        /// <summary>
        /// Idempotent; only the first call loads the saved enabled preference.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            LoadPreference();
        }

        /// <summary>
        /// Persists the new value at once. Disabling hides the clones and closes the menu only if
        /// it shows one of the pages; enabling resets the initial-page timer so Tick retries
        /// immediately.
        /// </summary>
        internal static void SetEnabled(bool value)
        {
            if (!initialized) Initialize();
            enabled = value;
            SavePreference();

            if (!enabled)
            {
                HidePagingControls();
                CloseIfOurStorageIsOpen();
                lastStatus = "Extra Storage disabled.";
                return;
            }

            lastStatus = "Extra Storage enabled.";
            // This call is subject to the probe timer, so it does not refresh the save path if a
            // probe ran less than 0.75 s ago.
            UpdateSaveContext();
            nextInitialPageAttemptAt = 0f;

            // Prepare the first page as soon as a save is loaded.
            if (!string.IsNullOrWhiteSpace(loadedSavePath)) EnsurePage(0);
        }

        /// <summary>
        /// Per-frame driver. UpdateSaveContext runs first, so a save change clears the pages before
        /// any page work below uses them.
        /// </summary>
        internal static void Tick()
        {
            if (!initialized) Initialize();
            UpdateSaveContext();
            if (!enabled)
            {
                HidePagingControls();
                return;
            }

            // Creates page 0 once a save is loaded. EnsurePage can fail while the build manager or
            // grid is not ready, hence the one-second retry.
            if (!string.IsNullOrWhiteSpace(loadedSavePath) && pages.Count == 0 && Time.unscaledTime >= nextInitialPageAttemptAt)
            {
                nextInitialPageAttemptAt = Time.unscaledTime + 1f;
                EnsurePage(0);
            }

            // Second half of SwitchPage: the page opens at least 0.08 s after the menu was closed.
            // The pending index is cleared before opening, so a failed open is not retried.
            if (pendingOpenPage >= 0 && Time.unscaledTime >= pendingOpenAt)
            {
                int target = pendingOpenPage;
                pendingOpenPage = -1;
                if (OpenPageNow(target) && hasSavedCursorPosition)
                {
                    // Five restore passes at least 25 ms apart, the first on this same frame, hold
                    // the cursor in place for about 0.1 s after the reopen.
                    cursorRestorePasses = 5;
                    nextCursorRestoreAt = Time.unscaledTime;
                }
            }

            RestoreCursorAfterPageSwitch();
            UpdatePagingControls();
        }

        /// <summary>
        /// Draws the page label and Back/Next buttons with IMGUI, only while TryGetPageIndex
        /// matches the open storage to a page. It also syncs currentPage to the page actually
        /// shown.
        /// </summary>
        internal static void DrawGUI()
        {
            if (!initialized) Initialize();
            if (!enabled) return;

            var menu = GetStorageMenu();
            int ignored;
            if (menu == null || !menu.IsOpen || !TryGetPageIndex(menu.OpenedStorageEntity, out ignored)) return;
            currentPage = ignored;

            // Defaults used when the Done button cannot be located: horizontal centre, and 70% of
            // the way down the screen.
            float centreX = Screen.width * 0.5f;
            float doneY = Screen.height * 0.7f;
            try
            {
                var done = FindDoneButton(menu);
                if (done != null && done.gameObject != null)
                {
                    var rect = done.gameObject.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        // The Done button's position is read as bottom-up screen pixels and
                        // flipped to IMGUI's top-down Y. Values within 1 pixel of the screen edges
                        // are rejected and the default is kept.
                        Vector3 p = rect.position;
                        if (p.x > 1f && p.x < Screen.width - 1) centreX = p.x;
                        float y = Screen.height - p.y;
                        if (y > 1f && y < Screen.height - 1) doneY = y;
                    }
                }
            }
            catch { }

            // Layout on a 1920x1080 screen with the defaults: centreX 960, doneY 756, so buttonY
            // is 737. Back spans x 555-705, Next spans x 1215-1365, and the label sits at x 865, y
            // 685.
            float buttonY = doneY - 19f;
            Rect backButtonRect = new Rect(centreX - 330f - 75f, buttonY, 150f, 38f);
            Rect nextButtonRect = new Rect(centreX + 330f - 75f, buttonY, 150f, 38f);
            Rect labelRect = new Rect(centreX - 95f, buttonY - 52f, 190f, 34f);
            // Every GUI setting changed below is saved here and restored in finally, so other
            // IMGUI drawing is not affected.
            int oldDepth = GUI.depth;
            bool oldEnabled = GUI.enabled;
            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            Color oldBackgroundColor = GUI.backgroundColor;
            Matrix4x4 oldMatrix = GUI.matrix;

            try
            {
                // A lower depth draws above other OnGUI scripts; the identity matrix ignores any
                // scaling that another script left set.
                GUI.depth = -12000;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.contentColor = Color.white;
                GUI.backgroundColor = Color.white;

                // Math.Max keeps the denominator at least 1.
                GUI.Box(labelRect, "Page " + (currentPage + 1) + " / " + Math.Max(1, pages.Count));

                // Back is greyed out on the first page. Next stays active because NextPage creates
                // the following page on demand.
                GUI.enabled = currentPage > 0;
                if (GUI.Button(backButtonRect, "Back")) PreviousPage();
                GUI.enabled = true;
                if (GUI.Button(nextButtonRect, "Next")) NextPage();
            }
            finally
            {
                GUI.depth = oldDepth;
                GUI.enabled = oldEnabled;
                GUI.color = oldColor;
                GUI.contentColor = oldContentColor;
                GUI.backgroundColor = oldBackgroundColor;
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// Closes the storage menu when it shows a page; otherwise ensures the current page and
        /// opens it. Returns false, with a status, when the feature is disabled, no save is loaded,
        /// or the page cannot be made.
        /// </summary>
        internal static bool ToggleOpen()
        {
            if (!initialized) Initialize();
            if (!enabled)
            {
                lastStatus = "Enable Extra Storage first.";
                return false;
            }

            UpdateSaveContext();
            if (string.IsNullOrWhiteSpace(loadedSavePath))
            {
                lastStatus = "Extra Storage: no loaded save.";
                return false;
            }

            var menu = GetStorageMenu();
            int ignored;
            if (menu != null && menu.IsOpen && TryGetPageIndex(menu.OpenedStorageEntity, out ignored))
            {
                try { menu.Close(); }
                catch { }
                HidePagingControls();
                lastStatus = "Extra Storage closed.";
                return true;
            }

            // currentPage survives closing, so reopening returns to the last page viewed.
            if (!EnsurePage(currentPage)) return false;
            return OpenPageNow(currentPage);
        }

        /// <summary>
        /// Makes pages[index] usable, trying in order: keep a live page and re-hide it; resolve a
        /// placeholder's GUID from the scene; spawn a new closet. Because the list grows first, a
        /// jump from 2 pages to index 4 adds entries 2 to 4, and only entry 4 is filled.
        /// </summary>
        private static bool EnsurePage(int index)
        {
            if (index < 0) return false;
            while (pages.Count <= index) pages.Add(new StoragePage());

            StoragePage page = pages[index];
            if (page.Storage != null && page.Item != null)
            {
                HidePageObject(page, index);
                return true;
            }

            // A user can close and reopen the save from the title screen, which
            // destroys the runtime BuildableItem while this static C# page remains.
            // Recover the persistent furniture GUID first. Spawning again in that
            // situation stacks new Huge Storage Closets on top of the saved ones.
            if (!string.IsNullOrWhiteSpace(page.Guid) && ResolvePage(index))
                return true;

            // The backup is keyed by the old StoragePage object, so it must be read before
            // pages[index] is replaced with the new one.
            string serialized = GetPageBackup(page);
            StoragePage created = SpawnStoragePage(index);
            if (created == null || created.Storage == null) return false;
            pages[index] = created;
            // Carries the old contents over to the new closet; RestoreStorageItemSet loads them
            // only if the closet is empty.
            SetPageBackup(created, serialized);
            RestoreStorageItemSet(created);
            return true;
        }

        /// <summary>
        /// Spawns a closet item on the backing grid at the page's slot, registers it, finds its
        /// StorageEntity and hides it. Each failure sets lastStatus and returns null; exceptions
        /// are also logged.
        /// </summary>
        private static StoragePage SpawnStoragePage(int pageIndex)
        {
            try
            {
                var definition = FindHugeStorageDefinition();
                if (definition == null)
                {
                    lastStatus = "Extra Storage: Huge Storage Closet item was not found.";
                    return null;
                }

                // A quantity-1 instance of the definition is the item that gets placed.
                var instance = definition.GetDefaultInstance(1);
                if (instance == null)
                {
                    lastStatus = "Extra Storage: could not create Huge Storage Closet item.";
                    return null;
                }

                var buildManager = FindBuildManager();
                var grid = FindBackingGrid();
                if (buildManager == null || grid == null)
                {
                    lastStatus = buildManager == null ? "Extra Storage: BuildManager not ready." : "Extra Storage: no usable furniture grid was found.";
                    return null;
                }

                Vector2 coordinate = GetNativePageCoordinate(grid, pageIndex);
                var buildable = InvokeCreateGridItem(buildManager, instance, grid, coordinate);
                if (buildable == null)
                {
                    lastStatus = "Extra Storage: Huge Storage Closet spawn failed.";
                    return null;
                }

                // Failures here are ignored; the page is still used if a StorageEntity is found.
                try { buildable.SetLocallyBuilt(); }
                catch { }

                // Register the placed closet so it is kept as native storage.
                try { Schedule1MenuMod.RegisterMoreInventoryNativeStorage(buildable); }
                catch { }

                var storage = FindStorageEntity(buildable);
                if (storage == null)
                {
                    lastStatus = "Extra Storage: spawned closet has no StorageEntity.";
                    return null;
                }

                var page = new StoragePage();
                page.Item = buildable;
                page.Storage = storage;
                // LoadPageIds and ResolvePage use this GUID to find the closet after a reload; it
                // becomes empty if it cannot be read.
                try { page.Guid = buildable.GUID.ToString(); }
                catch { page.Guid = string.Empty; }
                // A fresh page starts with an empty backup; EnsurePage then overwrites it with any
                // earlier contents.
                SetPageBackup(page, string.Empty);
                HidePageObject(page, pageIndex);
                lastStatus = "Extra Storage page " + (pageIndex + 1) + " created.";
                return page;
            }
            catch (Exception ex)
            {
                lastStatus = "Extra Storage spawn failed: " + ex.GetType().Name;
                try { MelonLoader.MelonLogger.Warning("[EXTRA STORAGE] " + ex.ToString()); }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Scans the registry for the item definition. A trimmed, case-insensitive exact name match
        /// returns at once. Otherwise the first definition whose lowercased name plus ID contains
        /// "huge", "storage" and "closet" is returned. Returns null if the registry is missing or
        /// nothing matches.
        /// </summary>
        private static Il2CppScheduleOne.ItemFramework.ItemDefinition FindHugeStorageDefinition()
        {
            try
            {
                var registry = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance;
                if (registry == null) return null;

                var all = registry.GetAllItems();
                if (all == null) return null;

                Il2CppScheduleOne.ItemFramework.ItemDefinition fallback = null;
                for (int i = 0; i < all.Count; i++)
                {
                    var def = all[i];
                    if (def == null) continue;

                    string name = string.Empty;
                    string id = string.Empty;
                    try { name = def.Name ?? string.Empty; }
                    catch { }
                    try { id = def.ID ?? string.Empty; }
                    catch { }

                    if (string.Equals(name.Trim(), TargetStorageName, StringComparison.OrdinalIgnoreCase)) return def;

                    string key = (name + " " + id).ToLowerInvariant();
                    if (fallback == null && key.Contains("huge") && key.Contains("storage") && key.Contains("closet"))
                        fallback = def;
                }

                return fallback;
            }
            catch { return null; }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns objects that are in no loaded scene, so only a manager
        /// whose GameObject's scene is valid is accepted. The first such manager is returned.
        /// </summary>
        private static Il2CppScheduleOne.Building.BuildManager FindBuildManager()
        {
            try
            {
                var raw = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Il2CppScheduleOne.Building.BuildManager)));
                for (int i = 0; raw != null && i < raw.Length; i++)
                {
                    var manager = raw[i] == null ? null : raw[i].TryCast<Il2CppScheduleOne.Building.BuildManager>();
                    if (manager == null || manager.gameObject == null) continue;
                    if (manager.gameObject.scene.IsValid()) return manager;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Grid choice order: the grid supplied by Schedule1MenuMod, then the largest grid by
        /// Width*Height on an owned property, then the first grid found in a valid scene. For
        /// example, owned grids of 20x10 and 12x12 give the 20x10 one, since 200 &gt; 144.
        /// </summary>
        private static Il2CppScheduleOne.Tiles.Grid FindBackingGrid()
        {
            // Prefer the backing grid provided by the mod.
            try
            {
                var nativeGrid = Schedule1MenuMod.GetMoreInventoryNativeBackingGrid();
                if (nativeGrid != null) return nativeGrid;
            }
            catch { }

            // Do not let an unowned scene grid take priority over the largest
            // grid of an owned property.
            Il2CppScheduleOne.Tiles.Grid firstUsable = null;
            Il2CppScheduleOne.Tiles.Grid ownedUsable = null;
            int ownedArea = -1;
            try
            {
                var raw = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Il2CppScheduleOne.Tiles.Grid)));
                for (int i = 0; raw != null && i < raw.Length; i++)
                {
                    var grid = raw[i] == null ? null : raw[i].TryCast<Il2CppScheduleOne.Tiles.Grid>();
                    if (grid == null || grid.gameObject == null) continue;
                    if (!grid.gameObject.scene.IsValid()) continue;
                    // Recorded before the ownership test, so an unowned grid can still be the
                    // final fallback.
                    if (firstUsable == null) firstUsable = grid;

                    bool owned = false;
                    try { owned = grid.ParentProperty != null && grid.ParentProperty.IsOwned; }
                    catch { }
                    if (!owned) continue;

                    int area = 0;
                    try { area = grid.Width * grid.Height; }
                    catch { }
                    if (area > ownedArea) { ownedArea = area; ownedUsable = grid; }
                }
            }
            catch { }

            return ownedUsable != null ? ownedUsable : firstUsable;
        }

        /// <summary>
        /// Calls CreateGridItem by reflection, trying each overload with exactly six parameters. It
        /// passes the item, the grid, the coordinate, 0, a new GUID string and null. Returns the
        /// first result that casts to GridItem, directly or through Il2Cpp TryCast; null if none
        /// does.
        /// </summary>
        private static Il2CppScheduleOne.EntityFramework.GridItem InvokeCreateGridItem(
            Il2CppScheduleOne.Building.BuildManager manager,
            Il2CppScheduleOne.ItemFramework.ItemInstance item,
            Il2CppScheduleOne.Tiles.Grid grid,
            Vector2 originCoordinate)
        {
            if (manager == null || item == null || grid == null) return null;

            try
            {
                var methods = manager.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    var method = methods[i];
                    if (method == null || method.Name != "CreateGridItem") continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length != 6) continue;
                    // A new GUID is made per attempt, so each overload tried gets a distinct one.
                    string guid = Guid.NewGuid().ToString();
                    object result = method.Invoke(manager, new object[] { item, grid, originCoordinate, 0, guid, null });
                    // A null or non-GridItem result moves on to the next matching overload.
                    if (result == null) continue;
                    var gridItem = result as Il2CppScheduleOne.EntityFramework.GridItem;
                    if (gridItem != null) return gridItem;
                    var unityObject = result as UnityEngine.Object;
                    if (unityObject != null)
                    {
                        gridItem = unityObject.TryCast<Il2CppScheduleOne.EntityFramework.GridItem>();
                        if (gridItem != null) return gridItem;
                    }
                }
            }
            catch (Exception ex)
            {
                try { MelonLoader.MelonLogger.Warning("[EXTRA STORAGE] CreateGridItem: " + ex.Message); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Looks for the StorageEntity among the item's children, inactive ones included, and then
        /// in members named StorageEntity, storageEntity, Storage or storage.
        /// </summary>
        private static Il2CppScheduleOne.Storage.StorageEntity FindStorageEntity(Il2CppScheduleOne.EntityFramework.GridItem item)
        {
            if (item == null || item.gameObject == null) return null;

            try
            {
                var direct = item.gameObject.GetComponentInChildren<Il2CppScheduleOne.Storage.StorageEntity>(true);
                if (direct != null) return direct;
            }
            catch { }

            try
            {
                var value = ReadMember(item,
                    "StorageEntity",
                    "storageEntity",
                    "Storage",
                    "storage") as Il2CppScheduleOne.Storage.StorageEntity;
                if (value != null) return value;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Places pages on a 3-tile lattice of the grid. For example, a 10x7 grid gives 4 columns,
        /// 3 rows and 12 slots. Page 5 is slot 5 at (3,3), and page 13 wraps to slot 1 at (3,0),
        /// the same cell as page 1. Coordinates are clamped to the grid's last column and row.
        /// </summary>
        private static Vector2 GetNativePageCoordinate(Il2CppScheduleOne.Tiles.Grid grid, int index)
        {
            int width = 1;
            int height = 1;
            try
            {
                width = Math.Max(1, grid.Width);
                height = Math.Max(1, grid.Height);
            }
            catch { }

            // Ceiling division by 3, written as (width + 2) / 3.
            int columns = Math.Max(1, (width + 3 - 1) / 3);
            int rows = Math.Max(1, (height + 3 - 1) / 3);
            int slotCount = Math.Max(1, columns * rows);
            int slot = index % slotCount;
            int x = Math.Min(width - 1, (slot % columns) * 3);
            int y = Math.Min(height - 1, (slot / columns) * 3);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Hides a page's closet without destroying it, so its StorageEntity keeps its contents and
        /// can still be opened from the menu. Called whenever a page is ensured, spawned or
        /// resolved.
        /// </summary>
        private static void HidePageObject(StoragePage page, int index)
        {
            if (page == null || page.Item == null) return;

            // Move the root far below the world and disable every descendant
            // renderer and collider so the page stays out of sight.
            try
            {
                var transform = page.Item.transform;
                if (transform != null)
                {
                    Vector3 p = transform.position;
                    // Moves the root only when it is off by more than 0.01, to avoid rewriting the
                    // position on every call.
                    if (Math.Abs(p.y - HiddenWorldY) > 0.01f)
                        transform.position = new Vector3(p.x, HiddenWorldY, p.z);
                }
            }
            catch { }

            try
            {
                var renderers = page.Item.gameObject.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; renderers != null && i < renderers.Length; i++)
                    if (renderers[i] != null) renderers[i].enabled = false;
            }
            catch { }

            try
            {
                var colliders = page.Item.gameObject.GetComponentsInChildren<Collider>(true);
                for (int i = 0; colliders != null && i < colliders.Length; i++)
                    if (colliders[i] != null) colliders[i].enabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Ensures the page, then opens its storage in the native menu right away and renames the
        /// title. Returns false when the page, its storage or the menu is missing, or when Open
        /// throws.
        /// </summary>
        private static bool OpenPageNow(int index)
        {
            if (!EnsurePage(index)) return false;

            var page = pages[index];
            if (page == null || page.Storage == null) return false;

            var menu = GetStorageMenu();
            if (menu == null)
            {
                lastStatus = "Extra Storage: StorageMenu was not found.";
                return false;
            }

            try
            {
                // Close any open storage first, then open the page's storage entity.
                if (menu.IsOpen) menu.Close();

                currentPage = index;
                // With a null callback, nothing runs when this menu closes.
                menu.Open(page.Storage, (Il2CppSystem.Action)null);
                storageMenu = menu;
                // Zeroing the title timer also lets the next Tick's UpdatePagingControls reapply
                // the title immediately.
                nextTitleEnsureAt = 0f;
                EnsureStorageMenuTitle(menu);
                lastStatus = "Extra Storage - Page " + (currentPage + 1) + " / " + pages.Count;
                return true;
            }
            catch (Exception ex)
            {
                lastStatus = "Extra Storage open failed: " + ex.GetType().Name;
                try { MelonLoader.MelonLogger.Warning("[EXTRA STORAGE] open: " + ex.ToString()); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Starts a page switch: ensures the target, saves the cursor, closes the menu and queues
        /// the open for Tick about 0.08 s later, instead of reopening in the same frame.
        /// </summary>
        private static void SwitchPage(int index)
        {
            if (index < 0) return;
            if (!EnsurePage(index)) return;

            currentPage = index;
            CaptureCursorForPageSwitch();

            var menu = GetStorageMenu();
            try
            {
                if (menu != null && menu.IsOpen) menu.Close();
            }
            catch { }

            pendingOpenPage = index;
            pendingOpenAt = Time.unscaledTime + 0.08f;
            HidePagingControls();
        }

        private static void PreviousPage()
        {
            if (currentPage <= 0) return;
            SwitchPage(currentPage - 1);
        }

        /// <summary>
        /// Creates the following page on demand before switching; if that fails, the current page
        /// stays open.
        /// </summary>
        private static void NextPage()
        {
            int next = currentPage + 1;
            if (!EnsurePage(next)) return;
            SwitchPage(next);
        }

        /// <summary>
        /// Returns the cached menu while it is still in a valid scene. Otherwise it returns and
        /// caches the first StorageMenu found in a valid scene. An exception while checking the
        /// cache clears the cache.
        /// </summary>
        private static Il2CppScheduleOne.UI.StorageMenu GetStorageMenu()
        {
            try
            {
                if (storageMenu != null && storageMenu.gameObject != null && storageMenu.gameObject.scene.IsValid())
                    return storageMenu;
            }
            catch { storageMenu = null; }

            try
            {
                var raw = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Il2CppScheduleOne.UI.StorageMenu)));
                for (int i = 0; raw != null && i < raw.Length; i++)
                {
                    var menu = raw[i] == null ? null : raw[i].TryCast<Il2CppScheduleOne.UI.StorageMenu>();
                    if (menu == null || menu.gameObject == null) continue;
                    if (!menu.gameObject.scene.IsValid()) continue;
                    storageMenu = menu;
                    return menu;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Runs on every enabled Tick. It deactivates the cloned buttons, then, while a page is
        /// open, syncs currentPage and reapplies the title at most every 0.1 s.
        /// </summary>
        private static void UpdatePagingControls()
        {
            HidePagingControls();
            var menu = GetStorageMenu();
            int matchedPage = -1;
            if (enabled && menu != null && menu.IsOpen && TryGetPageIndex(menu.OpenedStorageEntity, out matchedPage))
            {
                currentPage = matchedPage;
                if (Time.unscaledTime >= nextTitleEnsureAt)
                {
                    nextTitleEnsureAt = Time.unscaledTime + 0.1f;
                    EnsureStorageMenuTitle(menu);
                }
            }
        }

        /// <summary>
        /// Clears any earlier restore first, so a failed GetCursorPos leaves nothing to restore.
        /// </summary>
        private static void CaptureCursorForPageSwitch()
        {
            hasSavedCursorPosition = false;
            cursorRestorePasses = 0;
            try
            {
                NativePoint point;
                if (GetCursorPos(out point))
                {
                    savedCursorPosition = point;
                    hasSavedCursorPosition = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Performs one restore pass per call, with passes spaced at least 25 ms apart. After the
        /// last pass, the saved position is discarded.
        /// </summary>
        private static void RestoreCursorAfterPageSwitch()
        {
            if (!hasSavedCursorPosition || cursorRestorePasses <= 0 || Time.unscaledTime < nextCursorRestoreAt) return;

            try { SetCursorPos(savedCursorPosition.X, savedCursorPosition.Y); }
            catch { }

            cursorRestorePasses--;
            if (cursorRestorePasses <= 0)
            {
                hasSavedCursorPosition = false;
                return;
            }

            nextCursorRestoreAt = Time.unscaledTime + 0.025f;
        }

        /// <summary>
        /// Sets the menu's title text to DisplayStorageName. It tries the cached component first.
        /// Otherwise it scans every child with a readable and writable string "text" property for
        /// one that reads either the closet name or the display name, so a title that was already
        /// renamed is found again.
        /// </summary>
        private static void EnsureStorageMenuTitle(Il2CppScheduleOne.UI.StorageMenu menu)
        {
            if (menu == null || menu.gameObject == null) return;

            try
            {
                if (storageTitleText != null && storageTitleText.gameObject != null && SetTextProperty(storageTitleText, DisplayStorageName)) return;
            }
            catch { storageTitleText = null; }

            try
            {
                var texts = menu.gameObject.GetComponentsInChildren<Component>(true);
                for (int i = 0; texts != null && i < texts.Length; i++)
                {
                    var component = texts[i];
                    if (component == null) continue;
                    var property = component.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (property == null || !property.CanRead || !property.CanWrite || property.PropertyType != typeof(string)) continue;

                    string current = null;
                    try { current = property.GetValue(component, null) as string; }
                    catch { }

                    // Ordinal comparisons mean the title must match exactly, case included.
                    if (!string.Equals(current, TargetStorageName, StringComparison.Ordinal) &&
                        !string.Equals(current, DisplayStorageName, StringComparison.Ordinal)) continue;

                    try
                    {
                        property.SetValue(component, DisplayStorageName, null);
                        storageTitleText = component;
                        return;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a string "text" property found by reflection. Returns false when the component
        /// has no such property or the write throws.
        /// </summary>
        private static bool SetTextProperty(Component component, string value)
        {
            if (component == null) return false;
            try
            {
                var property = component.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property == null || !property.CanWrite || property.PropertyType != typeof(string)) return false;
                property.SetValue(component, value, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds Back, Page and Next buttons by cloning the native Done button under the same
        /// parent. Returns true at once when all six references are already set. On any failure the
        /// clones are deactivated and false is returned.
        /// </summary>
        private static bool EnsurePagingControls(Il2CppScheduleOne.UI.StorageMenu menu)
        {
            if (backObject != null && nextObject != null && pageObject != null && backButton != null && nextButton != null && pageButton != null) return true;

            var done = FindDoneButton(menu);
            if (done == null || done.gameObject == null)
            {
                lastStatus = "Extra Storage: native Done button was not found.";
                return false;
            }

            try
            {
                Transform parent = done.transform.parent;
                backObject = UnityEngine.Object.Instantiate(done.gameObject, parent);
                pageObject = UnityEngine.Object.Instantiate(done.gameObject, parent);
                nextObject = UnityEngine.Object.Instantiate(done.gameObject, parent);

                backObject.name = "UglyMenu_MoreInventory_Back";
                pageObject.name = "UglyMenu_MoreInventory_Page";
                nextObject.name = "UglyMenu_MoreInventory_Next";

                backButton = FindButtonComponent(backObject);
                pageButton = FindButtonComponent(pageObject);
                nextButton = FindButtonComponent(nextObject);
                if (backButton == null || pageButton == null || nextButton == null)
                {
                    lastStatus = "Extra Storage: cloned native button component was not found.";
                    HidePagingControls();
                    return false;
                }

                // Removes the onClick listeners carried over on each clone before the paging
                // actions are attached.
                ClearButtonListeners(backButton);
                ClearButtonListeners(nextButton);
                ClearButtonListeners(pageButton);

                backAction = new UnityEngine.Events.UnityAction(delegate { PreviousPage(); });
                nextAction = new UnityEngine.Events.UnityAction(delegate { NextPage(); });
                if (!AddButtonListener(backButton, backAction) ||
                    !AddButtonListener(nextButton, nextAction))
                {
                    lastStatus = "Extra Storage: native paging button listeners could not be attached.";
                    HidePagingControls();
                    return false;
                }

                // The middle clone only shows the page text, so it is made non-clickable.
                SetButtonInteractable(pageButton, false);

                RectTransform doneRect = done.gameObject.GetComponent<RectTransform>();
                RectTransform backRect = backObject.GetComponent<RectTransform>();
                RectTransform pageRect = pageObject.GetComponent<RectTransform>();
                RectTransform nextRect = nextObject.GetComponent<RectTransform>();
                if (doneRect != null && backRect != null && pageRect != null && nextRect != null)
                {
                    // The row sits 62 units above Done. The side buttons are offset by the larger
                    // of 190 and Done's width plus 80. For example, a 160-wide Done gives an
                    // offset of 240, placing Back at x-240 and Next at x+240.
                    Vector2 centerPosition = doneRect.anchoredPosition + new Vector2(0f, 62f);
                    float offset = Mathf.Max(190f, doneRect.rect.width + 80f);
                    backRect.anchoredPosition = centerPosition + new Vector2(-offset, 0f);
                    pageRect.anchoredPosition = centerPosition;
                    nextRect.anchoredPosition = centerPosition + new Vector2(offset, 0f);
                    Vector2 pageSize = pageRect.sizeDelta;
                    // Widens the page label to at least 180 so that "Page n / m" fits.
                    pageSize.x = Mathf.Max(pageSize.x, 180f);
                    pageRect.sizeDelta = pageSize;
                }

                SetControlText(backObject, "Back");
                SetControlText(nextObject, "Next");
                SetControlText(pageObject, "Page 1 / 1");
                return true;
            }
            catch (Exception ex)
            {
                lastStatus = "Extra Storage buttons failed: " + ex.GetType().Name;
                try { MelonLoader.MelonLogger.Warning("[EXTRA STORAGE] buttons: " + ex.ToString()); }
                catch { }
                HidePagingControls();
                return false;
            }
        }

        /// <summary>
        /// Done button lookup order: a member named DoneButton, doneButton or _doneButton; then a
        /// child button whose GameObject name contains "done" (case-insensitive); then the first
        /// button child found.
        /// </summary>
        private static Component FindDoneButton(Il2CppScheduleOne.UI.StorageMenu menu)
        {
            if (menu == null) return null;
            try
            {
                var value = ReadMember(menu, "DoneButton", "doneButton", "_doneButton") as Component;
                if (value != null) return value;
            }
            catch { }

            try
            {
                var all = menu.gameObject.GetComponentsInChildren<Component>(true);
                Component fallback = null;
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    Component c = all[i];
                    if (!IsButtonComponent(c)) continue;
                    if (fallback == null) fallback = c;
                    string name = c.gameObject == null ? string.Empty : (c.gameObject.name ?? string.Empty);
                    if (name.IndexOf("done", StringComparison.OrdinalIgnoreCase) >= 0) return c;
                }
                return fallback;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Checks only the components on root itself, not on its children.
        /// </summary>
        private static Component FindButtonComponent(GameObject root)
        {
            if (root == null) return null;
            try
            {
                var components = root.GetComponents<Component>();
                for (int i = 0; components != null && i < components.Length; i++)
                    if (IsButtonComponent(components[i])) return components[i];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A button is a component whose Il2Cpp type name is UnityEngine.UI.Button or ends in
        /// ".Button", and which exposes a non-null onClick member.
        /// </summary>
        private static bool IsButtonComponent(Component component)
        {
            if (component == null) return false;
            try
            {
                var type = component.GetIl2CppType();
                string full = type.FullName ?? string.Empty;
                if (string.Equals(full, "UnityEngine.UI.Button", StringComparison.Ordinal) || full.EndsWith(".Button", StringComparison.Ordinal))
                    return ReadMember(component, "onClick") != null;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Works through reflection on onClick, so any Component with that member qualifies; a
        /// missing member does nothing.
        /// </summary>
        private static void ClearButtonListeners(Component button)
        {
            var onClick = ReadMember(button, "onClick");
            InvokeNoArg(onClick, "RemoveAllListeners");
        }

        /// <summary>
        /// Returns false when onClick is missing or no single-parameter AddListener could be
        /// invoked.
        /// </summary>
        private static bool AddButtonListener(Component button, UnityEngine.Events.UnityAction action)
        {
            var onClick = ReadMember(button, "onClick");
            return InvokeOneArg(onClick, "AddListener", action);
        }

        private static void SetButtonInteractable(Component button, bool value)
        {
            SetMember(button, value, "interactable");
        }

        /// <summary>
        /// Writes the text to every child component with a writable string "text" property,
        /// inactive ones included. Errors on individual components are skipped.
        /// </summary>
        private static void SetControlText(GameObject root, string value)
        {
            if (root == null) return;
            try
            {
                var texts = root.GetComponentsInChildren<Component>(true);
                for (int i = 0; texts != null && i < texts.Length; i++)
                {
                    var component = texts[i];
                    if (component == null) continue;
                    var property = component.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (property == null || !property.CanWrite || property.PropertyType != typeof(string)) continue;
                    try { property.SetValue(component, value, null); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only deactivates the clones; the objects and references are kept for reuse.
        /// </summary>
        private static void HidePagingControls()
        {
            try { if (backObject != null) backObject.SetActive(false); }
            catch { }
            try { if (nextObject != null) nextObject.SetActive(false); }
            catch { }
            try { if (pageObject != null) pageObject.SetActive(false); }
            catch { }
        }

        /// <summary>
        /// Leaves the menu alone when it shows storage other than the pages.
        /// </summary>
        private static void CloseIfOurStorageIsOpen()
        {
            try
            {
                var menu = GetStorageMenu();
                int ignored;
                if (menu != null && menu.IsOpen && TryGetPageIndex(menu.OpenedStorageEntity, out ignored))
                    menu.Close();
            }
            catch { }
        }

        /// <summary>
        /// Relinks a placeholder page to its existing closet after a load. It scans every GridItem
        /// in a valid scene for a case-insensitive GUID match that also has a StorageEntity. On a
        /// match, the closet is registered again, its contents are restored from the backup if it
        /// is empty, and it is hidden.
        /// </summary>
        private static bool ResolvePage(int index)
        {
            if (index < 0 || index >= pages.Count) return false;
            StoragePage page = pages[index];
            if (page == null) return false;
            if (page.Storage != null && page.Item != null) return true;
            if (string.IsNullOrWhiteSpace(page.Guid)) return false;

            try
            {
                var raw = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(Il2CppScheduleOne.EntityFramework.GridItem)));
                for (int i = 0; raw != null && i < raw.Length; i++)
                {
                    var item = raw[i] == null ? null : raw[i].TryCast<Il2CppScheduleOne.EntityFramework.GridItem>();
                    if (item == null || item.gameObject == null) continue;
                    if (!item.gameObject.scene.IsValid()) continue;

                    string guid = string.Empty;
                    try { guid = item.GUID.ToString(); }
                    catch { }
                    if (!string.Equals(page.Guid, guid, StringComparison.OrdinalIgnoreCase)) continue;
                    var storage = FindStorageEntity(item);
                    if (storage == null) continue;
                    page.Item = item;
                    page.Storage = storage;
                    try { Schedule1MenuMod.RegisterMoreInventoryNativeStorage(item); }
                    catch { }
                    RestoreStorageItemSet(page);
                    HidePageObject(page, index);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Checks for a save change at most every 0.75 s. When the save path (compared
        /// case-insensitively) or identity (compared exactly) differs, all cached UI references,
        /// pending opens, cursor restores, pages and backups are dropped. The page GUIDs for the
        /// new save are then loaded.
        /// </summary>
        private static void UpdateSaveContext()
        {
            if (Time.unscaledTime < nextSaveProbeAt) return;
            nextSaveProbeAt = Time.unscaledTime + 0.75f;

            string path = FindLoadedSavePath();
            string identity = FindLoadedSaveIdentity();
            if (string.Equals(path, loadedSavePath, StringComparison.OrdinalIgnoreCase) && string.Equals(identity, loadedSaveIdentity, StringComparison.Ordinal)) return;

            HidePagingControls();
            storageMenu = null;
            backButton = null;
            nextButton = null;
            pageButton = null;
            backObject = null;
            nextObject = null;
            pageObject = null;
            storageTitleText = null;

            nextTitleEnsureAt = 0f;
            pendingOpenPage = -1;
            hasSavedCursorPosition = false;
            cursorRestorePasses = 0;
            currentPage = 0;
            // Pages and backups are per save; LoadPageIds refills them below.
            pages.Clear();
            pageBackups.Clear();
            lastPersistentPagePath = string.Empty;
            loadedSavePath = path ?? string.Empty;
            loadedSaveIdentity = identity ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(loadedSavePath))
            {
                LoadPageIds();
                // If no pages were stored, Tick tries to spawn page 0 right away.
                if (enabled && pages.Count == 0) nextInitialPageAttemptAt = 0f;
            }
        }

        private static string FindLoadedSavePath()
        {
            try { return Schedule1MenuMod.GetMoreInventoryLoadedSavePath(); }
            catch { return string.Empty; }
        }

        private static string FindLoadedSaveIdentity()
        {
            try { return Schedule1MenuMod.GetMoreInventoryLoadedSaveIdentity(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Page file inside the loaded save folder; empty when no save is loaded.
        /// </summary>
        private static string PageFilePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(loadedSavePath)) return string.Empty;
                return System.IO.Path.Combine(loadedSavePath, "UglyMenu_MoreInventoryPages.txt");
            }
        }

        /// <summary>
        /// Builds a file-safe key for each save: the last name of the save folder plus a 32-bit
        /// FNV-1a hash. The hash covers the lowercased, trailing-slash-trimmed folder path joined
        /// with the save identity. For example, "C:\Saves\Slot_1\" yields "Slot_1_" followed by
        /// eight hex digits. Empty input, or any exception, gives an empty key.
        /// </summary>
        private static string GetSaveScopeKey(string saveFolderPath)
        {
            if (string.IsNullOrWhiteSpace(saveFolderPath)) return string.Empty;
            try
            {
                string folder = saveFolderPath.Trim().TrimEnd('\\', '/').ToLowerInvariant();
                string identity = loadedSaveIdentity ?? string.Empty;
                string material = folder + "|" + identity;
                uint hash = 2166136261u;
                for (int i = 0; i < material.Length; i++)
                {
                    hash ^= (uint)material[i];
                    hash *= 16777619u;
                }
                // Invalid file-name characters become underscores, and an empty last segment
                // becomes "save".
                string name = System.IO.Path.GetFileName(saveFolderPath.Trim().TrimEnd('\\', '/'));
                if (string.IsNullOrWhiteSpace(name)) name = "save";
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                return name + "_" + hash.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Per-user path of the form user data/UglyMenu/MoreInventorySaves/&lt;scope&gt;.txt; empty
        /// when no scope key can be made.
        /// </summary>
        private static string GetPersistentPageFilePath(string saveFolderPath)
        {
            string scope = GetSaveScopeKey(saveFolderPath);
            if (string.IsNullOrWhiteSpace(scope)) return string.Empty;
            try
            {
                return System.IO.Path.Combine(
                    System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "UglyMenu", PersistentFolderName),
                    scope + ".txt");
            }
            catch { return string.Empty; }
        }

        private static string PersistentPageFilePath
        {
            get { return GetPersistentPageFilePath(loadedSavePath); }
        }

        /// <summary>
        /// Refills pages with GUID-only placeholders read from the store key
        /// SAVE.&lt;scope&gt;.MoreInventoryPages. With a save identity, only the per-user file is
        /// passed as an older path; without one, the save-folder file is passed too. Lines that do
        /// not start with PAGE= are ignored.
        /// </summary>
        private static void LoadPageIds()
        {
            string persistentPath = PersistentPageFilePath;
            string localPath = PageFilePath;
            string scopeKey = GetSaveScopeKey(loadedSavePath);
            if (string.IsNullOrWhiteSpace(scopeKey)) return;
            try
            {
                string[] lines;
                if (!string.IsNullOrWhiteSpace(loadedSaveIdentity))
                    lines = UglyMenuUnifiedSaveStore.ReadLines("SAVE." + scopeKey + ".MoreInventoryPages", new string[] { persistentPath });
                else
                    lines = UglyMenuUnifiedSaveStore.ReadLines("SAVE." + scopeKey + ".MoreInventoryPages", new string[] { persistentPath, localPath });
                if (lines.Length == 0) return;

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = (lines[i] ?? string.Empty).Trim();
                    if (line.StartsWith("PAGE=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The line format is PAGE=<guid>|<base64 of UTF-8 item JSON>. For example,
                        // "PAGE=abc|" gives guid abc and no contents, and a line without '|' is
                        // read as a guid only. Base64 that cannot be decoded leaves the JSON
                        // empty.
                        string body = line.Substring(5);
                        string guid = body;
                        string json = string.Empty;
                        int separator = body.IndexOf('|');
                        if (separator >= 0)
                        {
                            guid = body.Substring(0, separator).Trim();
                            string encoded = body.Substring(separator + 1).Trim();
                            if (!string.IsNullOrWhiteSpace(encoded))
                            {
                                try { json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
                                catch { json = string.Empty; }
                            }
                        }
                        guid = (guid ?? string.Empty).Trim();
                        // Blank GUIDs are dropped, so each later page moves up one index.
                        if (!string.IsNullOrWhiteSpace(guid))
                        {
                            StoragePage page = new StoragePage();
                            page.Guid = guid;
                            SetPageBackup(page, json);
                            pages.Add(page);
                        }
                    }
                }
                lastPersistentPagePath = persistentPath ?? string.Empty;
            }
            catch { }
        }


        /// <summary>
        /// Last known item-set JSON for each page, keyed by StoragePage reference because the class
        /// does not override equality. It is used to refill a closet that comes back empty, and as
        /// the saved contents when live storage cannot be read.
        /// </summary>
        private static readonly Dictionary<StoragePage, string> pageBackups = new Dictionary<StoragePage, string>();

        private static void SetPageBackup(StoragePage page, string json)
        {
            if (page == null) return;
            pageBackups[page] = json ?? string.Empty;
        }

        private static string GetPageBackup(StoragePage page)
        {
            if (page == null) return string.Empty;
            string value;
            return pageBackups.TryGetValue(page, out value) ? (value ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Serializes the storage's slots to the game's ItemSet JSON. Returns an empty string for
        /// null storage, null slots or any error.
        /// </summary>
        private static string ReadStorageItemSet(Il2CppScheduleOne.Storage.StorageEntity storage)
        {
            if (storage == null) return string.Empty;
            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return string.Empty;
                var serialized = new Il2CppScheduleOne.Persistence.Datas.ItemSet(slots);
                return serialized.GetJSON() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// True when any slot holds an item instance with a quantity above zero.
        /// </summary>
        private static bool StorageHasItems(Il2CppScheduleOne.Storage.StorageEntity storage)
        {
            if (storage == null) return false;
            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return false;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot == null || slot.ItemInstance == null) continue;
                    if (slot.ItemInstance.Quantity > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Live contents take priority: a non-empty storage only refreshes the backup. An empty
        /// storage gets the backup JSON deserialized into its slots, and the backup is then re-read
        /// from the storage.
        /// </summary>
        private static void RestoreStorageItemSet(StoragePage page)
        {
            if (page == null || page.Storage == null) return;
            if (StorageHasItems(page.Storage))
            {
                string live = ReadStorageItemSet(page.Storage);
                if (!string.IsNullOrWhiteSpace(live)) SetPageBackup(page, live);
                return;
            }

            string serialized = GetPageBackup(page);
            if (string.IsNullOrWhiteSpace(serialized)) return;
            try
            {
                var slots = page.Storage.ItemSlots;
                if (slots == null) return;

                Il2CppScheduleOne.Persistence.Datas.DeserializedItemSet itemSet;
                if (!Il2CppScheduleOne.Persistence.Datas.ItemSet.TryDeserialize(serialized, out itemSet) || itemSet == null) return;
                itemSet.LoadTo(slots);
                SetPageBackup(page, ReadStorageItemSet(page.Storage));
            }
            catch { }
        }

        /// <summary>
        /// Produces the saved text: a header line, then one PAGE= line for each page that has a
        /// GUID, joined with the environment's newline. For example, two pages give three lines.
        /// </summary>
        private static string BuildPageState()
        {
            // Save each page's item set JSON together with its furniture GUID,
            // falling back to the last backup when the live storage is empty or missing.
            var values = new List<string>();
            // Format marker written first; LoadPageIds skips it because it is not a PAGE= line.
            values.Add("UGLYMENU_MORE_INVENTORY_NATIVE_STORAGE_V2");
            for (int i = 0; i < pages.Count; i++)
            {
                StoragePage page = pages[i];
                if (page == null || string.IsNullOrWhiteSpace(page.Guid)) continue;
                // A live read is preferred. An empty read falls back to the backup, for example
                // when Storage is null on a placeholder that was never resolved.
                string serialized = ReadStorageItemSet(page.Storage);
                if (!string.IsNullOrWhiteSpace(serialized)) SetPageBackup(page, serialized);
                else serialized = GetPageBackup(page);

                string encoded = string.Empty;
                if (!string.IsNullOrWhiteSpace(serialized))
                {
                    try { encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serialized)); }
                    catch { encoded = string.Empty; }
                }
                values.Add("PAGE=" + page.Guid + "|" + encoded);
            }
            return string.Join(Environment.NewLine, values.ToArray());
        }

        /// <summary>
        /// The state text goes to the save's section of the unified store; the older per-user and
        /// save-folder page files are passed as legacy paths, so the store removes them. A blank
        /// state or empty scope key writes nothing.
        /// </summary>
        private static void WritePageState(string state)
        {
            if (string.IsNullOrWhiteSpace(state)) return;
            string persistentPath = PersistentPageFilePath;
            string localPath = PageFilePath;
            string scopeKey = GetSaveScopeKey(loadedSavePath);
            if (string.IsNullOrWhiteSpace(scopeKey)) return;
            UglyMenuUnifiedSaveStore.WriteText("SAVE." + scopeKey + ".MoreInventoryPages", state, new string[] { persistentPath, localPath });
            lastPersistentPagePath = persistentPath ?? string.Empty;
        }

        /// <summary>
        /// Called after the game saves. Forcing the probe ensures the page state is written under
        /// the current save's key.
        /// </summary>
        internal static void OnGameSaveCompleted()
        {
            if (!initialized) Initialize();
            nextSaveProbeAt = 0f;
            UpdateSaveContext();
            SavePageStateForce();
        }

        private static void SavePageStateForce()
        {
            // Nothing is written when no save is loaded or no page exists, so any existing stored
            // state is kept.
            if (string.IsNullOrWhiteSpace(loadedSavePath) || pages.Count == 0) return;
            try { WritePageState(BuildPageState()); }
            catch { }
        }

        private static string PreferencePath
        {
            get
            {
                return System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "UglyMenu", "MoreInventory.cfg");
            }
        }

        /// <summary>
        /// Reads "True" or "False" from the GLOBAL.MoreInventoryPreference key, with the older cfg
        /// file path also passed; bool.TryParse ignores case. Any value that cannot be parsed
        /// leaves enabled at its default of false.
        /// </summary>
        private static void LoadPreference()
        {
            try
            {
                string raw = UglyMenuUnifiedSaveStore.ReadText("GLOBAL.MoreInventoryPreference", new string[] { PreferencePath });
                if (string.IsNullOrWhiteSpace(raw)) return;
                bool loaded;
                if (bool.TryParse(raw.Trim(), out loaded)) enabled = loaded;
            }
            catch { }
        }

        /// <summary>
        /// Stores enabled.ToString(), which is "True" or "False".
        /// </summary>
        private static void SavePreference()
        {
            try { UglyMenuUnifiedSaveStore.WriteText("GLOBAL.MoreInventoryPreference", enabled.ToString(), new string[] { PreferencePath }); }
            catch { }
        }

        /// <summary>
        /// For each name in order, tries a writable property and then a field, and stops at the
        /// first successful write. Returns false if none succeeds.
        /// </summary>
        private static bool SetMember(object instance, object value, params string[] names)
        {
            if (instance == null || names == null) return false;
            var type = instance.GetType();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                try
                {
                    var property = type.GetProperty(name, flags);
                    if (property != null && property.CanWrite)
                    {
                        property.SetValue(instance, value, null);
                        return true;
                    }
                }
                catch { }
                try
                {
                    var field = type.GetField(name, flags);
                    if (field != null)
                    {
                        field.SetValue(instance, value);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Invokes a parameterless instance method by name; returns false when the method is
        /// missing or throws.
        /// </summary>
        private static bool InvokeNoArg(object instance, string methodName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(methodName)) return false;
            try
            {
                var method = instance.GetType().GetMethod(methodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (method == null) return false;
                method.Invoke(instance, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries every one-parameter overload with the given name and returns true on the first
        /// that does not throw. An argument of the wrong type therefore falls through to the next
        /// overload.
        /// </summary>
        private static bool InvokeOneArg(object instance, string methodName, object argument)
        {
            if (instance == null || string.IsNullOrWhiteSpace(methodName)) return false;
            try
            {
                var methods = instance.GetType().GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; methods != null && i < methods.Length; i++)
                {
                    var method = methods[i];
                    if (method == null || !string.Equals(method.Name, methodName, StringComparison.Ordinal)) continue;
                    var parameters = method.GetParameters();
                    if (parameters == null || parameters.Length != 1) continue;
                    try { method.Invoke(instance, new object[] { argument }); return true; }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the value of the first name that resolves to a readable property or a field,
        /// even if that value is null; later names are then not tried. Returns null when nothing
        /// matches.
        /// </summary>
        private static object ReadMember(object instance, params string[] names)
        {
            if (instance == null || names == null) return null;
            var type = instance.GetType();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic;

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                try
                {
                    var property = type.GetProperty(name, flags);
                    if (property != null && property.CanRead) return property.GetValue(instance, null);
                }
                catch { }
                try
                {
                    var field = type.GetField(name, flags);
                    if (field != null) return field.GetValue(instance);
                }
                catch { }
            }

            return null;
        }
    }
}
