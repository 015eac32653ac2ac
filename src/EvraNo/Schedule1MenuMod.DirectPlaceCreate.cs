/*
 * Places furniture directly through the game's BuildManager instead of the normal build confirm,
 * and supports that placement afterwards. CreateFurnitureDirectFromBuildHandler reads the item and
 * ghost from the active build handler. It picks a backing grid and snaps the ghost point to it,
 * then derives a tile origin and a 90-degree rotation. It calls CreateGridItem by reflection,
 * registers the result, locks its rotation and takes one unit from the inventory. Caches shared
 * between calls hold the BuildManager and a wall surface, which is rescanned at most every 0.5 or
 * 2 seconds. Two static Harmony-style postfixes give outside sprinklers and soil pourers their
 * nearest outside pot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvraNo
{
	public sealed partial class Schedule1MenuMod : MelonMod
	{
		/// <summary>
		/// Tries six member names on the build handler in array order and returns the first value
		/// usable as a Surface. An error on one name only skips that name. Returns null when no
		/// name gives a surface.
		/// </summary>
		private Surface GetFurnitureSurfaceFromBuildHandler(object buildUpdate)
		{
			if (buildUpdate == null)
			{
				return null;
			}
			string[] memberNames = new string[6] { "hoveredValidSurface", "HoveredValidSurface", "surface", "Surface", "_surface", "_hoveredValidSurface" };
			for (int i = 0; i < memberNames.Length; i++)
			{
				try
				{
					if (!TryGetMember(buildUpdate, memberNames[i], out var value) || value == null)
					{
						continue;
					}
					Surface surface = value as Surface;
					if (surface != null)
					{
						return surface;
					}
					UnityEngine.Object unityObject = value as UnityEngine.Object;
					if (unityObject != null)
					{
						// A managed `as` cast can fail when the wrapper is typed as a base class,
						// so TryCast checks the native object's real type.
						surface = ((Il2CppObjectBase)unityObject).TryCast<Surface>();
						if (surface != null)
						{
							return surface;
						}
					}
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Accepts a surface only if its GameObject is in a loaded scene and it has a
		/// ParentProperty. The type check rejects only a non-empty type name that lacks "Wall", so
		/// an unreadable type still passes.
		/// </summary>
		private bool IsDirectPlaceBackingWall(Surface surface)
		{
			if (surface == null)
			{
				return false;
			}
			try
			{
				// Resources.FindObjectsOfTypeAll also returns prefab and asset instances, and
				// those have no valid scene.
				if (surface.gameObject == null || !surface.gameObject.scene.IsValid())
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
			try
			{
				if (surface.ParentProperty == null)
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
			try
			{
				string surfaceType = surface.SurfaceType.ToString();
				if (!string.IsNullOrEmpty(surfaceType) && surfaceType.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) < 0)
				{
					return false;
				}
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Returns a wall surface whose parent property passes IsFurnitureTacoTicklersProperty,
		/// unlocking that property each time it is returned.
		/// </summary>
		private Surface GetFurnitureMotelSurface()
		{
			float unscaledTime = Time.unscaledTime;
			try
			{
				// A cached surface that still passes both checks is returned at once, with no
				// throttle and no rescan.
				if (cachedFurnitureMotelSurface != null && IsDirectPlaceBackingWall(cachedFurnitureMotelSurface) && IsFurnitureTacoTicklersProperty(cachedFurnitureMotelSurface.ParentProperty))
				{
					EnsureFurnitureTacoTicklersUnlocked(cachedFurnitureMotelSurface.ParentProperty);
					return cachedFurnitureMotelSurface;
				}
			}
			catch
			{
			}
			// The throttle applies only when nothing is cached. A cached surface that failed
			// validation falls through and rescans at once.
			if (cachedFurnitureMotelSurface == null && unscaledTime < nextFurnitureMotelSurfaceResolveAt)
			{
				return null;
			}
			Surface found = null;
			try
			{
				UnityEngine.Object[] candidates = (UnityEngine.Object[])(Il2CppArrayBase<UnityEngine.Object>)Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Surface)));
				if (candidates != null)
				{
					for (int i = 0; i < candidates.Length; i++)
					{
						UnityEngine.Object candidate = candidates[i];
						if (!(candidate == null))
						{
							Surface surface = candidate.TryCast<Surface>();
							if (IsDirectPlaceBackingWall(surface))
							{
								Il2CppScheduleOne.Property.Property property = null;
								try
								{
									property = surface.ParentProperty;
								}
								catch
								{
								}
								if (IsFurnitureTacoTicklersProperty(property))
								{
									found = surface;
									EnsureFurnitureTacoTicklersUnlocked(property);
									// The first matching surface in the scan order wins.
									break;
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			// The cache is overwritten even with null, so a stale surface is dropped.
			cachedFurnitureMotelSurface = found;
			// Next retry time: with unscaledTime 10, a hit sets 12 and a miss sets 10.5.
			nextFurnitureMotelSurfaceResolveAt = unscaledTime + ((cachedFurnitureMotelSurface != null) ? 2f : 0.5f);
			if (cachedFurnitureMotelSurface == null)
			{
				SilentLog("[FURNITURE DIRECT PLACE] Taco Ticklers native wall surface not found yet; retrying.");
			}
			return cachedFurnitureMotelSurface;
		}

		/// <summary>
		/// Calls every five-parameter CreateSurfaceItem overload found by reflection, each with its
		/// own converted arguments. Returns the first result castable to BuildableItem. An
		/// exception stops the loop, logs a warning and returns null.
		/// </summary>
		private BuildableItem InvokeCreateSurfaceItem(object manager, ItemInstance item, Surface surface, Vector3 relativePosition, Quaternion relativeRotation)
		{
			if (manager == null || item == null || surface == null)
			{
				return null;
			}
			try
			{
				MethodInfo[] methods = manager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MethodInfo methodInfo in methods)
				{
					if (!(methodInfo == null) && !(methodInfo.Name != "CreateSurfaceItem"))
					{
						ParameterInfo[] parameters = methodInfo.GetParameters();
						if (parameters.Length == 5)
						{
							// Each attempt gets a fresh GUID string as the new item's identifier.
							object[] arguments = new object[5]
							{
								ConvertForMember(item, parameters[0].ParameterType),
								ConvertForMember(surface, parameters[1].ParameterType),
								ConvertForMember(relativePosition, parameters[2].ParameterType),
								ConvertForMember(relativeRotation, parameters[3].ParameterType),
								ConvertForMember(Guid.NewGuid().ToString(), parameters[4].ParameterType)
							};
							object result = methodInfo.Invoke(manager, arguments);
							if (result != null)
							{
								BuildableItem buildable = result as BuildableItem;
								if (buildable != null)
								{
									return buildable;
								}
								UnityEngine.Object unityObject = result as UnityEngine.Object;
								if (unityObject != null)
								{
									buildable = ((Il2CppObjectBase)unityObject).TryCast<BuildableItem>();
									if (buildable != null)
									{
										return buildable;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MelonLogger.Warning("[FURNITURE CreateSurfaceItem] " + ex.GetType().Name + " - " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Creates one furniture item at the build ghost's pose on a chosen backing grid. Any
		/// failure sets `status` and returns null, and a thrown exception is caught and logged.
		/// When the host accepts the request, nothing is created locally and null is returned as
		/// well.
		/// </summary>
		private GridItem CreateFurnitureDirectFromBuildHandler(object buildUpdate, int flags)
		{
			try
			{
				if (!TryGetMember(buildUpdate, "ItemInstance", out var itemValue) || itemValue == null || !TryGetMember(buildUpdate, "GhostModel", out var ghostValue) || ghostValue == null)
				{
					status = "Furniture test: build item/ghost missing.";
					return null;
				}
				ItemInstance item = itemValue as ItemInstance;
				GameObject ghost = ghostValue as GameObject;
				if (item == null || ghost == null)
				{
					status = "Furniture test: invalid item/ghost wrapper.";
					return null;
				}
				Vector3 position = ghost.transform.position;
				Quaternion rotation = ghost.transform.rotation;
				string itemId = string.Empty;
				try
				{
					itemId = ((BaseItemInstance)item).ID;
				}
				catch
				{
				}
				// On acceptance only the frame number is recorded, and no item is built here.
				if (RequestDirectPlaceViaHost(itemId, position, rotation, false))
				{
					directPlaceSurfacePlacementFrame = Time.frameCount;
					return null;
				}
				int activeFurnitureGridTestMethod = GetActiveFurnitureGridTestMethod();
				bool motelGridSnap = IsFurnitureMotelGridSnapMode();
				bool nativeMotel = nativeMotelGridTest > 0;
				// Grid mode is on for native motel tests, motel grid snap, any grid test method or
				// the FT_GRID_SNAP_GROUND flag.
				bool useGrid = nativeMotel || motelGridSnap || activeFurnitureGridTestMethod > 0 || (flags & FT_GRID_SNAP_GROUND) != 0;
				Grid hoveredGrid = (useGrid ? GetFurnitureHoveredGrid(buildUpdate) : null);
				bool useMotelGrid = activeFurniturePlacementTest == 1 || nativeMotel || motelGridSnap;
				// Grid choice by precedence: the motel grid first, then the test-method grid
				// (given the hovered grid), then the fallback grid at the ghost position.
				Grid grid = ((!useMotelGrid) ? (useGrid ? ResolveFurnitureGridForTest(activeFurnitureGridTestMethod, position, hoveredGrid) : GetFurnitureFallbackGrid(position)) : GetFurnitureMotelGrid());
				// Checked against the ghost's position before any snapping moves it.
				bool isNativePropertyGrid = grid != null && IsFurnitureNativePropertyGrid(grid, position);
				if (grid == null)
				{
					status = "Furniture test: no usable backing grid found.";
					return null;
				}
				Vector3 buildPoint = position;
				// Native motel tests skip snapping and keep the ghost's own point.
				if (useGrid && !nativeMotel)
				{
					Vector3 buildPointOffset = Vector3.zero;
					try
					{
						Il2CppScheduleOne.Building.BuildUpdate_Grid gridUpdate = buildUpdate as Il2CppScheduleOne.Building.BuildUpdate_Grid;
						if (gridUpdate != null && gridUpdate.BuildableItemClass != null && gridUpdate.BuildableItemClass.BuildPoint != null)
						{
							// Offset between ghost root and the item's BuildPoint, so snapping
							// uses the BuildPoint. Example: ghost at (5,0,5) and BuildPoint at
							// (5.5,0,4.5) give offset (-0.5,0,0.5). A snap to (6,0,4) then moves
							// the ghost to (5.5,0,4.5).
							buildPointOffset = position - gridUpdate.BuildableItemClass.BuildPoint.position;
							buildPoint = position - buildPointOffset;
						}
					}
					catch
					{
					}
					// The plain snap uses the grid under the ghost, as the preview does; the backing
					// grid may be far away, and off any grid the ghost's own point is kept.
					if ((motelGridSnap ? TrySnapFurniturePointToMotelGridGround(buildPoint, grid, ghost, out var snapped) : ((activeFurnitureGridTestMethod > 0) ? TrySnapFurniturePointForGridTest(activeFurnitureGridTestMethod, buildPoint, grid, ghost, out snapped) : TrySnapFurniturePointToGridGround(buildPoint, hoveredGrid, ghost, out snapped))))
					{
						buildPoint = snapped;
						// The offset is added back so the ghost root keeps the same relation to
						// the snapped BuildPoint.
						position = snapped + buildPointOffset;
						try
						{
							ghost.transform.position = position;
						}
						catch
						{
						}
					}
				}
				// Test methods use their own origin rule. Otherwise the flags choose centre,
				// approximate or zero origin.
				Vector2 origin = ((activeFurnitureGridTestMethod > 0) ? GetFurnitureGridOriginForTest(grid, buildPoint, activeFurnitureGridTestMethod) : GetFurnitureInternalOrigin(grid, buildPoint, flags));
				int furniturePlacementRotation = GetFurniturePlacementRotation(grid, rotation, buildUpdate);
				// Set before the manager lookup, so they stay set even if a later check returns
				// null. They are set again after placement.
				preparedDirectPlaceGhostRotation = true;
				preparedDirectPlaceGhostWorldRotation = rotation;
				preparedDirectPlaceGhostGridRotation = GetFurnitureInternalRotation(buildUpdate);
				object furnitureBuildManager = GetFurnitureBuildManager();
				if (furnitureBuildManager == null)
				{
					status = "Furniture test: BuildManager not found.";
					return null;
				}
				// A single-quantity copy is what gets placed, and the original stack is reduced
				// separately afterwards.
				ItemInstance singleItem = CreateSingleFurnitureItemInstance(item);
				if (singleItem == null)
				{
					status = "Direct Place: could not create quantity-1 furniture item.";
					return null;
				}
				GridItem placed = InvokeCreateGridItem(furnitureBuildManager, singleItem, grid, origin, furniturePlacementRotation);
				if (placed == null)
				{
					status = "Furniture test: CreateGridItem returned null.";
					return null;
				}
				try
				{
					((BuildableItem)placed).SetLocallyBuilt();
				}
				catch
				{
				}
				if ((flags & FT_FORCE_PARENT) != 0)
				{
					try
					{
						if (grid.ParentProperty != null)
						{
							// Both the property and its backing-field name are written, since
							// TrySetMember works by member name.
							TrySetMember(placed, "ParentProperty", grid.ParentProperty);
							TrySetMember(placed, "_ParentProperty_k__BackingField", grid.ParentProperty);
						}
					}
					catch
					{
					}
				}
				if ((flags & FT_REPOSITION) != 0)
				{
					try
					{
						// Puts the created object back on the ghost's pose, which may be snapped,
						// over wherever CreateGridItem put it.
						placed.transform.position = position;
						placed.transform.rotation = rotation;
					}
					catch
					{
					}
				}
				try
				{
					TrySetMember(placed, "_rotation", furniturePlacementRotation);
				}
				catch
				{
				}
				// From here on MaintainDirectPlaceRotationLocks keeps re-applying this world
				// rotation.
				RegisterDirectPlaceRotationLock(placed, rotation);
				EnsureDirectPlaceNetworkSpawned(placed, "host grid");
				if ((flags & FT_FREEZE_TRANSFORM) != 0)
				{
					try
					{
						// The pointer set stops the same object from being added to the list
						// twice.
						if (furnitureTestFreePointers.Add(((Il2CppObjectBase)placed).Pointer))
						{
							furnitureTestFreeItems.Add(placed);
						}
					}
					catch
					{
					}
				}
				if ((flags & FT_NO_CULL) != 0)
				{
					try
					{
						((BuildableItem)placed).SetCulled(false);
					}
					catch
					{
					}
				}
				PlayDirectFurniturePlacementSound(item, position);
				// Motel-grid and off-grid placements go into the outside-furniture registry. A
				// hovered native property grid only records lastDirectPlacedFurniture. Test values
				// 31 to 40 inclusive also get the isolation step.
				if (useMotelGrid)
				{
					RegisterOutsideFurniturePlacement(placed, position, rotation, itemId);
					if (nativeMotelGridTest >= 31 && nativeMotelGridTest <= 40)
					{
						ApplyNative16PlacedObjectIsolation(placed, position, rotation);
					}
				}
				else if (useGrid && isNativePropertyGrid)
				{
					lastDirectPlacedFurniture = placed;
					if (nativeMotelGridTest >= 31 && nativeMotelGridTest <= 40)
					{
						ApplyNative16PlacedObjectIsolation(placed, position, rotation);
					}
				}
				else
				{
					RegisterOutsideFurniturePlacement(placed, position, rotation, itemId);
				}
				preparedDirectPlaceGhostRotation = true;
				preparedDirectPlaceGhostWorldRotation = rotation;
				preparedDirectPlaceGhostGridRotation = GetFurnitureInternalRotation(buildUpdate);
				// Inventory is reduced only after creation succeeded. A failed removal is reported
				// but still returns the placed item.
				bool consumed = ConsumePlacedFurnitureFromInventory(item, furnitureBuildManager);
				// Label precedence is native motel, then grid snap, then grid test, then plain.
				// Example: nativeMotelGridTest 7 gives "Direct Place (Native Motel 07)".
				string label = ((!nativeMotel) ? ((!motelGridSnap) ? ((activeFurnitureGridTestMethod <= 0) ? "Direct Place" : GetFurnitureGridTestButtonLabel(activeFurnitureGridTestMethod)) : ("Direct Place (Grid Support)")) : ("Direct Place (Native Motel " + nativeMotelGridTest.ToString("00") + ")"));
				status = (consumed ? (label + ": placed, inventory -1, next ghost armed.") : (label + ": placed, next ghost armed; inventory remove failed."));
				SilentLog((motelGridSnap ? "[FURNITURE DIRECT PLACE GRID] PLACE OK" : ((activeFurnitureGridTestMethod > 0) ? ("[FURNITURE GRID TEST " + activeFurnitureGridTestMethod.ToString("00") + "] PLACE OK") : "[FURNITURE DIRECT PLACE] DIRECT PLACE OK")) + (consumed ? " / INVENTORY -1 / REARMED" : " / INVENTORY REMOVE FAILED / REARMED"));
				return placed;
			}
			catch (Exception ex)
			{
				status = "Furniture direct place failed: " + ex.GetType().Name;
				MelonLogger.Warning("[FURNITURE DIRECT PLACE] " + ex.GetType().Name + " - " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Looks up the item definition by ID and plays its build sound at the point if it is a
		/// BuildableItemDefinition. Missing data or any error just plays nothing.
		/// </summary>
		private void PlayDirectFurniturePlacementSound(ItemInstance itemInstance, Vector3 point)
		{
			if (itemInstance == null)
			{
				return;
			}
			try
			{
				string itemId = ((BaseItemInstance)itemInstance).ID;
				if (string.IsNullOrWhiteSpace(itemId))
				{
					return;
				}
				ItemDefinition item = Registry.GetItem(itemId);
				if (item == null)
				{
					return;
				}
				BuildableItemDefinition buildableDefinition = ((Il2CppObjectBase)item).TryCast<BuildableItemDefinition>();
				if (buildableDefinition == null)
				{
					return;
				}
				BuildManager furnitureBuildManagerTyped = GetFurnitureBuildManagerTyped();
				if (!(furnitureBuildManagerTyped == null))
				{
					furnitureBuildManagerTyped.PlayBuildSound(buildableDefinition.BuildSoundType, point);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Harmony-style postfix: for an outside-registered sprinkler, replaces the pot list with
		/// at most the one nearest outside pot. Other sprinklers keep the game's result.
		/// </summary>
		private static void DirectPlaceSprinklerGetPotsPostfix(Sprinkler __instance, ref Il2CppSystem.Collections.Generic.List<Pot> __result)
		{
			Schedule1MenuMod mod = Instance;
			if (!(mod == null) && !(__instance == null) && mod.IsOutsideFurnitureItem(__instance))
			{
				__result = mod.GetNearestOutsidePotForGrowTool(__instance.transform.position);
			}
		}

		/// <summary>
		/// Same replacement as the sprinkler postfix, for outside-registered soil pourers.
		/// </summary>
		private static void DirectPlaceSoilPourerGetPotsPostfix(SoilPourer __instance, ref Il2CppSystem.Collections.Generic.List<Pot> __result)
		{
			Schedule1MenuMod mod = Instance;
			if (!(mod == null) && !(__instance == null) && mod.IsOutsideFurnitureItem(__instance))
			{
				__result = mod.GetNearestOutsidePotForGrowTool(__instance.transform.position);
			}
		}

		/// <summary>
		/// Checks the outside and free-transform pointer sets first, then falls back to the item's
		/// outside GUID. The GUID counts if it is a registered placement or a fake backing GUID. An
		/// empty GUID returns false.
		/// </summary>
		private bool IsOutsideFurnitureItem(GridItem item)
		{
			if (item == null)
			{
				return false;
			}
			try
			{
				if (outsideFurniturePersistentPointers.Contains(((Il2CppObjectBase)item).Pointer) || furnitureTestFreePointers.Contains(((Il2CppObjectBase)item).Pointer))
				{
					return true;
				}
			}
			catch
			{
			}
			string outsideFurnitureGuid = GetOutsideFurnitureGuid(item);
			if (!string.IsNullOrWhiteSpace(outsideFurnitureGuid))
			{
				if (!outsideFurniturePlacements.ContainsKey(outsideFurnitureGuid))
				{
					return outsideFurnitureFakeBackingGuids.Contains(outsideFurnitureGuid);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a list with zero or one pot: the closest in-scene outside pot within 2.5 units.
		/// Example: outside pots at 1.8, 2.2 and 3.0 give the 1.8 one, and the 3.0 one is out of
		/// range. An error returns the list built so far.
		/// </summary>
		private Il2CppSystem.Collections.Generic.List<Pot> GetNearestOutsidePotForGrowTool(Vector3 toolPosition)
		{
			Il2CppSystem.Collections.Generic.List<Pot> result = new Il2CppSystem.Collections.Generic.List<Pot>();
			try
			{
				UnityEngine.Object[] candidates = (UnityEngine.Object[])(Il2CppArrayBase<UnityEngine.Object>)Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Pot)));
				if (candidates == null)
				{
					return result;
				}
				Pot nearest = null;
				float nearestDistance = float.PositiveInfinity;
				for (int i = 0; i < candidates.Length; i++)
				{
					UnityEngine.Object candidate = candidates[i];
					if (candidate == null)
					{
						continue;
					}
					Pot pot = candidate.TryCast<Pot>();
					if (!(pot == null) && !(pot.gameObject == null))
					{
						if (!pot.gameObject.scene.IsValid() || !IsOutsideFurnitureItem(pot))
						{
							continue;
						}
						float distance = Vector3.Distance(toolPosition, pot.transform.position);
						// Strictly closer only, so on a tie the earlier pot in scan order stays.
						if (!(distance > 2.5f) && !(distance >= nearestDistance))
						{
							nearest = pot;
							nearestDistance = distance;
						}
					}
				}
				if (nearest != null)
				{
					result.Add(nearest);
				}
				return result;
			}
			catch
			{
				return result;
			}
		}

		/// <summary>
		/// Untyped form for callers that pass the manager to reflection helpers.
		/// </summary>
		private object GetFurnitureBuildManager()
		{
			return GetFurnitureBuildManagerTyped();
		}

		/// <summary>
		/// Returns the cached manager when it is non-null. Otherwise it prefers a manager in a
		/// loaded scene and falls back to any non-null manager. Either one is cached.
		/// </summary>
		private BuildManager GetFurnitureBuildManagerTyped()
		{
			try
			{
				if (cachedFurnitureBuildManager != null)
				{
					return cachedFurnitureBuildManager;
				}
			}
			catch
			{
				cachedFurnitureBuildManager = null;
			}
			try
			{
				UnityEngine.Object[] candidates = (UnityEngine.Object[])(Il2CppArrayBase<UnityEngine.Object>)Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(BuildManager)));
				if (candidates == null)
				{
					return null;
				}
				for (int i = 0; i < candidates.Length; i++)
				{
					UnityEngine.Object candidate = candidates[i];
					if (candidate == null)
					{
						continue;
					}
					BuildManager manager = candidate.TryCast<BuildManager>();
					if (!(manager == null) && !(manager.gameObject == null) && manager.gameObject.scene.IsValid())
					{
						cachedFurnitureBuildManager = manager;
						return manager;
					}
				}
				for (int j = 0; j < candidates.Length; j++)
				{
					UnityEngine.Object candidate = candidates[j];
					if (!(candidate == null))
					{
						BuildManager manager = candidate.TryCast<BuildManager>();
						if (manager != null)
						{
							cachedFurnitureBuildManager = manager;
							return manager;
						}
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Like InvokeCreateSurfaceItem but for six-parameter CreateGridItem overloads. The sixth
		/// argument is always passed as null.
		/// </summary>
		private GridItem InvokeCreateGridItem(object manager, ItemInstance item, Grid grid, Vector2 origin, int rotation)
		{
			if (manager == null || item == null || grid == null)
			{
				return null;
			}
			try
			{
				MethodInfo[] methods = manager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MethodInfo methodInfo in methods)
				{
					if (!(methodInfo == null) && !(methodInfo.Name != "CreateGridItem"))
					{
						ParameterInfo[] parameters = methodInfo.GetParameters();
						if (parameters.Length == 6)
						{
							object[] arguments = new object[6]
							{
								ConvertForMember(item, parameters[0].ParameterType),
								ConvertForMember(grid, parameters[1].ParameterType),
								ConvertForMember(origin, parameters[2].ParameterType),
								ConvertForMember(rotation, parameters[3].ParameterType),
								ConvertForMember(Guid.NewGuid().ToString(), parameters[4].ParameterType),
								null
							};
							object result = methodInfo.Invoke(manager, arguments);
							if (result != null)
							{
								GridItem gridItem = result as GridItem;
								if (gridItem != null)
								{
									return gridItem;
								}
								UnityEngine.Object unityObject = result as UnityEngine.Object;
								if (unityObject != null)
								{
									gridItem = ((Il2CppObjectBase)unityObject).TryCast<GridItem>();
									if (gridItem != null)
									{
										return gridItem;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MelonLogger.Warning("[FURNITURE CreateGridItem] " + ex.GetType().Name + " - " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Converts a world point to a tile origin. FT_ORIGIN_CENTER gives the centre tile, so a
		/// 5x4 grid gives (2,1). Approximate or ground-snap mode divides the container-local x/z by
		/// the tile size, rounds and clamps to the grid bounds. Any other case, or an error, gives
		/// (0,0).
		/// </summary>
		private Vector2 GetFurnitureInternalOrigin(Grid grid, Vector3 worldPoint, int flags)
		{
			if (grid == null)
			{
				return Vector2.zero;
			}
			if ((flags & FT_ORIGIN_CENTER) != 0)
			{
				int width = 1;
				int height = 1;
				try
				{
					width = Mathf.Max(1, grid.Width);
					height = Mathf.Max(1, grid.Height);
				}
				catch
				{
				}
				return new Vector2((float)Mathf.Max(0, (width - 1) / 2), (float)Mathf.Max(0, (height - 1) / 2));
			}
			if ((flags & FT_ORIGIN_APPROX) != 0 || (flags & FT_GRID_SNAP_GROUND) != 0)
			{
				try
				{
					Transform container = grid.Container;
					if (container == null)
					{
						return Vector2.zero;
					}
					Vector3 localPoint = container.InverseTransformPoint(worldPoint);
					// The 0.01 floor keeps the division finite if TileSize is zero. Example: tile
					// 0.5 and local x 1.3 give round(2.6), which is 3.
					float tileSize = Mathf.Max(0.01f, Grid.TileSize);
					int x = Mathf.RoundToInt(localPoint.x / tileSize);
					int y = Mathf.RoundToInt(localPoint.z / tileSize);
					if (grid.Width > 0)
					{
						x = Mathf.Clamp(x, 0, grid.Width - 1);
					}
					if (grid.Height > 0)
					{
						y = Mathf.Clamp(y, 0, grid.Height - 1);
					}
					return new Vector2((float)x, (float)y);
				}
				catch
				{
				}
			}
			return Vector2.zero;
		}

		/// <summary>
		/// Snaps the desired yaw, taken relative to the grid container (or the grid's own
		/// transform), to a multiple of 90. Example: desired 200 against reference 15 gives 185,
		/// then 2.06 rounds to 2, which is 180. 350 rounds to 4, which wraps to 0. On an error the
		/// build handler's _rotation is used.
		/// </summary>
		private int GetFurniturePlacementRotation(Grid grid, Quaternion desiredRotation, object buildUpdate)
		{
			try
			{
				Transform reference = null;
				if (grid != null)
				{
					reference = ((grid.Container != null) ? grid.Container : grid.transform);
				}
				float referenceYaw = ((reference != null) ? reference.rotation.eulerAngles.y : 0f);
				float relativeYaw = Mathf.Repeat(desiredRotation.eulerAngles.y - referenceYaw, 360f);
				int snapped = Mathf.RoundToInt(relativeYaw / 90f) * 90 % 360;
				return (snapped + 360) % 360;
			}
			catch
			{
				return GetFurnitureInternalRotation(buildUpdate);
			}
		}

		/// <summary>
		/// Both dictionaries are keyed by the native pointer. The rotation is applied at once and
		/// HasChanged is set so the change is picked up.
		/// </summary>
		private void RegisterDirectPlaceRotationLock(BuildableItem item, Quaternion rotation)
		{
			if (item == null)
			{
				return;
			}
			try
			{
				directPlaceRotationLocks[((Il2CppObjectBase)item).Pointer] = rotation;
				directPlaceRotationItems[((Il2CppObjectBase)item).Pointer] = item;
				if (item.transform != null)
				{
					item.transform.rotation = rotation;
				}
				try
				{
					item.HasChanged = true;
				}
				catch
				{
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Re-applies each locked rotation. Destroyed items are skipped but stay in both
		/// dictionaries. An exception ends that pass early.
		/// </summary>
		private void MaintainDirectPlaceRotationLocks()
		{
			if (directPlaceRotationItems.Count == 0)
			{
				return;
			}
			try
			{
				foreach (KeyValuePair<IntPtr, BuildableItem> directPlaceRotationItem in directPlaceRotationItems)
				{
					BuildableItem item = directPlaceRotationItem.Value;
					if (!(item == null) && !(item.transform == null) && directPlaceRotationLocks.TryGetValue(directPlaceRotationItem.Key, out var lockedRotation))
					{
						item.transform.rotation = lockedRotation;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads the handler's _rotation and rounds it, so 89.6 gives 90. A missing or
		/// unconvertible value gives 0.
		/// </summary>
		private int GetFurnitureInternalRotation(object buildUpdate)
		{
			if (buildUpdate != null && TryGetMember(buildUpdate, "_rotation", out var value) && value != null)
			{
				try
				{
					return Mathf.RoundToInt(Convert.ToSingle(value));
				}
				catch
				{
				}
			}
			return 0;
		}

		/// <summary>
		/// Maps a method number to build refresh steps. 1 shows the footprint, 2 calculates tile
		/// intersections, 3 checks grid intersections, and 4 and above do all three. The steps run
		/// in that order, and zero or less does nothing.
		/// </summary>
		private void ApplyFurnitureNativeGridRefresh(Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate, int method)
		{
			if (buildUpdate == null || method <= 0)
			{
				return;
			}
			try
			{
				object buildableItem = buildUpdate.BuildableItemClass;
				bool showFootprint;
				switch (method)
				{
				default:
					showFootprint = method >= 5;
					break;
				case 1:
				case 4:
					showFootprint = true;
					break;
				}
				bool checkIntersections = method == 3 || method == 4 || method >= 5;
				bool calculateFootprint;
				switch (method)
				{
				default:
					calculateFootprint = method >= 5;
					break;
				case 2:
				case 4:
					calculateFootprint = true;
					break;
				}
				if (showFootprint && buildableItem != null)
				{
					TryInvokeOneArg(buildableItem, "SetFootprintTileVisiblity", true);
				}
				if (calculateFootprint && buildableItem != null)
				{
					TryInvokeZeroArg(buildableItem, "CalculateFootprintTileIntersections");
				}
				if (checkIntersections)
				{
					// Two candidate method names are passed for the grid intersection check.
					TryInvokeZeroArg(buildUpdate, "CheckGridIntersections", "CheckIntersections");
				}
			}
			catch
			{
			}
		}
	}
}
