using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// This returns null whenever there is no ghost, no root or no recorded parts, and the
        /// caller then gets no visual.
        /// </summary>
        private GameObject CreatePlacedNativeWorldModelVisual(GameObject placedRoot)
        {
            if (nativeWorldModelGhost == null || placedRoot == null || nativeWorldModelGhostParts.Count == 0)
            {
                return null;
            }

            GameObject dynamicVisual = null;
            try
            {
                dynamicVisual = new GameObject("UglyMenu_WorldModel_VisualProxyHost");
                dynamicVisual.transform.SetParent(placedRoot.transform, false);
                dynamicVisual.transform.localPosition = Vector3.zero;
                dynamicVisual.transform.localRotation = Quaternion.identity;
                dynamicVisual.transform.localScale = Vector3.one;

                int recreated = 0;
                int staticProxyCount = 0;
                int materialCount = 0;
                int skipped = 0;
                for (int i = 0; i < nativeWorldModelGhostParts.Count; i++)
                {
                    NativeWorldGhostPart part = nativeWorldModelGhostParts[i];
                    if (part == null)
                    {
                        continue;
                    }

                    MeshRenderer placedRenderer = FindPlacedNativeWorldRenderer(placedRoot, part);
                    // A static-batch part has no usable renderer of its own. It is added to the
                    // placed static draw list with its source matrices, and the drawing happens
                    // there.
                    if (part.StaticBatchProxy)
                    {
                        Material proxyMaterial = null;
                        if (part.FinalMaterials != null && part.FinalMaterials.Length > 0)
                        {
                            // Only the first final material is used for a static proxy, so it adds
                            // exactly one to the material count.
                            proxyMaterial = part.FinalMaterials[0];
                        }

                        if (proxyMaterial == null || part.StaticBatchMesh == null || part.StaticBatchSubMesh < 0)
                        {
                            skipped++;
                            LogNativeWorldEditAction("FINAL_STATIC_PROXY_SKIP", "index=" + i.ToString() + " path=" + part.SourcePath + " reason=missing mesh/material/submesh");
                            continue;
                        }

                        Transform placedTransform = placedRenderer != null
                            ? placedRenderer.transform
                            : FindNativeWorldRelativeTransform(placedRoot.transform, part.SourceRelativePath);
                        // The placed renderer is stored only when suppression succeeded, so the
                        // draw part never holds a renderer that is still drawing.
                        bool placedRendererDisabled = SuppressPlacedStaticRendererWithoutChangingEnabled(placedRenderer);
                        nativeWorldPlacedStaticDrawParts.Add(new NativeWorldPlacedStaticDrawPart
                        {
                            PlacedRoot = placedRoot,
                            Mesh = part.StaticBatchMesh,
                            SubMesh = part.StaticBatchSubMesh,
                            MaterialSlot = part.StaticMaterialSlot,
                            SourceRenderMatrix = part.StaticSourceRenderMatrix,
                            SourceTransformMatrix = part.StaticSourceTransformMatrix,
                            SourceModelWorldToLocal = part.StaticSourceModelWorldToLocal,
                            PlacedRendererTransform = placedTransform,
                            PlacedRenderer = placedRendererDisabled ? placedRenderer : null,
                            Material = proxyMaterial,
                            Layer = part.StaticLayer,
                            SourcePath = part.SourcePath ?? "",
                            SourceRelativePath = part.SourceRelativePath ?? "",
                            PropertyBlock = part.StaticPropertyBlock
                        });
                        staticProxyCount++;
                        materialCount++;
                        // Per-part logging is limited to the first 24 indices to keep the log
                        // short.
                        if (i < 24)
                        {
                            LogNativeWorldEditAction("FINAL_STATIC_GPU_PROXY", "index=" + i.ToString()
                                + " subMesh=" + part.StaticBatchSubMesh.ToString()
                                + " path=" + part.SourcePath
                                + " relative=" + part.SourceRelativePath
                                + " trackedRenderer=" + (placedRenderer != null).ToString()
                                + " material=" + DescribeNativeWorldMaterial(proxyMaterial));
                        }
                        continue;
                    }

                    if (placedRenderer != null)
                    {
                        Material[] materials = part.FinalMaterials;
                        if (materials == null || materials.Length == 0)
                        {
                            // When no final materials were prepared, this falls back to the source
                            // renderer's current materials.
                            if (part.SourceRenderer != null)
                            {
                                materials = GetNativeWorldRendererMaterials(part.SourceRenderer, "FINAL:" + part.SourcePath);
                            }
                        }

                        if (materials != null && materials.Length > 0)
                        {
                            try
                            {
                        // sharedMaterials expects a native array, so the managed materials are
                        // copied into one. A failed assignment is ignored, but those slots are
                        // still counted.
                        Il2CppReferenceArray<Material> iMats = new Il2CppReferenceArray<Material>(materials.Length);
                        for (int mi = 0; mi < materials.Length; mi++)
                        {
                            iMats[mi] = materials[mi];
                        }
                        placedRenderer.sharedMaterials = iMats;
                            }
                            catch
                            {
                            }
                            materialCount += materials.Length;
                        }
                        else
                        {
                            skipped++;
                        }
                        try
                        {
                            if (part.SourceRenderer != null)
                            {
                                placedRenderer.shadowCastingMode = part.SourceRenderer.shadowCastingMode;
                                placedRenderer.receiveShadows = part.SourceRenderer.receiveShadows;
                                placedRenderer.lightProbeUsage = part.SourceRenderer.lightProbeUsage;
                                placedRenderer.reflectionProbeUsage = part.SourceRenderer.reflectionProbeUsage;
                                Material visualMaterial = null;
                                try
                                {
                                    // The first material actually on the placed renderer after
                                    // assignment is what the captured property block is built
                                    // against.
                                    Material[] iMaterials = (Material[])placedRenderer.sharedMaterials;
                                    if (iMaterials != null && iMaterials.Length > 0)
                                    {
                                        visualMaterial = iMaterials[0];
                                    }
                                }
                                catch
                                {
                                }
                                // The source renderer's visual property block is copied so the
                                // copy looks like the source.
                                MaterialPropertyBlock block = CaptureNativeWorldRendererVisualBlock(part.SourceRenderer, visualMaterial, -1, null);
                                placedRenderer.SetPropertyBlock(block);
                            }
                        }
                        catch
                        {
                        }
                        recreated++;
                        if (i < 24)
                        {
                            LogNativeWorldEditAction("FINAL_NATIVE_DYNAMIC_RENDERER", "index=" + i.ToString() + " path=" + part.SourcePath + " relative=" + part.SourceRelativePath + " materialSlots=" + (materials == null ? 0 : materials.Length).ToString());
                        }
                    }
                }

                // The host is kept only when at least one part was handled and at least one
                // material slot was counted. Otherwise it is destroyed and null is returned.
                if ((recreated == 0 && staticProxyCount == 0) || materialCount == 0)
                {
                    try { UnityEngine.Object.Destroy(dynamicVisual); } catch { }
                    LogNativeWorldEditAction("FINAL_VISUAL_FAILED", "dynamicNativeRenderers=" + recreated.ToString() + " staticProxyParts=" + staticProxyCount.ToString() + " materialSlots=" + materialCount.ToString() + " materiallessParts=" + skipped.ToString());
                    return null;
                }

                dynamicVisual.SetActive(true);
                LogNativeWorldEditAction("FINAL_VISUAL_READY", "lodPolicy=highest-detail-only dynamicNativeRenderers=" + recreated.ToString() + " staticProxyParts=" + staticProxyCount.ToString() + " materialSlots=" + materialCount.ToString() + " materiallessParts=" + skipped.ToString() + " pos=" + placedRoot.transform.position.ToString() + " rot=" + placedRoot.transform.rotation.ToString());
                return dynamicVisual;
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("FINAL_VISUAL_ERROR", ex.GetType().Name + ": " + ex.Message);
                if (dynamicVisual != null)
                {
                    try { UnityEngine.Object.Destroy(dynamicVisual); } catch { }
                }
                return null;
            }
        }

        private void DisableNativeCloneMeshRenderers(GameObject placedRoot, GameObject dynamicVisual)
        {
        }

        private bool TryGetNativeWorldPlacedColliderBounds(GameObject placedRoot, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (placedRoot == null)
            {
                return false;
            }

            bool found = false;
            try
            {
                // Inactive children are included in the search.
                Collider[] colliders = placedRoot.GetComponentsInChildren<Collider>(true);
                if (colliders != null)
                {
                    for (int i = 0; i < colliders.Length; i++)
                    {
                        Collider collider = colliders[i];
                        if (collider == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Only enabled, non-trigger colliders shape the obstacle, because
                            // triggers do not block movement.
                            if (!collider.enabled || collider.isTrigger)
                            {
                                continue;
                            }

                            if (!found)
                            {
                                bounds = collider.bounds;
                                found = true;
                            }
                            else
                            {
                                bounds.Encapsulate(collider.bounds);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return found;
        }

        private void TryAddNativeWorldNpcObstacle(GameObject placedRoot)
        {
            if (placedRoot == null)
            {
                return;
            }

            try
            {
                // The obstacle type is resolved by name at runtime, and its members are set by
                // name below. When the type is not loaded, the method logs and returns without
                // adding anything.
                Type obstacleType = FindLoadedTypeExact("UnityEngine.AI.NavMeshObstacle");
                if (obstacleType == null)
                {
                    LogNativeWorldEditAction("NPC_OBSTACLE", "available=false");
                    return;
                }

                Bounds bounds;
                if (!TryGetNativeWorldPlacedColliderBounds(placedRoot, out bounds))
                {
                    LogNativeWorldEditAction("NPC_OBSTACLE", "available=true added=false reason=no-solid-collider-bounds");
                    return;
                }

                Component obstacle = null;
                try
                {
                    // An existing obstacle on the root is reused, so calling this again does not
                    // stack components.
                    obstacle = placedRoot.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(obstacleType));
                }
                catch
                {
                }

                if (obstacle == null)
                {
                    try
                    {
                        obstacle = placedRoot.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(obstacleType));
                    }
                    catch
                    {
                    }
                }

                if (obstacle == null)
                {
                    LogNativeWorldEditAction("NPC_OBSTACLE", "available=true added=false reason=add-component-failed");
                    return;
                }

                Vector3 localCenter = placedRoot.transform.InverseTransformPoint(bounds.center);
                Vector3 lossy = placedRoot.transform.lossyScale;
                // Collider bounds are in world space. Dividing by the absolute lossy scale gives
                // the obstacle's local size, and the 0.0001 floor avoids dividing by zero.
                // Example: a 2 m wide bound under a scale of 2 gives a local width of 1.
                Vector3 localSize = new Vector3(
                    bounds.size.x / Mathf.Max(0.0001f, Mathf.Abs(lossy.x)),
                    bounds.size.y / Mathf.Max(0.0001f, Mathf.Abs(lossy.y)),
                    bounds.size.z / Mathf.Max(0.0001f, Mathf.Abs(lossy.z)));
                // The box is shrunk to 92% horizontally and 96% vertically, with a floor of 0.1.
                // Example: a local width of 1 becomes 0.92, and a width of 0.05 becomes 0.1.
                localSize.x = Mathf.Max(0.1f, localSize.x * 0.92f);
                localSize.y = Mathf.Max(0.1f, localSize.y * 0.96f);
                localSize.z = Mathf.Max(0.1f, localSize.z * 0.92f);

                TrySetMember(obstacle, "shape", "Box");
                TrySetMember(obstacle, "center", localCenter);
                TrySetMember(obstacle, "size", localSize);
                // Carving applies only while the obstacle is stationary. With a zero
                // time-to-stationary, it carves as soon as it stops moving by more than 0.01.
                TrySetMember(obstacle, "carving", true);
                TrySetMember(obstacle, "carveOnlyStationary", true);
                TrySetMember(obstacle, "moveThreshold", 0.01f);
                TrySetMember(obstacle, "timeToStationary", 0f);
                TrySetMember(obstacle, "enabled", true);
                LogNativeWorldEditAction("NPC_OBSTACLE", "available=true added=true center=" + localCenter.ToString() + " size=" + localSize.ToString() + " carving=true");
            }
            catch (Exception ex)
            {
                LogNativeWorldEditAction("NPC_OBSTACLE_ERROR", ex.GetType().Name + ": " + ex.Message);
            }
        }

        private bool IsNativeWorldTransformInsideRoot(Transform root, Transform target)
        {
            if (root == null || target == null)
            {
                return false;
            }

            Transform cursor = target;
            int guard = 0;
            // The guard caps how many parents are walked, so the loop ends even on a very deep
            // chain.
            while (cursor != null && guard++ < FT_REPOSITION)
            {
                if (cursor == root)
                {
                    return true;
                }
                cursor = cursor.parent;
            }

            return false;
        }

        private object MapNativeWorldSourceReferenceToPlaced(GameObject sourceRoot, GameObject placedRoot, object sourceValue)
        {
            if (sourceRoot == null || placedRoot == null || sourceValue == null)
            {
                return sourceValue;
            }

            try
            {
                Transform sourceTransform = sourceValue as Transform;
                if (sourceTransform != null)
                {
                    // References that point outside the source root are returned unchanged, so
                    // shared scene objects stay shared between the source and the copy.
                    if (!IsNativeWorldTransformInsideRoot(sourceRoot.transform, sourceTransform))
                    {
                        return sourceValue;
                    }

                    string relative = GetNativeWorldRelativeTransformPath(sourceRoot.transform, sourceTransform);
                    Transform mapped = FindNativeWorldRelativeTransform(placedRoot.transform, relative);
                    return mapped != null ? mapped : sourceValue;
                }

                GameObject sourceObject = sourceValue as GameObject;
                if (sourceObject != null && sourceObject.transform != null)
                {
                    if (!IsNativeWorldTransformInsideRoot(sourceRoot.transform, sourceObject.transform))
                    {
                        return sourceValue;
                    }

                    string relative = GetNativeWorldRelativeTransformPath(sourceRoot.transform, sourceObject.transform);
                    Transform mapped = FindNativeWorldRelativeTransform(placedRoot.transform, relative);
                    return mapped != null ? mapped.gameObject : sourceValue;
                }

                Component sourceComponent = sourceValue as Component;
                if (sourceComponent != null && sourceComponent.transform != null)
                {
                    if (!IsNativeWorldTransformInsideRoot(sourceRoot.transform, sourceComponent.transform))
                    {
                        return sourceValue;
                    }

                    string relative = GetNativeWorldRelativeTransformPath(sourceRoot.transform, sourceComponent.transform);
                    Transform mapped = FindNativeWorldRelativeTransform(placedRoot.transform, relative);
                    if (mapped == null)
                    {
                        return sourceValue;
                    }

                    try
                    {
                        // The component is matched by its exact runtime type on the object at the
                        // same relative path. When no such component exists, the source reference
                        // is kept.
                        Component placedComponent = mapped.gameObject.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(sourceComponent.GetType()));
                        if (placedComponent != null)
                        {
                            return placedComponent;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return sourceValue;
        }

        private bool RebindNativeWorldFunctionalMember(GameObject sourceRoot, GameObject placedRoot, object sourceComponent, object placedComponent, string memberName)
        {
            if (sourceRoot == null || placedRoot == null || sourceComponent == null || placedComponent == null)
            {
                return false;
            }

            object sourceValue;
            if (!TryGetMember(sourceComponent, memberName, out sourceValue))
            {
                return false;
            }

            // When mapping fails, the original value is written back, so the member still points
            // at the source object.
            object mappedValue = MapNativeWorldSourceReferenceToPlaced(sourceRoot, placedRoot, sourceValue);
            bool changed = TrySetMember(placedComponent, memberName, mappedValue);
            if (changed)
            {
                string sourcePath = "";
                string placedPath = "";
                try
                {
                    // When several of these casts match, the last one wins. mappedToClone in the
                    // log is false when the value was copied through unchanged.
                    Component srcComponent = sourceValue as Component;
                    if (srcComponent != null && srcComponent.gameObject != null) sourcePath = WorldEditModelUtility.GetWorldEditSafePath(srcComponent.gameObject);
                    Transform srcTransform = sourceValue as Transform;
                    if (srcTransform != null && srcTransform.gameObject != null) sourcePath = WorldEditModelUtility.GetWorldEditSafePath(srcTransform.gameObject);
                    GameObject srcObject = sourceValue as GameObject;
                    if (srcObject != null) sourcePath = WorldEditModelUtility.GetWorldEditSafePath(srcObject);
                    Component mapComponent = mappedValue as Component;
                    if (mapComponent != null && mapComponent.gameObject != null) placedPath = WorldEditModelUtility.GetWorldEditSafePath(mapComponent.gameObject);
                    Transform mapTransform = mappedValue as Transform;
                    if (mapTransform != null && mapTransform.gameObject != null) placedPath = WorldEditModelUtility.GetWorldEditSafePath(mapTransform.gameObject);
                    GameObject mapObject = mappedValue as GameObject;
                    if (mapObject != null) placedPath = WorldEditModelUtility.GetWorldEditSafePath(mapObject);
                }
                catch
                {
                }
                LogNativeWorldEditAction("FUNCTIONAL_REF_REBIND", "member=" + memberName + " source=" + sourcePath + " placed=" + placedPath + " mappedToClone=" + (!object.ReferenceEquals(sourceValue, mappedValue)).ToString());
            }
            return changed;
        }

        private void ClearNativeWorldFunctionalRuntimeEvents(InteractableObject interactable, PhysicsDamageable damageable, string label, string phase)
        {
            int cleared = 0;
            try
            {
                object interactableEvent;
                if (interactable != null && TryGetMember(interactable, "onInteractStart", out interactableEvent) && interactableEvent != null)
                {
                    // Listeners are removed from onInteractStart and OnImpacted is nulled. Only
                    // steps that succeed add to the cleared count.
                    if (TryInvokeNoArg(interactableEvent, "RemoveAllListeners"))
                    {
                        cleared++;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (damageable != null && TrySetMember(damageable, "OnImpacted", null))
                {
                    cleared++;
                }
            }
            catch
            {
            }

            LogNativeWorldEditAction("FUNCTIONAL_EVENT_CLEAR", "type=" + label + " phase=" + phase + " cleared=" + cleared.ToString() + " bridge=pointer-safe");
        }

        private void ApplyNativeWorldFunctionalBinding(NativeWorldFunctionalBinding binding, string phase)
        {
            if (binding == null || binding.Root == null || binding.Target == null)
            {
                return;
            }

            // When the root or target is missing, nothing is registered.
            RegisterNativeWorldFunctionalPointerBridge(binding, phase);
        }

        private void ScheduleNativeWorldFunctionalBinding(GameObject placed, object target, string label, InteractableObject interactable, PhysicsDamageable damageable)
        {
            if (placed == null || target == null)
            {
                return;
            }

            NativeWorldFunctionalBinding binding = new NativeWorldFunctionalBinding
            {
                Root = placed,
                Target = target,
                Label = label ?? "",
                Interactable = interactable,
                Damageable = damageable,
                RebindAt = Time.unscaledTime + 0.05f,
                RebindPasses = 0
            };

            try
            {
                object value;
                // The initial flags are captured before the first tick, so a machine that is
                // already mid-purchase or already broken when scheduled does not arm a fallback
                // right away.
                if (TryGetMember(target, "purchaseInProgress", out value) && value != null)
                {
                    binding.LastPurchaseInProgress = Convert.ToBoolean(value);
                }
                if (TryGetMember(target, "IsBroken", out value) && value != null)
                {
                    binding.LastBroken = Convert.ToBoolean(value);
                }
            }
            catch
            {
            }

            // The bridge is registered immediately, and then the binding is queued so the tick can
            // repeat the registration after start-up.
            ApplyNativeWorldFunctionalBinding(binding, "immediate");
            nativeWorldFunctionalBindings.Add(binding);
        }

        private void TickNativeWorldFunctionalBindings()
        {
            ProcessNativeWorldFunctionalBridgeQueues();

            if (nativeWorldFunctionalBindings.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Iterating backwards keeps the remaining indices valid while dead bindings are
            // removed with RemoveAt.
            for (int i = nativeWorldFunctionalBindings.Count - 1; i >= 0; i--)
            {
                NativeWorldFunctionalBinding binding = nativeWorldFunctionalBindings[i];
                if (binding == null || binding.Root == null)
                {
                    // This is called before removal even when the binding itself is null.
                    UnregisterNativeWorldFunctionalBinding(binding);
                    nativeWorldFunctionalBindings.RemoveAt(i);
                    continue;
                }

                // The pickup fallback runs on every tick, independent of the rebind schedule and
                // before its early continue.
                TickNativeWorldFunctionalPickupFallback(binding, now);

                if (binding.RebindPasses >= 2 || now < binding.RebindAt)
                {
                    continue;
                }

                binding.RebindPasses++;
                ApplyNativeWorldFunctionalBinding(binding, "post-start-" + binding.RebindPasses.ToString());
                // Pass 1 runs 0.05 s after scheduling and pass 2 runs 0.7 s after pass 1. The
                // large delay after pass 2 never comes due, because the pass count check above
                // already stops further passes.
                binding.RebindAt = now + (binding.RebindPasses == 1 ? 0.7f : 999999f);
            }
        }

        private void ProcessNativeWorldFunctionalBridgeQueues()
        {
            int budget = 8;
            // At most 8 interactions are forwarded per tick, and the rest wait in the queue for
            // later ticks.
            while (budget-- > 0 && nativeWorldPendingFunctionalInteracts.Count > 0)
            {
                InteractableObject interactable = null;
                try
                {
                    interactable = nativeWorldPendingFunctionalInteracts.Dequeue();
                }
                catch
                {
                    // A failing Dequeue stops interaction processing for this tick. A failing
                    // impact Dequeue below returns from the whole method.
                    break;
                }

                if (interactable == null)
                {
                    continue;
                }

                NativeWorldFunctionalBinding binding = null;
                try
                {
                    // Bindings are looked up by the native object pointer rather than by the
                    // managed wrapper, so any wrapper instance for the same game object finds its
                    // binding.
                    nativeWorldFunctionalInteractables.TryGetValue(interactable.Pointer, out binding);
                }
                catch
                {
                }

                if (binding == null || binding.Root == null || binding.Target == null)
                {
                    continue;
                }

                try
                {
                    LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_INTERACT", "type=" + binding.Label + " root=" + binding.Root.name);
                    TryInvokeNoArg(binding.Target, "Interacted");
                }
                catch (Exception ex)
                {
                    LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_INTERACT_ERROR", ex.GetType().Name + ": " + ex.Message);
                }
            }

            budget = 16;
            while (budget-- > 0 && nativeWorldPendingFunctionalImpacts.Count > 0)
            {
                NativeWorldPendingFunctionalImpact item = null;
                try
                {
                    item = nativeWorldPendingFunctionalImpacts.Dequeue();
                }
                catch
                {
                    return;
                }

                if (item == null || item.Damageable == null)
                {
                    continue;
                }

                NativeWorldFunctionalBinding binding = null;
                try
                {
                    nativeWorldFunctionalDamageables.TryGetValue(item.Damageable.Pointer, out binding);
                }
                catch
                {
                }

                if (binding == null || binding.Root == null || binding.Target == null)
                {
                    continue;
                }

                try
                {
                    LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_IMPACT", "type=" + binding.Label + " root=" + binding.Root.name);
                    // The queued impact is passed to the target's own Impacted handler, so the
                    // copied machine reacts as if it had been hit itself.
                    TryInvokeOneArg(binding.Target, "Impacted", item.Impact);
                }
                catch (Exception ex)
                {
                    LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_IMPACT_ERROR", ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void TickNativeWorldFunctionalPickupFallback(NativeWorldFunctionalBinding binding, float now)
        {
            if (binding == null || binding.Root == null || binding.Target == null)
            {
                return;
            }

            bool purchaseInProgress = false;
            bool broken = false;
            try
            {
                object value;
                if (TryGetMember(binding.Target, "purchaseInProgress", out value) && value != null)
                {
                    purchaseInProgress = Convert.ToBoolean(value);
                }
                if (TryGetMember(binding.Target, "IsBroken", out value) && value != null)
                {
                    broken = Convert.ToBoolean(value);
                }
            }
            catch
            {
            }

            if (binding.Label == "VendingMachine")
            {
                if (purchaseInProgress && !binding.LastPurchaseInProgress)
                {
                    binding.ColaFallbackPending = true;
                    // This waits 0.95 s after the purchase starts so the machine's own drop can
                    // appear first. The drop is spawned only if no item pickup is found near the
                    // spawn point at that moment.
                    binding.ColaFallbackAt = now + 0.95f;
                    LogNativeWorldEditAction("VENDING_COLA_FALLBACK_ARMED", "root=" + binding.Root.name + " at=" + binding.ColaFallbackAt.ToString("0.000"));
                }

                if (binding.ColaFallbackPending && now >= binding.ColaFallbackAt)
                {
                    binding.ColaFallbackPending = false;
                    Vector3 point;
                    if (TryGetNativeWorldFunctionalSpawnPoint(binding.Target, "ItemSpawnPoint", binding.Root, out point))
                    {
                        // A radius of 1.75 is compared squared, as 3.0625, against the squared
                        // distance.
                        if (!HasNearbyNativeWorldItemPickup(binding.Root, point, 1.75f))
                        {
                            SpawnNativeWorldVendingColaFallback(binding, point);
                        }
                        else
                        {
                            LogNativeWorldEditAction("VENDING_COLA_FALLBACK_SKIP", "native pickup already exists near placed machine");
                        }
                    }
                }
            }

            if (broken && !binding.LastBroken)
            {
                binding.CashFallbackPending = true;
                // This waits 0.45 s after the machine breaks, then checks for cash near the spawn
                // point before starting a burst.
                binding.CashFallbackAt = now + 0.45f;
                LogNativeWorldEditAction("FUNCTIONAL_CASH_FALLBACK_ARMED", "type=" + binding.Label + " root=" + binding.Root.name);
            }

            if (binding.CashFallbackPending && now >= binding.CashFallbackAt)
            {
                binding.CashFallbackPending = false;
                Vector3 point;
                // The ATM reads a lower-case member name for its cash spawn point, and every other
                // type reads the capitalised one.
                string spawnMember = binding.Label == "ATM" ? "cashSpawnPoint" : "CashSpawnPoint";
                if (TryGetNativeWorldFunctionalSpawnPoint(binding.Target, spawnMember, binding.Root, out point))
                {
                    if (!HasNearbyNativeWorldCashPickup(binding.Root, point, 1.75f))
                    {
                        // Random.Range with integer arguments excludes the maximum, so an ATM
                        // drops 6 to 9 pieces and any other type drops 2 to 4.
                        binding.CashFallbackRemaining = binding.Label == "ATM" ? UnityEngine.Random.Range(6, 10) : UnityEngine.Random.Range(2, 5);
                        binding.CashFallbackNextAt = now;
                        LogNativeWorldEditAction("FUNCTIONAL_CASH_BURST_BEGIN", "type=" + binding.Label + " count=" + binding.CashFallbackRemaining.ToString());
                    }
                    else
                    {
                        LogNativeWorldEditAction("FUNCTIONAL_CASH_FALLBACK_SKIP", "type=" + binding.Label + " native cash already exists near placed machine");
                    }
                }
            }

            if (binding.CashFallbackRemaining > 0 && now >= binding.CashFallbackNextAt)
            {
                bool spawned = SpawnNativeWorldCashFallback(binding);
                if (spawned)
                {
                    binding.CashFallbackRemaining--;
                }
                else
                {
                    // A failed spawn ends the whole burst rather than retrying on the next tick.
                    binding.CashFallbackRemaining = 0;
                }
                // Pieces are spaced 0.14 s apart. For 7 pieces, the last one is due 6 × 0.14 =
                // 0.84 s after the first, subject to tick timing.
                binding.CashFallbackNextAt = now + 0.14f;
            }

            // The last-seen states are stored only after every check above has run. Both fallbacks
            // therefore fire once on a false-to-true change, not on every tick while the flag
            // stays true.
            binding.LastPurchaseInProgress = purchaseInProgress;
            binding.LastBroken = broken;
        }

        private bool TryGetNativeWorldFunctionalSpawnPoint(object target, string memberName, GameObject root, out Vector3 point)
        {
            // When the member is missing or is not a Transform, the root position is used. False
            // comes back only when there is no root.
            point = root == null ? Vector3.zero : root.transform.position;
            if (target == null)
            {
                return root != null;
            }

            try
            {
                object value;
                if (TryGetMember(target, memberName, out value))
                {
                    Transform transform = value as Transform;
                    if (transform != null)
                    {
                        point = transform.position;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return root != null;
        }

        private bool HasNearbyNativeWorldItemPickup(GameObject root, Vector3 point, float radius)
        {
            try
            {
                // This scans every pickup in the scene, including inactive ones, although inactive
                // ones are skipped below. The cost grows with the number of pickups.
                NetworkedItemPickup[] pickups = UnityEngine.Object.FindObjectsOfType<NetworkedItemPickup>(true);
                float radiusSqr = radius * radius;
                if (pickups != null)
                {
                    for (int i = 0; i < pickups.Length; i++)
                    {
                        NetworkedItemPickup pickup = pickups[i];
                        if (pickup == null || pickup.gameObject == null || !pickup.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        // Pickups parented under the placed copy itself are ignored, so parts of
                        // the machine never count as a dropped item.
                        if (root != null && pickup.transform != null && pickup.transform.IsChildOf(root.transform))
                        {
                            continue;
                        }
                        if ((pickup.transform.position - point).sqrMagnitude <= radiusSqr)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private bool HasNearbyNativeWorldCashPickup(GameObject root, Vector3 point, float radius)
        {
            try
            {
                CashPickup[] pickups = UnityEngine.Object.FindObjectsOfType<CashPickup>(true);
                float radiusSqr = radius * radius;
                if (pickups != null)
                {
                    for (int i = 0; i < pickups.Length; i++)
                    {
                        CashPickup pickup = pickups[i];
                        if (pickup == null || pickup.gameObject == null || !pickup.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        // Cash parented under the placed copy itself is ignored in the same way.
                        if (root != null && pickup.transform != null && pickup.transform.IsChildOf(root.transform))
                        {
                            continue;
                        }
                        if ((pickup.transform.position - point).sqrMagnitude <= radiusSqr)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
