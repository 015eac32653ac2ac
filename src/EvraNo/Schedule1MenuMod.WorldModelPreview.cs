/*
 * Runs a world-model placement preview. Each call to UpdateNativeWorldModelPlacer first runs the
 * enabled background stages. Then, while placement mode is on, a ghost exists and the menu is
 * closed, it moves the ghost in front of the main camera and reads the wheel and Q/E/R/G/V keys
 * for distance, yaw and toggles. It validates the spot by building bounds from the ghost's enabled
 * renderers and its static-batch proxy parts, optionally dropping the ghost onto ground found by
 * downward rays, and testing overlapping colliders for real intrusion. The outcome sets the valid
 * flag, the block reason, the red or white ghost material and deduplicated log lines, and the
 * on-screen guide reads these back. Static-batch meshes have no renderer in the ghost, so they and
 * already placed static parts are redrawn every frame with Graphics.DrawMesh.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppScheduleOne.Building;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// While true, UpdateNativeWorldModelPlacer still runs its background stages but returns
        /// before reading placement input or moving the ghost.
        /// </summary>
        private bool menuOpen;

        private const float SharedWorldPollInterval = 1.25f;
        /// <summary>
        /// Preview object that is repositioned every frame; every placement step, bounds query and
        /// preview draw is skipped while it is null.
        /// </summary>
        private GameObject nativeWorldModelGhost;
        /// <summary>
        /// Entry being placed; only its Source object is read here, so the ground rays can skip
        /// colliders under that template.
        /// </summary>
        private NativeWorldModelEntry nativeWorldModelPlacementEntry;
        private bool nativeWorldModelPlacementMode;
        /// <summary>
        /// Result of the latest update: bounds found, ground found (or snapping off) and no
        /// blocker. A left click places only when this is true.
        /// </summary>
        private bool nativeWorldModelPlacementValid;
        /// <summary>
        /// Degrees about world up, applied on top of nativeWorldModelBaseRotation. It is never
        /// wrapped, so it can grow past 360 or below zero.
        /// </summary>
        private float nativeWorldModelYaw;
        /// <summary>
        /// When true, holding Q/E turns continuously at a per-second speed; when false, each key
        /// press adds one fixed step.
        /// </summary>
        private bool nativeWorldModelNoSnapRotation;
        /// <summary>
        /// Together with nativeWorldModelGhostMaterialApplied, this records which colour was last
        /// applied, so ApplyNativeWorldModelGhostMaterial can skip reassigning materials when the
        /// blocked state is unchanged.
        /// </summary>
        private bool nativeWorldModelGhostRed;
        private bool nativeWorldModelGhostMaterialApplied;
        /// <summary>
        /// Drawn by DrawPlacedNativeWorldStaticBatchParts each frame. Entries whose root, mesh or
        /// material has gone, or whose submesh index is negative, are removed there.
        /// </summary>
        private readonly List<NativeWorldPlacedStaticDrawPart> nativeWorldPlacedStaticDrawParts =
            new List<NativeWorldPlacedStaticDrawPart>();

        /// <summary>
        /// Toggled with G. When on, a valid placement also needs ground found under the model.
        /// </summary>
        private bool nativeWorldModelGroundSnap;

        /// <summary>
        /// Toggled with V. When off, IsNativeWorldModelBlocked reports not blocked without querying
        /// physics.
        /// </summary>
        private bool nativeWorldModelCollision;

        /// <summary>
        /// Distance from the camera along its forward axis. The wheel changes it by 0.35 per unit
        /// of scroll, clamped to 1.5 through 25.
        /// </summary>
        private float nativeWorldModelDistance;

        private Quaternion nativeWorldModelBaseRotation;

        /// <summary>
        /// Renderers of the ghost. They supply the placement bounds and receive the red or white
        /// display material.
        /// </summary>
        private readonly List<Renderer> nativeWorldModelGhostRenderers =
            new List<Renderer>();

        /// <summary>
        /// Ghost parts. Those flagged as static-batch proxies are drawn with DrawMesh and can add
        /// their source bounds to the placement bounds.
        /// </summary>
        private readonly List<NativeWorldGhostPart> nativeWorldModelGhostParts =
            new List<NativeWorldGhostPart>();

        /// <summary>
        /// Text shown in the guide and in status messages; it is set to READY or to the first
        /// failing check in each preview update.
        /// </summary>
        private string nativeWorldModelPlacementBlockReason;

        /// <summary>
        /// Safe paths of the latest blocker and ground hit. Both are cleared at the start of each
        /// preview update, so an empty value means nothing was found this frame.
        /// </summary>
        private string nativeWorldModelLastBlockerPath;
        private string nativeWorldModelLastGroundPath;
        /// <summary>
        /// Deduplication key for logging. A line is written only when the new state string differs
        /// from this one. Preview states and static draw errors share it, so each kind of message
        /// resets the other.
        /// </summary>
        private string nativeWorldModelLastLoggedPlacementState;
        /// <summary>
        /// Shown by the guide as the last action; it is not written in this part of the class.
        /// </summary>
        private string nativeWorldEditLastLogLine;

        /// <summary>
        /// Switches for the stages of UpdateNativeWorldModelPlacer. All start enabled. The preview
        /// switch gates everything after the background stages.
        /// </summary>
        private bool nativeWorldLoopLogFlush = true;
        private bool nativeWorldLoopPersistence = true;
        private bool nativeWorldLoopModelScan = true;
        private bool nativeWorldLoopPlacedVisuals = true;
        private bool nativeWorldLoopFunctionalBridge = true;
        private bool nativeWorldLoopPlacementPreview = true;

        /// <summary>
        /// Picks the red or white ghost material from the build manager according to
        /// nativeWorldModelGhostRed. It returns null if the manager is missing or the lookup
        /// throws, and callers then skip drawing or recolouring.
        /// </summary>
        private Material GetNativeWorldModelGhostDisplayMaterial()
        {
            Material mat = null;
            try
            {
                BuildManager bm = GetFurnitureBuildManagerTyped();
                if (bm != null)
                {
                    mat = nativeWorldModelGhostRed ? bm.ghostMaterial_Red : bm.ghostMaterial_White;
                }
            }
            catch
            {
            }
            return mat;
        }

        /// <summary>
        /// Maps an axis-aligned box through a matrix by transforming all eight corners and
        /// enclosing them, so the result stays world-axis aligned and can be larger than the turned
        /// box. For example, a 1 by 1 by 1 box turned 45 degrees about Y becomes about 1.414 wide
        /// in X and Z.
        /// </summary>
        private Bounds TransformNativeWorldBounds(Bounds sourceBounds, Matrix4x4 matrix)
        {
            Vector3 min = sourceBounds.min;
            Vector3 max = sourceBounds.max;
            // Starts from the transformed min corner with zero size. The loop then grows the box
            // around every corner, including this one again, so no empty-box origin leaks into the
            // result.
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(min.x, min.y, min.z));
            Bounds outB = new Bounds(p, Vector3.zero);
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        // Each of ix, iy and iz selects min or max on one axis, which gives 2 x 2
                        // x 2 = 8 corners.
                        Vector3 corner = new Vector3(ix == 0 ? min.x : max.x, iy == 0 ? min.y : max.y, iz == 0 ? min.z : max.z);
                        outB.Encapsulate(matrix.MultiplyPoint3x4(corner));
                    }
                }
            }
            return outB;
        }

        /// <summary>
        /// Unions the world bounds of the enabled ghost renderers and of static proxy parts flagged
        /// to contribute. It returns false when the ghost is null or nothing contributed, and in
        /// that case leaves a zero-size box at the ghost position. A renderer or part that throws
        /// is skipped.
        /// </summary>
        private bool TryGetNativeWorldPlacementBounds(out Bounds bounds)
        {
            bounds = new Bounds(nativeWorldModelGhost == null ? Vector3.zero : nativeWorldModelGhost.transform.position, Vector3.zero);
            if (nativeWorldModelGhost == null)
            {
                return false;
            }

            // The first contributor replaces the placeholder box instead of being encapsulated, so
            // the ghost's origin point does not stretch the result.
            bool has = false;
            for (int i = 0; i < nativeWorldModelGhostRenderers.Count; i++)
            {
                Renderer r = nativeWorldModelGhostRenderers[i];
                if (r == null || !r.enabled)
                {
                    continue;
                }

                try
                {
                    if (!has)
                    {
                        bounds = r.bounds;
                        has = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
                catch
                {
                }
            }

            for (int i = 0; i < nativeWorldModelGhostParts.Count; i++)
            {
                NativeWorldGhostPart part = nativeWorldModelGhostParts[i];
                // Only static-batch proxies are handled in this loop. Their meshes are drawn with
                // DrawMesh and have no renderer in the list above, so their bounds must come from
                // the stored source data.
                if (part == null || !part.StaticBatchProxy || !part.StaticContributesBounds)
                {
                    continue;
                }

                try
                {
                    // The ghost's local-to-world matrix times the stored source world-to-local
                    // matrix carries bounds recorded in source world space to the ghost's current
                    // pose.
                    Matrix4x4 matrix = nativeWorldModelGhost.transform.localToWorldMatrix * part.StaticSourceModelWorldToLocal;
                    Bounds partBounds = TransformNativeWorldBounds(part.StaticSourceBounds, matrix);
                    if (!has)
                    {
                        bounds = partBounds;
                        has = true;
                    }
                    else
                    {
                        bounds.Encapsulate(partBounds);
                    }
                }
                catch
                {
                }
            }
            return has;
        }

        /// <summary>
        /// Draws each static-batch proxy part of the ghost with the current display material.
        /// DrawMesh only lasts one frame, so this must run on every preview update. Nothing is
        /// drawn if the material lookup returns null.
        /// </summary>
        private void DrawNativeWorldStaticBatchPreview()
        {
            if (!nativeWorldModelPlacementMode || nativeWorldModelGhost == null)
            {
                return;
            }

            Material mat = GetNativeWorldModelGhostDisplayMaterial();
            if (mat == null)
            {
                return;
            }

            for (int i = 0; i < nativeWorldModelGhostParts.Count; i++)
            {
                NativeWorldGhostPart part = nativeWorldModelGhostParts[i];
                if (part == null || !part.StaticBatchProxy || part.StaticBatchMesh == null || part.StaticBatchSubMesh < 0)
                {
                    continue;
                }

                try
                {
                    // The source render matrix places the mesh where it sat in the source world.
                    // The source world-to-local matrix makes that relative to the source model,
                    // and the ghost transform then moves it to the preview pose.
                    Matrix4x4 matrix = nativeWorldModelGhost.transform.localToWorldMatrix * part.StaticSourceModelWorldToLocal * part.StaticSourceRenderMatrix;
                    Graphics.DrawMesh(part.StaticBatchMesh, matrix, mat, part.StaticLayer, null, part.StaticBatchSubMesh);
                }
                catch (Exception e)
                {
                    // The key includes the part index, exception type and message, so an error
                    // that repeats every frame is logged once until a different state is logged.
                    string stateKey = "STATIC_PREVIEW_DRAW_ERROR|" + i + "|" + e.GetType().Name + "|" + e.Message;
                    if (!string.Equals(nativeWorldModelLastLoggedPlacementState, stateKey, StringComparison.Ordinal))
                    {
                        nativeWorldModelLastLoggedPlacementState = stateKey;
                        LogNativeWorldEditAction("STATIC_PREVIEW_DRAW_ERROR", "index=" + i + " " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws placed static parts every frame. The loop runs backwards so invalid entries can
        /// be removed in place without skipping the next one. Any exception for one part skips only
        /// that part.
        /// </summary>
        private void DrawPlacedNativeWorldStaticBatchParts()
        {
            for (int i = nativeWorldPlacedStaticDrawParts.Count - 1; i >= 0; i--)
            {
                NativeWorldPlacedStaticDrawPart part =
                    nativeWorldPlacedStaticDrawParts[i];
                if (part == null || part.PlacedRoot == null || part.Mesh == null ||
                    part.Material == null || part.SubMesh < 0)
                {
                    nativeWorldPlacedStaticDrawParts.RemoveAt(i);
                    continue;
                }

                try
                {
                    // When the part is tied to a renderer, it is drawn only while that renderer is
                    // enabled and its object is active in the hierarchy. If that check throws, the
                    // part is still drawn.
                    if (part.PlacedRenderer != null)
                    {
                        bool sourceVisible = true;
                        try
                        {
                            sourceVisible = part.PlacedRenderer.enabled &&
                                part.PlacedRenderer.gameObject.activeInHierarchy;
                        }
                        catch
                        {
                        }
                        if (!sourceVisible)
                        {
                            continue;
                        }
                    }

                    // Default pose: the source render matrix is expressed relative to the source
                    // model root, then placed under the placed root.
                    Matrix4x4 sourceMatrix =
                        part.SourceModelWorldToLocal * part.SourceRenderMatrix;
                    Matrix4x4 matrix = part.PlacedRoot.transform.localToWorldMatrix * sourceMatrix;
                    // When a placed renderer transform exists, the code measures how that
                    // transform sits relative to where the source transform sat, so moving the
                    // functional object's renderer also moves the drawn mesh. If the renderer is
                    // exactly where the source transform was, rendererLocalOffset comes out as
                    // identity and the matrix equals the default above.
                    if (part.PlacedRendererTransform != null)
                    {
                        Matrix4x4 functionalOffset =
                            part.SourceModelWorldToLocal * part.SourceTransformMatrix;
                        Matrix4x4 rendererLocalOffset =
                            part.PlacedRoot.transform.worldToLocalMatrix *
                            part.PlacedRendererTransform.localToWorldMatrix *
                            functionalOffset.inverse;
                        matrix = part.PlacedRoot.transform.localToWorldMatrix *
                            rendererLocalOffset * sourceMatrix;
                    }
                    Material drawMaterial = part.Material;
                    MaterialPropertyBlock drawPropertyBlock = part.PropertyBlock;
                    // The material follows the placed renderer's slot. It is re-read at most every
                    // 0.5 s of unscaled time and cached on the part, while the stored property
                    // block is used as it is.
                    if (part.PlacedRenderer != null && part.MaterialSlot >= 0)
                    {
                        float now = Time.unscaledTime;
                        if (part.NextVisualStateRefreshAt <= now)
                        {
                            try
                            {
                                Material[] materials =
                                    part.PlacedRenderer.sharedMaterials;
                                if (materials != null &&
                                    part.MaterialSlot < materials.Length &&
                                    materials[part.MaterialSlot] != null)
                                {
                                    drawMaterial = materials[part.MaterialSlot];
                                    part.Material = drawMaterial;
                                }
                            }
                            catch
                            {
                            }
                            // This is set even when the read fails, so a failing renderer is
                            // retried only twice a second instead of every frame.
                            part.NextVisualStateRefreshAt = now + 0.5f;
                        }
                    }
                    if (drawMaterial != null)
                    {
                        Graphics.DrawMesh(part.Mesh, matrix, drawMaterial, part.Layer,
                            null, part.SubMesh, drawPropertyBlock);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces every material slot of each ghost renderer with the red material when blocked
        /// or the white one otherwise, and gives renderers with no materials one slot. The flags
        /// are updated before the material lookup, so if the lookup returns null the colour still
        /// counts as applied and is not tried again until the blocked state flips.
        /// </summary>
        private void ApplyNativeWorldModelGhostMaterial(bool blocked)
        {
            if (nativeWorldModelGhostMaterialApplied && nativeWorldModelGhostRed == blocked)
            {
                return;
            }
            nativeWorldModelGhostRed = blocked;
            nativeWorldModelGhostMaterialApplied = true;
            Material mat = GetNativeWorldModelGhostDisplayMaterial();
            if (mat == null)
            {
                return;
            }
            for (int i = 0; i < nativeWorldModelGhostRenderers.Count; i++)
            {
                Renderer r = nativeWorldModelGhostRenderers[i];
                if (r == null)
                {
                    continue;
                }
                try
                {
                    Material[] oldMats = r.sharedMaterials;
                    // Keeps the existing slot count so each submesh gets the ghost material. For
                    // example, a renderer with 3 materials gets 3 copies.
                    int n = oldMats == null || oldMats.Length == 0 ? 1 : oldMats.Length;
                    Material[] newMats = new Material[n];
                    for (int j = 0; j < n; j++)
                    {
                        newMats[j] = mat;
                    }
                    r.sharedMaterials = newMats;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unions the bounds of the enabled renderers under root, searching inactive children too.
        /// It returns false for a null root or when no enabled renderer exists. An exception ends
        /// the search and returns whatever was gathered until then.
        /// </summary>
        private bool TryGetRendererBounds(GameObject root, out Bounds bounds)
        {
            bounds = new Bounds(root == null ? Vector3.zero : root.transform.position, Vector3.zero);
            if (root == null)
            {
                return false;
            }

            bool has = false;
            try
            {
                Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
                if (rs == null)
                {
                    return false;
                }

                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }

                    if (!has)
                    {
                        bounds = r.bounds;
                        has = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
            }
            catch
            {
            }
            return has;
        }

        /// <summary>
        /// Decides which colliders the ground and blocker tests ignore: null or destroyed
        /// colliders, anything under the ghost, optionally anything under the entry's source
        /// object, and colliders whose lowercased name plus safe path contains one of the listed
        /// fragments.
        /// </summary>
        private bool ShouldIgnoreNativeWorldPlacementCollider(Collider col, Camera camera, bool ignoreTemplateSource)
        {
            // The cast to UnityEngine.Object uses Unity's overloaded equality, so a destroyed game
            // object also counts as null here.
            if (col == null || (UnityEngine.Object)col.gameObject == null)
            {
                return true;
            }

            try
            {
                Transform tr = col.transform;
                if (nativeWorldModelGhost != null && tr != null && tr.IsChildOf(nativeWorldModelGhost.transform))
                {
                    return true;
                }

                // Only the ground search passes true. The template source can therefore still
                // block a placement but never serves as ground.
                if (ignoreTemplateSource &&
                    nativeWorldModelPlacementEntry != null &&
                    nativeWorldModelPlacementEntry.Source != null &&
                    tr != null &&
                    tr.IsChildOf(nativeWorldModelPlacementEntry.Source.transform))
                {
                    return true;
                }
            }
            catch
            {
            }

            // The name and path are read in separate tries, so a failure in one still leaves the
            // other usable for the match below.
            string name = "";
            string safePath = "";
            try
            {
                name = col.gameObject.name ?? "";
            }
            catch
            {
            }
            try
            {
                safePath = WorldEditModelUtility.GetWorldEditSafePath(col.gameObject);
            }
            catch
            {
            }

            // Name and path are joined and lowercased so the fragment checks do not depend on
            // case.
            string key = (name + " " + safePath).ToLowerInvariant();
            if (key.Contains("client (") || key.Contains("/player") ||
                key.Contains("localplayer") || key.Contains("uglymenu_worldmodel_ghost") ||
                key.Contains("uglymenu_worldmodel_collisionprobe"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts downward rays on a 3 by 3 grid over the bounds footprint, starting above the top.
        /// Each ray takes its nearest acceptable hit, and the highest of those becomes the ground.
        /// A hit counts only if it is not ignored, faces up enough and lies no higher than a margin
        /// above the model bottom, so surfaces the model already overlaps are not chosen.
        /// </summary>
        private bool TryFindNativeWorldGroundY(Bounds bounds, Camera camera, out float groundY, out string groundPath)
        {
            groundY = 0f;
            groundPath = "";

            // The grid is inset to 72% of the half-extents, with at least 0.02. For a model 2 wide
            // (extents.x 1), the rays fall at center minus 0.72, center and center plus 0.72.
            float insetX = Mathf.Max(0.02f, bounds.extents.x * 0.72f);
            float insetZ = Mathf.Max(0.02f, bounds.extents.z * 0.72f);
            float[] offsetsX = new float[] { bounds.center.x, bounds.center.x - insetX, bounds.center.x + insetX };
            float[] offsetsZ = new float[] { bounds.center.z, bounds.center.z - insetZ, bounds.center.z + insetZ };
            bool foundAny = false;
            float highestGround = float.NegativeInfinity;
            string highestPath = "";
            // Rays start at least 0.75 above the top of the bounds, or 20% of the half-height
            // above it if that is larger, so they begin outside the model.
            float rayTop = bounds.max.y + Mathf.Max(0.75f, bounds.extents.y * 0.2f);
            // Hits above the bottom plus 18% of the height, clamped to 0.45 through 1.25, are
            // skipped. A 4 m tall model gets a 0.72 m margin, so ground slightly inside the model
            // can still pull it down.
            float ignoreBelowModelBottom = bounds.min.y + Mathf.Max(0.45f, Mathf.Min(1.25f, bounds.size.y * 0.18f));
            // The ray length is at least 100 and grows with model height, so ground far below the
            // preview point is still found.
            float rayDistance = Mathf.Max(100f, bounds.size.y + 80f);

            for (int x = 0; x < offsetsX.Length; x++)
            {
                for (int z = 0; z < offsetsZ.Length; z++)
                {
                    Ray ray = new Ray(new Vector3(offsetsX[x], rayTop, offsetsZ[z]), Vector3.down);
                    RaycastHit[] hits = null;
                    try
                    {
                        hits = Physics.RaycastAll(ray, rayDistance, ~0, QueryTriggerInteraction.Ignore);
                    }
                    catch
                    {
                    }
                    if (hits == null || hits.Length == 0)
                    {
                        continue;
                    }

                    // The hits are sorted nearest first because RaycastAll returns them in no
                    // defined order, and the loop below depends on finding the first acceptable
                    // hit.
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider hitCol = hits[i].collider;
                        if (ShouldIgnoreNativeWorldPlacementCollider(hitCol, camera, true))
                        {
                            continue;
                        }
                        // A normal.y under 0.28 means the surface is steeper than about 74 degrees
                        // from horizontal, so walls and undersides are not used as ground.
                        if (hits[i].normal.y < 0.28f)
                        {
                            continue;
                        }
                        if (hits[i].point.y > ignoreBelowModelBottom)
                        {
                            continue;
                        }
                        if (!foundAny || hits[i].point.y > highestGround)
                        {
                            highestGround = hits[i].point.y;
                            try { highestPath = WorldEditModelUtility.GetWorldEditSafePath(hitCol.gameObject); } catch { highestPath = ""; }
                        }
                        foundAny = true;
                        // Only the nearest acceptable hit of each ray counts, so lower surfaces
                        // beneath it, such as terrain under a floor, are ignored.
                        break;
                    }
                }
            }

            // Fallback: one ray at the footprint center with the same filters, used only when the
            // grid found nothing.
            if (!foundAny)
            {
                Ray ray = new Ray(new Vector3(bounds.center.x, rayTop, bounds.center.z), Vector3.down);
                RaycastHit[] hits = null;
                try
                {
                    hits = Physics.RaycastAll(ray, rayDistance, ~0, QueryTriggerInteraction.Ignore);
                }
                catch
                {
                }

                if (hits != null && hits.Length > 0)
                {
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        Collider hitCol = hits[i].collider;
                        if (ShouldIgnoreNativeWorldPlacementCollider(hitCol, camera, true))
                        {
                            continue;
                        }
                        if (hits[i].normal.y < 0.28f)
                        {
                            continue;
                        }
                        if (hits[i].point.y > ignoreBelowModelBottom)
                        {
                            continue;
                        }

                        highestGround = hits[i].point.y;
                        try { highestPath = WorldEditModelUtility.GetWorldEditSafePath(hitCol.gameObject); } catch { highestPath = ""; }
                        foundAny = true;
                        break;
                    }
                }
            }

            if (foundAny)
            {
                groundY = highestGround;
                groundPath = highestPath ?? "";
            }
            return foundAny;
        }

        /// <summary>
        /// Filters the OverlapBox candidates. It returns true if the collider contains the bounds
        /// center, if its closest point to the center lies above a thin band at the bottom of the
        /// bounds, or if it contains one of up to 27 inner sample points. A collider that only
        /// touches within the bottom band and misses every sample is treated as the surface the
        /// model stands on.
        /// </summary>
        private bool ColliderActuallyCutsIntoModel(Collider col, Bounds bounds)
        {
            if (col == null)
            {
                return false;
            }

            // The bottom band is 6% of the height, clamped to 0.08 through 0.18. A 2 m tall model
            // gets 0.12 above its bottom.
            float groundIgnoreAbove = bounds.min.y + Mathf.Min(0.18f, Mathf.Max(0.08f, bounds.size.y * 0.06f));

            try
            {
                Vector3 p = col.ClosestPoint(bounds.center);
                Vector3 d = p - bounds.center;
                // 0.0004 is 0.02 squared. ClosestPoint returns the query point itself when that
                // point is inside the collider, so a distance within 2 cm counts as inside.
                if (d.sqrMagnitude <= 0.0004f)
                {
                    return true;
                }
                if (p.y > groundIgnoreAbove)
                {
                    return true;
                }
            }
            catch
            {
            }

            float insetX = bounds.extents.x * 0.76f;
            float insetZ = bounds.extents.z * 0.76f;
            // Keeps the upper and lower sample layers off the top and bottom faces. The min of the
            // two terms always equals max(0.06, 8% of height), so a 2 m tall box is padded by
            // 0.16.
            float sampleYPadding = Mathf.Min(Mathf.Max(0.06f, bounds.size.y * 0.08f), Mathf.Max(0.06f, bounds.size.y * 0.28f));
            float sampleMinY = bounds.min.y + sampleYPadding;
            float sampleMaxY = bounds.max.y - sampleYPadding;
            // For a box thinner than twice the padding, all vertical samples collapse to the
            // center height.
            if (sampleMaxY < sampleMinY)
            {
                sampleMinY = sampleMaxY = bounds.center.y;
            }

            float[] xs = new float[] { bounds.center.x - insetX, bounds.center.x, bounds.center.x + insetX };
            // A single sample layer is used when the vertical range is under 2 cm, giving 9
            // samples instead of 27.
            float[] ys = Mathf.Abs(sampleMaxY - sampleMinY) < 0.02f
                ? new float[] { bounds.center.y }
                : new float[] { sampleMinY, bounds.center.y, sampleMaxY };
            float[] zs = new float[] { bounds.center.z - insetZ, bounds.center.z, bounds.center.z + insetZ };

            for (int ix = 0; ix < xs.Length; ix++)
            {
                for (int iy = 0; iy < ys.Length; iy++)
                {
                    for (int iz = 0; iz < zs.Length; iz++)
                    {
                        Vector3 sample = new Vector3(xs[ix], ys[iy], zs[iz]);
                        try
                        {
                            Vector3 p = col.ClosestPoint(sample);
                            Vector3 d = p - sample;
                            if (d.sqrMagnitude <= 0.0004f)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true, with the blocker's safe path, for the first overlapping collider that
        /// passes both the ignore filter and the intrusion test. The query box is shrunk to 94%
        /// horizontally and 90% vertically, with at least 0.04 half-extent, and lifted 3.5 cm. This
        /// makes faces that only touch walls or the floor less likely to count.
        /// </summary>
        private bool IsNativeWorldModelBlocked(Bounds bounds, out string blockerPath)
        {
            blockerPath = "";
            if (!nativeWorldModelCollision)
            {
                return false;
            }

            Vector3 halfExtents = bounds.extents;
            halfExtents.x = Mathf.Max(0.04f, halfExtents.x * 0.94f);
            halfExtents.y = Mathf.Max(0.04f, halfExtents.y * 0.9f);
            halfExtents.z = Mathf.Max(0.04f, halfExtents.z * 0.94f);

            Vector3 center = bounds.center + Vector3.up * 0.035f;
            Collider[] cols = null;
            try
            {
                // An unrotated box matches the world-aligned bounds. ~0 queries every layer, and
                // trigger colliders are skipped.
                cols = Physics.OverlapBox(center, halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            }
            catch
            {
            }
            if (cols == null)
            {
                return false;
            }

            Camera camera = Camera.main;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                if (ShouldIgnoreNativeWorldPlacementCollider(col, camera, false))
                {
                    continue;
                }
                if (!ColliderActuallyCutsIntoModel(col, bounds))
                {
                    continue;
                }

                try { blockerPath = WorldEditModelUtility.GetWorldEditSafePath(col.gameObject); } catch { blockerPath = ""; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Per-frame driver. The background stages run first in a fixed order even when nothing is
        /// being placed. The preview then returns early when placement is off, ends placement with
        /// false when the world is not ready, and waits while the menu is open.
        /// </summary>
        private void UpdateNativeWorldModelPlacer()
        {
            if (nativeWorldLoopLogFlush)
            {
                FlushNativeWorldEditActionLog();
            }

            if (nativeWorldLoopPersistence)
            {
                UpdateNativeWorldModelPersistence();
            }
            if (nativeWorldLoopModelScan)
            {
                TickNativeWorldModelScan();
            }
            if (nativeWorldLoopPlacedVisuals)
            {
                DrawPlacedNativeWorldStaticBatchParts();
            }
            if (nativeWorldLoopFunctionalBridge)
            {
                TickNativeWorldFunctionalBindings();
            }
            if (!nativeWorldLoopPlacementPreview)
            {
                return;
            }
            if (!nativeWorldModelPlacementMode || nativeWorldModelGhost == null)
            {
                return;
            }

            if (!IsGameplayWorldReady())
            {
                StopNativeWorldModelPlacement(false);
                return;
            }

            if (menuOpen)
            {
                return;
            }

            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            float wheel = 0f;
            try
            {
                wheel = Input.mouseScrollDelta.y;
            }
            catch
            {
            }
            // The small dead zone ignores scroll noise. One notch of +1 from a distance of 5 gives
            // 5.35.
            if (Mathf.Abs(wheel) > 0.01f)
            {
                float beforeDistance = nativeWorldModelDistance;
                nativeWorldModelDistance = Mathf.Clamp(nativeWorldModelDistance + wheel * 0.35f, 1.5f, 25f);
                LogNativeWorldEditAction("DISTANCE", "wheel=" + wheel.ToString("0.###") + " before=" + beforeDistance.ToString("0.###") + " after=" + nativeWorldModelDistance.ToString("0.###"));
            }

            bool fineRotate = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.R))
            {
                nativeWorldModelNoSnapRotation = !nativeWorldModelNoSnapRotation;
                LogNativeWorldEditAction("ROTATION_MODE", "noSnap=" + nativeWorldModelNoSnapRotation.ToString());
            }
            // Free mode turns at 90 degrees per second, or 25 with Shift held. It is scaled by
            // unscaled delta time, so it still turns while game time is slowed or paused.
            if (nativeWorldModelNoSnapRotation)
            {
                float rotationSpeed = fineRotate ? 25f : 90f;
                float freeYaw = 0f;
                if (Input.GetKey(KeyCode.Q)) freeYaw -= 1f;
                if (Input.GetKey(KeyCode.E)) freeYaw += 1f;
                if (Mathf.Abs(freeYaw) > 0.01f)
                {
                    nativeWorldModelYaw += freeYaw * rotationSpeed * Time.unscaledDeltaTime;
                }
                if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E))
                {
                    LogNativeWorldEditAction("ROTATE_FREE_START", "speed=" + rotationSpeed.ToString() + " yaw=" + nativeWorldModelYaw.ToString());
                }
                if (Input.GetKeyUp(KeyCode.Q) || Input.GetKeyUp(KeyCode.E))
                {
                    LogNativeWorldEditAction("ROTATE_FREE_STOP", "yaw=" + nativeWorldModelYaw.ToString());
                }
            }
            else
            {
                // Snap mode adds 15 degrees per press, or 2.5 with Shift held.
                float step = fineRotate ? 2.5f : 15f;
                if (Input.GetKeyDown(KeyCode.Q))
                {
                    nativeWorldModelYaw -= step;
                    LogNativeWorldEditAction("ROTATE", "key=Q step=-" + step.ToString() + " yaw=" + nativeWorldModelYaw.ToString());
                }
                if (Input.GetKeyDown(KeyCode.E))
                {
                    nativeWorldModelYaw += step;
                    LogNativeWorldEditAction("ROTATE", "key=E step=" + step.ToString() + " yaw=" + nativeWorldModelYaw.ToString());
                }
            }

            if (Input.GetKeyDown(KeyCode.G))
            {
                nativeWorldModelGroundSnap = !nativeWorldModelGroundSnap;
                LogNativeWorldEditAction("GROUND_SNAP_TOGGLE", "enabled=" + nativeWorldModelGroundSnap.ToString());
            }

            if (Input.GetKeyDown(KeyCode.V))
            {
                nativeWorldModelCollision = !nativeWorldModelCollision;
                LogNativeWorldEditAction("COLLISION_TOGGLE", "enabled=" + nativeWorldModelCollision.ToString());
            }

            // The target follows the full camera forward including pitch, so looking down brings
            // the ghost lower; ground snapping then corrects the height.
            Vector3 targetPos = camera.transform.position + camera.transform.forward * nativeWorldModelDistance;
            // The yaw is multiplied on the left, so it turns about world up after the base
            // rotation is applied.
            Quaternion targetRot = Quaternion.Euler(0f, nativeWorldModelYaw, 0f) * nativeWorldModelBaseRotation;

            nativeWorldModelGhost.transform.position = targetPos;
            nativeWorldModelGhost.transform.rotation = targetRot;
            // Both paths are cleared before the checks so the guide and the log never show a hit
            // from an earlier frame.
            nativeWorldModelLastGroundPath = "";
            nativeWorldModelLastBlockerPath = "";

            // With snapping off, ground always counts as found. With snapping on, it becomes true
            // only if a ground hit is found below.
            bool groundOk = !nativeWorldModelGroundSnap;
            Bounds bounds;
            bool hasBounds = TryGetNativeWorldPlacementBounds(out bounds);
            if (hasBounds && nativeWorldModelGroundSnap)
            {
                float groundY;
                if (TryFindNativeWorldGroundY(bounds, camera, out groundY, out nativeWorldModelLastGroundPath))
                {
                    // Moves the model so its bounds bottom sits on the ground. A bottom at 1.3
                    // over ground at 0.0 moves it down 1.3. The bounds are then recomputed so the
                    // blocker test uses the snapped box.
                    float move = groundY - bounds.min.y;
                    nativeWorldModelGhost.transform.position += Vector3.up * move;
                    groundOk = true;
                    hasBounds = TryGetNativeWorldPlacementBounds(out bounds);
                }
            }

            bool blocked = false;
            if (hasBounds)
            {
                blocked = IsNativeWorldModelBlocked(bounds, out nativeWorldModelLastBlockerPath);
            }

            // The reasons below are checked in the same order as this condition, so the first
            // failing check names the state.
            nativeWorldModelPlacementValid = hasBounds && groundOk && !blocked;

            if (!hasBounds)
            {
                nativeWorldModelPlacementBlockReason = "NO MODEL BOUNDS";
            }
            else if (!groundOk)
            {
                nativeWorldModelPlacementBlockReason = "NO GROUND UNDER MODEL";
            }
            else if (blocked)
            {
                nativeWorldModelPlacementBlockReason = "COLLIDING WITH WALL / OBJECT";
            }
            else
            {
                nativeWorldModelPlacementBlockReason = "READY";
            }
            // Runs every frame, but only reassigns materials when the blocked state changes.
            ApplyNativeWorldModelGhostMaterial(!nativeWorldModelPlacementValid);
            DrawNativeWorldStaticBatchPreview();

            // The state string covers the reason, both paths and both toggles, so a log line is
            // written only when one of them changes, not every frame.
            string currentLogState = nativeWorldModelPlacementBlockReason + "|ground=" + nativeWorldModelLastGroundPath + "|blocker=" + nativeWorldModelLastBlockerPath + "|snap=" + nativeWorldModelGroundSnap.ToString() + "|collision=" + nativeWorldModelCollision.ToString();
            if (!string.Equals(nativeWorldModelLastLoggedPlacementState, currentLogState, StringComparison.Ordinal))
            {
                nativeWorldModelLastLoggedPlacementState = currentLogState;
                LogNativeWorldEditAction(
                    "PREVIEW_STATE",
                    "state=" + nativeWorldModelPlacementBlockReason +
                    " valid=" + nativeWorldModelPlacementValid.ToString() +
                    " pos=" + nativeWorldModelGhost.transform.position.ToString() +
                    " boundsMin=" + (hasBounds ? bounds.min.ToString() : "NONE") +
                    " boundsMax=" + (hasBounds ? bounds.max.ToString() : "NONE") +
                    " ground=" + nativeWorldModelLastGroundPath +
                    " blocker=" + nativeWorldModelLastBlockerPath);
            }

            // Right click is checked before left click, so pressing both in one frame cancels.
            if (Input.GetMouseButtonDown(1))
            {
                LogNativeWorldEditAction("CANCEL_CLICK", "right mouse");
                StopNativeWorldModelPlacement(true);
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                LogNativeWorldEditAction("PLACE_CLICK", "valid=" + nativeWorldModelPlacementValid.ToString() + " state=" + nativeWorldModelPlacementBlockReason + " pos=" + nativeWorldModelGhost.transform.position.ToString() + " ground=" + nativeWorldModelLastGroundPath + " blocker=" + nativeWorldModelLastBlockerPath);
                // An invalid click keeps placement running and only reports the reason, so the
                // user can move the ghost and click again.
                if (!nativeWorldModelPlacementValid)
                {
                    status = "World Edit: cannot place - " + nativeWorldModelPlacementBlockReason + ". Move the model until the preview is white.";
                    LogNativeWorldEditAction("PLACE_BLOCKED", nativeWorldModelPlacementBlockReason);
                    return;
                }

                PlaceNativeWorldModel();
            }
        }

        /// <summary>
        /// Immediate-mode GUI panel, so it has to be called during an OnGUI pass each frame. It
        /// only reads state written by the placer and changes nothing.
        /// </summary>
        private void DrawNativeWorldModelPlacementGuide()
        {
            Rect box = new Rect(18f, 18f, 760f, 190f);
            DrawFilledRect(box, new Color(0.03f, 0.06f, 0.08f, 0.9f));

            GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 16;
            titleStyle.richText = true;
            titleStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(box.x + 14f, box.y + 10f, box.width - 28f, 24f), "<b>WORLD EDIT - MODEL PLACEMENT</b>", titleStyle);

            GUIStyle lineStyle = new GUIStyle(GUI.skin.label);
            lineStyle.fontSize = 13;
            lineStyle.normal.textColor = Color.white;
            // When the placement is valid, the panel shows the click prompt instead of the READY
            // reason text.
            string state = nativeWorldModelPlacementValid ? "READY - LEFT CLICK TO PLACE" : nativeWorldModelPlacementBlockReason;
            GUI.Label(new Rect(box.x + 14f, box.y + 40f, box.width - 28f, 22f), state, lineStyle);
            GUI.Label(new Rect(box.x + 14f, box.y + 64f, box.width - 28f, 22f), "Wheel = distance | Q/E = rotate | R = snap/free | G = ground snap | V = collision", lineStyle);
            GUI.Label(new Rect(box.x + 14f, box.y + 88f, box.width - 28f, 22f), "Right Click = cancel", lineStyle);
            GUI.Label(new Rect(box.x + 14f, box.y + 112f, box.width - 28f, 22f), "Ground: " + (string.IsNullOrEmpty(nativeWorldModelLastGroundPath) ? "-" : nativeWorldModelLastGroundPath), lineStyle);
            GUI.Label(new Rect(box.x + 14f, box.y + 136f, box.width - 28f, 22f), "Blocker: " + (string.IsNullOrEmpty(nativeWorldModelLastBlockerPath) ? "-" : nativeWorldModelLastBlockerPath), lineStyle);
            GUI.Label(new Rect(box.x + 14f, box.y + 160f, box.width - 28f, 22f), "Last action: " + (string.IsNullOrEmpty(nativeWorldEditLastLogLine) ? "-" : nativeWorldEditLastLogLine), lineStyle);
        }
    }
}
