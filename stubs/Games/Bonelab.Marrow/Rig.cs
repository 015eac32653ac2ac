// Stand-in for the game's player rig (Il2CppSLZ.Marrow): RigManager with its physics rig (pelvis, head, hands),
// controller rig (controllers whose thumbsticks, grip, trigger and B button the runner's input sets), remap rig
// (jump power), health and the worn avatar (Il2CppSLZ.VRMK.Avatar), with avatar swapping by crate barcode.
using System;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig ControllerRig;
        public RemapRig remapHeptaRig;
        public Health health;
        public VRMK.Avatar avatar;

        /// <summary>Puts on the avatar of the crate with this barcode; the callback gets whether it worked.</summary>
        public void SwapAvatarCrate(Barcode barcode, bool commitBarcode = false, Action<bool> callback = null)
        {
            var crate = AssetWarehouse.Instance?.GetCrate(barcode?.ID) as AvatarCrate;
            if (crate == null || crate.Prefab == null)
            {
                Debug.LogWarning("No avatar crate with barcode " + barcode?.ID);
                callback?.Invoke(false);
                return;
            }
            if (avatar != null) Destroy(avatar.gameObject);
            GameObject go = Instantiate(crate.Prefab, transform);
            go.name = crate.Title;
            go.SetActive(true);
            avatar = go.GetComponent<VRMK.Avatar>();
            callback?.Invoke(true);
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis;
        public Transform m_head;
        public Hand leftHand;
        public Hand rightHand;
    }

    public class Hand : MonoBehaviour { }

    public class ControllerRig : MonoBehaviour
    {
        public BaseController leftController;
        public BaseController rightController;
    }

    /// <summary>A VR controller. Its inputs are the hardware's: the game's input layer writes them each frame.</summary>
    public class BaseController : MonoBehaviour
    {
        public Vector2 thumbstickInput;
        public float gripInput;
        public float triggerInput;
        /// <summary>The key the upper face button (B on the right, Y on the left) reports through.</summary>
        public KeyCode upperButtonKey;

        public Vector2 GetThumbStickAxis() => thumbstickInput;
        public float GetGripForce() => gripInput;
        public float GetTriggerForce() => triggerInput;
        public bool GetBButton() => Input.GetKey(upperButtonKey);
    }

    public class RemapRig : MonoBehaviour
    {
        public float JumpPower { get; set; } = 5f;
    }

    public enum HealthMode { Invincible, Mortal, InstaDeath }

    public class Health : MonoBehaviour
    {
        public HealthMode healthMode { get; set; } = HealthMode.Mortal;
        public float curr_Health { get; set; } = 100f;
        public float max_Health { get; set; } = 100f;
        public int deaths;

        /// <summary>A hit: an invincible player takes nothing; at zero the player dies and comes back at full health.</summary>
        public void TakeDamage(float amount)
        {
            if (healthMode == HealthMode.Invincible) return;
            curr_Health = healthMode == HealthMode.InstaDeath ? 0f : Mathf.Max(0f, curr_Health - amount);
            if (curr_Health <= 0f) { deaths++; curr_Health = max_Health; }
        }
    }
}

namespace Il2CppSLZ.VRMK
{
    /// <summary>The avatar the rig wears; its height is the avatar's natural height in metres.</summary>
    public class Avatar : MonoBehaviour
    {
        public float height = 1.76f;
    }
}
