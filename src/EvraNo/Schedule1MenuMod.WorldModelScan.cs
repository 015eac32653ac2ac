/*
 * Finds individual mesh-bearing world models under a few named scene roots with a scan that is
 * spread across ticks, lists them in a searchable IMGUI panel, and starts placement previews for
 * the chosen one. BeginNativeWorldModelScan resets the shared scan state and seeds a transform
 * queue. TickNativeWorldModelScan walks that queue breadth-first into a candidate queue, resolves
 * candidates to model roots, and drops duplicates by path and instance id. When both queues are
 * empty it calls FinalizeNativeWorldModelScan, which sorts the list. The crosshair selector can
 * add entries outside the scan, and the material helpers capture and log renderer material slots.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Tries three sources in a fixed order, sharedMaterials, then materials, then
        /// sharedMaterial, and keeps the first one that holds at least one non-null slot. It
        /// returns a new array copied slot by slot and logs MATERIAL_CAPTURE, or logs
        /// MATERIAL_CAPTURE_EMPTY and returns null when no source has a material.
        /// </summary>
        private Material[] GetNativeWorldRendererMaterials(MeshRenderer renderer, string context)
        {
            if (renderer == null)
            {
                return null;
            }

            // source names the getter that produced the result. It only feeds the capture log
            // line.
            Material[] materials = null;
            string source = "sharedMaterials";

            try
            {
                materials = renderer.sharedMaterials;
            }
            catch
            {
                // A getter that throws is treated the same as one that yields no materials, so the
                // fallbacks still run.
                materials = null;
            }

            // An array such as [null, null] counts as empty here, so the instance-material
            // fallback is tried.
            bool hasMaterial = false;
            if (materials != null && materials.Length > 0)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        hasMaterial = true;
                        break;
                    }
                }
            }

            if (!hasMaterial)
            {
                // In Unity, reading renderer.materials instantiates per-renderer material copies,
                // so this getter is only reached when the shared slots gave nothing usable.
                try
                {
                    Material[] instanceMaterials = renderer.materials;
                    // An empty or null instance array leaves the earlier result and its source
                    // label unchanged.
                    if (instanceMaterials != null && instanceMaterials.Length > 0)
                    {
                        materials = instanceMaterials;
                        source = "materials";
                    }
                }
                catch
                {
                }
            }

            // The check is repeated because materials may now come from the instance getter. An
            // instance array whose slots are all null still fails here.
            hasMaterial = false;
            if (materials != null && materials.Length > 0)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        hasMaterial = true;
                        break;
                    }
                }
            }

            // Last fallback: a lone sharedMaterial is wrapped in a one-slot array.
            if (!hasMaterial)
            {
                try
                {
                    Material single = renderer.sharedMaterial;
                    if (single != null)
                    {
                        materials = new Material[] { single };
                        source = "sharedMaterial";
                        hasMaterial = true;
                    }
                }
                catch
                {
                }
            }

            if (hasMaterial)
            {
                // Null slots are copied in place, so slot indices still match the renderer's. For
                // example, [matA, null, matB] becomes a 3-slot copy and is logged as slots=3.
                Material[] copy = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    copy[i] = materials[i];
                }

                LogNativeWorldEditAction("MATERIAL_CAPTURE", "context=" + context + " source=" + source + " slots=" + copy.Length.ToString());
                return copy;
            }

            LogNativeWorldEditAction("MATERIAL_CAPTURE_EMPTY", "context=" + context);
            return null;
        }

        /// <summary>
        /// Logs the renderer's scene path and the number of sharedMaterials slots, then one
        /// prefix_MAT line per slot. Any exception is reported under prefix_ERROR instead of
        /// propagating.
        /// </summary>
        private void LogNativeWorldRendererMaterials(string prefix, MeshRenderer renderer)
        {
            if (renderer == null)
            {
                LogNativeWorldEditAction(prefix, "renderer=NULL");
                return;
            }

            try
            {
                Material[] materials = renderer.sharedMaterials;
                int count = materials == null ? 0 : materials.Length;
                // path stays empty if the path lookup throws, and the count and slot lines are
                // still logged.
                string path = "";

                try
                {
                    path = WorldEditModelUtility.GetWorldEditSafePath(renderer.gameObject);
                }
                catch
                {
                }

                LogNativeWorldEditAction(prefix, "path=" + path + " materialCount=" + count.ToString());

                if (materials != null)
                {
                    // At most 12 slots are logged per renderer.
                    // materialCount still reports the full slot count.
                    for (int i = 0; i < materials.Length && i < 12; i++)
                    {
                        LogNativeWorldEditAction(prefix + "_MAT", "index=" + i.ToString() + " " + DescribeNativeWorldMaterial(materials[i]));
                    }
                }
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction(prefix + "_ERROR", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Without force, the call does nothing once a scan has finished or while one is running,
        /// so calling it on every panel draw starts only one scan. With force, a running scan
        /// restarts and its partial results are discarded.
        /// </summary>
        private void RefreshNativeWorldModels(bool force)
        {
            if (!force &&  (nativeWorldModelsLoaded || nativeWorldModelsScanning))
            {
                return;
            }

            BeginNativeWorldModelScan();
        }

        private void BeginNativeWorldModelScan()
        {
            // Every piece of scan state is reset, including the selection and the known root ids,
            // so duplicate detection starts fresh.
            nativeWorldModelsScanning = false;
            nativeWorldModelsLoaded = false;
            nativeWorldModelSelected = -1;
            nativeWorldModelScanQueue.Clear();
            nativeWorldModelCandidateQueue.Clear();
            nativeWorldModelScanFound.Clear();
            nativeWorldModelKnownRootIds.Clear();
            nativeWorldModels.Clear();
            nativeWorldModelScanProcessedNodes = 0;
            nativeWorldModelScanProcessedCandidates = 0;
            // Zero makes the first tick publish a progress status straight away.
            nativeWorldModelScanNextStatusAt = 0.0f;

            // Map and @Businesses are both seeded when present. Hyland Point is tried only when
            // neither of them was found.
            AddNativeWorldModelScanRoot("Map");
            AddNativeWorldModelScanRoot("@Businesses");

            if (nativeWorldModelScanQueue.Count == 0)
            {
                AddNativeWorldModelScanRoot("Hyland Point");
            }

            // Setting loaded here stops RefreshNativeWorldModels(false) from retrying on every
            // frame, so the user has to press Refresh once the world exists.
            if (nativeWorldModelScanQueue.Count == 0)
            {
                nativeWorldModelsLoaded = true;
                status = "World Edit: world hierarchy not ready yet. Press Refresh Models after loading the save.";
                return;
            }

            nativeWorldModelsScanning = true;
            status = "World Edit: scanning models in the background...";
        }

        /// <summary>
        /// GameObject.Find matches only active objects by name, so a missing or inactive root adds
        /// nothing to the queue.
        /// </summary>
        private void AddNativeWorldModelScanRoot(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            try
            {
                GameObject go = GameObject.Find(name);
                if (go != null && go.transform != null)
                {
                    nativeWorldModelScanQueue.Enqueue(go.transform);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when the leaf or one of its ancestors is a model root that has already been
        /// recorded. This lets a candidate be skipped without calling the resolver.
        /// </summary>
        private bool IsUnderKnownNativeWorldModelRoot(GameObject leaf)
        {
            if (leaf == null || nativeWorldModelKnownRootIds.Count == 0)
            {
                return false;
            }

            try
            {
                Transform t = leaf.transform;
                int guard = 0;

                // guard is tested before it increments, so the loop covers at most 24 transforms:
                // the leaf plus 23 ancestors. A known root further up is not found.
                while (t != null && guard++ < 24)
                {
                    GameObject go = t.gameObject;
                    if (go != null && nativeWorldModelKnownRootIds.Contains(go.GetInstanceID()))
                    {
                        return true;
                    }

                    t = t.parent;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Each tick has two phases. The first dequeues up to 140 transforms breadth-first and
        /// queues the mesh objects as candidates. The second dequeues up to 48 candidates but fully
        /// inspects at most 2, because skips under known roots are cheap and do not use the inspect
        /// budget.
        /// </summary>
        private void TickNativeWorldModelScan()
        {
            if (!nativeWorldModelsScanning)
            {
                return;
            }

            const int transformBudget = 140;
            const int candidateInspectBudget = 2;
            const int candidateDequeueBudget = 48;

            try
            {
                // Back-pressure: while 320 or more candidates are pending, hierarchy traversal
                // pauses and the tick only drains candidates.
                if (nativeWorldModelCandidateQueue.Count < 320)
                {
                for (int processed = 0; processed < transformBudget && nativeWorldModelScanQueue.Count > 0; processed++)
                {
                    Transform t = nativeWorldModelScanQueue.Dequeue();
                    // Null and invalid nodes are counted too, so "objects checked" in the status
                    // is the number of dequeued nodes.
                    nativeWorldModelScanProcessedNodes++;

                    if (t == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Children are queued before this node's own checks, so the subtree is
                        // still walked when this node is dropped below.
                        int childCount = t.childCount;
                        for (int i = 0; i < childCount; i++)
                        {
                            Transform child = t.GetChild(i);
                            if (child != null)
                            {
                                nativeWorldModelScanQueue.Enqueue(child);
                            }
                        }
                    }
                    catch
                    {
                    }

                    GameObject go = null;
                    try
                    {
                        go = t.gameObject;
                    }
                    catch
                    {
                    }

                    if (go == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Objects whose scene is not valid are dropped here, but their children
                        // are already queued.
                        if (!go.scene.IsValid())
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
                        // Only objects with a MeshFilter that holds a shared mesh become
                        // candidates.
                        MeshFilter mf = go.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null)
                        {
                            nativeWorldModelCandidateQueue.Enqueue(go);
                        }
                    }
                    catch
                    {
                    }
                }
                }

                // Counts only candidates that reach the resolver. Null and known-root skips are
                // not counted.
                int inspectedCandidates = 0;
                for (int processedCandidates = 0; processedCandidates < candidateDequeueBudget && nativeWorldModelCandidateQueue.Count > 0; processedCandidates++)
                {
                    GameObject go = nativeWorldModelCandidateQueue.Dequeue();
                    nativeWorldModelScanProcessedCandidates++;

                    if (go == null)
                    {
                        continue;
                    }

                    // If a whole subtree was already accepted as an individual model,
                    // skip the entire subtree without expensive parent walking.
                    if (IsUnderKnownNativeWorldModelRoot(go))
                    {
                        continue;
                    }

                    // The third inspectable candidate goes back to the tail of the queue and this
                    // tick's candidate phase ends. It was already counted in the
                    // processed-candidates counter, so that counter can exceed the number of
                    // distinct candidates.
                    if (inspectedCandidates >= candidateInspectBudget)
                    {
                        nativeWorldModelCandidateQueue.Enqueue(go);
                        break;
                    }

                    inspectedCandidates++;

                    GameObject model = null;
                    string reason = string.Empty;

                    try
                    {
                        // Maps a mesh leaf to its model root. reason is not used in this method,
                        // and a throw is treated as no model.
                        model = WorldEditModelUtility.GetIndividualModelRootFromObject(go, out reason);
                    }
                    catch
                    {
                    }

                    if (model == null)
                    {
                        continue;
                    }

                    try
                    {
                        if (!model.scene.IsValid())
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    if (WorldEditModelUtility.IsProtectedWorldEditDeleteRoot(model))
                    {
                        continue;
                    }

                    string path = WorldEditModelUtility.GetWorldEditSafePath(model);
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    // Any root path containing UglyMenu_, in any letter case, is excluded from the
                    // list.
                    if (path.IndexOf("UglyMenu_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    // A root whose path is already listed gets no second entry. Its id is recorded
                    // so later leaves beneath it are skipped cheaply, which also means two
                    // distinct objects with the same path collapse into the first one found.
                    if (nativeWorldModelScanFound.ContainsKey(path))
                    {
                        try
                        {
                            nativeWorldModelKnownRootIds.Add(model.GetInstanceID());
                        }
                        catch
                        {
                        }

                        continue;
                    }

                    string displayName;
                    try
                    {
                        displayName = model.name ?? "Model";
                    }
                    catch
                    {
                        displayName = "Model";
                    }

                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = "Model";
                    }

                    int transformCount = 0;
                    try
                    {
                        // The count includes inactive descendants and the root itself, so a lone
                        // object counts as 1.
                        Transform[] subtree = model.GetComponentsInChildren<Transform>(true);
                        transformCount = subtree == null ? 0 : subtree.Length;
                    }
                    catch
                    {
                    }

                    // Roots with more than 450 transforms are rejected. They are not added to the
                    // known ids, so other mesh leaves under them reach the resolver again.
                    if (transformCount > 450)
                    {
                        continue;
                    }

                    NativeWorldModelEntry entry = new NativeWorldModelEntry
                    {
                        Name = displayName,
                        Path = path,
                        Source = model,
                        TransformCount = transformCount
                    };

                    // The path map and the list hold the same entry object.
                    nativeWorldModelScanFound[path] = entry;
                    nativeWorldModels.Add(entry);

                    try
                    {
                        nativeWorldModelKnownRootIds.Add(model.GetInstanceID());
                    }
                    catch
                    {
                    }
                }

                // unscaledTime keeps the 0.5 second status throttle working even when game time is
                // scaled.
                float now = Time.unscaledTime;
                if (now >= nativeWorldModelScanNextStatusAt)
                {
                    nativeWorldModelScanNextStatusAt = now + 0.5f;
                    status =  "World Edit scanning... " + nativeWorldModelScanProcessedNodes.ToString() + " objects checked, " + nativeWorldModels.Count.ToString() + " models found.";
                }

                // The scan ends only when both queues are empty. A candidate re-queued by the
                // inspect budget keeps the scan going into the next tick.
                if (nativeWorldModelScanQueue.Count == 0 && nativeWorldModelCandidateQueue.Count == 0)
                {
                    FinalizeNativeWorldModelScan();
                }
            }
            catch (Exception ex)
            {
                // Any escaping exception ends the scan with loaded set, so it does not restart by
                // itself. Entries found so far stay in the list unsorted.
                nativeWorldModelsScanning = false;
                nativeWorldModelsLoaded = true;
                status = "World Edit background scan stopped: " + ex.Message;
            }
        }

        /// <summary>
        /// Sorts by name and then by path, both case-insensitive, with null entries compared as
        /// empty strings. For example, "crate" at Map/A sorts before "Crate" at Map/B.
        /// </summary>
        private void FinalizeNativeWorldModelScan()
        {
            // The entry is captured now because sorting can move it, and its old index would then
            // point at another model.
            NativeWorldModelEntry selectedBeforeSort = nativeWorldModelSelected >= 0 && nativeWorldModelSelected < nativeWorldModels.Count ? nativeWorldModels[nativeWorldModelSelected] : null;

            nativeWorldModels.Sort(delegate(NativeWorldModelEntry a, NativeWorldModelEntry b)
            {
                int byName = string.Compare(a == null ? "" : a.Name,  b == null ? "" : b.Name,  StringComparison.OrdinalIgnoreCase);

                if (byName == 0)
                {
                    return string.Compare(a == null ? "" : a.Path, b == null ? "" : b.Path, StringComparison.OrdinalIgnoreCase);
                }

                return byName;
            });

            nativeWorldModelsScanning = false;
            nativeWorldModelsLoaded = true;

            // Sorting can reorder the list. The selection follows the same entry to its new index.
            if (selectedBeforeSort != null)
            {
                nativeWorldModelSelected = nativeWorldModels.IndexOf(selectedBeforeSort);
            }

            // IndexOf gives -1 when the entry is gone. This check also catches an index that was
            // already past the end.
            if (nativeWorldModelSelected >= nativeWorldModels.Count)
            {
                nativeWorldModelSelected = -1;
            }

            status = "World Edit: scan complete - " + nativeWorldModels.Count.ToString() + " individual world models.";
        }

        /// <summary>
        /// Draws the model list panel. The non-forced refresh starts a scan on the first draw and
        /// does nothing afterwards.
        /// </summary>
        private void RenderNativeWorldModelPlacer()
        {
            RefreshNativeWorldModels(false);

            // The label style is rebuilt on every call from the current skin.
            GUIStyle small = new GUIStyle(GUI.skin.label);
            small.fontSize = 12;
            small.wordWrap = false;
            small.normal.textColor = new Color(0.82f, 0.82f, 0.82f, 1f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(48f));
            DrawGUILayoutInputBoxFixed("native_world_model_search", ref nativeWorldModelSearch, "Search models...", 340f, 27f);
            if (GUILayout.Button("SELECT LOOKED AT", GUILayout.Width(140f), GUILayout.Height(27f)))
            {
                SelectLookedAtNativeWorldModel();
            }
            if (GUILayout.Button("Refresh", GUILayout.Width(90f), GUILayout.Height(27f)))
            {
                RefreshNativeWorldModels(true);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();

            NativeWorldModelEntry selectedModel =
                nativeWorldModelSelected >= 0 && nativeWorldModelSelected < nativeWorldModels.Count
                    ? nativeWorldModels[nativeWorldModelSelected]
                    : null;

            // GUI.enabled is set separately for each button and reset to true before Delete Click,
            // so the disabled state does not leak into later controls.
            GUI.enabled = selectedModel != null && selectedModel.Source != null;
            if (GUILayout.Button("PLACE SELECTED", GUILayout.Width(125f), GUILayout.Height(28f)))
            {
                StartNativeWorldModelPlacement(selectedModel);
            }

            GUI.enabled = nativeWorldPlacedThisSession.Count > 0;
            if (GUILayout.Button("DELETE LAST", GUILayout.Width(105f), GUILayout.Height(28f)))
            {
                DeleteLastNativeWorldModelPlaced();
            }

            GUI.enabled = true;
            // The lock pair brackets only the Delete Click button. Its returned flag decides
            // whether the host/offline note is shown under the row.
            bool worldEditOnlineLockRequested = BeginRequestedOnlineUiLock(out bool worldEditLockWasEnabled, out Color worldEditOldColor);

            if (GUILayout.Button(worldEditDeleteClickMode ? "DELETE CLICK: ON" : "DELETE CLICK", GUILayout.Width(120f), GUILayout.Height(28f)))
            {
                worldEditDeleteClickMode = !worldEditDeleteClickMode;

                // Turning Delete Click either on or off cancels any active placement, so the two
                // modes never run together.
                StopNativeWorldModelPlacement(false);

                if (worldEditDeleteClickMode)
                {
                    status = "Delete Click active. Aim at an individual world model and left click.";
                    if (menuOpen)
                    {
                        ToggleMenu();
                    }
                }
                else
                {
                    status = "Delete Click stopped.";
                }
            }
            EndRequestedOnlineUiLock(worldEditLockWasEnabled, worldEditOldColor);
            if (GUILayout.Button("Undo Delete", GUILayout.Width(95f), GUILayout.Height(28f)))
            {
                UndoLastWorldEditDelete();
            }

            if (GUILayout.Button("Restore All", GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                ClearWorldEditDeletedModels();
            }

            GUILayout.EndHorizontal();

            if (worldEditOnlineLockRequested)
            {
                GUILayout.Label("Delete Click is host/offline only.", small);
            }

            if (nativeWorldModelsScanning)
            {
                GUILayout.Label("Scanning... " + nativeWorldModelScanProcessedNodes.ToString() + " checked  |  " + nativeWorldModels.Count.ToString() + " found",  small);
            }
            else
            {
                GUILayout.Label(nativeWorldModels.Count.ToString() + " models", small);
            }

            nativeWorldModelScroll = GUILayout.BeginScrollView(nativeWorldModelScroll, GUILayout.Height(320f));

            // The query is trimmed, and an empty query shows every entry.
            string q = nativeWorldModelSearch == null ? "" : nativeWorldModelSearch.Trim();

            int visible = 0;
            // i indexes the full list, so the stored selection is a list index, not a visible row
            // number.
            for (int i = 0; i < nativeWorldModels.Count; i++)
            {
                NativeWorldModelEntry entry = nativeWorldModels[i];
                if (entry == null || entry.Source == null)
                {
                    continue;
                }

                if (q.Length > 0)
                {
                    string name = entry.Name == null ? "" : entry.Name;
                    string path = entry.Path == null ? "" : entry.Path;

                    if (name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && path.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                }

                visible++;

                // visible reaches 201 on the first match past the cap, which is what triggers the
                // note below. With 250 matches, 200 buttons are drawn and the note appears. With
                // exactly 200 matches, no note appears.
                if (visible > 200)
                {
                    break;
                }

                // The row at the selected list index is marked with a > prefix.
                string label = (nativeWorldModelSelected == i ? ">  " : "" ) + entry.Name;

                if (GUILayout.Button(label, GUILayout.ExpandWidth(true), GUILayout.Height(28f)))
                {
                    nativeWorldModelSelected = i;
                    status = "World Edit selected: " + entry.Name;
                }

            }

            GUILayout.EndScrollView();

            if (visible > 200)
            {
                GUILayout.Label("Showing first 200 matches - use Search to narrow it down.",  small);
            }

            // Read again because a row click in this draw may have changed the selection.
            NativeWorldModelEntry selected = nativeWorldModelSelected >= 0 && nativeWorldModelSelected < nativeWorldModels.Count ? nativeWorldModels[nativeWorldModelSelected] : null;

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();

            GUILayout.Label("Selected: " + (selected == null ? "None" : selected.Name), small, GUILayout.Width(300f));

            nativeWorldModelGroundSnap = GUILayout.Toggle( nativeWorldModelGroundSnap, "Ground Snap", GUILayout.Width(110f));

            nativeWorldModelCollision = GUILayout.Toggle(nativeWorldModelCollision,  "Collision",  GUILayout.Width(95f));

            nativeWorldModelNoSnapRotation = GUILayout.Toggle( nativeWorldModelNoSnapRotation, "Free Rotation", GUILayout.Width(115f));

            GUILayout.EndHorizontal();

            GUILayout.Label("Placed: " + nativeWorldPlacedThisSession.Count.ToString() + "   |   Deleted map models: " + worldEditDeletedScenePaths.Count.ToString(),  small);
        }

        /// <summary>
        /// Selects the model at the crosshair and skips protected map or building roots. It reuses
        /// a listed entry that matches by reference or by case-insensitive path. Otherwise it
        /// appends a new entry and records its id and path, so a running scan will not add it
        /// twice. FinalizeNativeWorldModelScan later keeps that selection through the sort.
        /// </summary>
        private void SelectLookedAtNativeWorldModel()
        {
            GameObject model = null;
            GameObject rawTarget = null;
            string reason = "";
            string path = "";

            if (!WorldEditModelUtility.TryGetLookedAtIndividualModel(out model, out rawTarget, out reason, out path) || model == null)
            {
                status = "World Edit: no selectable model at the crosshair (" + reason + ").";
                return;
            }

            if (WorldEditModelUtility.IsProtectedWorldEditDeleteRoot(model))
            { status = "World Edit: that crosshair target resolves to a protected map/building root. Aim at the individual object."; return; }

            // Path falls back to the utility's path when the resolver gave none.
            if (string.IsNullOrEmpty(path))
                path = WorldEditModelUtility.GetWorldEditSafePath(model);

            int selectedIndex = -1;

            for (int i = 0; i < nativeWorldModels.Count; i++)
            {
                NativeWorldModelEntry existing = nativeWorldModels[i];
                if (existing == null)
                {
                    continue;
                }

                if (existing.Source == model || string.Equals(existing.Path ?? "", path ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex < 0)
            {
                NativeWorldModelEntry entry = new NativeWorldModelEntry();

                try
                {
                    entry.Name = model.name ?? "Model";
                }
                catch
                {
                    entry.Name = "Model";
                }

                entry.Path = path ?? "";
                entry.Source = model;

                try
                {
                    Transform[] tr = model.GetComponentsInChildren<Transform>(true);
                    // TransformCount falls back to 1, and the 450-transform cap used by the scan
                    // is not applied to entries added here.
                    entry.TransformCount = tr == null ? 1 : tr.Length;
                }
                catch
                {
                    entry.TransformCount = 1;
                }

                nativeWorldModels.Add(entry);
                selectedIndex = nativeWorldModels.Count - 1;

                try
                {
                    nativeWorldModelKnownRootIds.Add(model.GetInstanceID());
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(entry.Path))
                { nativeWorldModelScanFound[entry.Path] = entry; }
            }

            nativeWorldModelSelected = selectedIndex;
            // Search is cleared so the filter cannot hide the newly selected row. If the search
            // box has input focus, that focus is released too.
            nativeWorldModelSearch = "";

            if (activeInput == "native_world_model_search")
            {
                activeInput = null;
            }

            // selectedIndex is always valid at this point, because it is either a matched index or
            // the index of the entry just appended.
            NativeWorldModelEntry selectedEntry = nativeWorldModels[selectedIndex];
            status = "World Edit selected crosshair model: " + (selectedEntry == null ? "Model" : selectedEntry.Name);

            LogNativeWorldEditAction("SELECT_LOOKED_AT",  "name=" + (selectedEntry == null ? "Model" : selectedEntry.Name) +  " path=" + (selectedEntry == null ? "" : selectedEntry.Path ?? "") +  " resolver=" + reason);
        }

        /// <summary>
        /// Placement needs an entry with a live source, no online lock, and local
        /// host-authoritative execution. It stops any earlier placement and Delete Click, resets
        /// yaw, takes the base rotation from the source, and builds a ghost. Placement mode turns
        /// on only if the ghost is created. If that fails, the entry stays stored but the mode
        /// stays off.
        /// </summary>
        private void StartNativeWorldModelPlacement(NativeWorldModelEntry entry)
        {
            if (entry == null || entry.Source == null)
            { return; }
            if (IsWorldEditOnlineLocked()) { status = "World Edit is disabled online. Load/play the save offline to use it."; return; }
            if (!ShouldExecuteHostAuthoritativeWorldActionsLocally()) { status = "World Edit placement is offline-only."; return; }

            StopNativeWorldModelPlacement(false);
            worldEditDeleteClickMode = false;

            nativeWorldModelPlacementEntry = entry;
            LogNativeWorldEditAction( "PLACE_SELECTED",  "name=" + entry.Name +  " path=" + entry.Path +  " groundSnap=" + nativeWorldModelGroundSnap.ToString() +  " collision=" + nativeWorldModelCollision.ToString() +  " noSnapRotation=" + nativeWorldModelNoSnapRotation.ToString());
            // Yaw restarts at zero, so the preview starts at the source's own rotation.
            nativeWorldModelYaw = 0f;

            try
            {
                nativeWorldModelBaseRotation = entry.Source.transform.rotation;
            }
            catch
            {
                nativeWorldModelBaseRotation = Quaternion.identity;
            }

            // The stored distance is carried over but clamped to 1.5 to 20; for example, 25
            // becomes 20 and 0 becomes 1.5.
            nativeWorldModelDistance = Mathf.Clamp(nativeWorldModelDistance, 1.5f, 20f);

            nativeWorldModelGhost = CreateNativeWorldModelGhost(entry.Source);

            if (nativeWorldModelGhost == null)
            {
                status = "World Edit: could not create preview for " + entry.Name + ".";
                return;
            }

            nativeWorldModelPlacementMode = true;
            nativeWorldModelLastLoggedPlacementState = "";
            status = "Placing " + entry.Name + ". Left Click place, Right Click cancel.";
            LogNativeWorldEditAction("PREVIEW_READY",  "name=" + entry.Name +  " ghostRenderers=" + nativeWorldModelGhostRenderers.Count.ToString() + " ghostParts=" + nativeWorldModelGhostParts.Count.ToString() + " sourcePos=" + entry.Source.transform.position.ToString() + " sourceRot=" + entry.Source.transform.rotation.ToString());

            // The menu is closed once the preview exists, and only if it was open.
            if (menuOpen)
            {
                ToggleMenu();
            }
        }
    }

}
