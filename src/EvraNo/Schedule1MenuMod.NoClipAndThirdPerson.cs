/*
 * Routes console-style command lines to game actions and runs two camera modes: a custom no-clip
 * and a third-person rear camera. ExecuteNativeLegacyCommand parses a line and dispatches to
 * helpers, which write to the shared status field only when asked to report. No-clip keeps its own
 * position in noClipCustomPosition: SetCurrentVersionNoClip seeds it from the body and locks
 * normal movement, then UpdateNoClipBodyFollower moves that position from key input and writes it
 * back to the body. Third person records the original camera offsets and visibility once per local
 * player, then moves the camera rig behind the eye; Harmony-shaped prefix and postfix hooks aim
 * the interaction ray from the eye instead. Most steps use reflection helpers by member name and
 * swallow exceptions, so a member that is absent or that throws leaves the game running.
 */
using System;
using System.Reflection.Emit;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Explosives;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.VoiceOver;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Counts both grown pots and grown mushroom colonies. For example, two pots and one colony
        /// give "Grew 3 plant(s)/colony objects." and true. The method returns true only when at
        /// least one object grew.
        /// </summary>
        private bool NativeGrowPlants(bool report)
        {
            int grown = 0;
            try
            {
                // FindLoadedType receives both a full and a short name. If neither resolves, pots
                // are skipped and colonies are still tried.
                Type potType = this.FindLoadedType("Il2CppScheduleOne.ObjectScripts.Pot", "Pot");
                if (potType != null)
                {
                    // FindObjectsOfTypeAll also returns inactive and asset objects, so each result
                    // is filtered through IsLiveSceneComponent below. Il2CppType.From turns the
                    // managed type into the runtime type that this call expects.
                    UnityEngine.Object[] pots = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(potType));
                    if (pots != null)
                    {
                        for (int i = 0; i < pots.Length; i++)
                        {
                            UnityEngine.Object pot = pots[i];
                            object plant;
                            // Pots with no Plant are not counted. The server-side setter on the
                            // pot is tried first, and the plant's own setter is used only if that
                            // call fails, because || stops at the first success.
                            if (this.IsLiveSceneComponent(pot) && this.TryGetMember(pot, "Plant", out plant) && plant != null && (this.TryInvokeOneArg(pot, "SetGrowthProgress_Server", 1f) || this.TryInvokeOneArg(plant, "SetNormalizedGrowthProgress", 1f)))
                            {
                                grown++;
                            }
                        }
                    }
                }
                Type colonyType = this.FindLoadedType("Il2CppScheduleOne.Growing.ShroomColony", "ShroomColony");
                if (colonyType != null)
                {
                    UnityEngine.Object[] colonies = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(colonyType));
                    if (colonies != null)
                    {
                        for (int j = 0; j < colonies.Length; j++)
                        {
                            UnityEngine.Object colony = colonies[j];
                            if (this.IsLiveSceneComponent(colony) && this.TryInvokeNoArg(colony, "SetFullyGrown"))
                            {
                                grown++;
                            }
                        }
                    }
                }
                if (report)
                {
                    this.status = ((grown > 0) ? ("Grew " + grown.ToString() + " plant(s)/colony objects.") : "No active plants were found.");
                }
                return grown > 0;
            }
            catch (Exception ex)
            {
                // If an exception is thrown partway through, the partial count is dropped and
                // false is returned, even though some objects may already have grown.
                if (report)
                {
                    this.status = "Grow Plants error: " + ex.Message;
                }
                return false;
            }
        }

        private bool NativeClearTrash(bool report)
        {
            try
            {
                // GetStaticInstance resolves the manager's singleton by reflection. The "not
                // ready" message covers both a missing instance and a failed DestroyAllTrash call.
                object staticInstance = this.GetStaticInstance(this.FindLoadedType("Il2CppScheduleOne.Trash.TrashManager", "TrashManager"));
                bool cleared = staticInstance != null && this.TryInvokeNoArg(staticInstance, "DestroyAllTrash");
                if (report)
                {
                    this.status = (cleared ? "Trash cleared." : "TrashManager is not ready.");
                }
                return cleared;
            }
            catch (Exception ex)
            {
                if (report)
                {
                    this.status = "Clear Trash error: " + ex.Message;
                }
                return false;
            }
        }

        private bool ExecuteNativeLegacyCommand(string command, bool report)
        {
            // A null, empty or all-space line returns false without touching status.
            string line = command == null ? string.Empty : command.Trim();
            if (line.Length == 0)
            {
                return false;
            }
            // Splitting on single spaces and dropping empty entries lets extra spaces pass. For
            // example, "  SetMoveSpeed  1.5 " gives the tokens "SetMoveSpeed" and "1.5". Only the
            // verb is lowercased, and any tokens after the second are ignored.
            string[] tokens = line.Split(new char[]
			{
				' '
			}, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return false;
            }
            string verb = tokens[0].ToLowerInvariant();
            if (verb == "clearwanted")
            {
                // clearwanted passes 0 with the second flag true, while lowerwanted and
                // raisewanted pass a step of -1 or +1 with that flag false.
                return this.NativeChangeWantedLevel(0, true, report);
            }
            if (verb == "lowerwanted")
            {
                return this.NativeChangeWantedLevel(-1, false, report);
            }
            if (verb == "raisewanted")
            {
                return this.NativeChangeWantedLevel(1, false, report);
            }
            if (verb == "setpoliceignoreplayers" && tokens.Length >= 2)
            {
                // Only the word "true", in any case, enables the setting. Every other argument,
                // including "1", passes false.
                return this.NativeSetNeverWanted(string.Equals(tokens[1], "true", StringComparison.OrdinalIgnoreCase), report);
            }
            float moveSpeed;
            // Numbers are parsed with the invariant culture, so "1.5" is accepted and "1,5" fails.
            // A failed parse falls through to the no-route message. This route and setquality do
            // not pass the report flag.
            if (verb == "setmovespeed" && tokens.Length >= 2 && float.TryParse(tokens[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out moveSpeed))
            {
                return this.NativeSetMoveSpeedMultiplier(moveSpeed);
            }
            float jumpForce;
            if (verb == "setjumpforce" && tokens.Length >= 2 && float.TryParse(tokens[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out jumpForce))
            {
                return this.NativeSetJumpMultiplier(jumpForce, report);
            }
            if (verb == "settime" && tokens.Length >= 2)
            {
                return this.NativeSetWorldTimeFromText(tokens[1], report);
            }
            if (verb == "setweather" && tokens.Length >= 2)
            {
                return this.ApplyWeatherCommand(tokens[1], report);
            }
            if (verb == "setquality" && tokens.Length >= 2)
            {
                return this.SetEquippedProductQuality(tokens[1]);
            }
            if (verb == "packageproduct" && tokens.Length >= 2)
            {
                return this.NativeSetEquippedProductPackaging(tokens[1], report);
            }
            if (verb == "save")
            {
                return this.NativeSaveGame(report);
            }
            if (verb == "forcesleep")
            {
                return this.NativeForceSleep(report);
            }
            if (verb == "growplants")
            {
                return this.NativeGrowPlants(report);
            }
            if (verb == "cleartrash")
            {
                return this.NativeClearTrash(report);
            }
            // Reached for unknown verbs and also for known verbs whose argument is missing or does
            // not parse.
            if (report)
            {
                this.status = "Legacy console action has no native route: " + verb;
            }
            return false;
        }

        private void SubmitSilent(string command)
        {
            // The success result is discarded, and status is left unchanged because report is
            // false.
            this.ExecuteNativeLegacyCommand(command, false);
        }

        /// <summary>
        /// Returns the cached transform when there is one. Otherwise it tries Player.Local first
        /// and then the PlayerMovement singleton, ignoring exceptions from either lookup. It
        /// returns null only if neither yields a transform.
        /// </summary>
        private Transform GetLocalPlayerTransform()
        {
            if (this.cachedLocalPlayerTransform != null)
            {
                return this.cachedLocalPlayerTransform;
            }
            try
            {
                Player local = Player.Local;
                if (local != null && local.transform != null)
                {
                    this.cachedLocalPlayerTransform = local.transform;
                    return this.cachedLocalPlayerTransform;
                }
            }
            catch
            {
            }
            try
            {
                PlayerMovement playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                if (playerMovement != null && playerMovement.transform != null)
                {
                    this.cachedLocalPlayerTransform = playerMovement.transform;
                    return this.cachedLocalPlayerTransform;
                }
            }
            catch
            {
            }
            return null;
        }

        private void CaptureNoClipBodyFollowOffset(PlayerCamera playerCamera)
        {
            // The state is reset before the work starts, so any early return or exception leaves
            // the offset marked as not captured.
            this.noClipBodyFollowCaptured = false;
            this.noClipBodyCameraOffset = Vector3.zero;
            try
            {
                if (playerCamera == null)
                {
                    return;
                }
                Transform localPlayerTransform = this.GetLocalPlayerTransform();
                if (localPlayerTransform == null)
                {
                    return;
                }
                // The offset runs from the camera to the body. A body at y=0 with the camera at
                // y=1.6 gives (0,-1.6,0), whose squared length of 2.56 is kept.
                this.noClipBodyCameraOffset = localPlayerTransform.position - playerCamera.transform.position;
                // An offset longer than 5 units (squared length 25) is treated as a detached
                // camera and replaced with a fixed 1.6 drop.
                if (this.noClipBodyCameraOffset.sqrMagnitude > 25f)
                {
                    this.noClipBodyCameraOffset = new Vector3(0f, -1.6f, 0f);
                }
                this.noClipBodyFollowCaptured = true;
            }
            catch
            {
                this.noClipBodyFollowCaptured = false;
                this.noClipBodyCameraOffset = Vector3.zero;
            }
        }

        /// <summary>
        /// Does nothing unless custom no-clip is active. Each call moves the stored position from
        /// the held keys and then forces the body onto it, so it has to run every frame to keep the
        /// body in place.
        /// </summary>
        private void UpdateNoClipBodyFollower()
        {
            if (!this.noClipCustomActive)
            {
                return;
            }
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                PlayerMovement playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                Player local = Player.Local;
                if (playerCamera == null)
                {
                    return;
                }
                Transform body = null;
                if (local != null && local.transform != null)
                {
                    body = local.transform;
                }
                else if (playerMovement != null && playerMovement.transform != null)
                {
                    body = playerMovement.transform;
                }
                if (body == null)
                {
                    return;
                }
                // Refreshes the cache that GetLocalPlayerTransform reads, using the body actually
                // found this call.
                this.cachedLocalPlayerTransform = body;
                // In third person the camera rig has been moved behind the player, so movement
                // follows the main camera's view when it is known.
                Transform moveBasis = playerCamera.transform;
                if (this.playerThirdPerson)
                {
                    if (this.thirdPersonMainCameraTransform != null)
                    {
                        moveBasis = this.thirdPersonMainCameraTransform;
                    }
                    else if (playerCamera.Camera != null && playerCamera.Camera.transform != null)
                    {
                        moveBasis = playerCamera.Camera.transform;
                    }
                }
                Vector3 move = Vector3.zero;
                if (Input.GetKey(KeyCode.W))
                {
                    // The forward vector includes pitch, so holding W while looking up also
                    // climbs.
                    move += moveBasis.forward;
                }
                if (Input.GetKey(KeyCode.S))
                {
                    move -= moveBasis.forward;
                }
                if (Input.GetKey(KeyCode.D))
                {
                    move += moveBasis.right;
                }
                if (Input.GetKey(KeyCode.A))
                {
                    move -= moveBasis.right;
                }
                // Space goes up and Control goes down. Vertical moves are world-aligned, not
                // view-aligned.
                if (Input.GetKey(KeyCode.Space))
                {
                    move += Vector3.up;
                }
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    move -= Vector3.up;
                }
                // Holding either Shift key doubles the speed.
                float speed = this.noClipSpeed;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    speed *= 2f;
                }
                // The threshold skips normalizing a zero vector, for example when opposite keys
                // cancel. Normalizing keeps diagonal moves at the same speed. With noClipSpeed 10,
                // Shift held and a 0.02 s unscaled frame, the position moves 0.4 units.
                if (move.sqrMagnitude > 0.0001f)
                {
                    move.Normalize();
                    // Unscaled delta time keeps the speed independent of the game's time scale.
                    this.noClipCustomPosition += move * speed * Time.unscaledDeltaTime;
                }
                // The position is written even with no input, which holds the body still instead
                // of letting anything else move it.
                body.position = this.noClipCustomPosition;
                // PlayerMovement may sit on a different transform from Player.Local, so it is
                // moved separately.
                if (playerMovement != null && playerMovement.transform != null && playerMovement.transform != body)
                {
                    playerMovement.transform.position = this.noClipCustomPosition;
                }
                // Teleport runs at most every 0.1 s of unscaled time. Enabling no-clip resets the
                // timer to 0, so the first call teleports at once. Residual velocity is cleared so
                // no leftover motion carries on after the teleport.
                if (playerMovement != null && Time.unscaledTime >= this.noClipNextBodyNetworkSync)
                {
                    this.noClipNextBodyNetworkSync = Time.unscaledTime + 0.1f;
                    playerMovement.Teleport(this.noClipCustomPosition, false);
                    playerMovement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
            }
            catch
            {
            }
        }

        private void CacheNoClipHudReference()
        {
            try
            {
                // FindObjectOfType is called only while nothing is cached.
                if (this.cachedNoClipHud == null)
                {
                    this.cachedNoClipHud = UnityEngine.Object.FindObjectOfType<HUD>();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forces the HUD back on: it reactivates the object, enables the component, and calls the
        /// visibility setters and sets hudVisible by reflection. Each reflective step is
        /// independent, so one that fails does not stop the others.
        /// </summary>
        private void EnsureNoClipHudVisible()
        {
            try
            {
                this.CacheNoClipHudReference();
                if (this.cachedNoClipHud == null)
                {
                    return;
                }
                if (this.cachedNoClipHud.gameObject != null && !this.cachedNoClipHud.gameObject.activeSelf)
                {
                    this.cachedNoClipHud.gameObject.SetActive(true);
                }
                this.cachedNoClipHud.enabled = true;
                this.TryInvokeOneArg(this.cachedNoClipHud, "SetCanvasVisible", true);
                this.TryInvokeOneArg(this.cachedNoClipHud, "SetCrosshairVisible", true);
                this.TrySetMember(this.cachedNoClipHud, "hudVisible", true);
                CanvasGroup component = this.cachedNoClipHud.GetComponent<CanvasGroup>();
                // Alpha is raised only when the HUD is effectively invisible (0.01 or less), so a
                // partly faded HUD is left alone.
                if (component != null && component.alpha <= 0.01f)
                {
                    component.alpha = 1f;
                }
            }
            catch
            {
            }
        }

        private void SetNoClipControllerEnabled(bool enabled)
        {
            try
            {
                Transform localPlayerTransform = this.GetLocalPlayerTransform();
                if (localPlayerTransform == null)
                {
                    return;
                }
                // The component is looked up by type name and cached after the first success. If
                // no player transform is found, the method does nothing.
                if (this.cachedCharacterController == null)
                {
                    this.cachedCharacterController = localPlayerTransform.GetComponent("CharacterController");
                }
                if (this.cachedCharacterController != null)
                {
                    this.TrySetMember(this.cachedCharacterController, "enabled", enabled);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The return value says whether the state could be determined, and the out value holds the
        /// state itself. Custom no-clip always reports enabled. Otherwise the game's free-cam flag
        /// is read through its property first, then through its auto-property backing field name.
        /// </summary>
        private bool TryGetActualNoClipState(out bool enabled)
        {
            if (this.noClipCustomActive)
            {
                enabled = true;
                return true;
            }
            enabled = false;
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                if (playerCamera == null)
                {
                    return false;
                }
                object value;
                if (this.TryGetMember(playerCamera, "FreeCamEnabled", out value) && value != null)
                {
                    enabled = Convert.ToBoolean(value);
                    return true;
                }
                if (this.TryGetMember(playerCamera, "<FreeCamEnabled>k__BackingField", out value) && value != null)
                {
                    enabled = Convert.ToBoolean(value);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        
        /// <summary>
        /// While custom no-clip is active, the flag is forced on and any pending keybind retry is
        /// cancelled. Otherwise playerNoClip mirrors the free-cam flag, and keeps its previous
        /// value when that flag can't be read.
        /// </summary>
        private void SyncNoClipStateFromCamera()
        {
            if (this.noClipCustomActive)
            {
                this.playerNoClip = true;
                this.noClipKeybindPendingEnable = false;
                return;
            }
            bool value;
            if (!this.TryGetActualNoClipState(out value))
            {
                return;
            }
            this.playerNoClip = value;
        }

        /// <summary>
        /// Never retries by itself. It only ends the pending state, either once custom no-clip is
        /// running or once unscaled time passes noClipKeybindRetryUntil.
        /// </summary>
        private void MaintainNoClipKeybindRetry()
        {
            if (!this.noClipKeybindPendingEnable)
            {
                return;
            }
            if (this.noClipCustomActive)
            {
                this.playerNoClip = true;
                this.noClipKeybindPendingEnable = false;
                return;
            }
            if (Time.unscaledTime > this.noClipKeybindRetryUntil)
            {
                this.noClipKeybindPendingEnable = false;
            }
        }

        private bool ApplyNoClipState(bool enabled)
        {
            if (this.SetCurrentVersionNoClip(enabled))
            {
                this.playerNoClip = enabled;
                this.status = "No Clip: " + (this.playerNoClip ? "Enabled" : "Disabled");
                return true;
            }
            // On failure playerNoClip is forced off whatever was requested. Status keeps the
            // message written by SetCurrentVersionNoClip.
            this.playerNoClip = false;
            return false;
        }

        /// <summary>
        /// Requires both the camera singleton and a body transform; without either it sets status
        /// and returns false. Enabling switches to the custom mode and never to the game's free
        /// cam. Disabling reverses each step and puts the movement component back at the body's
        /// current spot.
        /// </summary>
        private bool SetCurrentVersionNoClip(bool enabled)
        {
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                PlayerMovement playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                Player local = Player.Local;
                if (playerCamera == null)
                {
                    this.status = "No Clip: PlayerCamera is not ready. Load into a save first.";
                    return false;
                }
                Transform body = null;
                if (local != null && local.transform != null)
                {
                    body = local.transform;
                }
                else if (playerMovement != null && playerMovement.transform != null)
                {
                    body = playerMovement.transform;
                }
                if (body == null)
                {
                    this.status = "No Clip: Local player is not ready. Load into a save first.";
                    return false;
                }
                if (enabled)
                {
                    // The custom position starts where the body stands, so turning on no-clip does
                    // not jump.
                    this.noClipCustomPosition = body.position;
                    this.noClipCustomActive = true;
                    // A zero timer makes the next follower update teleport immediately.
                    this.noClipNextBodyNetworkSync = 0f;
                    this.noClipBodyFollowCaptured = false;
                    this.SetNoClipControllerEnabled(false);
                    if (playerMovement != null)
                    {
                        // Both casings of each flag are tried, and each call that finds no member
                        // simply fails.
                        this.TrySetMember(playerMovement, "CanMove", false);
                        this.TrySetMember(playerMovement, "canMove", false);
                        this.TrySetMember(playerMovement, "CanJump", false);
                        this.TrySetMember(playerMovement, "canJump", false);
                        playerMovement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                    }
                    object value;
                    // If the game's own free cam is on, it is turned off so that it does not run
                    // alongside the custom mode, and look input is restored.
                    if (this.TryGetMember(playerCamera, "FreeCamEnabled", out value) && value != null && Convert.ToBoolean(value))
                    {
                        playerCamera.SetFreeCam(false, false);
                        this.RestoreNormalLookInputAfterNoClip(playerCamera);
                    }
                    return true;
                }
                bool freeCamOn;
                // Free cam is turned off here only when custom mode was not active, since custom
                // mode has already turned it off on entry.
                if (!this.noClipCustomActive && this.TryGetActualNoClipState(out freeCamOn) && freeCamOn)
                {
                    playerCamera.SetFreeCam(false, false);
                }
                // The position is read before custom mode stops, so the teleport below keeps the
                // player where no-clip left them.
                Vector3 position = body.position;
                this.noClipCustomActive = false;
                this.noClipBodyFollowCaptured = false;
                this.noClipNextBodyNetworkSync = 0f;
                // Resets the HUD timer so the next HUD check, wherever it runs, is due at once.
                this.noClipNextHudEnsure = 0f;
                this.SetNoClipControllerEnabled(true);
                if (playerMovement != null)
                {
                    this.TrySetMember(playerMovement, "CanMove", true);
                    this.TrySetMember(playerMovement, "canMove", true);
                    this.TrySetMember(playerMovement, "CanJump", true);
                    this.TrySetMember(playerMovement, "canJump", true);
                    playerMovement.Teleport(position, false);
                    playerMovement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
                this.RestoreNormalLookInputAfterNoClip(playerCamera);
                return true;
            }
            catch (Exception ex)
            {
                this.status = "No Clip error: " + ex.Message;
                this.SilentLog(this.status);
            }
            return false;
        }

        /// <summary>
        /// Sets CanLook true through the method, the property and the backing field, because any of
        /// them may be the one that exists. The mouse is locked and hidden again only when the mod
        /// menu is closed, so an open menu keeps its cursor.
        /// </summary>
        private void RestoreNormalLookInputAfterNoClip(PlayerCamera playerCamera)
        {
            if (playerCamera == null)
            {
                return;
            }
            this.TryInvokeOneArg(playerCamera, "SetCanLook", true);
            this.TrySetMember(playerCamera, "CanLook", true);
            this.TrySetMember(playerCamera, "<CanLook>k__BackingField", true);
            if (!this.menuOpen)
            {
                this.TryInvokeOneArg(playerCamera, "LockMouse", true);
                try
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.Locked;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tries the setter method, then three member names in turn, and stops at the first that
        /// succeeds.
        /// </summary>
        private void SetLocalPlayerAvatarVisibilityCompat(Player player, bool visible)
        {
            if (player == null)
            {
                return;
            }
            if (this.TryInvokeOneArg(player, "SetVisibleToLocalPlayer", visible))
            {
                return;
            }
            if (this.TrySetMember(player, "avatarVisibleToLocalPlayer", visible))
            {
                return;
            }
            if (this.TrySetMember(player, "_avatarVisibleToLocalPlayer_k__BackingField", visible))
            {
                return;
            }
            this.TrySetMember(player, "<avatarVisibleToLocalPlayer>k__BackingField", visible);
        }

        private bool ApplyThirdPersonState(bool enabled)
        {
            try
            {
                // Enabling needs the camera and the local player. It fails unless at least the
                // camera container or the main camera transform was captured, because those are
                // what gets moved.
                if (enabled)
                {
                    PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                    Player local = Player.Local;
                    if (playerCamera == null || local == null)
                    {
                        this.status = "Third Person: player/camera is not ready. Load into a save first.";
                        this.playerThirdPerson = false;
                        return false;
                    }
                    this.CaptureThirdPersonState(playerCamera, local);
                    if (!this.thirdPersonCameraContainerCaptured && !this.thirdPersonMainCameraCaptured)
                    {
                        this.status = "Third Person: player camera transforms were not found.";
                        this.playerThirdPerson = false;
                        return false;
                    }
                    this.SetLocalPlayerAvatarVisibilityCompat(local, true);
                    local.SetThirdPersonMeshesVisibility(true);
                    this.SetThirdPersonFirstPersonViewmodelVisible(false);
                    // The flag is set before the two calls below, because UpdateThirdPersonCamera
                    // returns at once while it is false.
                    this.playerThirdPerson = true;
                    this.ApplyThirdPersonInteractableRanges();
                    this.UpdateThirdPersonCamera();
                    // The distance is shown with one decimal, so 3.5 appears as "3.5m".
                    this.status = "Third Person: Enabled (" + this.thirdPersonDistance.ToString("0.0") + "m rear camera)";
                    return true;
                }
                // Disabling always reports success. Any restore failure here is caught by the
                // outer handler.
                this.RestoreThirdPersonState();
                this.playerThirdPerson = false;
                this.status = "Third Person: Disabled";
                return true;
            }
            catch (Exception ex)
            {
                // After an error, restoring is attempted, third person is forced off and false is
                // returned.
                MelonLogger.Error("Third Person error:\n" + ex);
                try
                {
                    this.RestoreThirdPersonState();
                }
                catch
                {
                }
                this.playerThirdPerson = false;
                this.status = "Third Person error: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Records the original camera positions and visibility values once, each behind its own
        /// flag. This makes it safe to call every frame without overwriting the originals with
        /// third-person values.
        /// </summary>
        private void CaptureThirdPersonState(PlayerCamera playerCamera, Player localPlayer)
        {
            int instanceID = localPlayer.GetInstanceID();
            // A different local player instance, for example after loading another save, clears
            // all captured originals so they are taken again from the new player.
            if (this.thirdPersonCapturedPlayerId != instanceID)
            {
                this.ClearThirdPersonCapturedState();
                this.thirdPersonCapturedPlayerId = instanceID;
            }

            if (!this.thirdPersonMeshVisibilityCaptured)
            {
                object value;
                if (this.TryGetMember(localPlayer, "ThirdPersonMeshesVisibleToLocalPlayer", out value) && value != null)
                {
                    try
                    {
                        this.thirdPersonOriginalMeshVisibility = Convert.ToBoolean(value);
                    }
                    catch
                    {
                        // A value that can't be converted, or a missing member, is recorded as not
                        // visible.
                        this.thirdPersonOriginalMeshVisibility = false;
                    }
                }
                else
                {
                    this.thirdPersonOriginalMeshVisibility = false;
                }
                this.thirdPersonMeshVisibilityCaptured = true;
            }

            if (!this.thirdPersonAvatarVisibilityCaptured)
            {
                object value;
                // Reads whichever of the three avatar visibility names exists first, the same
                // order SetLocalPlayerAvatarVisibilityCompat uses to write them.
                if ((this.TryGetMember(localPlayer, "avatarVisibleToLocalPlayer", out value) || this.TryGetMember(localPlayer, "_avatarVisibleToLocalPlayer_k__BackingField", out value) || this.TryGetMember(localPlayer, "<avatarVisibleToLocalPlayer>k__BackingField", out value)) && value != null)
                {
                    try { this.thirdPersonOriginalAvatarVisibility = Convert.ToBoolean(value); }
                    catch { this.thirdPersonOriginalAvatarVisibility = false; }
                }
                else
                {
                    this.thirdPersonOriginalAvatarVisibility = false;
                }
                this.thirdPersonAvatarVisibilityCaptured = true;
            }

            if (!this.thirdPersonCameraContainerCaptured)
            {
                Transform cameraContainer = playerCamera.CameraContainer;
                // Each camera transform is flagged only when found, so a missing one is tried
                // again on the next call.
                if (cameraContainer != null)
                {
                    this.thirdPersonCameraContainer = cameraContainer;
                    this.thirdPersonCameraContainerOriginalLocalPosition = cameraContainer.localPosition;
                    this.thirdPersonCameraContainerCaptured = true;
                }
            }

            if (!this.thirdPersonMainCameraCaptured)
            {
                Camera camera = playerCamera.Camera;
                if (camera != null && camera.transform != null)
                {
                    this.thirdPersonMainCameraTransform = camera.transform;
                    this.thirdPersonMainCameraOriginalLocalPosition = camera.transform.localPosition;
                    this.thirdPersonMainCameraCaptured = true;
                }
            }

            if (!this.thirdPersonOverlayCameraCaptured)
            {
                Camera overlayCamera = playerCamera.OverlayCamera;
                if (overlayCamera != null && overlayCamera.transform != null)
                {
                    this.thirdPersonOverlayCameraTransform = overlayCamera.transform;
                    this.thirdPersonOverlayCameraOriginalLocalPosition = overlayCamera.transform.localPosition;
                    this.thirdPersonOverlayCameraCaptured = true;
                }
            }

            object cameraLocalPos;
            // Captured only when reflection returns a boxed Vector3.
            if (!this.thirdPersonInternalCameraLocalPosCaptured && this.TryGetMember(playerCamera, "cameraLocalPos", out cameraLocalPos) && cameraLocalPos is Vector3)
            {
                this.thirdPersonOriginalInternalCameraLocalPos = (Vector3)cameraLocalPos;
                this.thirdPersonInternalCameraLocalPosCaptured = true;
            }
        }

        /// <summary>
        /// Runs only while third person is on. It re-asserts visibility on each call and offsets
        /// the game's internal camera position. For example, an original cameraLocalPos of
        /// (0,1.6,0) with distance 3 becomes (0, 1.6 + ThirdPersonHeight, -3). It then forces the
        /// world position.
        /// </summary>
        private void UpdateThirdPersonCamera()
        {
            if (!this.playerThirdPerson)
            {
                return;
            }
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                Player local = Player.Local;
                if (playerCamera == null || local == null)
                {
                    return;
                }
                this.CaptureThirdPersonState(playerCamera, local);

                this.SetLocalPlayerAvatarVisibilityCompat(local, true);
                local.SetThirdPersonMeshesVisibility(true);
                this.SetThirdPersonFirstPersonViewmodelVisible(false);

                if (this.thirdPersonInternalCameraLocalPosCaptured)
                {
                    Vector3 value = this.thirdPersonOriginalInternalCameraLocalPos;
                    value.y += ThirdPersonHeight;
                    value.z -= this.thirdPersonDistance;
                    this.TrySetMember(playerCamera, "cameraLocalPos", value);
                }

                this.ForceThirdPersonCameraPosition(playerCamera, local);
            }
            catch (Exception ex)
            {
                // Any error turns third person off and restores the originals, so a failure is not
                // repeated every frame.
                this.SilentLog("Third Person disabled after camera update error: " + ex.Message);
                try
                {
                    this.RestoreThirdPersonState();
                }
                catch
                {
                }
                this.playerThirdPerson = false;
                this.status = "Third Person disabled: " + ex.Message;
            }
        }

        /// <summary>
        /// Places the container, main camera and overlay camera at a single world point behind and
        /// above the eye. Only positions are set; rotations are left to the game.
        /// </summary>
        private void ForceThirdPersonCameraPosition(PlayerCamera playerCamera, Player localPlayer)
        {
            if (!this.playerThirdPerson || playerCamera == null || localPlayer == null)
            {
                return;
            }

            Vector3 forward = Vector3.zero;
            if (this.thirdPersonMainCameraCaptured && this.thirdPersonMainCameraTransform != null)
            {
                forward = this.thirdPersonMainCameraTransform.forward;
            }
            else if (this.thirdPersonCameraContainerCaptured && this.thirdPersonCameraContainer != null)
            {
                forward = this.thirdPersonCameraContainer.forward;
            }

            // Looking straight up or down flattens the forward vector to almost zero, so the
            // player's own facing is used instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = localPlayer.transform.forward;
            }
            forward.Normalize();

            // For an eye at (0,1.6,0), facing +z and a distance of 3, this gives (0, 1.6 +
            // ThirdPersonHeight, -3).
            Vector3 targetPos = localPlayer.EyePosition + (Vector3.up * ThirdPersonHeight) - (forward * this.thirdPersonDistance);

            if (this.thirdPersonCameraContainerCaptured && this.thirdPersonCameraContainer != null)
            {
                this.thirdPersonCameraContainer.position = targetPos;
            }

            if (this.thirdPersonMainCameraCaptured && this.thirdPersonMainCameraTransform != null)
            {
                this.thirdPersonMainCameraTransform.position = targetPos;
            }

            if (this.thirdPersonOverlayCameraCaptured && this.thirdPersonOverlayCameraTransform != null)
            {
                this.thirdPersonOverlayCameraTransform.position = targetPos;
            }
        }

        /// <summary>
        /// Written as a Harmony prefix on the interaction manager. It replaces the manager's _ray
        /// with a ray from the player's eye along the third-person aim direction.
        /// </summary>
        private static void CurrentThirdPersonInteractionCastPrefix(InteractionManager __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || !mod.playerThirdPerson || __instance == null)
            {
                return;
            }

            // Feed the vanilla raycast/highlight path an eye-origin
            // ray that points where the visible center reticle is aimed.
            mod.thirdPersonInteractionRayOverrideActive = true;
            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                Player localPlayer = Player.Local;
                if (playerCamera == null || localPlayer == null)
                {
                    return;
                }

                mod.CaptureThirdPersonState(playerCamera, localPlayer);
                Vector3 thirdPersonDirection = mod.GetThirdPersonInteractionDirection(playerCamera, localPlayer);
                // A near-zero direction leaves the game's own ray in place.
                if (thirdPersonDirection.sqrMagnitude > 0.0001f)
                {
                    __instance._ray = new Ray(localPlayer.EyePosition, thirdPersonDirection.normalized);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the window flag opened by the prefix, whether or not the ray was replaced.
        /// </summary>
        private static void CurrentThirdPersonInteractionCastPostfix()
        {
            Schedule1MenuMod mod = Instance;
            if (mod != null)
            {
                mod.thirdPersonInteractionRayOverrideActive = false;
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original method and use __result. The override
        /// applies only in third person and only inside an interaction cast. Any missing player,
        /// camera or direction returns true, so the game computes its own ray.
        /// </summary>
        private static bool CurrentThirdPersonPointerRayPrefix(ref Ray __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || !mod.playerThirdPerson || !mod.thirdPersonInteractionRayOverrideActive)
            {
                return true;
            }

            try
            {
                PlayerCamera playerCamera = PlayerSingleton<PlayerCamera>.Instance;
                Player localPlayer = Player.Local;
                if (playerCamera == null || localPlayer == null)
                {
                    return true;
                }

                Vector3 thirdPersonDirection = mod.GetThirdPersonInteractionDirection(playerCamera, localPlayer);
                if (thirdPersonDirection.sqrMagnitude < 0.0001f)
                {
                    return true;
                }

                __result = new Ray(localPlayer.EyePosition, thirdPersonDirection.normalized);
                return false;
            }
            catch
            {
            }
            return true;
        }
    }
}
