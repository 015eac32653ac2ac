/*
 * Persists world-edit placed models per save and commits or rolls back soft deletes around the
 * game's own save. UpdateNativeWorldModelPersistence is polled and drives the rest. It watches the
 * load manager's save folder and a save identity, and clears the old save's runtime state whenever
 * either changes. After a load it queues the placements stored in a text file and restores them
 * one per tick through the normal ghost-and-place path. When the save manager's IsSaving flag
 * drops from true to false, it writes the placement file and then finalizes each kind of pending
 * delete only if that kind's own store was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using Il2CppFishNet;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Entity;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.ItemViewer;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.UI.Stations.Drying;
using Il2CppScheduleOne.UI.Variables;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Permanently removes one soft-deleted placed root. It is unlinked from every tracking
        /// list before it is destroyed, so nothing left behind can point at a destroyed object;
        /// null entries found along the way are pruned too.
        /// </summary>
        private void FinalizeNativeWorldPendingDelete(GameObject root)
        {
            if (root == null) return;
            nativeWorldPendingDeleteRoots.Remove(root);
            // Walks backwards so RemoveAt does not skip the element that shifts into the freed
            // slot.
            for (int i = nativeWorldPlacedThisSession.Count - 1; i >= 0; i--)
            {
                if (nativeWorldPlacedThisSession[i] == null || nativeWorldPlacedThisSession[i] == root)
                    nativeWorldPlacedThisSession.RemoveAt(i);
            }
            RemoveNativeWorldPlacedRecord(root);
            try
            {
                // Includes inactive children because the root was deactivated when it was
                // soft-deleted, and a search of active children would find no mesh at all.
                MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
                if (filters != null)
                {
                    for (int mf = 0; mf < filters.Length; mf++)
                    {
                        Mesh generatedMesh = filters[mf] == null ? null : filters[mf].sharedMesh;
                        if (generatedMesh == null) continue;
                        string meshName = "";
                        // A name that cannot be read stays empty and fails the prefix test, so the
                        // mesh is left alone.
                        try { meshName = generatedMesh.name ?? ""; } catch { }
                        // Only meshes with this prefix are destroyed; any other mesh is a shared
                        // asset, and destroying it would blank every renderer that uses it.
                        if (!meshName.StartsWith("UglyMenu_StaticExtract_", StringComparison.Ordinal)) continue;
                        try { UnityEngine.Object.Destroy(generatedMesh); }
                        catch { }
                    }
                }
            }
            catch { }
            // Drops the draw parts of this root, plus any whose part or root is already gone.
            for (int sp = nativeWorldPlacedStaticDrawParts.Count - 1; sp >= 0; sp--)
            {
                NativeWorldPlacedStaticDrawPart part = nativeWorldPlacedStaticDrawParts[sp];
                if (part == null || part.PlacedRoot == null || part.PlacedRoot == root)
                    nativeWorldPlacedStaticDrawParts.RemoveAt(sp);
            }
            for (int i = nativeWorldFunctionalBindings.Count - 1; i >= 0; i--)
            {
                NativeWorldFunctionalBinding binding = nativeWorldFunctionalBindings[i];
                // Each binding is unregistered before it leaves the list, so no registration
                // outlives its list entry.
                if (binding != null && binding.Root == root)
                {
                    UnregisterNativeWorldFunctionalBinding(binding);
                    nativeWorldFunctionalBindings.RemoveAt(i);
                }
            }
            // Undo entries are dropped first, so an Undo Delete cannot try to reactivate the
            // object after it is destroyed.
            RemoveWorldEditUndoEntriesForObject(root);
            try { UnityEngine.Object.Destroy(root); } catch { }
        }

        /// <summary>
        /// Three separate stores take part: the native placement file (the parameter), the legacy
        /// build written by SaveWorldEditBuild, and the deleted scene-model list. Each kind of
        /// pending delete is committed only when its own store saved; otherwise it stays hidden,
        /// pending and undoable.
        /// </summary>
        private void FinalizeWorldEditPendingDeletesAfterGameSave(bool nativePlacementSaveSucceeded)
        {
            if (nativePlacementSaveSucceeded && nativeWorldPendingDeleteRoots.Count > 0)
            {
                // Iterates over a copy because FinalizeNativeWorldPendingDelete removes each root
                // from the pending set.
                List<GameObject> pendingRoots = new List<GameObject>(nativeWorldPendingDeleteRoots);
                for (int i = 0; i < pendingRoots.Count; i++)
                    FinalizeNativeWorldPendingDelete(pendingRoots[i]);
            }

            bool nativeBuildSaveSucceeded = true;
            if (worldEditPendingDeleteItems.Count > 0)
            {
                // The commit flag is true only for the duration of this SaveWorldEditBuild call;
                // the finally block clears it even if the save throws.
                worldEditCommitPendingDeletesWrite = true;
                try
                {
                    SaveWorldEditBuild();
                    // SaveWorldEditBuild returns nothing, so its success is read from the field it
                    // leaves behind.
                    nativeBuildSaveSucceeded = worldEditLastBuildSaveSucceeded;
                }
                finally
                {
                    worldEditCommitPendingDeletesWrite = false;
                }
                if (nativeBuildSaveSucceeded)
                {
                    List<WorldEditPlacedObject> pendingItems = new List<WorldEditPlacedObject>(worldEditPendingDeleteItems);
                    for (int i = 0; i < pendingItems.Count; i++)
                    {
                        WorldEditPlacedObject item = pendingItems[i];
                        if (item == null) continue;
                        worldEditPlaced.Remove(item);
                        // A material created at runtime is not destroyed together with its
                        // GameObject, so it is destroyed explicitly.
                        if (item.StudioRuntimeMaterial != null)
                        {
                            try { UnityEngine.Object.Destroy(item.StudioRuntimeMaterial); }
                            catch { }
                        }
                        if (item.Object != null)
                        {
                            try { UnityEngine.Object.Destroy(item.Object); }
                            catch { }
                        }
                    }
                    worldEditPendingDeleteItems.Clear();
                    QueueWorldEditStudioNavRebuild();
                }
            }

            // With nothing dirty there is nothing to write, which counts as success, so
            // SceneObject undo entries are dropped as well.
            bool deletedSourceSaveSucceeded = !worldEditDeletedModelsDirty;
            if (worldEditDeletedModelsDirty)
            {
                deletedSourceSaveSucceeded = SaveWorldEditDeletedModels();
                if (deletedSourceSaveSucceeded)
                    worldEditDeletedModelsDirty = false;
            }

            // Prunes undo entries by kind. For example, if the placement file saved but the legacy
            // build did not, NativePlacedObject entries are removed while LegacyPlacedObject
            // entries remain, and those deletes can still be undone. Null entries are always
            // removed.
            for (int i = worldEditDeleteUndoStack.Count - 1; i >= 0; i--)
            {
                WorldEditDeleteUndoEntry entry = worldEditDeleteUndoStack[i];
                if (entry == null ||
                    (entry.Kind == WorldEditDeleteUndoKind.SceneObject && deletedSourceSaveSucceeded) ||
                    (entry.Kind == WorldEditDeleteUndoKind.LegacyPlacedObject && nativeBuildSaveSucceeded) ||
                    (entry.Kind == WorldEditDeleteUndoKind.NativePlacedObject && nativePlacementSaveSucceeded))
                {
                    worldEditDeleteUndoStack.RemoveAt(i);
                }
            }

            // The last-deleted scene reference is cleared only once the deleted-source list has
            // been saved.
            if (deletedSourceSaveSucceeded)
            {
                worldEditLastDeletedSceneObject = null;
                worldEditLastDeletedScenePath = "";
            }
        }

        /// <summary>
        /// Rolls back an unsaved delete transaction when the session changes. Scene objects and
        /// legacy items hidden by pending deletes are reactivated, and then all pending state is
        /// forgotten without being saved. Native pending roots are not reactivated here; both
        /// callers destroy them right after, through ClearNativeWorldPlacedRuntimeForSaveChange.
        /// </summary>
        private void DiscardUnsavedWorldEditDeleteTransactionForSessionChange()
        {
            for (int i = worldEditDeleteUndoStack.Count - 1; i >= 0; i--)
            {
                WorldEditDeleteUndoEntry entry = worldEditDeleteUndoStack[i];
                if (entry == null) continue;
                if (entry.Kind != WorldEditDeleteUndoKind.SceneObject) continue;

                GameObject sceneObject = entry.Object;
                // When the stored reference is null, the object is looked up again by its recorded
                // scene path.
                if (sceneObject == null && !string.IsNullOrWhiteSpace(entry.ScenePath))
                    sceneObject = FindWorldEditDeletedSceneObjectFast(entry.ScenePath);
                if (sceneObject != null)
                {
                    try { sceneObject.SetActive(true); }
                    catch { }
                }
            }
            if (worldEditPendingDeleteItems.Count > 0)
            {
                List<WorldEditPlacedObject> pendingItems = new List<WorldEditPlacedObject>(worldEditPendingDeleteItems);
                for (int i = 0; i < pendingItems.Count; i++)
                {
                    WorldEditPlacedObject item = pendingItems[i];
                    if (item != null && item.Object != null)
                    {
                        try { item.Object.SetActive(true); }
                        catch { }
                    }
                }
            }

            nativeWorldPendingDeleteRoots.Clear();
            worldEditPendingDeleteItems.Clear();
            worldEditDeleteUndoStack.Clear();
            worldEditDeletedModelsDirty = false;
            worldEditLastDeletedSceneObject = null;
            worldEditLastDeletedScenePath = "";
        }

        /// <summary>
        /// Tears down every placed object of the previous save. Records and the pending-restore
        /// queue are cleared as well, so the next save's file cannot contain the old save's models
        /// and no queued restore from the old save is placed into the new one.
        /// </summary>
        private void ClearNativeWorldPlacedRuntimeForSaveChange()
        {
            // Passing false stops any active ghost without the cancel message.
            StopNativeWorldModelPlacement(false);
            for (int i = nativeWorldFunctionalBindings.Count - 1; i >= 0; i--)
            {
                NativeWorldFunctionalBinding binding = nativeWorldFunctionalBindings[i];
                UnregisterNativeWorldFunctionalBinding(binding);
            }
            nativeWorldFunctionalBindings.Clear();
            nativeWorldFunctionalInteractables.Clear();
            nativeWorldFunctionalDamageables.Clear();
            nativeWorldPendingFunctionalInteracts.Clear();
            nativeWorldPendingFunctionalImpacts.Clear();
            nativeWorldPlacedStaticDrawParts.Clear();
            // Destroys every root placed this session, including roots that are only deactivated
            // because a delete is pending.
            for (int i = nativeWorldPlacedThisSession.Count - 1; i >= 0; i--)
            {
                GameObject obj = nativeWorldPlacedThisSession[i];
                if (obj == null) continue;
                try { UnityEngine.Object.Destroy(obj); }
                catch { }
            }
            nativeWorldPlacedThisSession.Clear();
            nativeWorldPlacedRecords.Clear();
            nativeWorldPendingSavedPlacements.Clear();
        }

        /// <summary>
        /// Finds the scene object a saved placement was copied from. A path is tried first: its
        /// first segment goes to GameObject.Find, which only finds active objects, and the rest is
        /// resolved relative to it, so "A/B/C" gives root "A" and child "B/C". If that fails, the
        /// model catalog is searched by path and then by name, both case-insensitively. A null
        /// result makes the caller retry later.
        /// </summary>
        private GameObject ResolveNativeWorldSavedSource(string sourcePath, string sourceName)
        {
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                try
                {
                    // Surrounding spaces and slashes are stripped, so " /A/B/ " becomes "A/B".
                    string clean = sourcePath.Trim().Trim('/');
                    int slash = clean.IndexOf('/');
                    string rootName = slash < 0 ? clean : clean.Substring(0, slash);
                    string childPath = slash < 0 ? "" : clean.Substring(slash + 1);
                    GameObject root = GameObject.Find(rootName);
                    if (root != null)
                    {
                        if (string.IsNullOrEmpty(childPath)) return root;
                        Transform child = root.transform.Find(childPath);
                        if (child != null) return child.gameObject;
                    }
                }
                catch { }
                // This is also reached when the root was found but the child was not, or when the
                // lookup threw.
                for (int i = 0; i < nativeWorldModels.Count; i++)
                {
                    NativeWorldModelEntry entry = nativeWorldModels[i];
                    if (entry == null || entry.Source == null) continue;
                    if (string.Equals(entry.Path ?? "", sourcePath, StringComparison.OrdinalIgnoreCase))
                        return entry.Source;
                }
            }
            // The name match also runs after a path that matched nothing; with duplicate names,
            // the first catalog entry wins.
            if (!string.IsNullOrWhiteSpace(sourceName))
            {
                for (int i = 0; i < nativeWorldModels.Count; i++)
                {
                    NativeWorldModelEntry entry = nativeWorldModels[i];
                    if (entry == null || entry.Source == null) continue;
                    if (string.Equals(entry.Name ?? "", sourceName, StringComparison.OrdinalIgnoreCase))
                        return entry.Source;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false, meaning not saved, when the path or identity is missing, when restores
        /// are still pending, or on any write error. The caller passes this result on, and a false
        /// result keeps native pending deletes alive and undoable.
        /// </summary>
        private bool SaveNativeWorldPlacedModelsForCurrentSave(string loadedPath, string loadedIdentity)
        {
            if (string.IsNullOrWhiteSpace(loadedPath) || string.IsNullOrWhiteSpace(loadedIdentity))
                return false;
            // Records hold only the models that are already restored, so writing now would
            // overwrite the file with a partial list.
            if (nativeWorldPendingSavedPlacements.Count > 0)
            {
                LogNativeWorldEditAction("PERSIST_SAVE_DEFER", "pendingRestore=" + nativeWorldPendingSavedPlacements.Count);
                return false;
            }
            string file = GetNativeWorldPlacementSavePath(loadedPath);
            if (string.IsNullOrEmpty(file)) return false;
            try
            {
                List<string> lines = new List<string>();
                // Layout: a header line, the identity line, then one line per model of the form
                // MODEL|path|name|px|py|pz|qx|qy|qz|qw. That is ten fields, which the loader
                // requires. The text fields go through EncodeNativeWorldPlacementText and are
                // decoded on load.
                lines.Add("UGLYMENU_WORLD_EDIT_PLACED_MODELS_V1");
                lines.Add("SAVE_IDENTITY|" + loadedIdentity);
                int count = 0;
                // The reverse walk allows stale records to be removed in place; it also means
                // lines are written in reverse record order, so restores happen in that order.
                for (int i = nativeWorldPlacedRecords.Count - 1; i >= 0; i--)
                {
                    NativeWorldPlacedRecord record = nativeWorldPlacedRecords[i];
                    if (record == null || record.Root == null)
                    {
                        nativeWorldPlacedRecords.RemoveAt(i);
                        continue;
                    }
                    // Pending deletes are left out of the file, which matches the caller
                    // destroying them once this returns true.
                    if (nativeWorldPendingDeleteRoots.Contains(record.Root)) continue;
                    // The live world transform is read at save time, so a model moved after
                    // placement is saved at its current pose.
                    Vector3 pos = record.Root.transform.position;
                    Quaternion rot = record.Root.transform.rotation;
                    lines.Add("MODEL|" + EncodeNativeWorldPlacementText(record.SourcePath) + "|" +
                              EncodeNativeWorldPlacementText(record.SourceName) + "|" +
                              NativeWorldPlacementFloat(pos.x) + "|" + NativeWorldPlacementFloat(pos.y) + "|" + NativeWorldPlacementFloat(pos.z) + "|" +
                              NativeWorldPlacementFloat(rot.x) + "|" + NativeWorldPlacementFloat(rot.y) + "|" + NativeWorldPlacementFloat(rot.z) + "|" + NativeWorldPlacementFloat(rot.w));
                    count++;
                }
                // Replaces the whole file on each save, in UTF-8 without a byte order mark.
                File.WriteAllLines(file, lines.ToArray(), new UTF8Encoding(false));
                LogNativeWorldEditAction("PERSIST_SAVE", "identity=" + loadedIdentity + " count=" + count + " file=" + file);
                return true;
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("PERSIST_SAVE_ERROR", ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the placement file of the loaded save into the restore queue. Only the first
        /// SAVE_IDENTITY line counts. A MODEL line is silently skipped if it has fewer than ten
        /// fields or if any of its seven numbers fails to parse.
        /// </summary>
        private void QueueNativeWorldPlacedModelsForLoadedSave(string loadedPath, string loadedIdentity)
        {
            nativeWorldPendingSavedPlacements.Clear();
            string file = GetNativeWorldPlacementSavePath(loadedPath);
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                LogNativeWorldEditAction("PERSIST_LOAD", "no saved placed-model file for this save");
                return;
            }
            try
            {
                string[] lines = File.ReadAllLines(file);
                string fileIdentity = "";
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i] ?? "";
                    if (line.StartsWith("SAVE_IDENTITY|", StringComparison.Ordinal))
                    {
                        fileIdentity = line.Substring("SAVE_IDENTITY|".Length).Trim();
                        break;
                    }
                }
                // On an identity mismatch nothing is queued. Because the queue is empty, the next
                // game save is not deferred and overwrites this file with the current save's
                // records.
                if (string.IsNullOrWhiteSpace(fileIdentity) || !string.Equals(fileIdentity, loadedIdentity, StringComparison.Ordinal))
                {
                    LogNativeWorldEditAction("PERSIST_LOAD_SKIP_IDENTITY", "fileIdentity=" + fileIdentity + " loadedIdentity=" + loadedIdentity + " reason=save slot was reset/reused or belongs to another save instance");
                    return;
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i] ?? "";
                    if (!line.StartsWith("MODEL|", StringComparison.Ordinal)) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length < 10) continue;
                    if (!TryParseNativeWorldPlacementFloat(parts[3], out float px) ||
                        !TryParseNativeWorldPlacementFloat(parts[4], out float py) ||
                        !TryParseNativeWorldPlacementFloat(parts[5], out float pz) ||
                        !TryParseNativeWorldPlacementFloat(parts[6], out float qx) ||
                        !TryParseNativeWorldPlacementFloat(parts[7], out float qy) ||
                        !TryParseNativeWorldPlacementFloat(parts[8], out float qz) ||
                        !TryParseNativeWorldPlacementFloat(parts[9], out float qw))
                    {
                        continue;
                    }
                    nativeWorldPendingSavedPlacements.Add(new NativeWorldSavedPlacement
                    {
                        SourcePath = DecodeNativeWorldPlacementText(parts[1]),
                        SourceName = DecodeNativeWorldPlacementText(parts[2]),
                        Position = new Vector3(px, py, pz),
                        Rotation = new Quaternion(qx, qy, qz, qw),
                        RetryCount = 0
                    });
                }
                // The first restore waits 0.10 s of unscaled time.
                nativeWorldPlacementNextRestoreAt = Time.unscaledTime + 0.10f;
                LogNativeWorldEditAction("PERSIST_LOAD_QUEUE", "identity=" + loadedIdentity + " count=" + nativeWorldPendingSavedPlacements.Count);
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("PERSIST_LOAD_ERROR", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Restores at most one queued placement per call, first in first out, with 0.12 s between
        /// attempts. A failed item goes back to the end of the queue, so each retry also waits for
        /// every other queued item.
        /// </summary>
        private void TickNativeWorldSavedPlacementRestore()
        {
            if (nativeWorldPendingSavedPlacements.Count == 0) return;
            if (Time.unscaledTime < nativeWorldPlacementNextRestoreAt) return;
            nativeWorldPlacementNextRestoreAt = Time.unscaledTime + 0.12f;

            NativeWorldSavedPlacement item = nativeWorldPendingSavedPlacements[0];
            nativeWorldPendingSavedPlacements.RemoveAt(0);
            if (item == null) return;

            GameObject source = ResolveNativeWorldSavedSource(item.SourcePath, item.SourceName);
            if (source == null)
            {
                // A missing source is retried while the counter stays below 80, with progress
                // logged on tries 1, 20 and 50; a lone item therefore waits at least about 80 ×
                // 0.12 ≈ 9.6 s before giving up.
                item.RetryCount++;
                if (item.RetryCount < 80)
                {
                    nativeWorldPendingSavedPlacements.Add(item);
                    if (item.RetryCount == 1 || item.RetryCount == 20 || item.RetryCount == 50)
                        LogNativeWorldEditAction("PERSIST_RESTORE_WAIT", "path=" + item.SourcePath + " retry=" + item.RetryCount);
                }
                else LogNativeWorldEditAction("PERSIST_RESTORE_GIVEUP", "path=" + item.SourcePath);
                return;
            }

            NativeWorldModelEntry entry = new NativeWorldModelEntry
            {
                Name = string.IsNullOrWhiteSpace(item.SourceName) ? (source.name ?? "Model") : item.SourceName,
                Path = item.SourcePath ?? "",
                Source = source,
                TransformCount = 1
            };
            try
            {
                Transform[] transforms = source.GetComponentsInChildren<Transform>(true);
                // Counts the whole hierarchy, inactive children included; the count stays 1 if
                // this fails.
                entry.TransformCount = transforms == null ? 1 : transforms.Length;
            }
            catch { }

            GameObject ghost = CreateNativeWorldModelGhost(source);
            if (ghost == null)
            {
                // Uses the same counter as the missing-source case, so an item that has already
                // waited 12 or more times gives up on its first ghost failure.
                item.RetryCount++;
                if (item.RetryCount < 12)
                {
                    nativeWorldPendingSavedPlacements.Add(item);
                    return;
                }
                LogNativeWorldEditAction("PERSIST_RESTORE_GIVEUP", "path=" + item.SourcePath + " reason=no ghost data");
                return;
            }

            // Restoring reuses the interactive placement path: the ghost is posed at the saved
            // position and rotation, placement mode is off, and the restoring flag is true only
            // while PlaceNativeWorldModel runs, because the finally block clears it.
            nativeWorldModelPlacementEntry = entry;
            nativeWorldModelGhost = ghost;
            nativeWorldModelGhost.transform.position = item.Position;
            nativeWorldModelGhost.transform.rotation = item.Rotation;
            nativeWorldModelPlacementMode = false;
            nativeWorldPersistenceRestoring = true;
            try
            {
                PlaceNativeWorldModel();
                LogNativeWorldEditAction("PERSIST_RESTORE_SUCCESS", "path=" + item.SourcePath + " pos=" + item.Position + " rot=" + item.Rotation);
            }
            finally { nativeWorldPersistenceRestoring = false; }
        }


        /// <summary>
        /// Polled every 0.05 s of unscaled time, and skipped while world editing is online-locked.
        /// Save-scope tracking, the one-time queueing of the load, restore ticks and save-edge
        /// detection all run from here.
        /// </summary>
        private void UpdateNativeWorldModelPersistence()
        {
            if (IsWorldEditOnlineLocked()) return;
            float now = Time.unscaledTime;
            if (now < nativeWorldPlacementNextPersistencePollAt) return;
            nativeWorldPlacementNextPersistencePollAt = now + 0.05f;
            LoadManager loadManager = GetFurnitureLoadManager();
            if (loadManager == null) return;
            bool loaded = false;
            string loadedPath = "";
            try
            {
                loaded = loadManager.IsGameLoaded;
                loadedPath = loadManager.LoadedGameFolderPath;
            }
            catch { return; }
            // No save folder means no save is loaded. If one was tracked, its runtime state is
            // dropped, and the tracking is reset so the next loaded save counts as a scope change.
            if (string.IsNullOrWhiteSpace(loadedPath))
            {
                if (!string.IsNullOrWhiteSpace(nativeWorldPlacementLoadedSavePath))
                {
                    DiscardUnsavedWorldEditDeleteTransactionForSessionChange();
                    LoadWorldEditDeletedModels();
                    ClearNativeWorldPlacedRuntimeForSaveChange();
                    ResetWorldEditDeletedApplyRuntime();
                }
                nativeWorldPlacementLoadedSavePath = "";
                nativeWorldPlacementLoadedSaveIdentity = "";
                nativeWorldPlacementSaveWasSaving = false;
                nativeWorldPlacementLoadQueued = false;
                return;
            }
            string loadedIdentity = "";
            // An identity already known for this same path is reused; otherwise it is computed
            // from the load manager.
            if (string.Equals(menuFeatureLoadedSavePath, loadedPath, StringComparison.OrdinalIgnoreCase))
                loadedIdentity = menuFeatureLoadedSaveIdentity ?? "";
            if (string.IsNullOrWhiteSpace(loadedIdentity))
                loadedIdentity = GetLoadedSaveInstanceIdentity(loadManager, loadedPath);
            // Without an identity nothing is loaded or saved, and the next poll tries again.
            if (string.IsNullOrWhiteSpace(loadedIdentity)) return;
            // The path is compared case-insensitively and the identity exactly; a change in either
            // one is a new save scope.
            bool saveScopeChanged = !string.Equals(nativeWorldPlacementLoadedSavePath, loadedPath, StringComparison.OrdinalIgnoreCase) ||
                                    !string.Equals(nativeWorldPlacementLoadedSaveIdentity, loadedIdentity, StringComparison.Ordinal);
            if (saveScopeChanged)
            {
                DiscardUnsavedWorldEditDeleteTransactionForSessionChange();
                LoadWorldEditDeletedModels();
                ClearNativeWorldPlacedRuntimeForSaveChange();
                ResetWorldEditDeletedApplyRuntime();
                nativeWorldPlacementLoadedSavePath = loadedPath;
                nativeWorldPlacementLoadedSaveIdentity = loadedIdentity;
                nativeWorldPlacementSaveWasSaving = false;
                nativeWorldPlacementLoadQueued = false;
                // Loading of the new scope's placements is held back for 1.0 s.
                nativeWorldPlacementLoadAt = now + 1.0f;
                LogNativeWorldEditAction("PERSIST_SAVE_SCOPE", "path=" + loadedPath + " identity=" + loadedIdentity + " changed=true; old placed models cleared before this save is restored");
            }
            // Queued at most once per scope, and only after the game reports it is loaded and the
            // delay has passed.
            if (loaded && !nativeWorldPlacementLoadQueued && now >= nativeWorldPlacementLoadAt)
            {
                nativeWorldPlacementLoadQueued = true;
                QueueNativeWorldPlacedModelsForLoadedSave(loadedPath, loadedIdentity);
            }
            if (loaded) TickNativeWorldSavedPlacementRestore();
            SaveManager saveManager = GetFurnitureSaveManager();
            if (saveManager == null) return;
            bool isSaving = false;
            try { isSaving = saveManager.IsSaving; }
            catch { return; }
            // IsSaving was true on the previous poll and is false now, which means a game save
            // just finished; only then are placements written and pending deletes finalized.
            if (nativeWorldPlacementSaveWasSaving && !isSaving && loaded)
            {
                bool saved = SaveNativeWorldPlacedModelsForCurrentSave(loadedPath, loadedIdentity);
                FinalizeWorldEditPendingDeletesAfterGameSave(saved);
            }
            // Remembered for the edge check on the next poll.
            nativeWorldPlacementSaveWasSaving = isSaving;
        }


        /// <summary>
        /// Soft-deletes a session-placed root when the target is that root or lies under it. The
        /// root is deactivated and an undo entry is pushed; it is destroyed only after the next
        /// successful save. Returns false when no session root contains the target.
        /// </summary>
        private bool TryDeleteNativeWorldPlacedObject(GameObject target)
        {
            if (target == null) return false;
            for (int i = nativeWorldPlacedThisSession.Count - 1; i >= 0; i--)
            {
                GameObject root = nativeWorldPlacedThisSession[i];
                // Roots whose delete is already pending are skipped, so clicking the hidden object
                // again cannot push a duplicate undo entry.
                if (root == null || nativeWorldPendingDeleteRoots.Contains(root)) continue;
                bool matches = root == target;
                if (!matches)
                {
                    try
                    {
                        Transform t = target.transform;
                        // The climb is capped at 64 transforms, so a target nested deeper than
                        // that below its root does not match.
                        int guard = 0;
                        while (t != null && guard++ < 64)
                        {
                            if (t == root.transform) { matches = true; break; }
                            t = t.parent;
                        }
                    }
                    catch { }
                }
                if (!matches) continue;

                string label = "";
                try { label = root.name ?? ""; }
                catch { }
                // The root is deactivated rather than destroyed, so Undo Delete can still bring it
                // back.
                nativeWorldPendingDeleteRoots.Add(root);
                try { root.SetActive(false); }
                catch { }
                worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
                {
                    Kind = WorldEditDeleteUndoKind.NativePlacedObject,
                    Object = root,
                    Label = label
                });
                status = "Deleted native World Edit furniture. Save the game to commit, or Undo Delete.";
                LogNativeWorldEditAction("DELETE_CLICK_PLACED", "name=" + label + " pendingSave=true");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets all ghost and placement state. Placement is logged as cancelled or stopped only
        /// if a mode or ghost was active, and the status message is set only on a cancel.
        /// </summary>
        private void StopNativeWorldModelPlacement(bool cancelled)
        {
            bool hadPlacementState = nativeWorldModelPlacementMode || nativeWorldModelGhost != null;
            string stoppedModelName = nativeWorldModelPlacementEntry == null ? "" : (nativeWorldModelPlacementEntry.Name ?? "");
            nativeWorldModelPlacementMode = false;
            nativeWorldModelPlacementEntry = null;
            nativeWorldModelPlacementValid = false;
            nativeWorldModelGhostRenderers.Clear();
            nativeWorldModelGhostParts.Clear();
            nativeWorldModelGhostOriginalMaterials.Clear();
            // The keep flag works once: when it is set, the meshes stay alive but the list is
            // still cleared, and the flag is reset on every call.
            if (!nativeWorldModelKeepGeneratedMeshesOnStop)
            {
                for (int i = 0; i < nativeWorldModelGeneratedMeshes.Count; i++)
                {
                    Mesh mesh = nativeWorldModelGeneratedMeshes[i];
                    if (mesh == null) continue;
                    try { UnityEngine.Object.Destroy(mesh); }
                    catch { }
                }
            }
            nativeWorldModelGeneratedMeshes.Clear();
            nativeWorldModelKeepGeneratedMeshesOnStop = false;
            if (nativeWorldModelGhost != null)
            {
                try { UnityEngine.Object.Destroy(nativeWorldModelGhost); }
                catch { }
            }
            nativeWorldModelGhost = null;
            nativeWorldModelGhostRed = false;
            nativeWorldModelGhostMaterialApplied = false;
            nativeWorldModelBaseRotation = Quaternion.identity;
            nativeWorldModelPlacementBlockReason = "";
            nativeWorldModelLastBlockerPath = "";
            nativeWorldModelLastGroundPath = "";
            nativeWorldModelLastLoggedPlacementState = "";
            if (hadPlacementState)
                LogNativeWorldEditAction(cancelled ? "PLACEMENT_CANCELLED" : "PLACEMENT_STOPPED", "name=" + stoppedModelName);
            if (cancelled)
                status = "World Edit placement cancelled.";
        }
    }
}
