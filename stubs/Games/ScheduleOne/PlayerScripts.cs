// Stand-in for Il2CppScheduleOne.PlayerScripts: the player (the local one), its movement (W/A/S/D while it can
// move, teleport), camera (main camera, free-cam mode), inventory (hotbar slots with item instances, equipping),
// punch controller and input component; and Il2CppScheduleOne.PlayerScripts.Health.
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player : NetworkBehaviour
    {
        public const float EyeHeight = 1.6f;
        public static Player Local { get; set; }
        public static readonly List<Player> PlayerList = new List<Player>();
        public string PlayerName = "Player";
        public bool ThirdPersonMeshesVisible { get; private set; }
        public PlayerCrimeData CrimeData = new PlayerCrimeData();
        public Il2CppScheduleOne.Vehicles.LandVehicle CurrentVehicle { get; set; }

        public void EnterVehicle(Il2CppScheduleOne.Vehicles.LandVehicle vehicle)
        {
            CurrentVehicle = vehicle;
            if (vehicle != null) vehicle.Occupant = this;
        }

        /// <summary>Gets out next to the vehicle.</summary>
        public void ExitVehicle()
        {
            if (CurrentVehicle == null) return;
            CurrentVehicle.Occupant = null;
            transform.position = CurrentVehicle.transform.position + CurrentVehicle.transform.right * 2f;
            CurrentVehicle = null;
        }

        protected virtual void Awake() { if (!PlayerList.Contains(this)) PlayerList.Add(this); }
        protected virtual void OnDestroy() { PlayerList.Remove(this); if (Local == this) Local = null; }

        public bool IsLocalPlayer => Local == this;
        public GameObject LocalGameObject => gameObject;
        public Vector3 EyePosition => transform.position + Vector3.up * EyeHeight;
        public void SetThirdPersonMeshesVisibility(bool visible) => ThirdPersonMeshesVisible = visible;
    }

    public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }

    /// <summary>How much the police want the player, and the crimes they saw.</summary>
    public partial class PlayerCrimeData : Il2CppSystem.Object
    {
        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public readonly List<string> Crimes = new List<string>();
        public void SetPursuitLevel(EPursuitLevel level) => CurrentPursuitLevel = level;
        public void AddCrime(string crime) => Crimes.Add(crime);
        public void ClearCrimes() => Crimes.Clear();
    }

    public partial class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public const float WalkSpeed = 3.25f;
        public bool CanMove = true;
        public bool CanJump = true;
        public int JumpCount { get; private set; }
        public float MoveSpeedMultiplier = 1f;
        public float JumpMultiplier = 1f;
        public Vector3 ResidualVelocity { get; private set; }

        public void Teleport(Vector3 position, bool keepRotation)
        {
            transform.position = position;
            ResidualVelocity = Vector3.zero;
        }

        public void SetResidualVelocity(Vector3 velocity, float maxTime, float damping) => ResidualVelocity = velocity;

        private void Update()
        {
            if (!CanMove || GetComponent<PlayerInput>() is PlayerInput input && !input.InputActive) return;
            if (PlayerCamera.Instance != null && PlayerCamera.Instance.FreeCamEnabled) return;
            if (CanJump && Input.GetKeyDown(KeyCode.Space)) JumpCount++;
            Vector3 axes = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));
            if (axes.sqrMagnitude < 1e-6f) return;
            Vector3 forward = transform.forward; forward.y = 0f;
            Vector3 right = transform.right; right.y = 0f;
            Vector3 step = (forward.normalized * axes.z + right.normalized * axes.x).normalized * WalkSpeed * MoveSpeedMultiplier * Time.deltaTime;
            transform.position += step;
        }
    }

    public partial class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public Camera OverlayCamera;
        public Transform CameraContainer;
        public bool CanLook { get; set; } = true;
        public bool FreeCamEnabled { get; private set; }

        public const float FreeCamSpeed = 6f;
        public const float LookSensitivity = 0.2f;
        private Vector3 _lastMouse;
        private bool _mouseSeen;

        public void SetFreeCam(bool enable, bool reenableLook = true)
        {
            FreeCamEnabled = enable;
            if (enable) _lastMouse = Input.mousePosition;
            else
            {
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
                if (reenableLook) CanLook = true;
            }
        }

        public void SetCanLook(bool canLook) => CanLook = canLook;

        /// <summary>The ray from the camera through the centre of the view.</summary>
        public Ray GetPointerRay() => new Ray(transform.position, transform.forward);

        /// <summary>Turns the free camera by the mouse's movement since the last frame.</summary>
        public void RotateFreeCam()
        {
            Vector3 mouse = Input.mousePosition, delta = mouse - _lastMouse;
            _lastMouse = mouse;
            Vector3 euler = transform.eulerAngles;
            transform.rotation = Quaternion.Euler(euler.x - delta.y * LookSensitivity, euler.y + delta.x * LookSensitivity, 0f);
        }

        private void Update()
        {
            if (!_mouseSeen) { _mouseSeen = true; _lastMouse = Input.mousePosition; }
            if (!FreeCamEnabled)
            {
                // Mouse look: the body turns left/right, the camera up/down. The view follows the mouse only
                // while the cursor is captured (locked), as in play; moving a free cursor over menus turns nothing.
                Vector3 mouse = Input.mousePosition, delta = mouse - _lastMouse;
                _lastMouse = mouse;
                if (!CanLook || UnityEngine.Cursor.lockState != CursorLockMode.Locked || delta.sqrMagnitude < 1e-6f) return;
                Transform body = Player.Local != null ? Player.Local.transform : transform;
                body.Rotate(Vector3.up, delta.x * LookSensitivity, Space.World);
                float pitch = transform.localEulerAngles.x;
                if (pitch > 180f) pitch -= 360f;
                transform.localRotation = Quaternion.Euler(Mathf.Clamp(pitch - delta.y * LookSensitivity, -89f, 89f), 0f, 0f);
                return;
            }
            RotateFreeCam();
            Vector3 axes = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));
            transform.position += (transform.forward * axes.z + transform.right * axes.x) * FreeCamSpeed * Time.deltaTime;
        }
    }

    public partial class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int HotbarSize = 8;
        public readonly List<HotbarSlot> hotbarSlots = new List<HotbarSlot>();
        public bool HotbarEnabled = true;
        public bool EquippingEnabled { get; private set; } = true;
        public bool InventoryEnabled { get; private set; } = true;
        public int EquippedSlotIndex { get; private set; } = -1;
        public HotbarSlot equippedSlot => EquippedSlotIndex >= 0 && EquippedSlotIndex < hotbarSlots.Count ? hotbarSlots[EquippedSlotIndex] : null;
        public Equippable CurrentEquippable { get; private set; }
        /// <summary>Count of items held across the slots (refreshed by UpdateInventoryVariables).</summary>
        public int TotalItemCount { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            while (hotbarSlots.Count < HotbarSize) hotbarSlots.Add(new HotbarSlot());
        }

        public void SetEquippingEnabled(bool enabled)
        {
            EquippingEnabled = enabled;
            if (!enabled) Equip(-1);
        }

        public void SetInventoryEnabled(bool enabled) => InventoryEnabled = enabled;

        public void SetEquippable(Equippable equippable) => CurrentEquippable = equippable;

        /// <summary>Equips the slot (or nothing for -1) when equipping is enabled.</summary>
        public void Equip(int index)
        {
            if (index >= 0 && (!EquippingEnabled || !HotbarEnabled)) return;
            EquippedSlotIndex = index >= 0 && index < hotbarSlots.Count ? index : -1;
            EquippedSlotChanged();
        }

        public void EquippedSlotChanged()
        {
            HotbarSlot slot = equippedSlot;
            CurrentEquippable = slot?.ItemInstance != null ? new Equippable { ItemID = slot.ItemInstance.ID } : null;
            OnEquippedItemChanged(slot);
        }

        public void UpdateInventoryVariables()
        {
            int total = 0;
            foreach (HotbarSlot s in hotbarSlots) total += s.Quantity;
            TotalItemCount = total;
        }

        public uint GetAmountOfItem(string id)
        {
            uint total = 0;
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance != null && s.ItemInstance.ID == id) total += (uint)s.Quantity;
            return total;
        }

        public void RemoveAmountOfItem(string id, uint amount = 1)
        {
            foreach (HotbarSlot s in hotbarSlots)
            {
                if (amount == 0) break;
                if (s.ItemInstance == null || s.ItemInstance.ID != id) continue;
                int take = (int)System.Math.Min(amount, (uint)s.Quantity);
                s.ChangeQuantity(-take, false);
                amount -= (uint)take;
            }
            UpdateInventoryVariables();
        }

        /// <summary>Puts the item into a slot holding the same item (stacking) or the first empty slot.</summary>
        public bool AddItemToInventory(ItemInstance item)
        {
            if (item == null) return false;
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance != null && s.ItemInstance.CanStackWith(item)) { s.ChangeQuantity(item.Quantity, false); UpdateInventoryVariables(); return true; }
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance == null) { s.SetStoredItem(item, false); UpdateInventoryVariables(); return true; }
            return false;
        }

        public void ClearInventory()
        {
            foreach (HotbarSlot s in hotbarSlots) s.ClearStoredInstance(false);
            Equip(-1);
            UpdateInventoryVariables();
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance == null || s.ItemInstance.CanStackWith(item)) return true;
            return false;
        }

        private void Update()
        {
            if (!HotbarEnabled) return;
            for (int i = 0; i < HotbarSize && i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Equip(EquippedSlotIndex == i ? -1 : i);
        }
    }

    /// <summary>A hotbar slot: an item slot the player can equip.</summary>
    public partial class HotbarSlot : ItemSlot
    {
        /// <summary>Puts the held item away (its equippable and build ghost go); the slot stays selected.</summary>
        public void Unequip()
        {
            PlayerInventory inventory = PlayerInventory.Instance;
            if (inventory == null || inventory.equippedSlot != this) return;
            inventory.SetEquippable(null);
            Il2CppScheduleOne.Building.BuildManager.Instance?.StopBuilding();
        }
    }

    /// <summary>The player's input component: while deactivated the player cannot move or look.</summary>
    public partial class PlayerInput : MonoBehaviour
    {
        public bool InputActive { get; private set; } = true;
        public void ActivateInput() => InputActive = true;
        public void DeactivateInput() => InputActive = false;
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    /// <summary>The health of a player.</summary>
    public partial class Health : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Equipping
{
    /// <summary>What the player holds in hand.</summary>
    public partial class Equippable : Il2CppSystem.Object
    {
        public string ItemID;
    }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>The player's fists: punching when enabled, with a left click.</summary>
    public partial class PunchController : MonoBehaviour
    {
        public bool PunchingEnabled = true;
        public int PunchCount { get; private set; }

        private void Update()
        {
            if (PunchingEnabled && Input.GetMouseButtonDown(0) && PlayerInventory_NothingEquipped()) PunchCount++;
        }

        private static bool PlayerInventory_NothingEquipped()
        {
            var inv = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            return inv == null || inv.equippedSlot == null;
        }
    }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>A hit: where, how hard, how much damage.</summary>
    public partial class Impact : Il2CppSystem.Object
    {
        public Vector3 HitPoint;
        public Vector3 ImpactForceDirection;
        public float ImpactForce;
        public float ImpactDamage;
    }

    /// <summary>Something physical that takes hits (a vending machine, an ATM…): it keeps the damage it took.</summary>
    public partial class PhysicsDamageable : MonoBehaviour
    {
        public float Health = 100f;
        public int ImpactCount { get; private set; }
        public Impact LastImpact { get; private set; }

        public void ReceiveImpact(Impact impact)
        {
            if (impact == null) return;
            ImpactCount++;
            LastImpact = impact;
            Health = Mathf.Max(0f, Health - impact.ImpactDamage);
            GetComponent<Il2CppScheduleOne.ObjectScripts.VendingMachine>()?.Impacted(impact);
        }
    }
}
