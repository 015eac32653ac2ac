/*
 * Holds the player-side state of the menu mod and the console verbs that act on the local player
 * and the world: wanted level, police awareness, movement multipliers, clock, weather, the held
 * item, saving and sleeping. Third person works as capture then restore. Each original value sits
 * next to a Captured flag, RestoreThirdPersonState writes back only what was captured, and
 * ClearThirdPersonCapturedState then drops the flags. Most verbs reach game members by name
 * through the TryGetMember, TrySetMember and TryInvoke helpers and treat their bool result as
 * success. They write the outcome to status, always or when report is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        // No Clip.
        private bool playerNoClip;
        private bool noClipCustomActive;
        private bool noClipBodyFollowCaptured;
        private bool noClipKeybindPendingEnable;
        private Vector3 noClipBodyCameraOffset;
        private Vector3 noClipCustomPosition;
        private float noClipSpeed = 10f;
        private float noClipNextBodyNetworkSync;
        private float noClipNextHudEnsure;
        private float noClipKeybindRetryUntil;
        private HUD cachedNoClipHud;
        private Component cachedCharacterController;
        private Transform cachedLocalPlayerTransform;

        // Third Person.
        private bool playerThirdPerson;
        private float thirdPersonDistance = 3f;
        private bool thirdPersonInteractionRayOverrideActive;
        private int thirdPersonCapturedPlayerId;
        private bool thirdPersonMeshVisibilityCaptured;
        private bool thirdPersonAvatarVisibilityCaptured;
        private bool thirdPersonOriginalMeshVisibility;
        private bool thirdPersonOriginalAvatarVisibility;
        private bool thirdPersonCameraContainerCaptured;
        private Transform thirdPersonCameraContainer;
        private Vector3 thirdPersonCameraContainerOriginalLocalPosition;
        private bool thirdPersonMainCameraCaptured;
        private Transform thirdPersonMainCameraTransform;
        private Vector3 thirdPersonMainCameraOriginalLocalPosition;
        private bool thirdPersonOverlayCameraCaptured;
        private Transform thirdPersonOverlayCameraTransform;
        private Vector3 thirdPersonOverlayCameraOriginalLocalPosition;
        private bool thirdPersonInternalCameraLocalPosCaptured;
        private Vector3 thirdPersonOriginalInternalCameraLocalPos;
        /// <summary>
        /// Keyed by each interactable's native IL2CPP pointer and holding its MaxInteractionRange
        /// from before third person; an entry also marks the object as already widened, so the
        /// bonus is never added twice.
        /// </summary>
        private readonly Dictionary<IntPtr, float> thirdPersonOriginalInteractionRanges = new Dictionary<IntPtr, float>();

        // Game input blocked while the menu is open or a field is typed in.
        private bool menuMovementStateCaptured;
        /// <summary>
        /// Start as true, the enabled state, until a capture overwrites them.
        /// </summary>
        private bool menuOriginalCanMove = true;
        private bool menuOriginalCanJump = true;
        private bool menuOriginalCanLook = true;
        private bool menuTypingGameInputBlocked;
        private bool menuInventoryInputStateCaptured;
        private bool menuOriginalHotbarEnabled = true;
        private bool menuOriginalEquippingEnabled = true;
        private bool menuPunchStateCaptured;
        /// <summary>
        /// Empty arrays rather than null, so loops over them need no null check.
        /// </summary>
        private PunchController[] menuPunchControllers = new PunchController[0];
        private PunchController menuPunchController;
        private readonly Dictionary<int, bool> menuPunchControllerStates = new Dictionary<int, bool>();
        private PlayerInput[] cachedPlayerInputs = new PlayerInput[0];

        #region Third person helpers
        /// <summary>
        /// Drops only the Captured flags and cached transforms; the stored original values stay but
        /// are ignored until a new capture sets their flags again, and the interaction-range map is
        /// left alone.
        /// </summary>
        private void ClearThirdPersonCapturedState()
        {
            thirdPersonCapturedPlayerId = 0;
            thirdPersonMeshVisibilityCaptured = false;
            thirdPersonAvatarVisibilityCaptured = false;
            thirdPersonCameraContainerCaptured = false;
            thirdPersonCameraContainer = null;
            thirdPersonMainCameraCaptured = false;
            thirdPersonMainCameraTransform = null;
            thirdPersonOverlayCameraCaptured = false;
            thirdPersonOverlayCameraTransform = null;
            thirdPersonInternalCameraLocalPosCaptured = false;
        }

        /// <summary>
        /// Puts back everything third person changed: camera offsets, mesh and avatar visibility,
        /// the first-person view model and the interaction ranges; then forgets the capture.
        /// </summary>
        private void RestoreThirdPersonState()
        {
            // Each write is guarded by its Captured flag and a null check, so calling this when
            // third person was never entered only turns the overlay camera on and clears an empty
            // range map.
            try
            {
                if (thirdPersonCameraContainerCaptured && thirdPersonCameraContainer != null)
                    thirdPersonCameraContainer.localPosition = thirdPersonCameraContainerOriginalLocalPosition;
                if (thirdPersonMainCameraCaptured && thirdPersonMainCameraTransform != null)
                    thirdPersonMainCameraTransform.localPosition = thirdPersonMainCameraOriginalLocalPosition;
                if (thirdPersonOverlayCameraCaptured && thirdPersonOverlayCameraTransform != null)
                    thirdPersonOverlayCameraTransform.localPosition = thirdPersonOverlayCameraOriginalLocalPosition;
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                if (thirdPersonInternalCameraLocalPosCaptured && playerCamera != null)
                    TrySetMember(playerCamera, "cameraLocalPos", thirdPersonOriginalInternalCameraLocalPos);
                Player local = Player.Local;
                if (local != null)
                {
                    if (thirdPersonMeshVisibilityCaptured) local.SetThirdPersonMeshesVisibility(thirdPersonOriginalMeshVisibility);
                    if (thirdPersonAvatarVisibilityCaptured) SetLocalPlayerAvatarVisibilityCompat(local, thirdPersonOriginalAvatarVisibility);
                }
                // Always made visible again, whatever it was before, because no original overlay
                // state is captured.
                SetThirdPersonFirstPersonViewmodelVisible(true);
                RestoreThirdPersonInteractableRanges();
            }
            finally
            {
                // In finally so the flags are dropped even if a restore step throws, and a later
                // call will not write stale captured values.
                thirdPersonInteractionRayOverrideActive = false;
                ClearThirdPersonCapturedState();
            }
        }

        /// <summary>The first-person items are drawn by the overlay camera; it is switched with the view.</summary>
        private void SetThirdPersonFirstPersonViewmodelVisible(bool visible)
        {
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                Camera overlay = playerCamera == null ? null : playerCamera.OverlayCamera;
                // Writes only when the state differs; errors are swallowed, so a missing
                // PlayerCamera leaves the view unchanged.
                if (overlay != null && overlay.enabled != visible) overlay.enabled = visible;
            }
            catch { }
        }

        /// <summary>
        /// The rear camera sits thirdPersonDistance behind the eyes, so each interactable's reach
        /// grows by that much (capped at ThirdPersonMaxInteractionRange); originals are kept.
        /// </summary>
        private void ApplyThirdPersonInteractableRanges()
        {
            try
            {
                // Without the inactive flag only active interactables are found, so ones inactive
                // now are not widened by this call.
                foreach (InteractableObject interactable in UnityEngine.Object.FindObjectsOfType<InteractableObject>())
                {
                    object value;
                    // Already-stored objects are skipped, so a repeated call widens only new ones:
                    // e.g. original 2.5 with thirdPersonDistance 3 becomes 5.5 (or the cap if
                    // lower), and a second call leaves it at 5.5.
                    if (interactable == null || thirdPersonOriginalInteractionRanges.ContainsKey(interactable.Pointer)) continue;
                    if (!TryGetMember(interactable, "MaxInteractionRange", out value) || value == null) continue;
                    // Convert.ToSingle with the invariant culture accepts whatever numeric type
                    // the member returns.
                    float original = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    thirdPersonOriginalInteractionRanges[interactable.Pointer] = original;
                    TrySetMember(interactable, "MaxInteractionRange", Mathf.Min(ThirdPersonMaxInteractionRange, original + thirdPersonDistance));
                }
            }
            catch { }
        }

        private void RestoreThirdPersonInteractableRanges()
        {
            if (thirdPersonOriginalInteractionRanges.Count == 0) return;
            try
            {
                // Passing true also finds inactive objects, so ones disabled since they were
                // widened still get their original range back.
                foreach (InteractableObject interactable in UnityEngine.Object.FindObjectsOfType<InteractableObject>(true))
                {
                    float original;
                    if (interactable != null && thirdPersonOriginalInteractionRanges.TryGetValue(interactable.Pointer, out original))
                        TrySetMember(interactable, "MaxInteractionRange", original);
                }
            }
            catch { }
            // Runs after the loop even if it threw, since the catch swallows errors, so pointers
            // of destroyed objects do not linger.
            thirdPersonOriginalInteractionRanges.Clear();
        }

        /// <summary>
        /// From the eyes towards what the centre of the rear camera looks at: the first hit along
        /// its forward ray, or a point 100 m ahead.
        /// </summary>
        private Vector3 GetThirdPersonInteractionDirection(PlayerCamera playerCamera, Player localPlayer)
        {
            // Vector3.zero signals that no direction could be worked out.
            if (playerCamera == null || localPlayer == null) return Vector3.zero;
            // Prefers the captured rear camera transform and falls back to the game's main camera.
            Transform view = thirdPersonMainCameraTransform != null ? thirdPersonMainCameraTransform : (playerCamera.Camera != null ? playerCamera.Camera.transform : null);
            if (view == null) return Vector3.zero;
            Vector3 target = view.position + view.forward * 100f;
            RaycastHit hit;
            // The ray starts thirdPersonDistance ahead of the camera, skipping the stretch between
            // the rear camera and the player, so objects there such as the player's own body are
            // not hit; ~0 tests every layer and triggers are ignored.
            if (Physics.Raycast(new Ray(view.position + view.forward * thirdPersonDistance, view.forward), out hit, 100f, ~0, QueryTriggerInteraction.Ignore))
                target = hit.point;
            // Returned unnormalised, so its length is the distance from the eyes to the target.
            return target - localPlayer.EyePosition;
        }

        /// <summary>A component of the loaded scene (not a prefab or asset) that is still alive.</summary>
        private bool IsLiveSceneComponent(UnityEngine.Object obj)
        {
            if (obj == null) return false;
            Component component = obj as Component;
            // Prefabs and assets belong to no loaded scene, so their scene is invalid; a destroyed
            // object already compares equal to null through Unity's overloaded operator.
            if (component != null) return component.gameObject != null && component.gameObject.scene.IsValid();
            GameObject gameObject = obj as GameObject;
            return gameObject != null && gameObject.scene.IsValid();
        }
        #endregion

        #region Console verbs
        private object GetLocalPlayerCrimeData()
        {
            Player local = Player.Local;
            object crime;
            // Null when there is no local player or it has no CrimeData member.
            return local != null && TryGetMember(local, "CrimeData", out crime) ? crime : null;
        }

        /// <summary>
        /// Clears the wanted level, or moves the pursuit level by delta within None (0) .. Lethal (4).
        /// </summary>
        private bool NativeChangeWantedLevel(int delta, bool clear, bool report)
        {
            object crime = GetLocalPlayerCrimeData();
            bool done = false;
            if (crime != null)
            {
                if (clear)
                {
                    // The result of ClearCrimes is ignored; success is judged by the
                    // SetPursuitLevel(0) call alone.
                    TryInvokeNoArg(crime, "ClearCrimes");
                    done = TryInvokeOneArg(crime, "SetPursuitLevel", 0);
                }
                else
                {
                    object current;
                    // A missing or null CurrentPursuitLevel counts as 0. E.g. level 3 with delta
                    // +2 clamps 5 down to 4; level 0 with delta -1 stays 0.
                    int level = TryGetMember(crime, "CurrentPursuitLevel", out current) && current != null ? Convert.ToInt32(current, CultureInfo.InvariantCulture) : 0;
                    done = TryInvokeOneArg(crime, "SetPursuitLevel", Mathf.Clamp(level + delta, 0, 4));
                }
            }
            if (report) status = done ? (clear ? "Wanted level cleared." : "Wanted level " + (delta < 0 ? "lowered." : "raised.")) : "Wanted level: player is not ready.";
            return done;
        }

        /// <summary>Makes every police officer ignore (or notice again) the players.</summary>
        private bool NativeSetNeverWanted(bool ignore, bool report)
        {
            int count = 0;
            // Tries the full IL2CPP type name first, then the short name.
            Type officerType = FindLoadedType("Il2CppScheduleOne.Police.PoliceOfficer", "PoliceOfficer");
            if (officerType != null)
            {
                // Only officers that exist now are changed; ones spawned afterwards keep their own
                // IgnorePlayers value.
                foreach (UnityEngine.Object officer in UnityEngine.Object.FindObjectsOfType(officerType))
                {
                    // count is how many officers accepted the write, and it alone decides success.
                    if (TrySetMember(officer, "IgnorePlayers", ignore)) count++;
                }
            }
            if (report) status = count > 0 ? "Police ignore players: " + (ignore ? "ON" : "OFF") + " (" + count.ToString(CultureInfo.InvariantCulture) + " officers)." : "No police officers found.";
            return count > 0;
        }

        private bool NativeSetMoveSpeedMultiplier(float multiplier)
        {
            PlayerMovement movement = GetExactLocalPlayerMovement();
            // Negative values are clamped to 0 before being written; status is set whatever the
            // outcome, as this verb has no report flag.
            bool done = movement != null && TrySetMemberIncludingStatic(movement, "MoveSpeedMultiplier", Mathf.Max(0f, multiplier));
            status = done ? "Move speed x" + FloatInvariant(multiplier) : "Move speed: player is not ready.";
            return done;
        }

        private bool NativeSetJumpMultiplier(float multiplier, bool report)
        {
            PlayerMovement movement = GetExactLocalPlayerMovement();
            // Same clamp to 0 as move speed, but status is written only when report is true.
            bool done = movement != null && TrySetMemberIncludingStatic(movement, "JumpMultiplier", Mathf.Max(0f, multiplier));
            if (report) status = done ? "Jump force x" + FloatInvariant(multiplier) : "Jump force: player is not ready.";
            return done;
        }

        /// <summary>
        /// Sets the clock from "HHMM" or "HH:MM" (24 h), e.g. "1330" or "13:30". The World Time slider gives any
        /// number up to 1200, so the game's SetTime clamps the hour and minutes (e.g. 363 is 03:59).
        /// </summary>
        private bool NativeSetWorldTimeFromText(string text, bool report)
        {
            // Colons are removed so "13:30" and "1330" both parse to 1330; null or blank text
            // fails TryParse and is rejected, as are negative numbers.
            string digits = (text ?? string.Empty).Trim().Replace(":", string.Empty);
            int hhmm;
            if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out hhmm) || hhmm < 0)
            {
                if (report) status = "World Time: use HHMM, e.g. 1330.";
                return false;
            }
            Il2CppScheduleOne.GameTime.TimeManager timeManager = GetNativeTimeManager();
            bool done = timeManager != null;
            // Range handling of hours and minutes is left to SetTime, and the status reads back
            // CurrentTime padded to four digits, so it shows the time the game settled on, e.g.
            // 930 as 0930.
            if (done) timeManager.SetTime(hhmm);
            if (report) status = done ? "World Time set to " + timeManager.CurrentTime.ToString("0000", CultureInfo.InvariantCulture) + "." : "World Time: TimeManager not ready.";
            return done;
        }

        /// <summary>"rain" starts rain; "clear" / "sunny" / "stop" stops it.</summary>
        private bool ApplyWeatherCommand(string weather, bool report)
        {
            string w = (weather ?? string.Empty).Trim().ToLowerInvariant();
            bool rain;
            // Matching follows trimming and lower-casing, so " Rain " counts as rain; any other
            // word is rejected without touching the game.
            if (w == "rain" || w == "rainy" || w == "storm") rain = true;
            else if (w == "clear" || w == "sunny" || w == "stop" || w == "none") rain = false;
            else
            {
                if (report) status = "Weather: unknown weather " + weather + ".";
                return false;
            }
            Il2CppScheduleOne.Weather.WeatherManager manager = NetworkSingleton<Il2CppScheduleOne.Weather.WeatherManager>.Instance;
            bool done = manager != null;
            if (done) manager.SetRain(rain);
            // worldForceRain changes only when SetRain was actually called, keeping it in step
            // with what the game was told.
            if (done) worldForceRain = rain;
            if (report) status = done ? (rain ? "Rain forced." : "Rain stopped.") : "Weather: WeatherManager not ready.";
            return done;
        }

        private object GetEquippedItemInstance()
        {
            PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
            // Null when the inventory or its equipped slot is missing.
            if (inventory == null || inventory.equippedSlot == null) return null;
            return inventory.equippedSlot.ItemInstance;
        }

        /// <summary>Sets the quality of the held product by name (e.g. "Heavenly"); false when nothing fits.</summary>
        private bool SetEquippedProductQuality(string quality)
        {
            object item = GetEquippedItemInstance();
            // Tries a SetQuality method first and writes the Quality member only if that call
            // fails, both with the trimmed name; a blank name fails before either is tried.
            bool done = item != null && !string.IsNullOrWhiteSpace(quality) && (TryInvokeOneArg(item, "SetQuality", quality.Trim()) || TrySetMember(item, "Quality", quality.Trim()));
            status = done ? "Quality set to " + quality.Trim() + "." : "Set Quality: hold a product first.";
            return done;
        }

        /// <summary>Packs the held product into the packaging item with that id (e.g. "jar").</summary>
        private bool NativeSetEquippedProductPackaging(string packagingId, bool report)
        {
            object item = GetEquippedItemInstance();
            // The trimmed id is looked up in the game's Registry; a null result means packaging is
            // never attempted.
            object packaging = string.IsNullOrWhiteSpace(packagingId) ? null : Il2CppScheduleOne.Registry.GetItem(packagingId.Trim());
            bool done = item != null && packaging != null && TryInvokeOneArg(item, "SetPackaging", packaging);
            if (report) status = done ? "Packaged as " + packagingId.Trim() + "." : "Package Product: hold a product and name a packaging id.";
            return done;
        }

        private bool NativeSaveGame(bool report)
        {
            // Same full-name then short-name type lookup as the police verb.
            object saveManager = GetStaticInstance(FindLoadedType("Il2CppScheduleOne.Persistence.SaveManager", "SaveManager"));
            bool done = saveManager != null && TryInvokeZeroArg(saveManager, "Save");
            if (report) status = done ? "Game saved." : "SaveManager is not ready.";
            return done;
        }

        private bool NativeForceSleep(bool report)
        {
            Il2CppScheduleOne.GameTime.TimeManager timeManager = GetNativeTimeManager();
            bool done = timeManager != null;
            // done only reflects that a TimeManager was found.
            if (done) timeManager.StartSleep();
            if (report) status = done ? "Sleeping." : "Force Sleep: TimeManager not ready.";
            return done;
        }
        #endregion
    }
}
