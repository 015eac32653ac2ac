/*
 * Runs a free-camera World Edit Studio in which primitive shapes and registered game-world objects
 * can be selected, duplicated, deleted, moved and rotated. EnterWorldEditStudio records the
 * player's noclip, third-person, free-cam, position and rotation state, locks movement, and
 * switches on free cam. ExitWorldEditStudio restores that state and saves the build.
 * UpdateWorldEditStudio runs each frame to handle Escape and right-mouse look. The gizmo and
 * raycast helpers project rings and axes around worldEditStudioSelected into top-left GUI
 * coordinates, so drawing and mouse hit-testing use the same geometry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Core.Attributes;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ServerObjects;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2PlayerHealth = Il2CppScheduleOne.PlayerScripts.Health.Health;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Copies the selected primitive's scale, colour, opacity, tiling, collision and material
        /// into the shared Studio fields, then adds a new primitive of the same shape beside it.
        /// Those fields stay changed after the call.
        /// </summary>
        private void DuplicateWorldEditStudioSelected()
        {
            WorldEditPlacedObject src = worldEditStudioSelected;
            if (src == null || src.Object == null)
                return;
            // Registered game-world objects get a status message. Any other non-primitive item
            // returns without one.
            if (src.StudioSceneObject)
            {
                status = "Game-world objects can be edited, but Duplicate is only for Studio shapes.";
                return;
            }
            if (!src.StudioPrimitive)
                return;

            worldEditStudioScale = src.Object.transform.localScale;
            worldEditStudioColor = src.StudioColor;
            worldEditStudioOpacity = src.StudioOpacity;
            worldEditStudioTextureTiling = src.StudioTextureTiling;
            worldEditStudioCollision = src.StudioCollision;
            worldEditStudioMaterialIndex = FindWorldEditStudioMaterialIndex(src.StudioMaterialName);
            // Offsets the copy along the source's local right axis by |localScale.x| + 0.25, with
            // a minimum of 0.5. For example, scale.x 2 gives 2.25 units, and scale.x 0.1 gives
            // 0.35, which is raised to 0.5.
            Vector3 offset = src.Object.transform.right * Mathf.Max(0.5f, Mathf.Abs(src.Object.transform.localScale.x) + 0.25f);
            AddWorldEditStudioPrimitive(src.StudioShape, src.Object.transform.position + offset, src.Object.transform.rotation);
            status = "Studio duplicated shape.";
        }

        /// <summary>
        /// Deletes the current selection. A game-world object is unregistered at once, while a
        /// Studio shape is hidden and recorded so Undo Delete can bring it back.
        /// </summary>
        private void DeleteWorldEditStudioSelected()
        {
            WorldEditPlacedObject item = worldEditStudioSelected;
            if (item == null)
                return;
            // Clears the selection before either branch, so neither the gizmos nor the tools keep
            // acting on the removed item.
            worldEditStudioSelected = null;
            // For game-world objects the original is restored immediately, and no undo entry is
            // pushed.
            if (item.StudioSceneObject)
            {
                worldEditPlaced.Remove(item);
                RestoreWorldEditStudioSceneOriginal(item);
                status = "Game group unregistered (original restored).";
                return;
            }
            // Skips items that are already pending, so one shape never gets two undo entries.
            if (worldEditPendingDeleteItems.Contains(item))
                return;

            // Hides the shape rather than destroying it; the pending list and the undo entry hold
            // the reference that undo needs.
            worldEditPendingDeleteItems.Add(item);
            if (item.Object != null)
            {
                // If hiding throws, the error is ignored so that the pending and undo records are
                // still written.
                try { item.Object.SetActive(false); }
                catch { }
            }
            worldEditDeleteUndoStack.Add(new WorldEditDeleteUndoEntry
            {
                Kind = WorldEditDeleteUndoKind.LegacyPlacedObject,
                Object = item.Object,
                LegacyItem = item,
                Label = string.IsNullOrWhiteSpace(item.StudioShape) ? "Studio shape" : item.StudioShape
            });
            // Queues a navigation rebuild because a hidden shape no longer occupies its old space.
            QueueWorldEditStudioNavRebuild();
            status = "Studio shape deleted. Save the game to commit, or Undo Delete.";
        }

        /// <summary>
        /// Puts the player into Studio mode. If free cam cannot be turned on, the noclip and
        /// third-person changes made before it are rolled back.
        /// </summary>
        private void EnterWorldEditStudio()
        {
            if (!IsGameplayWorldReady())
                return;

            // Turns off build mode and its ghost, and closes the menu, so only the Studio handles
            // input.
            worldEditBuildMode = false;
            if (worldEditGhost != null)
                worldEditGhost.SetActive(false);
            if (menuOpen)
                ToggleMenu();

            Transform player = GetLocalPlayerTransform();
            if (player == null)
            {
                status = "Studio: player is not ready.";
                return;
            }

            bool actualNoClip;
            // Prefers the noclip state read from the game and falls back to the mod's own flag.
            // Noclip is off during Studio and is turned back on at exit if it was on before.
            worldEditStudioPreviousNoClip = TryGetActualNoClipState(out actualNoClip) ? actualNoClip : playerNoClip;
            if (worldEditStudioPreviousNoClip)
                ApplyNoClipState(false);
            worldEditStudioPreviousThirdPerson = playerThirdPerson;
            if (worldEditStudioPreviousThirdPerson)
                ApplyThirdPersonState(false);

            // Records the position and rotation that exit puts back, and starts the free camera at
            // the player's current position.
            worldEditStudioOriginalPlayerPosition = player.position;
            worldEditStudioOriginalPlayerRotation = player.rotation;
            worldEditStudioFreeCamPosition = player.position;
            worldEditStudioNextNetworkSync = 0f;
            worldEditStudioMode = true;
            // Resets the look, drag and gizmo state from any earlier session; -1 means no axis is
            // grabbed.
            worldEditStudioMouseLook = false;
            worldEditStudioMoveDragging = false;
            worldEditStudioMoveDragActivated = false;
            worldEditStudioDragOffset = Vector3.zero;
            worldEditStudioGizmoAxis = -1;
            worldEditStudioMoveGizmoAxis = -1;

            try
            {
                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam == null)
                    throw new Exception("PlayerCamera is not ready.");
                bool actualFreeCam;
                // If free cam is already reported on, it is not switched on here, and
                // ExitWorldEditStudio leaves it on.
                worldEditStudioPreviousFreeCam = TryGetActualNoClipState(out actualFreeCam) && actualFreeCam;
                if (!worldEditStudioPreviousFreeCam)
                    cam.SetFreeCam(true, false);
            }
            catch (Exception ex)
            {
                // Rolls back: Studio mode is cleared and the previous third-person and noclip
                // states are restored. The player was not moved yet, so position needs no restore.
                worldEditStudioMode = false;
                if (worldEditStudioPreviousThirdPerson)
                    ApplyThirdPersonState(true);
                if (worldEditStudioPreviousNoClip)
                    ApplyNoClipState(true);
                status = "Studio freecam error: " + ex.Message;
                return;
            }

            try
            {
                // Locks movement by setting both capitalisations of each flag, and clears residual
                // velocity so the body does not drift. Any failure here is ignored and Studio
                // stays active.
                PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null)
                {
                    TrySetMember(move, "CanMove", false);
                    TrySetMember(move, "canMove", false);
                    TrySetMember(move, "CanJump", false);
                    TrySetMember(move, "canJump", false);
                    move.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
            }
            catch { }

            MaintainMainMenuPunchBlock();
            // Starts with camera look off, so the cursor is free for the Studio panel until the
            // right mouse button is held.
            SetWorldEditStudioCameraLook(false);
            RefreshWorldEditStudioMaterials();
            status = "World Edit Studio active.";
        }

        /// <summary>
        /// Leaves Studio mode. Does nothing when Studio is not active, so repeated calls from
        /// Update or Escape are harmless.
        /// </summary>
        private void ExitWorldEditStudio()
        {
            if (!worldEditStudioMode)
                return;
            worldEditStudioMode = false;
            worldEditStudioMouseLook = false;
            worldEditStudioMoveDragging = false;
            worldEditStudioMoveDragActivated = false;
            worldEditStudioDragOffset = Vector3.zero;
            worldEditStudioGizmoAxis = -1;
            worldEditStudioMoveGizmoAxis = -1;
            worldEditStudioMaterialPickerOpen = false;

            try
            {
                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                // Turns free cam off only when Enter turned it on.
                if (cam != null && !worldEditStudioPreviousFreeCam)
                    cam.SetFreeCam(false, false);
            }
            catch { }

            try
            {
                Transform player = GetLocalPlayerTransform();
                if (player != null)
                {
                    // Puts back the transform captured on entry, and also moves the player there
                    // through Teleport before clearing velocity.
                    player.position = worldEditStudioOriginalPlayerPosition;
                    player.rotation = worldEditStudioOriginalPlayerRotation;
                }
                PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null)
                {
                    TrySetMember(move, "CanMove", true);
                    TrySetMember(move, "canMove", true);
                    TrySetMember(move, "CanJump", true);
                    TrySetMember(move, "canJump", true);
                    move.Teleport(worldEditStudioOriginalPlayerPosition, false);
                    move.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
            }
            catch { }

            // Restores gameplay look with a hidden, locked cursor, then the previous view modes.
            // Finally it saves the build, which happens on every exit, including the forced exit
            // when the world stops being ready.
            RestoreMainMenuPunchState();
            SetMainMenuCameraLook(true);
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            if (worldEditStudioPreviousThirdPerson)
                ApplyThirdPersonState(true);
            if (worldEditStudioPreviousNoClip)
                ApplyNoClipState(true);
            SaveWorldEditBuild();
            status = "World Edit Studio closed.";
        }

        /// <summary>
        /// Returns true when the mouse is over the Studio panel or the open material picker, so
        /// right-click look does not start from the UI.
        /// </summary>
        private bool IsWorldEditStudioPointerOverUi()
        {
            Vector3 m = Input.mousePosition;
            // Input.mousePosition has its origin at the bottom left, while GUI rects use the top
            // left, so y is flipped. For example, on a 1080-pixel screen, y 100 becomes 980.
            Vector2 mouse = new Vector2(m.x, Screen.height - m.y);
            if (worldEditStudioPanelRect.Contains(mouse))
                return true;
            if (worldEditStudioMaterialPickerOpen)
            {
                // The picker is only hit-tested while open, in a 320×410 rect placed 10 pixels
                // right of the panel and 250 pixels below its top.
                Rect picker = new Rect(worldEditStudioPanelRect.xMax + 10f, worldEditStudioPanelRect.y + 250f, 320f, 410f);
                if (picker.Contains(mouse))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turning look on locks and hides the cursor for camera control; turning it off shows and
        /// frees the cursor for clicking the UI.
        /// </summary>
        private void SetWorldEditStudioCameraLook(bool enabled)
        {
            SetMainMenuCameraLook(enabled);
            try
            {
                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null)
                    TryInvokeOneArg(cam, "LockMouse", enabled);
            }
            catch { }
            Cursor.visible = !enabled;
            Cursor.lockState = enabled ? CursorLockMode.Locked : CursorLockMode.None;
        }

        /// <summary>
        /// Runs once per frame while Studio is active. It leaves Studio when the world is not
        /// ready, and on Escape it also reopens the menu on tab 8.
        /// </summary>
        private void UpdateWorldEditStudio()
        {
            if (!worldEditStudioMode)
                return;
            if (!IsGameplayWorldReady())
            {
                ExitWorldEditStudio();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExitWorldEditStudio();
                currentTab = 8;
                if (!menuOpen)
                    ToggleMenu();
                return;
            }
            // Holding the right mouse button turns camera look on, but only when the press starts
            // outside the UI. Starting look cancels any move drag.
            if (!worldEditStudioMouseLook && Input.GetMouseButtonDown(1) && !IsWorldEditStudioPointerOverUi())
            {
                worldEditStudioMouseLook = true;
                worldEditStudioMoveDragging = false;
                worldEditStudioMoveDragActivated = false;
                SetWorldEditStudioCameraLook(true);
            }
            // Releasing the right mouse button ends look on any frame, wherever the cursor is.
            if (worldEditStudioMouseLook && !Input.GetMouseButton(1))
            {
                worldEditStudioMouseLook = false;
                SetWorldEditStudioCameraLook(false);
            }
        }

        /// <summary>
        /// Returns the distance from p to the segment ab by clamping the projection to the ends.
        /// For a=(0,0), b=(10,0), p=(5,3): t=0.5 and the distance is 3. For p=(-4,3): t clamps to 0
        /// and the distance is 5.
        /// </summary>
        private float WorldEditStudioPointSegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            // A segment whose squared length is 0.0001 or less is treated as the point a, which
            // avoids dividing by zero.
            if (lenSq <= 0.0001f)
                return Vector2.Distance(p, a);
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Sizes the gizmo at 0.11 of the camera distance, clamped to 0.65–6. A distance of 20
        /// gives 2.2, a distance of 3 is raised to 0.65, and a distance of 100 is capped at 6.
        /// </summary>
        private float GetWorldEditStudioGizmoRadius(WorldEditPlacedObject item)
        {
            if (item == null || item.Object == null)
                return 1.5f;
            Camera cam = Camera.main;
            if (cam == null)
                return 1.5f;
            return Mathf.Clamp(Vector3.Distance(cam.transform.position, item.Object.transform.position) * 0.11f, 0.65f, 6f);
        }

        /// <summary>
        /// Returns a point on a unit circle in the object's local space. Axis 0 is the YZ ring
        /// around X, axis 1 the XZ ring around Y, and any other value the XY ring around Z.
        /// </summary>
        private Vector3 GetWorldEditStudioRingLocalPoint(int axis, float angle)
        {
            float a = Mathf.Cos(angle);
            float b = Mathf.Sin(angle);
            if (axis == 0)
                return new Vector3(0f, a, b);
            if (axis == 1)
                return new Vector3(a, 0f, b);
            return new Vector3(a, b, 0f);
        }

        /// <summary>
        /// Finds the rotation ring under the mouse. Each ring is sampled as 48 projected segments,
        /// and the axis of the nearest segment is returned if it is within 10 pixels; otherwise the
        /// result is -1.
        /// </summary>
        private int GetWorldEditStudioGizmoAxisAtMouse(Vector2 mouse)
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return -1;
            Camera cam = Camera.main;
            if (cam == null)
                return -1;

            Transform t = worldEditStudioSelected.Object.transform;
            float radius = GetWorldEditStudioGizmoRadius(worldEditStudioSelected);
            float best = 9999f;
            int bestAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                const int segments = 48;
                for (int i = 0; i < segments; i++)
                {
                    float a0 = Mathf.PI * 2f * i / segments;
                    float a1 = Mathf.PI * 2f * (i + 1) / segments;
                    Vector3 w0 = t.position + t.rotation * GetWorldEditStudioRingLocalPoint(axis, a0) * radius;
                    Vector3 w1 = t.position + t.rotation * GetWorldEditStudioRingLocalPoint(axis, a1) * radius;
                    Vector3 s0 = cam.WorldToScreenPoint(w0);
                    Vector3 s1 = cam.WorldToScreenPoint(w1);
                    // Skips segments with an end behind the camera (screen z ≤ 0), because their
                    // projected points are not usable.
                    if (s0.z <= 0f || s1.z <= 0f)
                        continue;
                    Vector2 p0 = new Vector2(s0.x, Screen.height - s0.y);
                    Vector2 p1 = new Vector2(s1.x, Screen.height - s1.y);
                    float d = WorldEditStudioPointSegmentDistance(mouse, p0, p1);
                    // The strict comparison means a tie keeps the lower axis index.
                    if (d < best)
                    {
                        best = d;
                        bestAxis = axis;
                    }
                }
            }
            return best <= 10f ? bestAxis : -1;
        }

        /// <summary>
        /// Draws a line as a rotated rectangle. GUI.matrix is rotated by the segment's angle about
        /// a, and a rect of the segment's length, centred on its width, is drawn along +x.
        /// </summary>
        private void DrawWorldEditStudioLine(Vector2 a, Vector2 b, Color color, float width)
        {
            Vector2 d = b - a;
            float length = d.magnitude;
            // Skips lines shorter than half a pixel.
            if (length < 0.5f)
                return;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            try
            {
                float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                Vector3 pivot = new Vector3(a.x, a.y, 0f);
                // Moves the pivot to the origin, rotates, and moves it back, all on top of the
                // existing matrix so any outer GUI scaling still applies.
                GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                    * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * oldMatrix;
                DrawFilledRect(new Rect(a.x, a.y - width * 0.5f, length, width), color);
            }
            finally
            {
                // Restores the matrix and colour in finally, so a failure while drawing cannot
                // leave the rotation on later GUI calls.
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Maps axis 0, 1 and any other value to the object's right, up and forward. World axes are
        /// used when there is no transform.
        /// </summary>
        private Vector3 GetWorldEditStudioMoveAxis(Transform t, int axis)
        {
            if (t == null)
                return axis == 1 ? Vector3.up : (axis == 0 ? Vector3.right : Vector3.forward);
            return axis == 1 ? t.up : (axis == 0 ? t.right : t.forward);
        }

        /// <summary>
        /// Finds the move axis under the mouse. Each axis is a screen segment through the object
        /// from -len to +len, and the nearest within 11 pixels wins.
        /// </summary>
        private int GetWorldEditStudioMoveAxisAtMouse(Vector2 mouse)
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return -1;
            Camera cam = Camera.main;
            if (cam == null)
                return -1;
            Transform t = worldEditStudioSelected.Object.transform;
            // The 1.35 factor must match DrawWorldEditStudioMoveGizmo so clicks land on the drawn
            // arrows.
            float len = GetWorldEditStudioGizmoRadius(worldEditStudioSelected) * 1.35f;
            Vector3 center = cam.WorldToScreenPoint(t.position);
            // When the object's centre is behind the camera, no axis can be picked.
            if (center.z <= 0f)
                return -1;
            float best = 9999f;
            int bestAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 axisDir = GetWorldEditStudioMoveAxis(t, axis);
                Vector3 wPlus = t.position + axisDir * len;
                Vector3 wMinus = t.position - axisDir * len;
                Vector3 sPlus = cam.WorldToScreenPoint(wPlus);
                Vector3 sMinus = cam.WorldToScreenPoint(wMinus);
                if (sPlus.z <= 0f || sMinus.z <= 0f)
                    continue;
                Vector2 p = new Vector2(sPlus.x, Screen.height - sPlus.y);
                Vector2 m = new Vector2(sMinus.x, Screen.height - sMinus.y);
                float d = WorldEditStudioPointSegmentDistance(mouse, m, p);
                if (d < best)
                {
                    best = d;
                    bestAxis = axis;
                }
            }
            return best <= 11f ? bestAxis : -1;
        }

        /// <summary>
        /// Draws two 3-pixel strokes from the tip, 13 pixels back toward the centre and 6 pixels to
        /// each side, so the arrow points away from the centre.
        /// </summary>
        private void DrawWorldEditStudioArrowHead(Vector2 tip, Vector2 towardCenter, Color color)
        {
            Vector2 dir = (tip - towardCenter).normalized;
            // When the tip coincides with the centre there is no direction, so no head is drawn.
            if (dir.sqrMagnitude < 0.001f)
                return;
            Vector2 side = new Vector2(-dir.y, dir.x);
            Vector2 back = tip - dir * 13f;
            DrawWorldEditStudioLine(tip, back + side * 6f, color, 3f);
            DrawWorldEditStudioLine(tip, back - side * 6f, color, 3f);
        }

        /// <summary>
        /// Draws the move gizmo as red, green and blue double arrows for axes 0, 1 and 2, using the
        /// same length and skip rules as GetWorldEditStudioMoveAxisAtMouse.
        /// </summary>
        private void DrawWorldEditStudioMoveGizmo()
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return;
            Camera cam = Camera.main;
            if (cam == null)
                return;
            Transform t = worldEditStudioSelected.Object.transform;
            float len = GetWorldEditStudioGizmoRadius(worldEditStudioSelected) * 1.35f;
            Color[] colors = new Color[]
            {
                new Color(1f, 0.12f, 0.08f, 1f),
                new Color(0.05f, 0.95f, 0.18f, 1f),
                new Color(0.08f, 0.28f, 1f, 1f)
            };
            Vector3 center = cam.WorldToScreenPoint(t.position);
            if (center.z <= 0f)
                return;
            Vector2 centerScreen = new Vector2(center.x, Screen.height - center.y);
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 axisDir = GetWorldEditStudioMoveAxis(t, axis);
                Vector3 wPlus = t.position + axisDir * len;
                Vector3 wMinus = t.position - axisDir * len;
                Vector3 sPlus = cam.WorldToScreenPoint(wPlus);
                Vector3 sMinus = cam.WorldToScreenPoint(wMinus);
                if (sPlus.z <= 0f || sMinus.z <= 0f)
                    continue;
                Vector2 p = new Vector2(sPlus.x, Screen.height - sPlus.y);
                Vector2 m = new Vector2(sMinus.x, Screen.height - sMinus.y);
                DrawWorldEditStudioLine(m, p, colors[axis], 4f);
                DrawWorldEditStudioArrowHead(p, centerScreen, colors[axis]);
                DrawWorldEditStudioArrowHead(m, centerScreen, colors[axis]);
            }
        }

        /// <summary>
        /// Tool 0 shows the move arrows. Any other tool shows the three rotation rings, drawn 3
        /// pixels wide for tool 1 and 2 pixels otherwise.
        /// </summary>
        private void DrawWorldEditStudioGizmo()
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return;
            if (worldEditStudioTool == 0)
            {
                DrawWorldEditStudioMoveGizmo();
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
                return;

            Transform t = worldEditStudioSelected.Object.transform;
            float radius = GetWorldEditStudioGizmoRadius(worldEditStudioSelected);
            Color[] colors = new Color[]
            {
                new Color(1f, 0.15f, 0.12f, 0.95f),
                new Color(0.1f, 1f, 0.25f, 0.95f),
                new Color(0.15f, 0.35f, 1f, 0.95f)
            };
            for (int axis = 0; axis < 3; axis++)
            {
                // Drawing uses 64 segments per ring, while hit-testing uses 48. The small gap
                // between the two is covered by the 10-pixel pick tolerance.
                const int segments = 64;
                for (int i = 0; i < segments; i++)
                {
                    float a0 = Mathf.PI * 2f * i / segments;
                    float a1 = Mathf.PI * 2f * (i + 1) / segments;
                    Vector3 w0 = t.position + t.rotation * GetWorldEditStudioRingLocalPoint(axis, a0) * radius;
                    Vector3 w1 = t.position + t.rotation * GetWorldEditStudioRingLocalPoint(axis, a1) * radius;
                    Vector3 s0 = cam.WorldToScreenPoint(w0);
                    Vector3 s1 = cam.WorldToScreenPoint(w1);
                    if (s0.z <= 0f || s1.z <= 0f)
                        continue;
                    DrawWorldEditStudioLine(new Vector2(s0.x, Screen.height - s0.y), new Vector2(s1.x, Screen.height - s1.y), colors[axis], worldEditStudioTool == 1 ? 3f : 2f);
                }
            }
        }

        /// <summary>
        /// Casts a ray up to 500 units from the camera through the mouse. It reads Event.current,
        /// so it returns false when there is no current GUI event.
        /// </summary>
        private bool RaycastWorldEditStudioMouse(out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Camera cam = Camera.main;
            Event e = Event.current;
            if (cam == null || e == null)
                return false;
            Vector2 mouse = e.mousePosition;
            // Event mouse positions use a top-left origin, so y is flipped back to Unity screen
            // space for ScreenPointToRay.
            Ray ray = cam.ScreenPointToRay(new Vector3(mouse.x, Screen.height - mouse.y, 0f));
            return Physics.Raycast(ray, out hit, 500f);
        }

        /// <summary>
        /// Raycasts with the selection's first Collider disabled, so the ray finds the surface
        /// behind the object instead of the object itself.
        /// </summary>
        private bool RaycastWorldEditStudioMouseIgnoringSelected(out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Collider selectedCollider = null;
            bool oldEnabled = false;
            try
            {
                if (worldEditStudioSelected != null && worldEditStudioSelected.Object != null)
                {
                    selectedCollider = worldEditStudioSelected.Object.GetComponent<Collider>();
                    if (selectedCollider != null)
                    {
                        oldEnabled = selectedCollider.enabled;
                        selectedCollider.enabled = false;
                    }
                }
                return RaycastWorldEditStudioMouse(out hit);
            }
            finally
            {
                // Re-enables the collider in finally, back to its earlier enabled value, even if
                // the raycast throws.
                if (selectedCollider != null)
                {
                    try { selectedCollider.enabled = oldEnabled; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Places the selection on a hit surface. The point is snapped, then raised by half the
        /// renderer's world height, so a shape centred on its pivot rests on the surface.
        /// </summary>
        private void MoveWorldEditStudioSelectedToHit(RaycastHit hit)
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return;
            Vector3 p = SnapWorldEditPosition(hit.point);
            try
            {
                MeshRenderer r = worldEditStudioSelected.Object.GetComponent<MeshRenderer>();
                if (r != null)
                    p.y += r.bounds.extents.y;
            }
            catch { }
            worldEditStudioSelected.Object.transform.position = p;
            // Updates the selection's NPC obstacle after the move.
            TryUpdateWorldEditStudioNpcObstacle(worldEditStudioSelected);
        }

        /// <summary>
        /// Moves the selection to the hit point plus worldEditStudioDragOffset, then snaps it.
        /// Unlike MoveWorldEditStudioSelectedToHit, it adds no height and does not update the NPC
        /// obstacle.
        /// </summary>
        private void DragWorldEditStudioSelectedToHit(RaycastHit hit)
        {
            if (worldEditStudioSelected == null || worldEditStudioSelected.Object == null)
                return;
            Vector3 target = hit.point + worldEditStudioDragOffset;
            worldEditStudioSelected.Object.transform.position = SnapWorldEditPosition(target);
        }
    }
}
