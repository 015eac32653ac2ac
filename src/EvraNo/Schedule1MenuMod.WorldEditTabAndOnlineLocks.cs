/*
 * Runs an in-game world editing studio drawn with Unity's immediate-mode GUI. Its panel holds
 * shape, tool, size, colour, material and collision controls, and viewport mouse handling selects
 * objects, drags them across surfaces, moves them along one axis by arrows, or rotates them by
 * rings. Panel values reach the selected object through ApplyWorldEditStudioEditorValues, and a
 * finished move or rotation runs collision rules, obstacle update, a queued navigation rebuild and
 * a build save. The rest gates features by multiplayer role: non-host clients get greyed, disabled
 * controls from a begin/end pair and have several toggles and time-scale changes forced back.
 * Readiness checks report whether a local player and a loaded save exist.
 */
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using System;
using UnityEngine;
#pragma warning disable CS0108, CS0114, CS0618

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Runs at the start of DrawWorldEditStudio on every GUI event. On a left press it tries
        /// the move arrows, then the rotate rings, then a raycast pick, in that order. Drag and
        /// release events then go to whichever of the three drag states is active: arrow drag,
        /// surface drag or ring drag. The arrow-drag branches come before the surface-drag
        /// branches, so an arrow drag wins if both flags were ever set.
        /// </summary>
        private void HandleWorldEditStudioViewportInput()
        {
            Event e = Event.current;
            if (e == null || worldEditStudioMouseLook) return;
            Vector2 mp = e.mousePosition;
            // Must match the popup rect built in DrawWorldEditStudioMaterialPicker; if the two
            // differ, clicks on the picker fall through and select scene objects behind it.
            Rect materialPopup = new Rect(worldEditStudioPanelRect.xMax + 10f, worldEditStudioPanelRect.y + 250f, 320f, 410f);
            if (worldEditStudioPanelRect.Contains(mp) || (worldEditStudioMaterialPickerOpen && materialPopup.Contains(mp))) return;

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (worldEditStudioTool == 0 && CanTransformWorldEditStudioItem(worldEditStudioSelected))
                {
                    // Returns a negative value when no arrow is under the mouse; the press then
                    // falls through to the ring check and the raycast pick.
                    int axis = GetWorldEditStudioMoveAxisAtMouse(mp);
                    if (axis >= 0)
                    {
                        Transform ot = worldEditStudioSelected.Object.transform;
                        Camera cam = Camera.main;
                        Vector3 worldAxis = GetWorldEditStudioMoveAxis(ot, axis).normalized;
                        float radius = GetWorldEditStudioGizmoRadius(worldEditStudioSelected);
                        Vector3 a = cam.WorldToScreenPoint(ot.position);
                        Vector3 b = cam.WorldToScreenPoint(ot.position + worldAxis * radius);
                        // WorldToScreenPoint measures y upward from the bottom, while GUI mouse
                        // positions measure y downward, so both points are flipped with
                        // Screen.height. Example: a.y 300 and b.y 400 give a GUI-space y of -100,
                        // an arrow pointing up on screen.
                        Vector2 screenAxis = new Vector2(b.x - a.x, (Screen.height - b.y) - (Screen.height - a.y));
                        float len = screenAxis.magnitude;
                        // An arrow seen nearly end-on projects to 1 pixel or less and cannot turn
                        // mouse motion into distance, so no arrow drag starts and the click is
                        // handled as a pick.
                        if (len > 1f)
                        {
                            worldEditStudioMoveGizmoAxis = axis;
                            worldEditStudioMoveGizmoDragStart = mp;
                            worldEditStudioMoveGizmoStartPosition = ot.position;
                            worldEditStudioMoveGizmoWorldAxis = worldAxis;
                            worldEditStudioMoveGizmoScreenAxis = screenAxis / len;
                            // Screen pixels per world unit along this arrow. Example: radius 2
                            // drawn as 200 pixels gives 100, so a 50-pixel drag along the arrow
                            // later moves 0.5 units. The 0.01 floor keeps a zero radius from
                            // dividing by zero.
                            worldEditStudioMoveGizmoPixelsPerWorld = len / Mathf.Max(0.01f, radius);
                            // Clears the surface-drag state so the surface-drag branches cannot
                            // also act on this press.
                            worldEditStudioMoveDragging = false;
                            worldEditStudioMoveDragActivated = false;
                            e.Use();
                            return;
                        }
                    }
                }
                if (worldEditStudioTool == 1 && CanTransformWorldEditStudioItem(worldEditStudioSelected))
                {
                    int ringAxis = GetWorldEditStudioGizmoAxisAtMouse(mp);
                    if (ringAxis >= 0)
                    {
                        worldEditStudioGizmoAxis = ringAxis;
                        worldEditStudioGizmoDragStart = mp;
                        worldEditStudioGizmoStartRotation = worldEditStudioSelected.Object.transform.rotation;
                        e.Use();
                        return;
                    }
                }
                // Fallback pick when no gizmo handle was hit.
                RaycastHit hit;
                if (RaycastWorldEditStudioMouse(out hit))
                {
                    GameObject hitObject = hit.collider != null ? hit.collider.gameObject : null;
                    WorldEditPlacedObject studioObj = FindWorldEditStudioPlacedObject(hitObject);
                    // A game object that is not yet in the studio list is registered on its first
                    // click.
                    if (studioObj == null) studioObj = RegisterWorldEditStudioSceneObject(hitObject);
                    if (studioObj != null)
                    {
                        SelectWorldEditStudioObject(studioObj);
                        // Only the Move tool starts a surface drag. The drag stays inactive until
                        // the mouse passes the dead zone checked in the drag branch, so a plain
                        // click only selects.
                        if (worldEditStudioTool == 0 && CanTransformWorldEditStudioItem(studioObj))
                        {
                            worldEditStudioMoveDragging = true;
                            worldEditStudioMoveDragActivated = false;
                            worldEditStudioMoveDragStartMouse = mp;
                            // Records the offset from the hit point to the object's pivot. It is
                            // reset to zero on release.
                            worldEditStudioDragOffset = studioObj.Object.transform.position - hit.point;
                        }
                        e.Use();
                    }
                }
            }
            else if (e.type == EventType.MouseDrag && e.button == 0 && worldEditStudioMoveGizmoAxis >= 0 && worldEditStudioSelected != null && worldEditStudioSelected.Object != null)
            {
                // Projects the mouse offset since the press onto the arrow's unit screen direction
                // and converts pixels to world units. Example: a 60-pixel offset along the arrow
                // at 100 pixels per unit gives 0.6 units.
                float axisDelta = Vector2.Dot(mp - worldEditStudioMoveGizmoDragStart, worldEditStudioMoveGizmoScreenAxis)
                                 / Mathf.Max(0.01f, worldEditStudioMoveGizmoPixelsPerWorld);
                // Each frame's position is rebuilt from the start position rather than added to
                // the last one, so repeated snapping or rounding does not drift.
                Vector3 target = worldEditStudioMoveGizmoStartPosition + worldEditStudioMoveGizmoWorldAxis * axisDelta;
                if (worldEditGridSnap) target = SnapWorldEditPosition(target);
                worldEditStudioSelected.Object.transform.position = target;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && worldEditStudioMoveGizmoAxis >= 0)
            {
                // Ends the arrow drag. The follow-up steps and the save run on every release, even
                // one with no movement.
                worldEditStudioMoveGizmoAxis = -1;
                ApplyWorldEditStudioNpcCollisionRules(worldEditStudioSelected);
                TryUpdateWorldEditStudioNpcObstacle(worldEditStudioSelected);
                QueueWorldEditStudioNavRebuild();
                SaveWorldEditBuild();
                e.Use();
            }
            else if (e.type == EventType.MouseDrag &&
                     e.button == 0 &&
                     worldEditStudioTool == 0 &&
                     worldEditStudioMoveDragging &&
                     worldEditStudioSelected != null &&
                     worldEditStudioSelected.Object != null)
            {
                if (!worldEditStudioMoveDragActivated)
                {
                    // A 5-pixel dead zone, since the squared length is compared with 25. A move of
                    // (3, 4) gives 25 and activates the drag; (3, 3) gives 18 and is swallowed.
                    if ((mp - worldEditStudioMoveDragStartMouse).sqrMagnitude < 25f)
                    {
                        e.Use();
                        return;
                    }
                    worldEditStudioMoveDragActivated = true;
                }
                RaycastHit moveHit;
                // The raycast skips the selected object so it does not hit itself while being
                // dragged onto other surfaces.
                if (RaycastWorldEditStudioMouseIgnoringSelected(out moveHit))
                    DragWorldEditStudioSelectedToHit(moveHit);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && worldEditStudioMoveDragging)
            {
                // Only a drag that left the dead zone triggers the collision, navigation and save
                // steps; a click that only selected does not.
                bool completedMove = worldEditStudioMoveDragActivated;
                worldEditStudioMoveDragging = false;
                worldEditStudioMoveDragActivated = false;
                worldEditStudioDragOffset = Vector3.zero;
                if (completedMove)
                {
                    ApplyWorldEditStudioNpcCollisionRules(worldEditStudioSelected);
                    TryUpdateWorldEditStudioNpcObstacle(worldEditStudioSelected);
                    QueueWorldEditStudioNavRebuild();
                    SaveWorldEditBuild();
                }
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && e.button == 0 && worldEditStudioGizmoAxis >= 0 && worldEditStudioSelected != null && worldEditStudioSelected.Object != null)
            {
                Vector2 delta = mp - worldEditStudioGizmoDragStart;
                // 0.45 degrees per pixel, growing when dragging right or up (GUI y falls going
                // up). Example: 100 pixels right gives 45 degrees; with Shift, 52 degrees becomes
                // round(3.47) × 15 = 45.
                float rotateAmount = (delta.x - delta.y) * 0.45f;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) rotateAmount = Mathf.Round(rotateAmount / 15f) * 15f;
                // Ring index 0 is X, 1 is Y, and any other value is Z.
                Vector3 axis = worldEditStudioGizmoAxis == 0 ? Vector3.right : (worldEditStudioGizmoAxis == 1 ? Vector3.up : Vector3.forward);
                // Multiplying the start rotation on the right turns the object about its own local
                // axis, not the world axis.
                worldEditStudioSelected.Object.transform.rotation =
                    worldEditStudioGizmoStartRotation * Quaternion.AngleAxis(rotateAmount, axis);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && worldEditStudioGizmoAxis >= 0)
            {
                worldEditStudioGizmoAxis = -1;
                ApplyWorldEditStudioNpcCollisionRules(worldEditStudioSelected);
                TryUpdateWorldEditStudioNpcObstacle(worldEditStudioSelected);
                QueueWorldEditStudioNavRebuild();
                SaveWorldEditBuild();
                e.Use();
            }
        }

        /// <summary>
        /// Lays out a 68-pixel label on the left, a 68-pixel value readout on the right, and a
        /// slider across the remaining width minus 142. The new value is written through the ref,
        /// so callers pass fields or vector and colour components directly.
        /// </summary>
        private void DrawWorldEditStudioSlider(Rect rect, string label, ref float value, float min, float max, string suffix)
        {
            GUIStyle lbl = new GUIStyle(GUI.skin.label);
            lbl.normal.textColor = Color.white;
            lbl.fontSize = 12;
            GUI.Label(new Rect(rect.x, rect.y, 68f, 20f), label, lbl);
            float next = GUI.HorizontalSlider(new Rect(rect.x + 70f, rect.y + 4f, rect.width - 142f, 18f), value, min, max);
            value = next;
            // Example: 2.5 with suffix "x" shows "2.50x".
            GUI.Label(new Rect(rect.x + rect.width - 68f, rect.y, 68f, 20f), value.ToString("0.00") + suffix, lbl);
        }

        /// <summary>
        /// Copies the panel's scale, colour, opacity, tiling, collision and material onto the
        /// selected object, then reapplies its look and collider. A locked scene object is skipped,
        /// so game groups stay unchanged until unlocked.
        /// </summary>
        private void ApplyWorldEditStudioEditorValues(bool rebuildMaterial)
        {
            WorldEditPlacedObject obj = worldEditStudioSelected;
            if (obj == null || obj.Object == null) return;
            if (obj.StudioSceneObject && obj.StudioSceneLocked) return;
            obj.Object.transform.localScale = worldEditStudioScale;
            obj.StudioColor = worldEditStudioColor;
            obj.StudioOpacity = worldEditStudioOpacity;
            obj.StudioTextureTiling = worldEditStudioTextureTiling;
            obj.StudioCollision = worldEditStudioCollision;
            obj.StudioMaterialName = GetWorldEditStudioMaterialName();
            ApplyWorldEditStudioAppearance(obj, rebuildMaterial);
            ApplyWorldEditStudioCollision(obj);
        }

        /// <summary>
        /// Builds a new style on each call, with white text in every normal, hover, active and
        /// focused state.
        /// </summary>
        private GUIStyle CreateWorldEditStudioButtonStyle()
        {
            GUIStyle buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.normal.textColor = Color.white;
            buttonStyle.hover.textColor = Color.white;
            buttonStyle.active.textColor = Color.white;
            buttonStyle.focused.textColor = Color.white;
            buttonStyle.onNormal.textColor = Color.white;
            buttonStyle.onHover.textColor = Color.white;
            buttonStyle.onActive.textColor = Color.white;
            buttonStyle.onFocused.textColor = Color.white;
            return buttonStyle;
        }

        /// <summary>
        /// Rows sit 28 pixels apart, and the content is at least as tall as the view. Example: 20
        /// materials give 560 pixels of content. Width leaves 18 pixels for the vertical scrollbar.
        /// </summary>
        private void DrawWorldEditStudioMaterialPicker()
        {
            if (!worldEditStudioMaterialPickerOpen) return;
            Rect popup = new Rect(worldEditStudioPanelRect.xMax + 10f, worldEditStudioPanelRect.y + 250f, 320f, 410f);
            GUIStyle buttonStyle = CreateWorldEditStudioButtonStyle();
            GUIStyle lbl = new GUIStyle(GUI.skin.label);
            lbl.normal.textColor = Color.white;
            DrawFilledRect(popup, new Color(0.07f, 0.08f, 0.10f, 0.96f));
            GUI.Label(new Rect(popup.x + 12f, popup.y + 10f, popup.width - 24f, 24f), "MATERIAL TEXTURES", lbl);
            if (GUI.Button(new Rect(popup.xMax - 32f, popup.y + 8f, 24f, 24f), "X", buttonStyle)) worldEditStudioMaterialPickerOpen = false;
            Rect scroll = new Rect(popup.x + 10f, popup.y + 40f, popup.width - 20f, popup.height - 50f);
            Rect content = new Rect(0f, 0f, scroll.width - 18f, Mathf.Max(scroll.height, worldEditStudioMaterials.Count * 28f));
            worldEditStudioMaterialScroll = GUI.BeginScrollView(scroll, worldEditStudioMaterialScroll, content);
            for (int i = 0; i < worldEditStudioMaterials.Count; i++)
            {
                WorldEditMaterialPreset m = worldEditStudioMaterials[i];
                // Marks the current material with "> " and shows null entries as "Material".
                string label = (i == worldEditStudioMaterialIndex ? "> " : "") + (m != null ? m.Name : "Material");
                if (GUI.Button(new Rect(0f, i * 28f, content.width, 25f), label, buttonStyle))
                {
                    worldEditStudioMaterialIndex = i;
                    // Passes true to rebuild the material, unlike the slider path, which passes
                    // false.
                    ApplyWorldEditStudioEditorValues(true);
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Input is handled before anything is drawn so drags act on this event. The gizmo is drawn
        /// only on Repaint, or when no event exists.
        /// </summary>
        private void DrawWorldEditStudio()
        {
            HandleWorldEditStudioViewportInput();
            if (Event.current == null || Event.current.type == EventType.Repaint)
                DrawWorldEditStudioGizmo();

            Rect p = worldEditStudioPanelRect;
            DrawFilledRect(p, new Color(0.04f, 0.05f, 0.07f, 0.94f));
            DrawFilledRect(new Rect(p.x, p.y, p.width, 40f), new Color(0.055f, 0.055f, 0.055f, 0.98f));
            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontSize = 15;
            title.richText = true;
            title.normal.textColor = Color.white;
            GUIStyle buttonStyle = CreateWorldEditStudioButtonStyle();

            GUI.Label(new Rect(p.x + 12f, p.y + 9f, 230f, 24f), "<b>WORLD EDIT STUDIO</b>", title);
            // After exiting, the menu reopens on tab 8, and the method returns at once so no panel
            // controls are drawn for a studio that has closed.
            if (GUI.Button(new Rect(p.xMax - 74f, p.y + 7f, 62f, 26f), "Exit", buttonStyle))
            {
                ExitWorldEditStudio();
                currentTab = 8;
                if (!menuOpen) ToggleMenu();
                return;
            }

            GUIStyle lbl = new GUIStyle(GUI.skin.label);
            lbl.normal.textColor = Color.white;
            lbl.fontSize = 12;
            float x = p.x + 12f;
            float y = p.y + 48f;
            float w = p.width - 24f;

            GUI.Label(new Rect(x, y, w, 36f), "WASD fly | Space/Ctrl up/down | Shift faster\nHold Right Click = look around | " + GetKeybindDisplayName(menuToggleKey) + " = back to menu", lbl);
            y += 42f;
            GUI.Label(new Rect(x, y, w, 20f), "ADD SHAPE", lbl);
            y += 22f;
            // Four buttons share the width minus three 3-pixel gaps. Example: w of 336 gives 81.75
            // each.
            float shapeW = (w - 9f) / 4f;
            if (GUI.Button(new Rect(x, y, shapeW, 28f), "Block", buttonStyle)) CreateWorldEditStudioShape("Block");
            if (GUI.Button(new Rect(x + shapeW + 3f, y, shapeW, 28f), "Sphere", buttonStyle)) CreateWorldEditStudioShape("Sphere");
            if (GUI.Button(new Rect(x + (shapeW + 3f) * 2f, y, shapeW, 28f), "Triangle", buttonStyle)) CreateWorldEditStudioShape("Triangle");
            if (GUI.Button(new Rect(x + (shapeW + 3f) * 3f, y, shapeW, 28f), "Cylinder", buttonStyle)) CreateWorldEditStudioShape("Cylinder");
            y += 36f;

            GUI.Label(new Rect(x, y, w, 20f), "TOOLS", lbl);
            y += 22f;
            if (GUI.Button(new Rect(x, y, 76f, 27f), worldEditStudioTool == 0 ? "> Move" : "Move", buttonStyle)) worldEditStudioTool = 0;
            if (GUI.Button(new Rect(x + 80f, y, 76f, 27f), worldEditStudioTool == 1 ? "> Rotate" : "Rotate", buttonStyle)) worldEditStudioTool = 1;
            if (GUI.Button(new Rect(x + 160f, y, 82f, 27f), "Duplicate", buttonStyle)) DuplicateWorldEditStudioSelected();
            // For a registered game object the button unregisters it instead of deleting it.
            string deleteLabel = worldEditStudioSelected != null && worldEditStudioSelected.StudioSceneObject ? "Unregister" : "Delete";
            if (GUI.Button(new Rect(x + 246f, y, 82f, 27f), deleteLabel, buttonStyle)) DeleteWorldEditStudioSelected();
            y += 34f;

            string selectedText = "Selected: none";
            if (worldEditStudioSelected != null && worldEditStudioSelected.Object != null)
                selectedText = worldEditStudioSelected.StudioSceneObject ? ("Selected: [GAME GROUP] " + worldEditStudioSelected.StudioSceneName) : ("Selected: " + worldEditStudioSelected.StudioShape);
            GUI.Label(new Rect(x, y, w, 20f), selectedText, lbl);
            y += 22f;
            if (worldEditStudioSelected != null && worldEditStudioSelected.StudioSceneObject)
            {
                GUI.Label(new Rect(x, y, w, 20f), "Clicked: " + worldEditStudioSelected.StudioSceneChildName, lbl);
                y += 20f;
                GUI.Label(new Rect(x, y, 215f, 24f), worldEditStudioSelected.StudioSceneLocked ? "State: LOCKED GROUP" : "State: UNLOCKED", lbl);
                // The button acts only while locked; once unlocked it reads "Unlocked" and
                // clicking does nothing.
                if (GUI.Button(new Rect(x + 220f, y - 2f, 108f, 25f), worldEditStudioSelected.StudioSceneLocked ? "Unlock" : "Unlocked", buttonStyle) && worldEditStudioSelected.StudioSceneLocked)
                {
                    UnlockWorldEditStudioSceneObject();
                }
                y += 28f;
            }

            // Previous values are captured before each control so changes made this frame can be
            // detected at the end.
            Vector3 prevScale = worldEditStudioScale;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Size X", ref worldEditStudioScale.x, 0.1f, 30f, "");
            y += 24f;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Size Y", ref worldEditStudioScale.y, 0.1f, 30f, "");
            y += 24f;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Size Z", ref worldEditStudioScale.z, 0.1f, 30f, "");
            y += 28f;
            float prevOpacity = worldEditStudioOpacity;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Opacity", ref worldEditStudioOpacity, 0.05f, 1f, "");
            y += 30f;
            Color prevColor = worldEditStudioColor;
            GUI.Label(new Rect(x, y, w, 20f), "COLOUR", lbl);
            y += 22f;
            Color[] swatches = new Color[] {
                Color.white, new Color(0.65f,0.65f,0.65f), new Color(0.12f,0.12f,0.12f), new Color(0.95f,0.15f,0.12f),
                new Color(1f,0.50f,0.08f), new Color(1f,0.90f,0.12f), new Color(0.15f,0.80f,0.25f), new Color(0.08f,0.80f,0.90f),
                new Color(0.12f,0.35f,1.00f), new Color(0.55f,0.20f,0.90f), new Color(1f,0.25f,0.65f), new Color(0.45f,0.25f,0.10f)
            };
            GUIStyle swatchStyle = new GUIStyle(buttonStyle);
            // White backgrounds let GUI.backgroundColor tint each swatch to its exact colour. The
            // old tint is restored after the loop.
            SetMenuStyleBackgrounds(swatchStyle, Texture2D.whiteTexture, Texture2D.whiteTexture, Texture2D.whiteTexture);
            Color oldColor = GUI.backgroundColor;
            for (int i = 0; i < swatches.Length; i++)
            {
                float swatchW = 24f;
                float gap = 3f;
                GUI.backgroundColor = swatches[i];
                // Swatches sit 27 pixels apart, so the 12 of them span 12 × 27 − 3 = 321 pixels.
                if (GUI.Button(new Rect(x + (swatchW + gap) * i, y, swatchW, 22f), "", swatchStyle)) worldEditStudioColor = swatches[i];
            }
            GUI.backgroundColor = oldColor;
            y += 28f;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Red", ref worldEditStudioColor.r, 0f, 1f, "");
            y += 22f;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Green", ref worldEditStudioColor.g, 0f, 1f, "");
            y += 22f;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Blue", ref worldEditStudioColor.b, 0f, 1f, "");
            y += 28f;
            GUI.Label(new Rect(x, y, 65f, 20f), "Material", lbl);
            if (GUI.Button(new Rect(x + 68f, y - 2f, w - 68f, 26f), GetWorldEditStudioMaterialName(), buttonStyle)) worldEditStudioMaterialPickerOpen = !worldEditStudioMaterialPickerOpen;
            y += 31f;
            float prevTiling = worldEditStudioTextureTiling;
            DrawWorldEditStudioSlider(new Rect(x, y, w, 22f), "Texture", ref worldEditStudioTextureTiling, 0.25f, 8f, "x");
            y += 30f;
            bool prevCollision = worldEditStudioCollision;
            GUIStyle toggleStyle = new GUIStyle(GUI.skin.toggle);
            toggleStyle.normal.textColor = Color.white;
            toggleStyle.onNormal.textColor = Color.white;
            toggleStyle.hover.textColor = Color.white;
            toggleStyle.onHover.textColor = Color.white;
            toggleStyle.active.textColor = Color.white;
            toggleStyle.onActive.textColor = Color.white;
            worldEditStudioCollision = GUI.Toggle(new Rect(x, y, 100f, 24f), worldEditStudioCollision, "Collision", toggleStyle);
            worldEditGridSnap = GUI.Toggle(new Rect(x + 112f, y, 110f, 24f), worldEditGridSnap, "Grid Snap", toggleStyle);
            // The status message appears only if the save reported success.
            if (GUI.Button(new Rect(x + 226f, y - 2f, 102f, 26f), "Save Build", buttonStyle)) { SaveWorldEditBuild(); if (worldEditLastBuildSaveSucceeded) status = "World Edit build saved."; }
            y += 30f;
            GUI.Label(new Rect(x, y, w, 42f), worldEditStudioTool == 1 ? "Rotate: drag the RED / GREEN / BLUE rings.\nHold Shift while dragging to snap to 15 degrees." : "Move: drag the RED / GREEN / BLUE arrows for X / Y / Z.\nGame meshes register by parent/group. Press Unlock before editing.", lbl);
            y += 42f;
            GUI.Label(new Rect(x, y, w, 20f), worldEditStudioNavStatus, lbl);

            // Scale counts as changed when its squared difference exceeds 0.000001, about 0.001
            // units. prevColor was taken before the swatches, so swatch clicks are caught as well
            // as slider moves.
            bool scaleChanged = (worldEditStudioScale - prevScale).sqrMagnitude > 0.000001f;
            bool visualChanged = Mathf.Abs(worldEditStudioColor.r - prevColor.r) > 0.0001f || Mathf.Abs(worldEditStudioColor.g - prevColor.g) > 0.0001f || Mathf.Abs(worldEditStudioColor.b - prevColor.b) > 0.0001f || Mathf.Abs(worldEditStudioOpacity - prevOpacity) > 0.0001f || Mathf.Abs(worldEditStudioTextureTiling - prevTiling) > 0.0001f;
            bool collisionChanged = prevCollision != worldEditStudioCollision;
            if (worldEditStudioSelected != null && (scaleChanged || visualChanged || collisionChanged))
            {
                ApplyWorldEditStudioEditorValues(false);
                // Only scale or collision changes queue a navigation rebuild; colour, opacity and
                // tiling change the look only.
                if (scaleChanged || collisionChanged)
                    QueueWorldEditStudioNavRebuild();
            }

            // Drawn last so the popup renders above the panel.
            DrawWorldEditStudioMaterialPicker();
        }
        /// <summary>
        /// The menu's World Edit tab hands off entirely to the native model placer.
        /// </summary>
        private void RenderWorldEditTab()
        {
            RenderNativeWorldModelPlacer();
        }



        /// <summary>
        /// Draws a fixed 420 by 188 key guide at the top left of the screen. It shows labels only
        /// and reads no input.
        /// </summary>
        private void DrawWorldEditPlacementGuide()
        {
            float w = 420f; float h = 188f;
            Rect p = new Rect(18f, 18f, w, h);
            DrawFilledRect(p, new Color(0.04f, 0.05f, 0.07f, 0.86f));
            GUIStyle title = new GUIStyle(GUI.skin.label); title.fontSize = 15; title.richText = true; title.normal.textColor = Color.white;
            GUI.Label(new Rect(p.x + 14, p.y + 10, p.width - 28, 24), "<b>WORLD EDIT - PLACEMENT</b>", title);
            GUIStyle lbl = new GUIStyle(GUI.skin.label); lbl.fontSize = 13; lbl.normal.textColor = Color.white; lbl.wordWrap = false;
            float y = p.y + 40f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "Left Click  -  Place", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "Q / E  -  Rotate left / right (15°)", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "R / F  -  Tilt forward / back (15°)", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "Z / X  -  Roll left / right (15°)", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "PageUp / PageDown  -  Height", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "Backspace  -  Delete last placed", lbl); y += 20f;
            GUI.Label(new Rect(p.x + 14, y, p.width - 28, 20), "Right Click  -  Exit placement   |   " + GetKeybindDisplayName(menuToggleKey) + "  -  Menu", lbl);
        }

        /// <summary>
        /// Each check sits in its own try, so if the first throws, the second still decides. If the
        /// second throws, the result is false, so nothing is locked.
        /// </summary>
        private bool IsUglyMenuNonHostRole()
        {
            try
            {
                if (IsNonHostSharedWorldClient())
                    return true;
            }
            catch
            {
            }

            try
            {
                return IsUglyMenuMultiplayerSession() && !IsUglyMenuHostRole();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores GUI.enabled and GUI.color in the out values, then greys and disables controls for
        /// non-hosts. Callers must pass the out values to EndRequestedOnlineUiLock even when false
        /// is returned, since the restore runs either way.
        /// </summary>
        private bool BeginRequestedOnlineUiLock(out bool previousEnabled, out Color previousColor)
        {
            previousEnabled = GUI.enabled;
            previousColor = GUI.color;

            bool nonHost = IsUglyMenuNonHostRole();
            if (nonHost)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }

            return nonHost;
        }

        private void EndRequestedOnlineUiLock(bool previousEnabled, Color previousColor)
        {
            GUI.color = previousColor;
            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Does nothing for hosts or single-player. For non-hosts it switches off the listed
        /// toggles, clears the fiending sets, resets time, disables placement tests and clears
        /// relay and pending spawn state. Repeat calls leave the same state, so it can run each
        /// frame.
        /// </summary>
        private void EnforceRequestedOnlineFeatureRestrictions()
        {
            if (!IsUglyMenuNonHostRole())
                return;

            miscPerfectPickpocket = false;
            miscBunnyHop = false;
            bunnyHopWasAirborne = false;
            miscUsePlantGrowSpeed = false;
            miscUseDealSuccessChance = false;
            miscUseSampleSuccessChance = false;
            miscDealsAnytime = false;
            miscPawnTemperAlwaysZero = false;
            miscPawnShopCounterOffer = false;
            miscAllCustomersFiending = false;
            fiendingTriggeredCustomers.Clear();
            npcManualFiendingOriginalAddiction.Clear();

            if (worldFreezeTime)
                worldFreezeTime = false;
            // A time scale off by more than 0.001 is set back to 1.
            if (Mathf.Abs(Time.timeScale - 1f) > 0.001f)
                Time.timeScale = 1f;

            if (activeFurniturePlacementTest != 0 ||
                nativeMotelGridTest != 0)
            {
                DisableFurniturePlacementTest();
            }

            remoteDirectPlaceRelayEnabled = false;
            remoteDirectPlaceGridSnapEnabled = false;
            hostCommandDirectPlaceAwaitingHost = false;
            hostCommandDirectPlacePendingItemId = string.Empty;
            pendingVehicleSpawnCode = string.Empty;
            pendingVehicleSpawnBaselineKeys.Clear();
        }

        /// <summary>
        /// A lighter form for non-hosts: placement tests are disabled, and pending direct-place
        /// state is cleared only while the relay is off.
        /// </summary>
        private void EnforceNonHostFeatureRestrictions()
        {
            if (!IsUglyMenuNonHostRole())
                return;

            if (activeFurniturePlacementTest != 0 ||
                nativeMotelGridTest != 0)
            {
                DisableFurniturePlacementTest();
            }

            if (!remoteDirectPlaceRelayEnabled)
            {
                remoteDirectPlaceGridSnapEnabled = false;
                hostCommandDirectPlaceAwaitingHost = false;
                hostCommandDirectPlacePendingItemId = string.Empty;
            }
        }

        /// <summary>
        /// The role probe runs at most every 0.5 seconds of unscaled time, which keeps running when
        /// the time scale is 0. Unlike the non-host checks, it applies to any multiplayer session,
        /// host included.
        /// </summary>
        private void EnforceOnlineTimeScaleRestriction()
        {
            try
            {
                float now = Time.unscaledTime;
                if (now >= nextOnlineTimeScaleRestrictionProbe)
                {
                    nextOnlineTimeScaleRestrictionProbe = now + 0.5f;
                    // The next probe time is set before the probe, so a throwing probe is still
                    // retried only after 0.5 seconds, and the last result stays in force.
                    onlineTimeScaleRestrictionActive = IsNonHostSharedWorldClient() ||
                                                      IsUglyMenuMultiplayerSession();
                }

                if (!onlineTimeScaleRestrictionActive)
                    return;

                worldTimeScaleText = "1";
                // Frozen time is left alone; only a non-1 scale that is not a freeze is reset.
                if (!worldFreezeTime &&
                    Mathf.Abs(Time.timeScale - 1f) > 0.001f)
                {
                    Time.timeScale = 1f;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when the local player exists and its object is active in the hierarchy. Any
        /// exception gives false.
        /// </summary>
        private bool IsLocalGameplayWorldReady()
        {
            try
            {
                Player localPlayer = Player.Local;
                return localPlayer != null &&
                       localPlayer.gameObject != null &&
                       localPlayer.gameObject.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Also requires the load manager to report a loaded game with a non-blank folder path.
        /// Example: on the main menu with no save loaded, the result is false.
        /// </summary>
        private bool IsGameplayWorldReady()
        {
            try
            {
                if (!IsLocalGameplayWorldReady())
                    return false;

                LoadManager loadManager = GetFurnitureLoadManager();
                return loadManager != null &&
                       loadManager.IsGameLoaded &&
                       !string.IsNullOrWhiteSpace(loadManager.LoadedGameFolderPath);
            }
            catch
            {
                return false;
            }
        }
    }
}
