/*
 * Links four coordinate spaces for a full-screen map teleport overlay: game world positions, the
 * map utility's 2D map coordinates, the drawn sprite's visible map-local coordinates, and GUI
 * pixels. A per-axis scale and offset ties utility coordinates to visible ones. It starts from
 * baked constants, can be loaded from or saved to a key=value text file, and can be refitted from
 * map clicks paired with the player's real position. DrawStandaloneMapTeleportOverlay stores the
 * map's screen and source rects in fields and draws the map through its own camera and sprite, or
 * through IMGUI as a fallback. It also draws the player marker and calibration panel, and turns a
 * left click into a calibration sample or a teleport that reads back those stored rects.
 */
using System;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Phone.Map;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Screen = UnityEngine.Screen;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Normalizes the point against sourceLocalRect and maps it into the screen rect, flipping
        /// Y because map-local Y grows upward while GUI Y grows downward. Example: source xMin -500
        /// and width 1000 turn x 0 into 0.5, which lands at 500 in a screen rect at x 100 with
        /// width 800. A normalized Y of 0.25 lands three quarters of the way down the rect.
        /// </summary>
        private bool TryStandaloneMapLocalToScreen(Vector2 mapLocal, Rect mapScreenRect, Rect sourceLocalRect, out Vector2 guiPoint)
        {
            guiPoint = Vector2.zero;
            // A near-zero source size would blow up the divisions below, so the caller gets false
            // and guiPoint stays zero.
            if (Mathf.Abs(sourceLocalRect.width) < 0.001f || Mathf.Abs(sourceLocalRect.height) < 0.001f) return false;
            float normalizedX = (mapLocal.x - sourceLocalRect.xMin) / sourceLocalRect.width;
            float normalizedUpY = (mapLocal.y - sourceLocalRect.yMin) / sourceLocalRect.height;
            // Points up to 5% outside any edge still map, so a marker just past the border is
            // drawn. Anything farther out is rejected.
            if (normalizedX < -0.05f || normalizedX > 1.05f || normalizedUpY < -0.05f || normalizedUpY > 1.05f)
                return false;

            guiPoint = new Vector2(
                mapScreenRect.xMin + normalizedX * mapScreenRect.width,
                mapScreenRect.yMin + (1f - normalizedUpY) * mapScreenRect.height);
            return true;
        }

        /// <summary>
        /// Inverts the stored linear model per axis to turn a clicked visible point into utility
        /// coordinates. Example: with sx 2 and ox 50, visible x 250 becomes (250 - 50) / 2 = 100.
        /// </summary>
        private Vector2 ConvertStandaloneBakedVisibleToUtility(Vector2 visible)
        {
            // Stored calibration is:
            //   visible.x = utility.x * sx + ox
            //   visible.y = utility.y * sy + oy
            float utilityX = (visible.x - standaloneMapActiveOffsetX) / standaloneMapActiveScaleX;
            float utilityY = (visible.y - standaloneMapActiveOffsetY) / standaloneMapActiveScaleY;
            return new Vector2(utilityX, utilityY);
        }

        /// <summary>
        /// Forward form of the same model, used to place the player marker. For nonzero scales it
        /// undoes ConvertStandaloneBakedVisibleToUtility, so utility x 100 with sx 2 and ox 50
        /// gives 250 back.
        /// </summary>
        private Vector2 ConvertStandaloneBakedUtilityToVisible(Vector2 utilityMap)
        {
            return new Vector2(
                utilityMap.x * standaloneMapActiveScaleX + standaloneMapActiveOffsetX,
                utilityMap.y * standaloneMapActiveScaleY + standaloneMapActiveOffsetY);
        }

        /// <summary>
        /// Load, save and restore all resolve the file here. The folder under the MelonLoader
        /// user-data directory is created if missing. If anything throws, a relative path with a
        /// combined file name is returned instead, and no folder is created for it.
        /// </summary>
        private string GetStandaloneMapCalibrationSettingsPath()
        {
            try
            {
                string folder = Path.Combine(MelonEnvironment.UserDataDirectory, "UglyMenu");
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                return Path.Combine(folder, "MapTpCalibration.txt");
            }
            catch { return Path.Combine("UserData", "UglyMenu_MapTpCalibration.txt"); }
        }

        /// <summary>
        /// Copies the baked constants into the active fields and clears the saved flag, which the
        /// panel then shows as DEFAULT.
        /// </summary>
        private void ApplyStandaloneMapDefaultCalibration()
        {
            standaloneMapActiveScaleX = StandaloneMapBakedScaleX;
            standaloneMapActiveOffsetX = StandaloneMapBakedOffsetX;
            standaloneMapActiveScaleY = StandaloneMapBakedScaleY;
            standaloneMapActiveOffsetY = StandaloneMapBakedOffsetY;
            standaloneMapHasSavedCalibration = false;
        }

        private void LoadStandaloneMapCalibrationSettings()
        {
            // Defaults go in first, so a missing file or a failure anywhere below leaves the baked
            // calibration active.
            ApplyStandaloneMapDefaultCalibration();
            try
            {
                string path = GetStandaloneMapCalibrationSettingsPath();
                if (!File.Exists(path)) return;
                // Locals start at the baked values, so any key absent from the file keeps its
                // default. The active fields are written only after the whole file is read, so a
                // read that fails partway never leaves a mix.
                float scaleX = StandaloneMapBakedScaleX, offsetX = StandaloneMapBakedOffsetX, scaleY = StandaloneMapBakedScaleY, offsetY = StandaloneMapBakedOffsetY;
                foreach (string line in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose '=' is the first character, which
                    // would give an empty key.
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    string rawValue = line.Substring(separator + 1).Trim();
                    // Invariant culture matches the save format, so a decimal point parses the
                    // same on every locale. Unparsable values are skipped, unknown keys fall
                    // through, keys match case-insensitively, and a repeated key takes its last
                    // value.
                    if (!float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) continue;
                    if (key.Equals("sx", StringComparison.OrdinalIgnoreCase)) scaleX = value;
                    else if (key.Equals("ox", StringComparison.OrdinalIgnoreCase)) offsetX = value;
                    else if (key.Equals("sy", StringComparison.OrdinalIgnoreCase)) scaleY = value;
                    else if (key.Equals("oy", StringComparison.OrdinalIgnoreCase)) offsetY = value;
                }
                standaloneMapActiveScaleX = scaleX;
                standaloneMapActiveOffsetX = offsetX;
                standaloneMapActiveScaleY = scaleY;
                standaloneMapActiveOffsetY = offsetY;
                // Set even when the file held no usable lines, so any existing file makes the
                // panel report CUSTOM.
                standaloneMapHasSavedCalibration = true;
            }
            catch { ApplyStandaloneMapDefaultCalibration(); }
        }

        /// <summary>
        /// Writes the four active values as key=value lines in the form the loader reads. Scales
        /// keep up to six decimals and offsets up to three, so an offset of 12.34567 is stored as
        /// 12.346 and reloads slightly changed.
        /// </summary>
        private void SaveStandaloneMapCalibrationSettings()
        {
            try
            {
                string contents =
                    "sx=" + standaloneMapActiveScaleX.ToString("0.######", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "ox=" + standaloneMapActiveOffsetX.ToString("0.###", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "sy=" + standaloneMapActiveScaleY.ToString("0.######", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "oy=" + standaloneMapActiveOffsetY.ToString("0.###", CultureInfo.InvariantCulture) + Environment.NewLine;
                File.WriteAllText(GetStandaloneMapCalibrationSettingsPath(), contents);
                standaloneMapHasSavedCalibration = true;
                // Both success and failure copy their message into the shared status field as well
                // as the panel's own status.
                standaloneMapCalibrationStatus = "Saved custom map calibration.";
                status = standaloneMapCalibrationStatus;
            }
            catch (Exception ex)
            {
                standaloneMapCalibrationStatus = "Could not save map calibration.";
                status = standaloneMapCalibrationStatus;
                MelonLogger.Warning("Standalone map calibration save failed: " + ex.Message);
            }
        }

        private void RestoreStandaloneMapCalibrationDefault()
        {
            try
            {
                // Deletion errors are ignored, so the in-memory state below still reverts even
                // when the file cannot be removed and would load again later.
                string path = GetStandaloneMapCalibrationSettingsPath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
            ApplyStandaloneMapDefaultCalibration();
            // Both sample lists are cleared and the mode flag dropped, so a half-finished
            // recalibration is discarded along with any custom values.
            mapCalibrationUtility.Clear();
            mapCalibrationVisual.Clear();
            standaloneMapRecalibrationMode = false;
            standaloneMapCalibrationStatus = "Loaded default map calibration.";
            status = standaloneMapCalibrationStatus;
        }

        /// <summary>
        /// Clears both sample lists so the fit uses only clicks from this run. While the flag is
        /// set, TryTeleportFromStandaloneMapClick routes map clicks to
        /// CaptureStandaloneMapRecalibrationSample instead of teleporting.
        /// </summary>
        private void BeginStandaloneMapRecalibration()
        {
            mapCalibrationUtility.Clear();
            mapCalibrationVisual.Clear();
            standaloneMapRecalibrationMode = true;
            standaloneMapCalibrationStatus = "Recalibrate 1/2: click your current position.";
            status = standaloneMapCalibrationStatus;
        }

        /// <summary>
        /// Pairs the clicked visible point with the player's current utility coordinates. The early
        /// returns happen before any sample is added and leave the mode on, so the user can simply
        /// click again.
        /// </summary>
        private void CaptureStandaloneMapRecalibrationSample(Vector2 rawMapLocal)
        {
            try
            {
                if (!TryGetCurrentPlayerPosition(out Vector3 playerWorld))
                {
                    standaloneMapCalibrationStatus = "Could not read player position for calibration.";
                    status = standaloneMapCalibrationStatus;
                    return;
                }
                MapPositionUtility mapPositionUtility = GetMapPositionUtility();
                if (mapPositionUtility == null)
                {
                    standaloneMapCalibrationStatus = "MapPositionUtility is not ready yet.";
                    status = standaloneMapCalibrationStatus;
                    return;
                }
                Vector2 utility = mapPositionUtility.GetMapPosition(playerWorld);
                AddMapCalibrationSample(utility, rawMapLocal);
                LogStandaloneMapCalibrationSolution();
                // With two or more entries in mapCalibrationUtility, both axes are refitted and
                // applied at once. The result is not written to disk until SAVE is pressed.
                if (mapCalibrationUtility.Count >= 2)
                {
                    // The first call's outputs feed the X fields and the second call's feed the Y
                    // fields.
                    FitMapCalibrationAxis(true, out float sx, out float ox);
                    FitMapCalibrationAxis(false, out float sy, out float oy);
                    standaloneMapActiveScaleX = sx;
                    standaloneMapActiveOffsetX = ox;
                    standaloneMapActiveScaleY = sy;
                    standaloneMapActiveOffsetY = oy;
                    standaloneMapRecalibrationMode = false;
                    standaloneMapCalibrationStatus = "Recalibrated. Press SAVE to keep it or DEFAULT to revert.";
                    status = standaloneMapCalibrationStatus;
                }
                else
                {
                    // The status message asks for a distant second point, since two nearby points
                    // give a poorly determined scale.
                    standaloneMapCalibrationStatus = "Recalibrate 2/2: move far away, then click your current position.";
                    status = standaloneMapCalibrationStatus;
                }
            }
            catch (Exception ex)
            {
                standaloneMapCalibrationStatus = "Calibration capture failed.";
                status = standaloneMapCalibrationStatus;
                MelonLogger.Warning("Standalone map recalibration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clicks are converted with the rects stored by the last draw, so they match the frame the
        /// user saw.
        /// </summary>
        private void TryTeleportFromStandaloneMapClick(Vector2 guiPoint)
        {
            // Once a teleport has scheduled the auto-close, clicks are ignored while that time
            // stays positive, so one open map cannot teleport twice before closing.
            if (standaloneMapAutoCloseAt > 0f) return;
            // Clicks that the reverse screen conversion rejects are dropped without any status
            // message.
            if (!TryStandaloneScreenPointToMapLocal(guiPoint, standaloneMapScreenRect, standaloneMapSourceLocalRect, out Vector2 rawVisibleMapLocal))
                return;
            // In recalibration mode the raw visible point itself is the sample, and no teleport
            // happens.
            if (standaloneMapRecalibrationMode)
            {
                CaptureStandaloneMapRecalibrationSample(rawVisibleMapLocal);
                return;
            }
            Vector2 utilityMapLocal = ConvertStandaloneBakedVisibleToUtility(rawVisibleMapLocal);
            if (!TryMapLocalToWorld(utilityMapLocal, out Vector3 world, false))
            {
                status = "Map TP could not convert that calibrated point.";
                SilentLog("Standalone Map TP calibrated conversion failed visual="
                    + rawVisibleMapLocal.x.ToString("0.0") + "," + rawVisibleMapLocal.y.ToString("0.0")
                    + " utility=" + utilityMapLocal.x.ToString("0.0") + "," + utilityMapLocal.y.ToString("0.0"));
                return;
            }
            // Casts straight down from height 2000 over 5000 units against every layer, ignoring
            // triggers, so the player lands on the highest solid surface below that height. With
            // no hit it keeps the player's current height, and if that also fails it keeps the
            // height from the conversion.
            if (Physics.Raycast(new Vector3(world.x, 2000f, world.z), Vector3.down, out RaycastHit floorHit, 5000f, ~0, QueryTriggerInteraction.Ignore))
            {
                world.y = floorHit.point.y;
            }
            else if (TryGetCurrentPlayerPosition(out Vector3 currentPlayer))
            {
                world.y = currentPlayer.y;
            }
            SilentLog("Standalone Map TP CALIBRATED visual=" + rawVisibleMapLocal.x.ToString("0.0") + "," + rawVisibleMapLocal.y.ToString("0.0")
                + " utility=" + utilityMapLocal.x.ToString("0.0") + "," + utilityMapLocal.y.ToString("0.0")
                + " -> world=" + world.x.ToString("0.0") + ", " + world.y.ToString("0.0") + ", " + world.z.ToString("0.0"));
            TeleportTo(world, "map location");
            status = "Teleported to map location.";
            // Once the player has landed, the clicked point is paired with where they stand, and
            // the map closes shortly after the teleport.
            standaloneMapPostTeleportCalibrationPending = true;
            standaloneMapPostTeleportCalibrationVisual = rawVisibleMapLocal;
            // Unscaled time keeps both timers running even when game time is slowed or paused. The
            // landing sample waits 0.5 s and the close waits 0.25 s.
            standaloneMapPostTeleportCalibrationAt = Time.unscaledTime + 0.5f;
            standaloneMapAutoCloseAt = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Shows the map through a dedicated orthographic camera and a SpriteRenderer on layer 31
        /// rather than through IMGUI. Both objects are created lazily and reused, and each pair is
        /// rebuilt if either its GameObject or its component is gone. A null sprite or any
        /// exception returns false; an exception also hides the objects, and the caller then draws
        /// the IMGUI fallback.
        /// </summary>
        private bool EnsureStandaloneMapNativeVisual(Sprite preferredSprite, Rect guiRect)
        {
            try
            {
                if (preferredSprite == null) return false;
                if (standaloneMapRenderCameraObject == null || standaloneMapRenderCamera == null)
                {
                    standaloneMapRenderCameraObject = new GameObject("UglyMenu_StandaloneMap_RenderCamera");
                    standaloneMapRenderCamera = standaloneMapRenderCameraObject.AddComponent<Camera>();
                    if (standaloneMapRenderCamera == null) return false;
                    standaloneMapRenderCamera.orthographic = true;
                    standaloneMapRenderCamera.clearFlags = CameraClearFlags.SolidColor;
                    standaloneMapRenderCamera.backgroundColor = Color.black;
                    standaloneMapRenderCamera.cullingMask = int.MinValue; // layer 31 only
                    // A depth of 1000 renders after cameras with lower depth, so the black clear
                    // and the sprite cover the game view.
                    standaloneMapRenderCamera.depth = 1000f;
                    standaloneMapRenderCamera.nearClipPlane = 0.01f;
                    standaloneMapRenderCamera.farClipPlane = 100f;
                    // Placed at z -10 and looking along +z, the camera sees the sprite at z 0
                    // inside its 0.01 to 100 clip range.
                    standaloneMapRenderCamera.transform.position = new Vector3(0f, 0f, -10f);
                    standaloneMapRenderCamera.transform.rotation = Quaternion.identity;
                }
                if (standaloneMapSpriteObject == null || standaloneMapSpriteRenderer == null)
                {
                    standaloneMapSpriteObject = new GameObject("UglyMenu_StandaloneMap_Sprite");
                    standaloneMapSpriteObject.layer = 31;
                    standaloneMapSpriteRenderer = standaloneMapSpriteObject.AddComponent<SpriteRenderer>();
                    if (standaloneMapSpriteRenderer == null) return false;
                    standaloneMapSpriteRenderer.color = Color.white;
                }
                // Reapplied on every call because reused objects may have been moved, recoloured
                // or given another sprite since they were created.
                standaloneMapSpriteObject.layer = 31;
                standaloneMapSpriteRenderer.sprite = preferredSprite;
                standaloneMapSpriteRenderer.color = Color.white;
                standaloneMapSpriteObject.transform.position = Vector3.zero;
                standaloneMapSpriteObject.transform.rotation = Quaternion.identity;
                standaloneMapRenderCamera.rect = new Rect(0f, 0f, 1f, 1f);
                // Orthographic size is half the view height in world units, so half the screen
                // height makes one world unit one screen pixel on both axes across the full
                // viewport.
                standaloneMapRenderCamera.orthographicSize = Mathf.Max(1f, Screen.height * 0.5f);
                Vector2 spriteWorldSize = Vector2.zero;
                try
                {
                    Bounds bounds = preferredSprite.bounds;
                    spriteWorldSize = new Vector2(Mathf.Abs(bounds.size.x), Mathf.Abs(bounds.size.y));
                }
                catch { }
                // When bounds are unavailable or tiny, the size comes from the pixel rect and
                // pixels per unit. For example, 2048 px at 100 ppu gives 20.48 units, with ppu
                // floored at 0.01 and each size at 1.
                if (spriteWorldSize.x <= 0.001f || spriteWorldSize.y <= 0.001f)
                {
                    Rect textureRect = preferredSprite.rect;
                    float pixelsPerUnit = 100f;
                    try { pixelsPerUnit = Mathf.Max(0.01f, preferredSprite.pixelsPerUnit); } catch { }
                    spriteWorldSize = new Vector2(Mathf.Max(1f, textureRect.width / pixelsPerUnit), Mathf.Max(1f, textureRect.height / pixelsPerUnit));
                }
                // Stretches the sprite to the GUI rect in pixels; a 1024 px wide rect over a 20.48
                // unit sprite gives scale 50. The sprite stays at the origin, which this camera
                // shows at screen centre, so only its size follows guiRect, not its position.
                float scaleX = guiRect.width / Mathf.Max(0.001f, spriteWorldSize.x);
                float scaleY = guiRect.height / Mathf.Max(0.001f, spriteWorldSize.y);
                standaloneMapSpriteObject.transform.localScale = new Vector3(scaleX, scaleY, 1f);
                standaloneMapSpriteObject.SetActive(true);
                standaloneMapRenderCameraObject.SetActive(true);
                standaloneMapRenderCamera.enabled = true;
                return true;
            }
            catch (Exception ex)
            {
                SilentLog("Standalone SpriteRenderer map visual failed: " + ex.Message);
                HideStandaloneMapNativeVisual();
                return false;
            }
        }

        /// <summary>
        /// Each step is guarded on its own, so a destroyed object cannot stop the others from being
        /// disabled. The objects are kept for reuse, not destroyed.
        /// </summary>
        private void HideStandaloneMapNativeVisual()
        {
            try { if (standaloneMapRenderCamera != null) standaloneMapRenderCamera.enabled = false; } catch { }
            try { if (standaloneMapRenderCameraObject != null) standaloneMapRenderCameraObject.SetActive(false); } catch { }
            try { if (standaloneMapSpriteObject != null) standaloneMapSpriteObject.SetActive(false); } catch { }
        }

        /// <summary>
        /// Used only by the IMGUI fallback. The UV rect is the sprite's textureRect in pixels
        /// divided by the texture size, so an atlas sprite draws only its own region. For example,
        /// x 512 in a 2048-wide texture gives u 0.25. If textureRect throws, the whole texture is
        /// used.
        /// </summary>
        private bool TryGetStandaloneMapDrawableTexture(Sprite preferredSprite, out Texture texture, out Rect uv)
        {
            texture = null;
            uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                if (preferredSprite == null) return false;
                Texture2D source = preferredSprite.texture;
                if (source == null || source.width <= 0 || source.height <= 0) return false;
                texture = source;
                try
                {
                    Rect rect = preferredSprite.textureRect;
                    uv = new Rect(rect.x / (float)source.width, rect.y / (float)source.height, rect.width / (float)source.width, rect.height / (float)source.height);
                }
                catch { uv = new Rect(0f, 0f, 1f, 1f); }
                return true;
            }
            catch (Exception ex)
            {
                SilentLog("Standalone map sprite texture lookup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Without a sprite, the native visual is hidden and a black screen with a hint is drawn.
        /// Otherwise the map is shown, and after the reveal frame it adds the border, player
        /// marker, markers, info bar, calibration panel and mouse handling.
        /// </summary>
        private void DrawStandaloneMapTeleportOverlay()
        {
            // Returning here also skips click handling, so nothing on the loading screen can
            // teleport.
            if (!TryGetStandaloneMapVisual(out Sprite preferredSprite, out Rect sourceLocalRect) || preferredSprite == null)
            {
                HideStandaloneMapNativeVisual();
                DrawFilledRect(new Rect(0f, 0f, Screen.width, Screen.height), Color.black);
                GUIStyle loadingStyle = new GUIStyle(GUI.skin.label);
                loadingStyle.fontSize = 22;
                loadingStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(30f, Screen.height * 0.45f, Screen.width - 60f, 80f), "Map is not ready yet. Press " + GetKeybindDisplayName(mapTeleportToggleKey) + " to close and try again after the save finishes loading.", loadingStyle);
                return;
            }

            // Stored in fields so the player marker and the click path use exactly the rects this
            // frame drew with.
            standaloneMapScreenRect = CalculateStandaloneMapScreenRect(preferredSprite);
            standaloneMapSourceLocalRect = sourceLocalRect;

            if (!EnsureStandaloneMapNativeVisual(preferredSprite, standaloneMapScreenRect))
            {
                // IMGUI fallback only if the native camera path cannot be created.
                DrawFilledRect(new Rect(0f, 0f, Screen.width, Screen.height), Color.black);
                try
                {
                    if (TryGetStandaloneMapDrawableTexture(preferredSprite, out Texture tex, out Rect uv) && tex != null)
                        GUI.DrawTextureWithTexCoords(standaloneMapScreenRect, tex, uv, true);
                    else
                    {
                        GUIStyle fallbackStyle = new GUIStyle(GUI.skin.label);
                        fallbackStyle.fontSize = 18;
                        fallbackStyle.normal.textColor = Color.white;
                        GUI.Label(new Rect(standaloneMapScreenRect.x + 20f, standaloneMapScreenRect.center.y - 20f, standaloneMapScreenRect.width - 40f, 50f), "Map artwork is not ready yet. Close with " + GetKeybindDisplayName(mapTeleportToggleKey) + " and try again after the save finishes loading.", fallbackStyle);
                    }
                }
                catch (Exception ex) { SilentLog("Standalone map draw failed: " + ex.Message); }
            }

            // Until the frame count passes standaloneMapRevealAfterFrame only the map itself is
            // drawn. Overlays and click handling wait as well, so clicks in those frames are not
            // processed.
            if (Time.frameCount <= standaloneMapRevealAfterFrame) return;

            // Four 2 px strips just outside the rect (top, bottom, left, right) form the white
            // frame.
            DrawFilledRect(new Rect(standaloneMapScreenRect.xMin - 2f, standaloneMapScreenRect.yMin - 2f, standaloneMapScreenRect.width + 4f, 2f), Color.white);
            DrawFilledRect(new Rect(standaloneMapScreenRect.xMin - 2f, standaloneMapScreenRect.yMax, standaloneMapScreenRect.width + 4f, 2f), Color.white);
            DrawFilledRect(new Rect(standaloneMapScreenRect.xMin - 2f, standaloneMapScreenRect.yMin, 2f, standaloneMapScreenRect.height), Color.white);
            DrawFilledRect(new Rect(standaloneMapScreenRect.xMax, standaloneMapScreenRect.yMin, 2f, standaloneMapScreenRect.height), Color.white);

            try
            {
                // Prefers the standaloneMapMovement transform and otherwise asks
                // TryGetCurrentPlayerPosition. Any exception is swallowed so a marker failure
                // cannot stop the rest of the overlay.
                Vector3 playerWorld = Vector3.zero;
                bool havePlayer = false;
                if (standaloneMapMovement != null && standaloneMapMovement.transform != null)
                {
                    playerWorld = standaloneMapMovement.transform.position;
                    havePlayer = true;
                }
                else
                {
                    havePlayer = TryGetCurrentPlayerPosition(out playerWorld);
                }
                MapPositionUtility mapPositionUtility = GetMapPositionUtility();
                if (mapPositionUtility != null && havePlayer)
                {
                    Vector2 playerUtility = mapPositionUtility.GetMapPosition(playerWorld);
                    // Going through the active calibration means a wrong calibration shows up as a
                    // misplaced marker before the user teleports. The marker is drawn only if the
                    // point falls within the 5% margin.
                    Vector2 playerVisual = ConvertStandaloneBakedUtilityToVisible(playerUtility);
                    if (TryStandaloneMapLocalToScreen(playerVisual, standaloneMapScreenRect, standaloneMapSourceLocalRect, out Vector2 playerGui))
                    {
                        DrawFilledRect(new Rect(playerGui.x - 6f, playerGui.y - 6f, 12f, 12f), new Color(1f, 0.18f, 0.18f, 1f));
                        DrawFilledRect(new Rect(playerGui.x - 2f, playerGui.y - 2f, 4f, 4f), Color.white);
                    }
                }
            }
            catch { }

            DrawStandaloneMapOverlayMarkers();

            GUIStyle mapInfoStyle = new GUIStyle(GUI.skin.label);
            mapInfoStyle.fontSize = 24;
            mapInfoStyle.wordWrap = false;
            mapInfoStyle.clipping = TextClipping.Clip;
            mapInfoStyle.normal.textColor = Color.white;
            string mapInfoText = "CLICK MAP TO TELEPORT  |  PRESS " + GetKeybindDisplayName(mapTeleportToggleKey).ToUpperInvariant() + " TO CLOSE";
            float maxInfoWidth = Mathf.Max(320f, Screen.width - 40f);
            while (mapInfoStyle.fontSize > 18 && mapInfoStyle.CalcSize(new GUIContent(mapInfoText)).x > maxInfoWidth - 28f) mapInfoStyle.fontSize--;
            // Sits 42 px above the map, clamped to at least 6 px from the top edge.
            Rect infoRect = new Rect(20f, Mathf.Max(6f, standaloneMapScreenRect.yMin - 42f), maxInfoWidth, 36f);
            DrawFilledRect(infoRect, new Color(0f, 0f, 0f, 0.82f));
            GUI.Label(infoRect, mapInfoText, mapInfoStyle);

            // Calibration panel, shown to the right of the map when there is enough room.
            float calibrationRightStart = standaloneMapScreenRect.xMax + 26f;
            // The panel spans from 26 px right of the map to 24 px before the screen edge. With
            // less than 150 px it is skipped entirely, buttons included, so calibration is then
            // unreachable.
            float calibrationRightWidth = Mathf.Max(0f, Screen.width - calibrationRightStart - 24f);
            if (calibrationRightWidth >= 150f)
            {
                float panelHeight = 270f;
                Rect pr = new Rect(calibrationRightStart, standaloneMapScreenRect.yMin + 18f, calibrationRightWidth, panelHeight);
                DrawFilledRect(pr, new Color(0.035f, 0.035f, 0.035f, 0.9f));
                DrawFilledRect(new Rect(pr.x, pr.y, pr.width, 2f), new Color(1f, 1f, 1f, 0.9f));
                DrawFilledRect(new Rect(pr.x, pr.yMax - 1f, pr.width, 1f), new Color(1f, 1f, 1f, 0.14f));
                DrawFilledRect(new Rect(pr.x, pr.y, 1f, pr.height), new Color(1f, 1f, 1f, 0.14f));
                DrawFilledRect(new Rect(pr.xMax - 1f, pr.y, 1f, pr.height), new Color(1f, 1f, 1f, 0.14f));
                float cx = pr.x + 14f;
                float cw = pr.width - 28f;

                GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
                titleStyle.fontSize = 16;
                titleStyle.richText = true;
                titleStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(cx, pr.y + 9f, cw, 24f), "<b>MAP TP CALIBRATION</b>", titleStyle);
                // Recalibrating outranks custom, and custom outranks default.
                string modeName = standaloneMapRecalibrationMode ? "RECALIBRATING" : standaloneMapHasSavedCalibration ? "CUSTOM" : "DEFAULT";
                GUIStyle modeStyle = new GUIStyle(GUI.skin.label);
                modeStyle.fontSize = 10;
                modeStyle.richText = true;
                modeStyle.normal.textColor = standaloneMapRecalibrationMode ? new Color(1f, 0.78f, 0.25f, 1f) : new Color(0.72f, 0.92f, 1f, 1f);
                string modeText = "<b>" + modeName + "</b>";
                Vector2 modeSize = modeStyle.CalcSize(new GUIContent(modeText));
                // Right-aligns the mode badge within the title row, pinning it to the left edge if
                // it is wider than the row.
                GUI.Label(new Rect(cx + Mathf.Max(0f, cw - modeSize.x), pr.y + 10f, modeSize.x + 2f, 22f), modeText, modeStyle);

                DrawFilledRect(new Rect(cx, pr.y + 38f, cw, 1f), new Color(1f, 1f, 1f, 0.13f));

                GUIStyle valueLabelStyle = new GUIStyle(GUI.skin.label);
                valueLabelStyle.fontSize = 11;
                valueLabelStyle.normal.textColor = new Color(1f, 1f, 1f, 0.58f);
                GUIStyle valueStyle = new GUIStyle(GUI.skin.label);
                valueStyle.fontSize = 11;
                valueStyle.normal.textColor = Color.white;
                float rowY = pr.y + 46f;
                float rowH = 22f;
                string[] labels = new string[] { "X SCALE", "X OFFSET", "Y SCALE", "Y OFFSET" };
                string[] values = new string[] {
                    standaloneMapActiveScaleX.ToString("0.######", CultureInfo.InvariantCulture),
                    standaloneMapActiveOffsetX.ToString("0.###", CultureInfo.InvariantCulture),
                    standaloneMapActiveScaleY.ToString("0.######", CultureInfo.InvariantCulture),
                    standaloneMapActiveOffsetY.ToString("0.###", CultureInfo.InvariantCulture)
                };
                // Uses the same number formats as the file, so the rows show exactly what SAVE
                // would write. Even rows get a faint stripe and values are right-aligned.
                for (int row = 0; row < 4; row++)
                {
                    if ((row % 2) == 0) DrawFilledRect(new Rect(cx, rowY + row * rowH, cw, rowH), new Color(1f, 1f, 1f, 0.035f));
                    GUI.Label(new Rect(cx + 6f, rowY + row * rowH, cw * 0.48f, rowH), labels[row], valueLabelStyle);
                    Vector2 valueSize = valueStyle.CalcSize(new GUIContent(values[row]));
                    GUI.Label(new Rect(cx + Mathf.Max(6f, cw - valueSize.x - 6f), rowY + row * rowH, valueSize.x + 2f, rowH), values[row], valueStyle);
                }
                string detail = standaloneMapCalibrationStatus;
                // Only used before any calibration action has set a status message.
                if (string.IsNullOrEmpty(detail)) detail = standaloneMapHasSavedCalibration ? "Saved custom calibration is active." : "Baked default calibration is active.";
                Rect detailRect = new Rect(cx, rowY + rowH * 4f + 8f, cw, 45f);
                DrawFilledRect(detailRect, new Color(0f, 0f, 0f, 0.34f));
                GUIStyle detailStyle = new GUIStyle(GUI.skin.label);
                detailStyle.fontSize = 10;
                detailStyle.wordWrap = true;
                detailStyle.padding = new RectOffset(8, 8, 4, 4);
                detailStyle.normal.textColor = new Color(1f, 1f, 1f, 0.82f);
                GUI.Label(detailRect, detail, detailStyle);

                // The buttons are laid out from the panel's bottom edge: the full-width toggle
                // sits 72 px up, and the SAVE/DEFAULT row 33 px below it.
                float buttonY = pr.yMax - 72f;
                if (GUI.Button(new Rect(cx, buttonY, cw, 27f), standaloneMapRecalibrationMode ? "CANCEL RECALIBRATION" : "RECALIBRATE"))
                {
                    if (standaloneMapRecalibrationMode)
                    {
                        // Cancelling only clears the flag. A single captured sample stays in the
                        // lists until the next recalibration clears them, and the active values
                        // are unchanged because no fit ran.
                        standaloneMapRecalibrationMode = false;
                        standaloneMapCalibrationStatus = "Recalibration cancelled.";
                        status = standaloneMapCalibrationStatus;
                    }
                    else
                    {
                        BeginStandaloneMapRecalibration();
                    }
                }
                float halfButtonGap = 6f;
                float halfButtonW = (cw - halfButtonGap) * 0.5f;
                float halfButtonY = buttonY + 33f;
                // SAVE writes whatever values are active, whether baked, loaded or freshly fitted.
                if (GUI.Button(new Rect(cx, halfButtonY, halfButtonW, 25f), "SAVE")) SaveStandaloneMapCalibrationSettings();
                if (GUI.Button(new Rect(cx + halfButtonW + halfButtonGap, halfButtonY, halfButtonW, 25f), "DEFAULT")) RestoreStandaloneMapCalibrationDefault();
            }

            Event ev = Event.current;
            if (ev == null) return;
            // Only a left press inside the map starts a click, and it is consumed so other GUI
            // elements do not also react.
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                if (standaloneMapScreenRect.Contains(ev.mousePosition))
                {
                    standaloneMapMouseDown = true;
                    standaloneMapMouseDownPosition = ev.mousePosition;
                    ev.Use();
                }
            }
            else if (ev.type == EventType.MouseUp && ev.button == 0)
            {
                Vector2 up = ev.mousePosition;
                // Teleports only if the press began on the map, the release is inside it, and the
                // pointer moved no more than 18 px, so drags do not teleport. The press flag is
                // reset on every left release.
                bool shouldTeleport = standaloneMapMouseDown && standaloneMapScreenRect.Contains(up) && Vector2.Distance(standaloneMapMouseDownPosition, up) <= 18f;
                standaloneMapMouseDown = false;
                if (shouldTeleport)
                {
                    ev.Use();
                    TryTeleportFromStandaloneMapClick(up);
                }
            }
        }

        /// <summary>
        /// Returns the cached instance while its gameObject is still live; if touching a destroyed
        /// object throws, the cache is cleared. Otherwise it searches all instances, inactive ones
        /// included, and caches the first. It returns null if there is none or the search fails.
        /// </summary>
        private MapApp GetMapTapApp()
        {
            try { if (cachedMapTapApp != null && cachedMapTapApp.gameObject != null) return cachedMapTapApp; }
            catch { cachedMapTapApp = null; }
            try
            {
                var objs = UnityEngine.Object.FindObjectsOfType<MapApp>(true);
                if (objs != null && objs.Length > 0) { cachedMapTapApp = objs[0]; return cachedMapTapApp; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same cache-then-search pattern, including inactive objects and taking the first found.
        /// Calibration capture and the player marker both treat null as not ready.
        /// </summary>
        private MapPositionUtility GetMapPositionUtility()
        {
            try { if (cachedMapPositionUtility != null && cachedMapPositionUtility.gameObject != null) return cachedMapPositionUtility; }
            catch { cachedMapPositionUtility = null; }
            try
            {
                var objs = UnityEngine.Object.FindObjectsOfType<MapPositionUtility>(true);
                if (objs != null && objs.Length > 0) { cachedMapPositionUtility = objs[0]; return cachedMapPositionUtility; }
            }
            catch { }
            return null;
        }
    }
}
