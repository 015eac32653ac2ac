/*
 * Persists and applies three kinds of World Edit state: favourite mesh names, paths of deleted
 * scene objects, and the build of placed objects. Each is written as lines to a named section of
 * UglyMenuUnifiedSaveStore, with a file path under the MelonLoader user-data folder passed
 * alongside. A delete click tries the targets in order: a placed World Edit object, then a native
 * placed object, then a scene object recorded by transform path. Every successful delete
 * deactivates the object and pushes an undo entry, and undo pops entries until one restores
 * something. Saved deleted paths are re-hidden by ApplyWorldEditDeletedModels, which rebuilds its
 * queue when the gameplay world becomes ready and hides at most one object per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

using Il2CppScheduleOne.Persistence;
using MelonLoader;
using MelonLoader.Utils;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Flips the selected registry entry's name in or out of the favourites set and saves at
        /// once. The result of Add decides the direction: if the name could not be added because it
        /// is already present, it is removed instead.
        /// </summary>
        private void ToggleFavouriteSelectedWorldEditMesh()
        {
            // A negative index means nothing is selected, and an index past the registry's end is
            // stale, so both stop here before indexing the list.
            if (worldEditSelectedIndex < 0 || worldEditSelectedIndex >= worldEditRegistry.Count)
            {
                status = "Favourite Mesh: select a mesh first.";
                return;
            }

            WorldEditMeshEntry entry = worldEditRegistry[worldEditSelectedIndex];
            if (entry == null || string.IsNullOrWhiteSpace(entry.Name))
            {
                status = "Favourite Mesh: selected mesh has no name.";
                return;
            }

            bool added = worldEditFavouriteMeshNames.Add(entry.Name);
            if (!added)
                worldEditFavouriteMeshNames.Remove(entry.Name);

            SaveWorldEditFavourites();
            status = added ? $"Added {entry.Name} to World Edit Favourites." : $"Removed {entry.Name} from World Edit Favourites.";

            // On a removal while the Favourites category is shown, the selection, scroll offset
            // and ghost preview are reset. The removed mesh belonged to the list being browsed.
            if (!added && string.Equals(worldEditCategory, "Favourites", StringComparison.OrdinalIgnoreCase))
            {
                worldEditSelectedIndex = -1;
                worldEditScroll = Vector2.zero;
                DestroyWorldEditGhost();
            }
        }

        /// <summary>
        /// Writes a version header and then one name per line, sorted case-insensitively so the
        /// output does not depend on the set's iteration order. Exceptions are only logged, so
        /// callers get no signal when the save fails.
        /// </summary>
        private void SaveWorldEditFavourites()
        {
            try
            {
                List<string> lines = new List<string>();
                // The loader skips any line starting with "S1MENU_", which is how this header is
                // kept out of the name set.
                lines.Add("S1MENU_WORLD_EDIT_FAVOURITES_V1");

                List<string> sorted = new List<string>(worldEditFavouriteMeshNames);
                sorted.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sorted.Count; i++)
                    lines.Add(sorted[i]);

                // The first argument names the section in the unified store and the last is the
                // file path handed to the store alongside it.
                UglyMenuUnifiedSaveStore.WriteLines("GLOBAL.WorldEditFavourites", lines.ToArray(), WorldEditFavouritesFilePath);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("World Edit favourites save error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the set before reading, so a failed or empty read leaves no favourites rather
        /// than stale ones.
        /// </summary>
        private void LoadWorldEditFavourites()
        {
            worldEditFavouriteMeshNames.Clear();

            try
            {
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines("GLOBAL.WorldEditFavourites", WorldEditFavouritesFilePath);
                if (lines.Length == 0)
                    return;

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = (lines[i] ?? "").Trim();
                    // Lines are trimmed, and blank lines are skipped along with anything starting
                    // with "S1MENU_". A favourite name beginning with that prefix would be skipped
                    // the same way.
                    if (line.Length == 0 || line.StartsWith("S1MENU_", StringComparison.OrdinalIgnoreCase))
                        continue;

                    worldEditFavouriteMeshNames.Add(line);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("World Edit favourites load error: " + ex.Message);
            }
        }

        /// <summary>
        /// File path passed with the GLOBAL.WorldEditBuild section by SaveWorldEditBuild and
        /// LoadWorldEditBuild.
        /// </summary>
        private string WorldEditSavePath => Path.Combine(MelonEnvironment.UserDataDirectory, "UglyMenu_WorldEditBuild.txt");
        /// <summary>
        /// File path passed with the GLOBAL.WorldEditDeletedModels section by the deleted-model
        /// save and load.
        /// </summary>
        private string WorldEditDeletedModelsPath => Path.Combine(MelonEnvironment.UserDataDirectory, "UglyMenu_WorldEditDeletedModels.txt");

        /// <summary>
        /// Uses the favourites format, with a header followed by one path per line, but sorts with
        /// ordinal comparison so paths differing only in case stay distinct. Returns true only when
        /// the write finishes without throwing.
        /// </summary>
        private bool SaveWorldEditDeletedModels()
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("S1MENU_WORLD_EDIT_DELETED_MODELS_V1");

                List<string> sorted = new List<string>(worldEditDeletedScenePaths);
                sorted.Sort(StringComparer.Ordinal);
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Null or blank paths are dropped. CR and LF are removed so one path cannot
                    // split into two lines and be read back as two entries.
                    string path = (sorted[i] ?? "").Trim();
                    if (path.Length > 0)
                        lines.Add(path.Replace("\r", "").Replace("\n", ""));
                }

                UglyMenuUnifiedSaveStore.WriteLines("GLOBAL.WorldEditDeletedModels", lines.ToArray(), WorldEditDeletedModelsPath);
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("World Edit deleted-model save error: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Resets the path set, the dirty flag and the incremental apply state before reading.
        /// After this call, in-memory state reflects only what the store returns.
        /// </summary>
        private void LoadWorldEditDeletedModels()
        {
            worldEditDeletedScenePaths.Clear();
            worldEditDeletedModelsDirty = false;
            // A queue built from the previous path set would otherwise keep hiding objects that
            // are no longer listed.
            ResetWorldEditDeletedApplyRuntime();

            try
            {
                string[] unifiedLines = UglyMenuUnifiedSaveStore.ReadLines("GLOBAL.WorldEditDeletedModels", WorldEditDeletedModelsPath);
                for (int i = 0; i < unifiedLines.Length; i++)
                {
                    string path = (unifiedLines[i] ?? "").Trim();
                    // Mirrors the save format: trimmed, with blank lines and the "S1MENU_" header
                    // skipped.
                    if (path.Length == 0 || path.StartsWith("S1MENU_", StringComparison.OrdinalIgnoreCase))
                        continue;

                    worldEditDeletedScenePaths.Add(path);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("World Edit deleted-model load error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears all runtime state of the incremental apply: the queue, the retry counts, the
        /// scope, the cached roots and the timer. Setting the ready flag to false makes the next
        /// ApplyWorldEditDeletedModels call in a ready world rebuild the queue from
        /// worldEditDeletedScenePaths.
        /// </summary>
        private void ResetWorldEditDeletedApplyRuntime()
        {
            worldEditDeletedSceneApplyQueue.Clear();
            worldEditDeletedSceneApplyRetries.Clear();
            worldEditDeletedSceneApplyScope = "";
            worldEditDeletedSceneApplyWorldReady = false;
            worldEditDeletedSceneApplyMapRoot = null;
            worldEditDeletedSceneApplyBusinessesRoot = null;
            nextWorldEditDeletedSceneApply = 0f;
        }

        /// <summary>
        /// Returns a string identifying the loaded save, which is the LoadManager's
        /// LoadedGameFolderPath when it is non-blank. ApplyWorldEditDeletedModels compares this
        /// scope case-insensitively to notice that a different save is now loaded.
        /// </summary>
        private string GetWorldEditDeletedApplyScope()
        {
            try
            {
                LoadManager loadManager = GetFurnitureLoadManager();
                if (loadManager != null)
                {
                    string loaded = loadManager.LoadedGameFolderPath ?? "";
                    if (!string.IsNullOrWhiteSpace(loaded))
                        return loaded;
                }
            }
            catch { }

            // Fallback is intentional: even if LoadManager has not assigned the folder yet,
            // the queued hides only run once the gameplay world is ready.
            return "GAMEPLAY_WORLD";
        }

        private void QueueWorldEditDeletedModelsForApply(string scope)
        {
            worldEditDeletedSceneApplyQueue.Clear();
            worldEditDeletedSceneApplyRetries.Clear();
            worldEditDeletedSceneApplyMapRoot = null;
            worldEditDeletedSceneApplyBusinessesRoot = null;
            // A null scope is stored as the same "GAMEPLAY_WORLD" value the scope getter falls
            // back to.
            worldEditDeletedSceneApplyScope = scope ?? "GAMEPLAY_WORLD";
            worldEditDeletedSceneApplyWorldReady = true;

            // Deliberately do NOT reset worldEditDeletedScenePaths here.
            // Deleted paths must remain active for the whole session.
            foreach (string path in worldEditDeletedScenePaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                worldEditDeletedSceneApplyQueue.Enqueue(path);
                worldEditDeletedSceneApplyRetries[path] = 0;
            }

            // The first hide waits 0.75 seconds of unscaled time, so game time scale or pausing
            // does not stretch the delay.
            nextWorldEditDeletedSceneApply = Time.unscaledTime + 0.75f;
        }

        private GameObject FindWorldEditDeletedSceneObjectFast(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // World Edit deleted-object paths are saved in a cheap transform-path format.
            // Resolve them from known roots instead of scanning transforms.
            // Example: Map/Skatepark_XXXXXXXX/Sk8_Ramp_01
            try
            {
                if (path.StartsWith("Map/", StringComparison.Ordinal))
                {
                    // The root is cached until ResetWorldEditDeletedApplyRuntime or a requeue
                    // clears it. A root that is not found yet stays null and is searched for again
                    // on the next call.
                    if (worldEditDeletedSceneApplyMapRoot == null)
                        worldEditDeletedSceneApplyMapRoot = GameObject.Find("Map");

                    if (worldEditDeletedSceneApplyMapRoot == null)
                        return null;

                    // Transform.Find with a slash-separated path walks the hierarchy below the
                    // root and, unlike GameObject.Find, also returns inactive children.
                    Transform child = worldEditDeletedSceneApplyMapRoot.transform.Find(path.Substring("Map/".Length));
                    return child == null ? null : child.gameObject;
                }

                if (path.StartsWith("@Businesses/", StringComparison.Ordinal))
                {
                    if (worldEditDeletedSceneApplyBusinessesRoot == null)
                        worldEditDeletedSceneApplyBusinessesRoot = GameObject.Find("@Businesses");

                    if (worldEditDeletedSceneApplyBusinessesRoot == null)
                        return null;

                    Transform child = worldEditDeletedSceneApplyBusinessesRoot.transform.Find(path.Substring("@Businesses/".Length));
                    return child == null ? null : child.gameObject;
                }

                return GameObject.Find(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Designed to be polled repeatedly, and each call does at most one lookup. With no deleted
        /// paths, any leftover queue is cleared. Outside the gameplay world, the runtime is reset.
        /// The first ready call, or a call after the scope changes, rebuilds the queue. Later calls
        /// dequeue one path once the timer allows and deactivate the object it resolves to.
        /// </summary>
        private void ApplyWorldEditDeletedModels()
        {
            if (worldEditDeletedScenePaths.Count == 0)
            {
                if (worldEditDeletedSceneApplyQueue.Count > 0)
                    ResetWorldEditDeletedApplyRuntime();
                return;
            }

            bool worldReady = IsGameplayWorldReady();
            if (!worldReady)
            {
                // This is the key safety gate: no queue work while the player is on title/menu/load screens.
                if (worldEditDeletedSceneApplyWorldReady)
                    ResetWorldEditDeletedApplyRuntime();
                return;
            }

            // Once the queue has drained, this returns before the scope is checked. A change of
            // loaded save is therefore noticed only after the world leaves the ready state and the
            // runtime is reset.
            if (worldEditDeletedSceneApplyWorldReady && worldEditDeletedSceneApplyQueue.Count == 0)
                return;

            string scope = GetWorldEditDeletedApplyScope();
            if (!worldEditDeletedSceneApplyWorldReady ||
                !string.Equals(worldEditDeletedSceneApplyScope, scope, StringComparison.OrdinalIgnoreCase))
            {
                QueueWorldEditDeletedModelsForApply(scope);
            }

            // The queue can still be empty here when every stored path was blank.
            if (worldEditDeletedSceneApplyQueue.Count == 0)
                return;

            float now = Time.unscaledTime;
            if (now < nextWorldEditDeletedSceneApply)
                return;

            // Apply one queued model per pass instead of one giant load-time hide pass.
            string path = worldEditDeletedSceneApplyQueue.Dequeue();
            // A path is dropped if undo removed it from the deleted set after it was queued.
            if (string.IsNullOrWhiteSpace(path) || !worldEditDeletedScenePaths.Contains(path))
                return;

            GameObject target = FindWorldEditDeletedSceneObjectFast(path);
            if (target == null)
            {
                // Counts consecutive misses per path. The first miss makes the count 1 and
                // requeues the path with a 0.10 second delay. The sixth miss reaches 6, fails the
                // check and drops the path from this queue. That gives six lookups and five
                // requeues, and the path stays in the deleted set for the next rebuild.
                int retries = 0;
                worldEditDeletedSceneApplyRetries.TryGetValue(path, out retries);
                retries++;

                // Common startup case: the saved paths exist before map objects are ready.
                // Retry quickly a few times, then abandon that one entry. Never perform a broad scene scan.
                if (retries < 6)
                {
                    worldEditDeletedSceneApplyRetries[path] = retries;
                    worldEditDeletedSceneApplyQueue.Enqueue(path);
                    nextWorldEditDeletedSceneApply = now + 0.10f;
                }
                else
                {
                    worldEditDeletedSceneApplyRetries.Remove(path);
                }

                return;
            }

            // After a successful lookup nextWorldEditDeletedSceneApply is left unchanged, so the
            // following call may hide the next path right away.
            worldEditDeletedSceneApplyRetries.Remove(path);

            // A saved path that now resolves to a protected root is not hidden, but it stays in
            // the deleted set.
            if (WorldEditModelUtility.IsProtectedWorldEditDeleteRoot(target))
                return;

            try { target.SetActive(false); } catch { }
        }

        /// <summary>
        /// Matches the target against placed World Edit objects, either the placed root itself or a
        /// descendant of it. Items already pending deletion are skipped. A match is only
        /// deactivated and marked pending. SaveWorldEditBuild leaves pending items out when
        /// worldEditCommitPendingDeletesWrite is set, and undo reactivates them.
        /// </summary>
        private bool TryDeletePlacedWorldEditObject(GameObject target)
        {
            if (target == null)
                return false;

            // Walking backwards checks the most recently placed items first, so with nested placed
            // objects the later one is matched.
            for (int i = worldEditPlaced.Count - 1; i >= 0; i--)
            {
                WorldEditPlacedObject item = worldEditPlaced[i];
                if (item == null || item.Object == null || worldEditPendingDeleteItems.Contains(item))
                    continue;

                bool matches = item.Object == target;
                if (!matches)
                {
                    try
                    {
                        Transform t = target.transform;
                        Transform root = item.Object.transform;
                        // The parent walk is capped at 32 steps, so a target nested deeper than
                        // that below the placed root is not matched.
                        int guard = 0;
                        while (!matches && t != null && guard++ < 32)
                        {
                            if (t == root)
                            {
                                matches = true;
                                break;
                            }
                            t = t.parent;
                        }
                    }
                    catch { }
                }

                if (!matches)
                    continue;

                // Adding to the pending set both hides the item from later matching and lets undo
                // find it again.
                worldEditPendingDeleteItems.Add(item);
                try { item.Object.SetActive(false); } catch { }

                // The studio selection is cleared so the editor does not keep working on a hidden
                // object.
                if (item == worldEditStudioSelected)
                    worldEditStudioSelected = null;

                worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
                {
                    Kind = WorldEditDeleteUndoKind.LegacyPlacedObject,
                    Object = item.Object,
                    LegacyItem = item,
                    Label = item.MeshName ?? "World Edit object"
                });

                QueueWorldEditStudioNavRebuild();
                status = "Deleted placed World Edit object. Save the game to commit, or Undo Delete.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles one delete click on the model under the player's view, trying deletion kinds
        /// from most specific to least. For a plain scene object it records the resolved path in
        /// worldEditDeletedScenePaths and sets the dirty flag. Writing the set to the store is left
        /// to SaveWorldEditDeletedModels.
        /// </summary>
        private void DeleteWorldEditLookTarget()
        {
            if (!WorldEditModelUtility.TryGetLookedAtIndividualModel(out GameObject target, out GameObject rawTarget, out string reason, out string safePath) || target == null)
            {
                status = $"Delete Click: no model found ({reason}).";
                LogNativeWorldEditAction("DELETE_CLICK_MISS", "reason=" + reason);
                return;
            }

            if (TryDeletePlacedWorldEditObject(target))
                return;

            // Both the resolved model and the raw hit object are offered, because either may be
            // the native placed root.
            if (TryDeleteNativeWorldPlacedObject(target) || TryDeleteNativeWorldPlacedObject(rawTarget))
                return;

            // The protected check runs only after the placed-object checks, so objects the mod
            // placed can be deleted even when they would count as protected.
            if (WorldEditModelUtility.IsProtectedWorldEditDeleteRoot(target))
            {
                status = "Delete Click blocked: protected/large world root.";
                LogNativeWorldEditAction("DELETE_CLICK_BLOCKED", "path=" + WorldEditModelUtility.GetWorldEditSafePath(target));
                return;
            }

            // Falls back to computing the path when the look-at helper returned none.
            if (string.IsNullOrEmpty(safePath))
                safePath = WorldEditModelUtility.GetWorldEditSafePath(target);

            if (string.IsNullOrEmpty(safePath))
            {
                status = "Delete Click: could not identify model path.";
                return;
            }

            // These two fields back the fallback branch of UndoLastWorldEditDelete, which is used
            // once the undo stack is empty.
            worldEditLastDeletedSceneObject = target;
            worldEditLastDeletedScenePath = safePath;
            worldEditDeletedScenePaths.Add(safePath);
            worldEditDeletedModelsDirty = true;

            string name = "model";
            // Reading the name is guarded, so a failure leaves the "model" default.
            try { name = target.name; } catch { }

            try { target.SetActive(false); }
            catch { }

            // ScenePath keeps the path so undo can remove it from the deleted set and find the
            // object again if the reference is lost.
            worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
            {
                Kind = WorldEditDeleteUndoKind.SceneObject,
                Object = target,
                ScenePath = safePath ?? "",
                Label = name ?? "world model"
            });

            status = $"Deleted world model: {name}. Save the game to commit, or Undo Delete.";
            LogNativeWorldEditAction("DELETE_CLICK_SUCCESS", "name=" + name + " path=" + safePath + " pendingSave=true");
        }

        /// <summary>
        /// Pops entries from the top of the stack until one restores something. Native and legacy
        /// entries whose objects are no longer pending are discarded and the loop moves to the next
        /// older entry. A scene entry always ends the loop. When the stack runs out, the
        /// last-deleted fields are used as a fallback.
        /// </summary>
        private void UndoLastWorldEditDelete()
        {
            while (worldEditDeleteUndoStack.Count > 0)
            {
                int index = worldEditDeleteUndoStack.Count - 1;
                WorldEditDeleteUndoEntry entry = worldEditDeleteUndoStack[index];
                worldEditDeleteUndoStack.RemoveAt(index);

                if (entry == null)
                    continue;

                if (entry.Kind == WorldEditDeleteUndoKind.NativePlacedObject)
                {
                    GameObject nativeRoot = entry.Object;
                    // Remove fails when the root is no longer in the pending set, and then the
                    // entry is skipped as already resolved.
                    if (nativeRoot != null && nativeWorldPendingDeleteRoots.Remove(nativeRoot))
                    {
                        try { nativeRoot.SetActive(true); } catch { }
                        status = "Restored deleted native World Edit furniture: " + (entry.Label ?? "model") + ".";
                        LogNativeWorldEditAction("DELETE_UNDO_NATIVE_PLACED", "name=" + entry.Label);
                        return;
                    }

                    continue;
                }

                if (entry.Kind == WorldEditDeleteUndoKind.LegacyPlacedObject)
                {
                    WorldEditPlacedObject undoItem = entry.LegacyItem;
                    // Same pattern for legacy items: the entry restores only while the item is
                    // still pending deletion.
                    if (undoItem != null && worldEditPendingDeleteItems.Remove(undoItem))
                    {
                        if (undoItem.Object != null)
                        {
                            try { undoItem.Object.SetActive(true); } catch { }
                        }

                        QueueWorldEditStudioNavRebuild();
                        status = "Restored deleted World Edit furniture: " + (entry.Label ?? "object") + ".";
                        return;
                    }

                    continue;
                }

                if (entry.Kind == WorldEditDeleteUndoKind.SceneObject)
                {
                    string undoPath = entry.ScenePath ?? "";
                    if (!string.IsNullOrWhiteSpace(undoPath))
                    {
                        worldEditDeletedScenePaths.Remove(undoPath);
                        worldEditDeletedModelsDirty = true;
                        // Resetting the runtime makes the next apply pass requeue the remaining
                        // paths from scratch, without the restored one.
                        ResetWorldEditDeletedApplyRuntime();
                    }

                    GameObject undoObject = entry.Object;
                    // A stored reference that is null or destroyed falls back to a lookup by saved
                    // path.
                    if (undoObject == null && !string.IsNullOrWhiteSpace(undoPath))
                        undoObject = FindWorldEditDeletedSceneObjectFast(undoPath);

                    if (undoObject != null)
                    {
                        try { undoObject.SetActive(true); }
                        catch { }
                    }

                    // The last-deleted fields are cleared so the fallback branch cannot restore
                    // the same object a second time.
                    worldEditLastDeletedSceneObject = null;
                    worldEditLastDeletedScenePath = "";
                    status = "Restored deleted native furniture/world model: " + (entry.Label ?? "model") + ".";
                    LogNativeWorldEditAction("DELETE_UNDO_SCENE", "path=" + undoPath + " pendingSave=true");
                    return;
                }
            }

            // Fallback for when the stack is empty but a scene delete is still remembered in the
            // last-deleted fields.
            if (worldEditLastDeletedSceneObject != null || !string.IsNullOrEmpty(worldEditLastDeletedScenePath))
            {
                string path = worldEditLastDeletedScenePath ?? "";
                if (!string.IsNullOrEmpty(path))
                {
                    worldEditDeletedScenePaths.Remove(path);
                    worldEditDeletedModelsDirty = true;
                    ResetWorldEditDeletedApplyRuntime();
                }

                if (worldEditLastDeletedSceneObject != null)
                {
                    try { worldEditLastDeletedSceneObject.SetActive(true); }
                    catch { }
                }

                worldEditLastDeletedSceneObject = null;
                worldEditLastDeletedScenePath = "";
                status = "Restored last deleted native furniture/world model.";
                return;
            }

            status = "No World Edit deletion to undo this session.";
        }

        /// <summary>
        /// Reactivates every deleted scene object that can still be resolved, then empties the path
        /// set and marks it dirty so the next save writes an empty list. Only scene-object undo
        /// entries are removed; native and legacy entries stay on the stack.
        /// </summary>
        private void ClearWorldEditDeletedModels()
        {
            // Immediate restore fallback for the current session.
            List<string> paths = new List<string>(worldEditDeletedScenePaths);
            for (int i = 0; i < paths.Count; i++)
            {
                string path = paths[i];
                // Blank paths are skipped, and paths whose objects cannot be found are simply
                // cleared from the set.
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                GameObject target = FindWorldEditDeletedSceneObjectFast(path);
                if (target != null)
                {
                    try { target.SetActive(true); }
                    catch { }
                }
            }

            // The path set is cleared after the restore loop, which works from a copy taken before
            // any changes.
            worldEditDeletedScenePaths.Clear();
            worldEditDeletedModelsDirty = true;
            ResetWorldEditDeletedApplyRuntime();
            worldEditLastDeletedSceneObject = null;
            worldEditLastDeletedScenePath = "";

            // Remove now-stale in-memory scene undo entries for restored models.
            for (int i = worldEditDeleteUndoStack.Count - 1; i >= 0; i--)
            {
                WorldEditDeleteUndoEntry entry = worldEditDeleteUndoStack[i];
                if (entry != null && entry.Kind == WorldEditDeleteUndoKind.SceneObject)
                    worldEditDeleteUndoStack.RemoveAt(i);
            }

            status = "Restored deleted native world models. Save the game to commit the restore.";
            LogNativeWorldEditAction("DELETE_RESTORE_ALL", "pendingSave=true");
        }

        /// <summary>
        /// Polled input handling for delete-click mode. The mode switches itself off outside the
        /// gameplay world, and clicks are ignored while the menu is open. Right click is checked
        /// first, so a frame with both buttons pressed only exits the mode.
        /// </summary>
        private void UpdateWorldEditDeleteClick()
        {
            if (!worldEditDeleteClickMode)
                return;

            if (!IsGameplayWorldReady())
            {
                worldEditDeleteClickMode = false;
                return;
            }

            if (menuOpen)
                return;

            if (Input.GetMouseButtonDown(1))
            {
                worldEditDeleteClickMode = false;
                status = "Delete Click stopped.";
                LogNativeWorldEditAction("DELETE_CLICK_MODE", "enabled=False rightClick=True");
                return;
            }

            if (Input.GetMouseButtonDown(0))
                DeleteWorldEditLookTarget();
        }

        /// <summary>
        /// Immediate-mode GUI drawing, so in Unity it only works when called during OnGUI. It draws
        /// a fixed 430 by 112 panel near the top-left corner and builds fresh label styles on every
        /// call.
        /// </summary>
        private void DrawWorldEditDeleteGuide()
        {
            Rect panel = new Rect(18f, 18f, 430f, 112f);
            DrawFilledRect(panel, new Color(0.08f, 0.03f, 0.03f, 0.90f));

            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontSize = 16;
            title.richText = true;
            title.normal.textColor = Color.white;
            GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 24f), "<b>WORLD EDIT - DELETE CLICK</b>", title);

            GUIStyle body = new GUIStyle(GUI.skin.label);
            body.fontSize = 13;
            body.normal.textColor = Color.white;
            GUI.Label(new Rect(panel.x + 14f, panel.y + 42f, panel.width - 28f, 22f), "Aim at an individual model and Left Click to delete it.", body);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 66f, panel.width - 28f, 22f), "Right Click = exit   |   Protected map/region/building roots are blocked.", body);
        }
        /// <summary>
        /// Rebuilds the whole build section from worldEditPlaced, one pipe-separated line per saved
        /// object. The success flag is cleared first and set only after WriteLines returns. Null or
        /// destroyed objects are skipped, and so are studio scene objects. Pending deletes are
        /// skipped only while worldEditCommitPendingDeletesWrite is set.
        /// </summary>
        private void SaveWorldEditBuild()
        {
            worldEditLastBuildSaveSucceeded = false;

            try
            {
                List<string> lines = new List<string>();
                for (int i = 0; i < worldEditPlaced.Count; i++)
                {
                    WorldEditPlacedObject item = worldEditPlaced[i];
                    if (item == null || item.Object == null)
                        continue;
                    if (worldEditCommitPendingDeletesWrite && worldEditPendingDeleteItems.Contains(item))
                        continue;
                    if (item.StudioSceneObject)
                        continue;

                    // Position and Euler rotation are read in world space and scale as local
                    // scale. LoadWorldEditBuild writes them back to the same properties.
                    Transform tr = item.Object.transform;
                    Vector3 p = tr.position;
                    Vector3 r = tr.eulerAngles;
                    Vector3 s = tr.localScale;
                    // Numbers use the invariant culture so the decimal separator is always '.',
                    // whatever the player's locale, and never clashes with the '|' separator.
                    string px = p.x.ToString(CultureInfo.InvariantCulture);
                    string py = p.y.ToString(CultureInfo.InvariantCulture);
                    string pz = p.z.ToString(CultureInfo.InvariantCulture);
                    string rx = r.x.ToString(CultureInfo.InvariantCulture);
                    string ry = r.y.ToString(CultureInfo.InvariantCulture);
                    string rz = r.z.ToString(CultureInfo.InvariantCulture);
                    string sx = s.x.ToString(CultureInfo.InvariantCulture);
                    string sy = s.y.ToString(CultureInfo.InvariantCulture);
                    string sz = s.z.ToString(CultureInfo.InvariantCulture);
                    if (item.StudioPrimitive)
                    {
                        Color c = item.StudioColor;
                        // Eighteen fields: 0 "STUDIO", 1 shape, 2 to 4 position, 5 to 7 rotation,
                        // 8 to 10 scale, 11 to 13 colour, 14 opacity, 15 material, 16 tiling, 17
                        // collision flag. The '|' character is stripped from the shape and
                        // material names so the field count stays fixed.
                        lines.Add("STUDIO|" + (item.StudioShape ?? "Block").Replace("|", "") + "|" +
                            px + "|" + py + "|" + pz + "|" + rx + "|" + ry + "|" + rz + "|" +
                            sx + "|" + sy + "|" + sz + "|" +
                            c.r.ToString(CultureInfo.InvariantCulture) + "|" +
                            c.g.ToString(CultureInfo.InvariantCulture) + "|" +
                            c.b.ToString(CultureInfo.InvariantCulture) + "|" +
                            item.StudioOpacity.ToString(CultureInfo.InvariantCulture) + "|" +
                            (item.StudioMaterialName ?? "Solid").Replace("|", "") + "|" +
                            item.StudioTextureTiling.ToString(CultureInfo.InvariantCulture) + "|" +
                            (item.StudioCollision ? "1" : "0"));
                        continue;
                    }

                    // A non-primitive item without a mesh name has nothing to rebuild from, so it
                    // is not written.
                    if (string.IsNullOrEmpty(item.MeshName))
                        continue;

                    // Ten fields: 0 mesh name with '|' removed, 1 to 3 position, 4 to 6 rotation,
                    // 7 to 9 scale.
                    lines.Add(item.MeshName.Replace("|", "") + "|" +
                              px + "|" + py + "|" + pz + "|" +
                              rx + "|" + ry + "|" + rz + "|" +
                              sx + "|" + sy + "|" + sz);
                }

                UglyMenuUnifiedSaveStore.WriteLines("GLOBAL.WorldEditBuild", lines.ToArray(), WorldEditSavePath);
                worldEditLastBuildSaveSucceeded = true;
            }
            catch (Exception ex)
            {
                worldEditLastBuildSaveSucceeded = false;
                // On failure nothing is reported as saved, and the message goes to the status line
                // rather than the log.
                status = "World Edit save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Parses with the invariant culture, matching the save format, so "1.5" reads as 1.5 even
        /// where the locale uses a comma.
        /// </summary>
        private bool TryParseWorldEditFloat(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first registry entry with the name, or
        /// null if none matches.
        /// </summary>
        private WorldEditMeshEntry FindWorldEditEntry(string meshName)
        {
            for (int i = 0; i < worldEditRegistry.Count; i++)
            {
                WorldEditMeshEntry entry = worldEditRegistry[i];
                if (entry != null && string.Equals(entry.Name, meshName, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Destroys every placed object, walking backwards. Studio scene objects are restored to
        /// their original state instead of being destroyed, and other objects have their runtime
        /// material destroyed first. The list is emptied afterwards. With saveAfter true, the build
        /// is saved from the now-empty list and so written with zero lines.
        /// </summary>
        private void ClearWorldEditPlacedObjects(bool saveAfter)
        {
            for (int i = worldEditPlaced.Count - 1; i >= 0; i--)
            {
                WorldEditPlacedObject item = worldEditPlaced[i];
                if (item != null && item.Object != null)
                {
                    if (item.StudioSceneObject)
                        RestoreWorldEditStudioSceneOriginal(item);
                    else
                    {
                        if (item.StudioRuntimeMaterial != null)
                        {
                            try { UnityEngine.Object.Destroy(item.StudioRuntimeMaterial); }
                            catch { }
                        }

                        try { UnityEngine.Object.Destroy(item.Object); }
                        catch { }
                    }
                }
            }

            worldEditPlaced.Clear();
            worldEditStudioSelected = null;
            // The navigation rebuild is queued because the objects it was built around are gone.
            QueueWorldEditStudioNavRebuild();
            if (saveAfter)
                SaveWorldEditBuild();
        }

        private void LoadWorldEditBuild()
        {
            // The registry is refreshed first so FindWorldEditEntry resolves names against the
            // meshes loaded now.
            RefreshWorldEditRegistry(true);

            // The build lives in the unified store's GLOBAL.WorldEditBuild section; the store
            // imports the older separate file on first read.
            string[] lines = UglyMenuUnifiedSaveStore.ReadLines("GLOBAL.WorldEditBuild", WorldEditSavePath);
            // With nothing saved, this returns before clearing, so the current placed objects stay
            // in the scene.
            if (lines.Length == 0)
            {
                status = "No saved World Edit build yet.";
                return;
            }

            try
            {
                // Pass false so clearing does not save first; a save here would overwrite the
                // build with an empty list just before it is read.
                ClearWorldEditPlacedObjects(false);

                // spawned counts primitives and meshes together; missing counts only mesh lines
                // whose name has no registry entry.
                int spawned = 0;
                int missing = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = (lines[i] ?? "").Split('|');
                    // A STUDIO line needs at least 18 fields. If any of its numbers fails to
                    // parse, it falls through to the 10-field check and is dropped there, since it
                    // has more than 10 fields.
                    if (parts.Length >= 18 && string.Equals(parts[0], "STUDIO", StringComparison.OrdinalIgnoreCase))
                    {
                        float spx, spy, spz, sr, sg, sb, sox, soy, soz, scx, scy, scz, sop, stx;
                        // The parse order follows the save layout: sox, soy and soz receive the
                        // rotation fields 5 to 7, scx, scy and scz the scale fields 8 to 10, and
                        // sr, sg and sb the colour fields 11 to 13.
                        if (TryParseWorldEditFloat(parts[2], out spx) && TryParseWorldEditFloat(parts[3], out spy) && TryParseWorldEditFloat(parts[4], out spz) &&
                            TryParseWorldEditFloat(parts[5], out sox) && TryParseWorldEditFloat(parts[6], out soy) && TryParseWorldEditFloat(parts[7], out soz) &&
                            TryParseWorldEditFloat(parts[8], out scx) && TryParseWorldEditFloat(parts[9], out scy) && TryParseWorldEditFloat(parts[10], out scz) &&
                            TryParseWorldEditFloat(parts[11], out sr) && TryParseWorldEditFloat(parts[12], out sg) && TryParseWorldEditFloat(parts[13], out sb) &&
                            TryParseWorldEditFloat(parts[14], out sop) && TryParseWorldEditFloat(parts[16], out stx))
                        {
                            GameObject studioPrefab = CreateWorldEditStudioPrimitiveObject(parts[1]);
                            // If the shape cannot be created, the line is skipped without being
                            // counted as missing.
                            if (studioPrefab != null)
                            {
                                studioPrefab.transform.position = new Vector3(spx, spy, spz);
                                studioPrefab.transform.rotation = Quaternion.Euler(sox, soy, soz);
                                studioPrefab.transform.localScale = new Vector3(scx, scy, scz);
                                AttachWorldEditStudioToNavigationRoot(studioPrefab);

                                // Alpha is fixed at 1 because opacity is kept separately and
                                // clamped to 0..1. Tiling has a floor of 0.05, so a saved 0 loads
                                // as 0.05. An empty material name becomes "Solid", and any
                                // collision value other than "0" turns collision on.
                                WorldEditPlacedObject studioItem = new WorldEditPlacedObject
                                {
                                    Object = studioPrefab,
                                    StudioPrimitive = true,
                                    StudioShape = parts[1],
                                    StudioColor = new Color(sr, sg, sb, 1f),
                                StudioOpacity = Mathf.Clamp01(sop),
                                StudioMaterialName = string.IsNullOrEmpty(parts[15]) ? "Solid" : parts[15],
                                StudioTextureTiling = Mathf.Max(0.05f, stx),
                                StudioCollision = parts[17] != "0"
                                };
                                worldEditPlaced.Add(studioItem);
                                // Appearance and collision are applied only after the item has all
                                // of its fields set.
                                ApplyWorldEditStudioAppearance(studioItem, true);
                                ApplyWorldEditStudioCollision(studioItem);
                                QueueWorldEditStudioNavRebuild();
                                spawned++;
                            }

                            continue;
                        }
                    }
                    // A mesh line must have exactly 10 fields. Names had '|' removed on save, so a
                    // different count means the line is malformed or a STUDIO line that failed to
                    // parse.
                    if (parts.Length != 10)
                        continue;

                    WorldEditMeshEntry entry = FindWorldEditEntry(parts[0]);
                    if (entry == null)
                    {
                        missing++;
                        continue;
                    }

                    float px;
                    float py;
                    float pz;
                    float rx;
                    float ry;
                    float rz;
                    float sx;
                    float sy;
                    float sz;
                    if (!TryParseWorldEditFloat(parts[1], out px) ||
                        !TryParseWorldEditFloat(parts[2], out py) ||
                        !TryParseWorldEditFloat(parts[3], out pz) ||
                        !TryParseWorldEditFloat(parts[4], out rx) ||
                        !TryParseWorldEditFloat(parts[5], out ry) ||
                        !TryParseWorldEditFloat(parts[6], out rz) ||
                        !TryParseWorldEditFloat(parts[7], out sx) ||
                        !TryParseWorldEditFloat(parts[8], out sy) ||
                        !TryParseWorldEditFloat(parts[9], out sz))
                    {
                        // A line with an unparsable number is skipped silently and is not counted
                        // in missing.
                        continue;
                    }

                    GameObject obj = CreateWorldEditMeshObject(entry, "UglyMenu_WorldEdit_" + entry.Name, false);
                    if (obj == null)
                        continue;

                    obj.transform.position = new Vector3(px, py, pz);
                    obj.transform.rotation = Quaternion.Euler(rx, ry, rz);
                    obj.transform.localScale = new Vector3(sx, sy, sz);

                    TryAddWorldEditNpcObstacle(obj, entry);

                    worldEditPlaced.Add(new WorldEditPlacedObject
                    {
                        Object = obj,
                        MeshName = entry.Name
                    });
                    spawned++;
                }

                // For example, three pieces spawned and one unknown mesh give "World Edit loaded 3
                // pieces (1 meshes not currently loaded)."
                status = "World Edit loaded " + spawned + " pieces" + (missing > 0 ? " (" + missing + " meshes not currently loaded)" : "") + ".";
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the pieces spawned so far in the scene and
                // in worldEditPlaced.
                status = "World Edit load failed: " + ex.Message;
            }
        }
    }
}
