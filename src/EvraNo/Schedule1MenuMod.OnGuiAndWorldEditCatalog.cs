/*
 * Draws the mod's in-game IMGUI menu and runs a catalog of scene meshes that can be previewed as a
 * ghost and placed as new objects. OnGUI exits early until the mod and the gameplay world are
 * ready, then draws the overlays. After that it draws the scaled menu window, whose sidebar sends
 * each tab id to its renderer, and it draws the Settings overlay last. The world-edit half scans
 * MeshFilters into a name-sorted registry, and the preview update moves the ghost to where the
 * camera aims. Placing copies the ghost's transform into a real object, and deleting hides the
 * newest object and records an undo entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Cursor;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.ItemHandling;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Delivery;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Heists;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Vision;
using Il2CppInterop.Runtime.Injection;
using Il2CppNetwork = Il2CppFishNet.Managing.NetworkManager;
using Il2CppScheduleOne.Dialogue;

using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace EvraNo
{
	public sealed partial class Schedule1MenuMod : MelonMod
	{
		public override void OnGUI()
		{
			// Nothing is drawn at all until compatibility setup has finished and has not blocked
			// the mod.
			if (!compatibilityInitialized || compatibilityBlocked) { return; }
			UglyMenuFlightRecorder.Stage("OnGUI.Entry");
			bool gameplayReady = IsLocalGameplayWorldReady();
			UglyMenuFlightRecorder.Stage("OnGUI.GameplayReadyProbe");
			// Outside the gameplay world, only the title-screen keybind panel can appear, and only
			// until it is dismissed. Every other path returns here.
			if (!gameplayReady)
			{
				if (!titleKeybindPanelDismissed && IsMainTitleScreenVisible())
				{
					HandleKeybindCapture();
					DrawMainTitleKeybindPanel();
				}
				return;
			}
			// The standalone map teleport overlay takes over the whole GUI for this call, so no
			// ESP, guides or menu are drawn under it.
			if (standaloneMapOpen)
			{
				UglyMenuFlightRecorder.Stage("OnGUI.StandaloneMapTeleport");
				DrawStandaloneMapTeleportOverlay();
				return;
			}
			// ESP failures are caught here so a bad overlay frame cannot stop the menu below from
			// drawing. The console log is throttled with realtime: at 60 failing frames per
			// second, it still logs only about once every 300 frames.
			try
			{
				if (loopGateWorldEsp)
				{
					UglyMenuFlightRecorder.Stage("OnGUI.WorldEsp");
					RenderWorldEsp();
				}
			}
			catch (Exception espEx)
			{
				UglyMenuFlightRecorder.Error("OnGUI.RenderWorldEsp", espEx);
				var now = Time.realtimeSinceStartup;
				if (now - lastEspRenderErrorLog >= 5f)
				{
					lastEspRenderErrorLog = now;
					MelonLogger.Error("ESP render error (throttled):\n" + espEx);
				}
			}
			try
			{
				// The extra inventory GUI is skipped in multiplayer sessions. Its errors go to the
				// flight recorder only, not to the console.
				if (loopGateMoreInventoryGui && !IsUglyMenuMultiplayerSession())
				{
					MoreInventorySystem.DrawGUI();
				}
			}
			catch (Exception invEx)
			{
				UglyMenuFlightRecorder.Error("OnGUI.MoreInventory", invEx);
			}

			// Both placement guides are shown only while the menu is closed, so they never overlap
			// the window.
			if (worldEditDeleteClickMode && !menuOpen)
			{
				DrawWorldEditDeleteGuide();
			}

			if (nativeWorldModelPlacementMode && !menuOpen)
			{
				DrawNativeWorldModelPlacementGuide();
			}

			if (!menuOpen)
			{
				UglyMenuFlightRecorder.Stage("OnGUI.NoMenu");
				return;
			}

			// The grid editor window replaces the whole menu, and it returns before the colour and
			// matrix below are changed, so there is nothing to restore.
			if (gridEditorOpen)
			{
				UglyMenuFlightRecorder.Stage("OnGUI.GridEditor");
				DrawGridEditorWindow();
				return;
			}

			Color previousColor = GUI.color;
			// The menu's alpha is multiplied by menuVisibility, clamped to at least
			// MinMenuVisibility. The original colour is put back at the end of OnGUI.
			GUI.color = new Color(previousColor.r, previousColor.g, previousColor.b, previousColor.a * Mathf.Clamp(menuVisibility, MinMenuVisibility, 1f));

			// Clear input focus on mouse down.
			if (Event.current != null && Event.current.type == EventType.MouseDown && activeInput != null)
			{
				activeInput = null;
			}

			HandleKeybindCapture();
			HandleActiveInput();
			HandleMenuDragging();

			Matrix4x4 previousMatrix = GUI.matrix;
			// The scale is clamped to at most 1. The rect is raised to at least 1020x640 so the
			// fixed layout offsets below always fit, while menuRect itself stays unchanged.
			float appliedScale = Mathf.Clamp(menuScale, MinMenuScale, 1f);
			Rect scaledMenuRect = menuRect;
			if (scaledMenuRect.width < 1020f)
			{
				scaledMenuRect.width = 1020f;
			}
			if (scaledMenuRect.height < 640f)
			{
				scaledMenuRect.height = 640f;
			}
			Vector3 pivot = new Vector3(scaledMenuRect.x, scaledMenuRect.y, 0f);
			// Points pass through previousMatrix first, then are moved by minus the pivot, scaled,
			// and moved back, so the window shrinks toward its own top-left corner. With pivot
			// (100,50) and scale 0.8, the right edge at x=1120 lands at x=916.
			GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(appliedScale, appliedScale, 1f)) *
				Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) *
				previousMatrix;

			ApplyMenuMonochromeSkin();

			float topBarHeight = 54f;
			float sidebarWidth = 142f;
			float contentY = scaledMenuRect.y + topBarHeight;
			float contentHeight = scaledMenuRect.height - topBarHeight;

			// A drop shadow offset by (8,10) is drawn first so the window body covers all of it
			// except the right and bottom strips.
			DrawFilledRect(new Rect(scaledMenuRect.x + 8f, scaledMenuRect.y + 10f, scaledMenuRect.width, scaledMenuRect.height), new Color(0f, 0f, 0f, 0.18f));
			DrawFilledRect(scaledMenuRect, new Color(0.035f, 0.035f, 0.035f, 1f));

			Rect topBar = new Rect(scaledMenuRect.x, scaledMenuRect.y, scaledMenuRect.width, topBarHeight);
			DrawFilledRect(topBar, new Color(0.015f, 0.015f, 0.015f, 1f));

			GUIStyle topBarTitle = new GUIStyle(GUI.skin.label);
			topBarTitle.fontSize = 18;
			topBarTitle.richText = true;
			topBarTitle.normal.textColor = Color.white;
			GUI.Label(new Rect(topBar.x + 18f, topBar.y + 13f, 460f, 28f), "<b>SCHEDULE 1</b>   |   UglyMenu", topBarTitle);
			Rect toggleAreaRect = new Rect(topBar.x + topBar.width - 238f, topBar.y + 10f, 92f, 32f);
			if (IsUglyMenuMultiplayerSession())
			{
				bool isHost = IsUglyMenuHostRole();
				string onlineRoleLabel = isHost ? "HOST" : "NOT HOST";
				Color onlineRoleColor = isHost ? new Color(0.72f, 1f, 0.72f, 1f) : new Color(1f, 0.72f, 0.72f, 1f);
				Color onlineRoleOutlineColor = isHost ? new Color(0.25f, 1f, 0.25f, 0.3f) : new Color(1f, 0.2f, 0.2f, 0.3f);
				// The role text is centred inside a 170x34 box placed 240 px left of the bar's
				// middle.
				Rect roleRect = new Rect(topBar.x + topBar.width * 0.5f - 240f, topBar.y + 10f, 170f, 34f);
				GUIStyle roleStyle = new GUIStyle(GUI.skin.label);
				roleStyle.fontSize = 18;
				Vector2 roleTextSize = roleStyle.CalcSize(new GUIContent(onlineRoleLabel));
				Rect roleTextRect = new Rect(
					roleRect.x + (roleRect.width - roleTextSize.x) * 0.5f,
					roleRect.y + (roleRect.height - roleTextSize.y) * 0.5f,
					roleTextSize.x + 4f,
					roleTextSize.y + 4f);
				// Four copies shifted by 2 px in a translucent colour form an outline. The solid
				// label drawn last sits on top of them.
				roleStyle.normal.textColor = onlineRoleOutlineColor;
				GUI.Label(new Rect(roleTextRect.x - 2f, roleTextRect.y, roleTextRect.width, roleTextRect.height), onlineRoleLabel, roleStyle);
				GUI.Label(new Rect(roleTextRect.x + 2f, roleTextRect.y, roleTextRect.width, roleTextRect.height), onlineRoleLabel, roleStyle);
				GUI.Label(new Rect(roleTextRect.x, roleTextRect.y - 2f, roleTextRect.width, roleTextRect.height), onlineRoleLabel, roleStyle);
				GUI.Label(new Rect(roleTextRect.x, roleTextRect.y + 2f, roleTextRect.width, roleTextRect.height), onlineRoleLabel, roleStyle);
				roleStyle.normal.textColor = onlineRoleColor;
				GUI.Label(roleTextRect, onlineRoleLabel, roleStyle);

				// Red warning label between the role label and the Settings button,
				// shrunk to fit the space in between.
				const string onlineWarningText = "(BUGGY FOR ONLINE, DUE TO NO FRIENDS TO TEST WITH)";
				// The warning fills the gap between the role box and the Settings button and is
				// left out when that gap is under 120 px. The font shrinks one step at a time from
				// 11 down to 8 until the text fits, and at size 8 any overflow is clipped.
				float warnLeft = roleRect.xMax + 6f;
				float warnRight = toggleAreaRect.x - 10f;
				float warnAvail = Mathf.Max(0f, warnRight - warnLeft);
				if (warnAvail >= 120f)
				{
					GUIStyle warnStyle = new GUIStyle(GUI.skin.label);
					warnStyle.fontSize = 11;
					warnStyle.wordWrap = false;
					warnStyle.clipping = TextClipping.Clip;
					warnStyle.normal.textColor = new Color(1f, 0.24f, 0.24f, 1f);
					while (warnStyle.fontSize > 8 && warnStyle.CalcSize(new GUIContent(onlineWarningText)).x > warnAvail)
					{
						warnStyle.fontSize--;
					}
					Vector2 warnSize = warnStyle.CalcSize(new GUIContent(onlineWarningText));
					float warnY = topBar.y + (topBar.height - warnSize.y) * 0.5f;
					GUI.Label(new Rect(warnLeft, warnY, warnAvail, warnSize.y + 2f), onlineWarningText, warnStyle);
				}
			}
			// Toggling Settings cancels any keybind capture in progress and drops text focus, so
			// no keystroke goes to a field that is now hidden.
			if (DrawTopBarButton(toggleAreaRect, "Settings"))
			{
				settingsPanelOpen = !settingsPanelOpen;
				pendingKeybindCapture = null;
				activeInput = null;
			}

			GUIStyle modeStyle = new GUIStyle(GUI.skin.label);
			modeStyle.fontSize = 13;
			modeStyle.normal.textColor = new Color(1f, 1f, 1f, 0.95f);
			GUI.Label(new Rect(topBar.x + topBar.width - 136f, topBar.y + 12f, 118f, 28f), GetKeybindDisplayName(menuToggleKey) + " to close", modeStyle);

			// The minimized flag is cleared whenever the full window is drawn.
			if (menuMinimized)
			{
				menuMinimized = false;
			}

			Rect sidebarRect = new Rect(scaledMenuRect.x, contentY, sidebarWidth, contentHeight);
			DrawFilledRect(sidebarRect, new Color(0.075f, 0.075f, 0.075f, 1f));
			// tabLabels and tabIndices are parallel arrays that must stay the same length.
			// Position i shows label i but selects id tabIndices[i]; for example, the second
			// button, "Online", selects id 14. tabButtonAnim is indexed by position, not by id.
			string[] tabLabels = { "Player", "Online", "Weapon", "Spawnitems", "NPC", "Properties/Business", "Region", "Shops", "Vehicle Spawner", "Product Creator", "World", "World Edit", "Events", "Misc", "Teleport", "Quests" };
			int[] tabIndices = { 0, 14, 1, 2, 3, 13, 15, 4, 5, 6, 7, 8, 12, 9, 10, 11 };
			float tabY = sidebarRect.y + 14f;
			float tabSpacing = 6f;
			// Button height spreads the 16 tabs over the sidebar with a 36 px minimum. With a 640
			// px window, the content height is 586, so (586-28-90)/16 = 29.25, and the minimum of
			// 36 applies.
			float tabButtonHeight = Mathf.Max(36f, (sidebarRect.height - 28f - tabSpacing * (tabLabels.Length - 1)) / tabLabels.Length);

			bool worldEditLocked = IsWorldEditOnlineLocked();
			for (int i = 0; i < tabLabels.Length; i++)
			{
				int tabIndex = tabIndices[i];
				// Id 8 is World Edit. While it is locked online, it is drawn disabled with a
				// different label and ignores clicks.
				bool tabLocked = tabIndex == 8 && worldEditLocked;
				float target = (currentTab == tabIndex) ? 1f : 0f;
				// Each OnGUI call eases the highlight 18% toward 1 for the selected tab and toward
				// 0 for the others. OnGUI can run several times per frame, once per event.
				tabButtonAnim[i] = Mathf.Lerp(tabButtonAnim[i], target, 0.18f);
				Rect tabRect = new Rect(sidebarRect.x + 12f, tabY + i * (tabButtonHeight + tabSpacing), sidebarRect.width - 24f, tabButtonHeight);
				bool wasEnabled = GUI.enabled;
				if (tabLocked) { GUI.enabled = false; }
				bool clicked = DrawSidebarTab(tabRect, tabLocked ? "World Edit (Offline)" : tabLabels[i], currentTab == tabIndex, tabButtonAnim[i]);
				GUI.enabled = wasEnabled;
				// A real tab change restarts the slide-in timer and clears text focus; clicking
				// the current tab does neither.
				if (clicked && !tabLocked && currentTab != tabIndex)
				{
					currentTab = tabIndex;
					tabSwitchStartedAt = Time.realtimeSinceStartup;
					activeInput = null;
				}
			}

			Rect contentRect = new Rect(sidebarRect.x + sidebarRect.width + 16f, contentY + 16f, scaledMenuRect.width - sidebarWidth - 32f, contentHeight - 32f);
			DrawFilledRect(contentRect, new Color(0.022f, 0.022f, 0.022f, 1f));

			// The page slides in over 0.18 s: the offset goes from 28 px to 0 and the alpha from
			// 0.7 to 1. At 0.09 s, progress is 0.5, which gives a 14 px offset and 0.85 alpha.
			float progress = Mathf.Clamp01((Time.realtimeSinceStartup - tabSwitchStartedAt) / 0.18f);
			float offsetX = (1f - progress) * 28f;
			float fadeAlpha = 0.7f + (0.3f * progress);

			// The page takes no click that lands on the Settings overlay drawn over it.
			bool contentWasEnabled = GUI.enabled;
			if (IsMenuEventOverSettingsPanel()) { GUI.enabled = false; }
			GUI.BeginGroup(contentRect);
			Color previousGroupColor = GUI.color;
			GUI.color = new Color(previousGroupColor.r, previousGroupColor.g, previousGroupColor.b, previousGroupColor.a * fadeAlpha);
			// The inner group is shifted right by offsetX and narrowed by the same amount.
			// Renderers receive that narrowed width, so their content never spills past the right
			// edge during the slide.
			GUI.BeginGroup(new Rect(offsetX, 0f, contentRect.width - offsetX, contentRect.height));
			UglyMenuFlightRecorder.Stage("OnGUI.MenuTab " + currentTab.ToString());
			// The dispatch is by tab id, not by sidebar position. An id with no branch leaves the
			// content pane empty.
			if (currentTab == 0) { RenderModernPlayerTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 14) { RenderLegacyTabShell("Online", RenderOnlineTab, contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 1) { RenderModernWeaponTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 2) { RenderModernSpawnerTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 3) { RenderModernNpcTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 13) { RenderModernPropertiesBusinessTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 15) { RenderModernRegionTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 4) { RenderLegacyTabShell("Shops", RenderShopsTab, contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 5) { RenderModernVehicleSpawnerTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 6) { RenderModernProductCreatorTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 7) { RenderLegacyTabShell("World", RenderWorldTab, contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 8)
			{
				// worldEditLocked was read once, earlier in this call, so the sidebar and the
				// content pane always agree.
				if (worldEditLocked)
				{
					RenderLegacyTabShell("World Edit", RenderWorldEditOnlineDisabled, contentRect.width - offsetX, contentRect.height);
				}
				else
				{
					RenderLegacyTabShell("World Edit", RenderWorldEditTab, contentRect.width - offsetX, contentRect.height);
				}
			}
			else if (currentTab == 12) { RenderModernEventTab(contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 9) { RenderLegacyTabShell("Misc", RenderMiscTab, contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 10) { RenderLegacyTabShell("Teleport", RenderTeleportTab, contentRect.width - offsetX, contentRect.height); }
			else if (currentTab == 11) { RenderModernQuestTab(contentRect.width - offsetX, contentRect.height); }
			// The groups are closed inner first, and the group colour is restored between the two
			// closes. This mirrors the order in which they were opened.
			GUI.EndGroup();
			GUI.color = previousGroupColor;
			GUI.EndGroup();
			GUI.enabled = contentWasEnabled;

			// Settings overlay is deliberately the last GUI layer, so nothing from the
			// content pane can draw over it later in the frame.
			if (settingsPanelOpen) { RenderSettingsPanel(); }

			// Mouse, scroll and key events are marked used once the menu has drawn, so GUI code
			// that runs later sees them as consumed. Layout and Repaint events are left untouched.
			if (Event.current != null && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp || Event.current.type == EventType.MouseDrag || Event.current.type == EventType.ScrollWheel || Event.current.type == EventType.KeyDown || Event.current.type == EventType.KeyUp))
			{
				Event.current.Use();
			}

			GUI.matrix = previousMatrix;
			GUI.color = previousColor;
			UglyMenuFlightRecorder.Stage("OnGUI.Complete");
		}

		/// <summary>
		/// The first matching rule wins, in the fixed order below, so "wall_tile" is a Wall and
		/// "roof_wall" is a Roof. Matching is by substring, so "background" becomes a Floor because
		/// it contains "ground". A null name, or a name with no keyword, becomes "Other".
		/// </summary>
		private string GetWorldEditCategory(string name)
		{
			string lower = (name ?? "").ToLowerInvariant();
			if (lower.Contains("roof") || lower.Contains("ceiling") || lower.Contains("awning"))
			{
				return "Roofs";
			}
			if (lower.Contains("wall") || lower.Contains("partition") || lower.Contains("facade"))
			{
				return "Walls";
			}
			if (lower.Contains("floor") || lower.Contains("ground") || lower.Contains("foundation") || lower.Contains("tile"))
			{
				return "Floors";
			}
			if (lower.Contains("door") || lower.Contains("gate") || lower.Contains("shutter"))
			{
				return "Doors";
			}
			if (lower.Contains("stair") || lower.Contains("step") || lower.Contains("ladder") || lower.Contains("ramp"))
			{
				return "Stairs";
			}
			if (lower.Contains("fence") || lower.Contains("curb") || lower.Contains("road") || lower.Contains("sidewalk") || lower.Contains("tree") || lower.Contains("bush"))
			{
				return "Outdoor";
			}
			if (lower.Contains("chair") || lower.Contains("table") || lower.Contains("desk") || lower.Contains("shelf") || lower.Contains("bed") || lower.Contains("sofa") || lower.Contains("couch") || lower.Contains("cabinet") || lower.Contains("counter") || lower.Contains("lamp") || lower.Contains("toilet") || lower.Contains("sink"))
			{
				return "Furniture";
			}
			return "Other";
		}

		private void RefreshWorldEditRegistry(bool force)
		{
			// Scans are throttled to once every 8 s unless forced. The next time is set before the
			// scan, so a scan that fails also waits 8 s.
			if (!force && Time.unscaledTime < nextWorldEditRegistryRefresh)
			{
				return;
			}
			nextWorldEditRegistryRefresh = Time.unscaledTime + 8f;
			try
			{
				// Inactive objects are included. Meshes are deduplicated by name, ignoring case,
				// and the first filter found supplies the entry's materials, scale and category.
				MeshFilter[] filters = UnityEngine.Object.FindObjectsOfType<MeshFilter>(true);
				Dictionary<string, WorldEditMeshEntry> byName = new Dictionary<string, WorldEditMeshEntry>(StringComparer.OrdinalIgnoreCase);
				if (filters != null)
				{
					for (int i = 0; i < filters.Length; i++)
					{
						MeshFilter filter = filters[i];
						if (filter == null || filter.sharedMesh == null)
						{
							continue;
						}
						Mesh mesh = filter.sharedMesh;
						string meshName = mesh.name ?? "";
						// Unnamed meshes are skipped because the name is the registry key.
						if (string.IsNullOrEmpty(meshName) || byName.ContainsKey(meshName))
						{
							continue;
						}
						Material[] materials = null;
						// If reading the renderer fails, Materials stays null, and created objects
						// keep the renderer's default material.
						try
						{
							MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
							if (meshRenderer != null)
							{
								materials = meshRenderer.sharedMaterials;
							}
						}
						catch
						{
						}
						// The category is read from the mesh name plus the GameObject name, so
						// either can match a keyword. DefaultScale is the source object's world
						// scale.
						byName[meshName] = new WorldEditMeshEntry
						{
							Name = meshName,
							Category = GetWorldEditCategory(meshName + " " + (filter.gameObject != null ? filter.gameObject.name : "")),
							Mesh = mesh,
							Materials = materials,
							DefaultScale = filter.transform != null ? filter.transform.lossyScale : Vector3.one
						};
					}
				}
				// The old registry is cleared only after the whole scan has succeeded, so an
				// exception leaves the previous list intact.
				worldEditRegistry.Clear();
				foreach (KeyValuePair<string, WorldEditMeshEntry> pair in byName)
				{
					worldEditRegistry.Add(pair.Value);
				}
				worldEditRegistry.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
				worldEditRegistryLoaded = true;
				RefreshWorldEditStudioMaterials();
				// Only an index past the end is reset to -1. An index that is still in range is
				// kept as it is after the re-sort.
				if (worldEditSelectedIndex >= worldEditRegistry.Count)
				{
					worldEditSelectedIndex = -1;
				}
			}
			catch (Exception ex)
			{
				status = "World Edit scan failed: " + ex.Message;
			}
		}

		private GameObject CreateWorldEditMeshObject(WorldEditMeshEntry entry, string objectName, bool ghost)
		{
			// Returns null when there is no entry or no mesh. Callers must check for this.
			if (entry == null || entry.Mesh == null)
			{
				return null;
			}
			GameObject obj = new GameObject(objectName);
			// The mesh and materials are assigned as shared references, not new instances.
			obj.AddComponent<MeshFilter>().sharedMesh = entry.Mesh;
			MeshRenderer meshRenderer = obj.AddComponent<MeshRenderer>();
			if (entry.Materials != null && entry.Materials.Length != 0)
			{
				meshRenderer.sharedMaterials = entry.Materials;
			}
			try
			{
				MeshCollider meshCollider = obj.AddComponent<MeshCollider>();
				meshCollider.sharedMesh = entry.Mesh;
				meshCollider.convex = false;
				// The ghost's collider is disabled so the aim raycast in TryGetWorldEditTarget
				// cannot hit the preview it is moving. Placed copies keep their collider enabled.
				meshCollider.enabled = !ghost;
			}
			catch
			{
			}
			// The new object has no parent, so this local scale equals the source object's world
			// scale.
			obj.transform.localScale = entry.DefaultScale;
			return obj;
		}

		private bool IsWorldEditWalkableSurface(WorldEditMeshEntry entry, GameObject obj)
		{
			if (entry == null || entry.Mesh == null || obj == null)
			{
				return false;
			}
			string category = entry.Category ?? "";
			// Floors, Stairs and Roofs count as walkable whatever their shape.
			if (string.Equals(category, "Floors", StringComparison.OrdinalIgnoreCase) || string.Equals(category, "Stairs", StringComparison.OrdinalIgnoreCase) || string.Equals(category, "Roofs", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			try
			{
				// Otherwise the thinnest axis of the mesh's local bounds is taken as its normal.
				// On a tie, x wins over y and y over z, because the comparisons are strict.
				Vector3 size = entry.Mesh.bounds.size;
				int thinAxis = 0;
				float thinSize = Mathf.Abs(size.x);
				if (Mathf.Abs(size.y) < thinSize)
				{
					thinAxis = 1;
					thinSize = Mathf.Abs(size.y);
				}
				if (Mathf.Abs(size.z) < thinSize)
				{
					thinAxis = 2;
					thinSize = Mathf.Abs(size.z);
				}
				Vector3 localNormal = thinAxis == 1 ? Vector3.up : thinAxis == 0 ? Vector3.right : Vector3.forward;
				float upAlignment = Mathf.Abs(Vector3.Dot(obj.transform.TransformDirection(localNormal).normalized, Vector3.up));
				float largestSize = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
				// A shape is walkable when it is thin (at most 35% of its longest side) and its
				// normal is at least 0.45 aligned with world up. A 4x0.2x4 slab lying flat passes
				// (0.2 ≤ 1.4, alignment 1). A 4x3x0.2 upright wall fails, because its normal is
				// horizontal (alignment 0). Object scale is not taken into account when judging
				// thinness.
				if (largestSize > 0.001f && thinSize <= largestSize * 0.35f && upAlignment >= 0.45f)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		private void TryAddWorldEditNpcObstacle(GameObject obj, WorldEditMeshEntry entry)
		{
			if (obj == null || entry == null || entry.Mesh == null)
			{
				return;
			}
			// Walkable pieces get no obstacle, so NPC navigation over them is not carved away.
			if (IsWorldEditWalkableSurface(entry, obj))
			{
				return;
			}
			try
			{
				// The obstacle type is looked up by name and its members are set by name. If any
				// step fails, the object is simply left without an obstacle.
				Type obstacleType = FindLoadedTypeExact("UnityEngine.AI.NavMeshObstacle");
				if (obstacleType == null)
				{
					return;
				}
				Component obstacle = null;
				try
				{
					obstacle = obj.GetComponent(Il2CppType.From(obstacleType));
				}
				catch
				{
				}
				if (obstacle == null)
				{
					try
					{
						obstacle = obj.AddComponent(Il2CppType.From(obstacleType));
					}
					catch
					{
					}
				}
				if (obstacle == null)
				{
					return;
				}
				// The box uses the mesh's local bounds. The obstacle sits on the object, so its
				// transform's scale and rotation apply.
				Bounds bounds = entry.Mesh.bounds;
				TrySetMember(obstacle, "shape", "Box");
				TrySetMember(obstacle, "center", bounds.center);
				TrySetMember(obstacle, "size", bounds.size);
				TrySetMember(obstacle, "carving", true);
				// Carving only while stationary, with no waiting time, makes the hole appear as
				// soon as the obstacle is placed.
				TrySetMember(obstacle, "carveOnlyStationary", true);
				TrySetMember(obstacle, "moveThreshold", 0.05f);
				TrySetMember(obstacle, "timeToStationary", 0f);
				TrySetMember(obstacle, "enabled", true);
			}
			catch
			{
			}
		}

		private void DestroyWorldEditGhost()
		{
			if (worldEditGhost != null)
			{
				try
				{
					UnityEngine.Object.Destroy(worldEditGhost);
				}
				catch
				{
				}
			}
			// The fields are cleared even if Destroy throws, so a new ghost can always be created
			// afterwards.
			worldEditGhost = null;
			worldEditGhostMeshName = "";
		}

		private void SelectWorldEditEntry(int index)
		{
			// Out-of-range indices are ignored, and the current selection and ghost stay as they
			// are.
			if (index < 0 || index >= worldEditRegistry.Count)
			{
				return;
			}
			worldEditSelectedIndex = index;
			WorldEditMeshEntry entry = worldEditRegistry[index];
			// The old ghost is destroyed before the new one is made. Rotation and height offset
			// are reset so the new piece starts upright at the aim point.
			DestroyWorldEditGhost();
			worldEditGhost = CreateWorldEditMeshObject(entry, "UglyMenu_WorldEdit_Preview", true);
			worldEditGhostMeshName = entry.Name;
			worldEditYaw = 0f;
			worldEditPitch = 0f;
			worldEditRoll = 0f;
			worldEditVerticalOffset = 0f;
			status = "World Edit selected: " + entry.Name;
		}

		private Vector3 SnapWorldEditPosition(Vector3 position)
		{
			// Snapping is off when disabled or when the grid is 0.001 or smaller, which also
			// avoids dividing by zero.
			if (!worldEditGridSnap || worldEditGridSize <= 0.001f)
			{
				return position;
			}
			float grid = worldEditGridSize;
			// Each axis is rounded to the nearest grid multiple. With a 0.5 grid, (1.26, 0.1,
			// -0.74) becomes (1.5, 0, -0.5).
			position.x = Mathf.Round(position.x / grid) * grid;
			position.y = Mathf.Round(position.y / grid) * grid;
			position.z = Mathf.Round(position.z / grid) * grid;
			return position;
		}

		private bool TryGetWorldEditTarget(out Vector3 point)
		{
			point = Vector3.zero;
			// Returns false only when there is no main camera.
			Camera cam = Camera.main;
			if (cam == null)
			{
				return false;
			}
			RaycastHit hit;
			// The ray uses the default layers and reaches 75 units, so it also hits pieces already
			// placed, which lets new pieces stack on them. On a miss, the target is 5 units
			// straight ahead.
			if (Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out hit, 75f))
			{
				point = hit.point;
				return true;
			}
			point = cam.transform.position + cam.transform.forward * 5f;
			return true;
		}

		private void UpdateWorldEditPreview()
		{
			if (!IsGameplayWorldReady())
			{
				return;
			}
			// Studio mode hides the ghost and skips all preview input.
			if (worldEditStudioMode)
			{
				if (worldEditGhost != null && worldEditGhost.activeSelf)
				{
					worldEditGhost.SetActive(false);
				}
				return;
			}
			// The registry is refreshed only while the World Edit tab is showing, and the refresh
			// stays throttled.
			if (menuOpen && currentTab == 8)
			{
				RefreshWorldEditRegistry(false);
			}
			if (worldEditGhost == null)
			{
				return;
			}
			Vector3 target;
			if (!TryGetWorldEditTarget(out target))
			{
				return;
			}
			// The ghost is visible only in build mode or while the World Edit tab is open.
			if (!worldEditBuildMode && !(menuOpen && currentTab == 8))
			{
				worldEditGhost.SetActive(false);
				return;
			}
			if (!worldEditGhost.activeSelf)
			{
				worldEditGhost.SetActive(true);
			}
			// Rotation keys step by 15 degrees per press and work even with the menu open. PageUp
			// and PageDown raise or lower the piece by 2.5 units per second of unscaled time.
			if (Input.GetKeyDown(KeyCode.Q))
			{
				worldEditYaw -= 15f;
			}
			if (Input.GetKeyDown(KeyCode.E))
			{
				worldEditYaw += 15f;
			}
			if (Input.GetKeyDown(KeyCode.R))
			{
				worldEditPitch += 15f;
			}
			if (Input.GetKeyDown(KeyCode.F))
			{
				worldEditPitch -= 15f;
			}
			if (Input.GetKeyDown(KeyCode.Z))
			{
				worldEditRoll += 15f;
			}
			if (Input.GetKeyDown(KeyCode.X))
			{
				worldEditRoll -= 15f;
			}
			if (Input.GetKey(KeyCode.PageUp))
			{
				worldEditVerticalOffset += 2.5f * Time.unscaledDeltaTime;
			}
			if (Input.GetKey(KeyCode.PageDown))
			{
				worldEditVerticalOffset -= 2.5f * Time.unscaledDeltaTime;
			}
			// Placing, deleting and stopping react only when the menu is closed, so clicks inside
			// the menu never place anything. A placement here uses the ghost position set by the
			// previous call, because the ghost is moved only below.
			if (worldEditBuildMode && !menuOpen)
			{
				if (Input.GetMouseButtonDown(0))
				{
					PlaceWorldEditSelected();
				}
				if (Input.GetKeyDown(KeyCode.Backspace))
				{
					DeleteLastWorldEditObject();
				}
				if (Input.GetMouseButtonDown(1))
				{
					worldEditBuildMode = false;
					status = "World Edit placement stopped.";
				}
			}
			// The height offset is added before snapping, so the vertical position snaps to the
			// grid too.
			target.y += worldEditVerticalOffset;
			target = SnapWorldEditPosition(target);
			worldEditGhost.transform.position = target;
			// Pitch, yaw and roll map to Euler angles x, y and z.
			worldEditGhost.transform.rotation = Quaternion.Euler(worldEditPitch, worldEditYaw, worldEditRoll);
		}

		private void PlaceWorldEditSelected()
		{
			// A ghost and a valid selected index are both required, and a failure is reported
			// through status.
			if (worldEditGhost == null || worldEditSelectedIndex < 0 || worldEditSelectedIndex >= worldEditRegistry.Count)
			{
				status = "Select a World Edit mesh first.";
				return;
			}
			WorldEditMeshEntry entry = worldEditRegistry[worldEditSelectedIndex];
			GameObject placed = CreateWorldEditMeshObject(entry, "UglyMenu_WorldEdit_" + entry.Name, false);
			if (placed == null)
			{
				return;
			}
			// The real object copies the ghost's full transform, so it lands exactly where the
			// preview was shown.
			placed.transform.position = worldEditGhost.transform.position;
			placed.transform.rotation = worldEditGhost.transform.rotation;
			placed.transform.localScale = worldEditGhost.transform.localScale;
			TryAddWorldEditNpcObstacle(placed, entry);
			worldEditPlaced.Add(new WorldEditPlacedObject { Object = placed, MeshName = entry.Name });
			// The build is saved after each placement, not in batches.
			SaveWorldEditBuild();
			status = "Placed: " + entry.Name;
		}

		private void DeleteLastWorldEditObject()
		{
			// Walks from the newest entry and acts on the first one that still exists and is not
			// already pending deletion, so repeated presses remove older and older pieces.
			for (int i = worldEditPlaced.Count - 1; i >= 0; i--)
			{
				WorldEditPlacedObject item = worldEditPlaced[i];
				if (item == null || item.Object == null || worldEditPendingDeleteItems.Contains(item))
				{
					continue;
				}
				if (item == worldEditStudioSelected)
				{
					worldEditStudioSelected = null;
				}
				worldEditPendingDeleteItems.Add(item);
				try
				{
					// The object is only hidden, not destroyed, so the undo entry can bring it
					// back. The status text says that saving commits the delete.
					item.Object.SetActive(false);
				}
				catch
				{
				}
				worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
				{
					Kind = WorldEditDeleteUndoKind.LegacyPlacedObject,
					Object = item.Object,
					LegacyItem = item,
					Label = item.MeshName ?? "World Edit object"
				});
				// A nav rebuild is queued because a hidden piece may have carved an obstacle.
				QueueWorldEditStudioNavRebuild();
				status = "Deleted last World Edit object. Save the game to commit, or Undo Delete.";
				return;
			}
			status = "No World Edit objects to delete.";
		}
	}
}
