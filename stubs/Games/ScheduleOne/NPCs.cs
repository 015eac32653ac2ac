// Stand-in for Il2CppScheduleOne.NPCs (NPCs with health, movement, behaviours, avatar, voice and animation; the NPC
// manager's registry), .NPCs.Behaviour (behaviours, combat), .Economy (customers, dealers), .Dialogue,
// .AvatarFramework (avatar and equippables) and .VoiceOver.
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC : NetworkBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public NPCHealth Health;
        public NPCRelationData RelationData = new NPCRelationData();
        public NPCMovement Movement;
        public Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public VOEmitter VoiceOverEmitter;
        public NPCEnterableBuilding CurrentBuilding { get; private set; }
        public bool isInBuilding => CurrentBuilding != null;
        public bool IsInVehicle { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public readonly HashSet<string> AnimationTriggers = new HashSet<string>();
        public readonly Dictionary<string, bool> AnimationBools = new Dictionary<string, bool>();

        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);

        protected virtual void Awake()
        {
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
        }
        protected virtual void OnDestroy() => NPCManager.NPCRegistry.Remove(this);

        public void EnterBuilding(NPCEnterableBuilding building) { CurrentBuilding = building; SetVisible(false); }
        public void ExitBuilding(NPCEnterableBuilding building)
        {
            if (building != null && CurrentBuilding != building) return;
            CurrentBuilding = null;
            SetVisible(true);
        }
        public void EnterVehicle() => IsInVehicle = true;
        public void ExitVehicle() => IsInVehicle = false;
        public void SetVisible(bool visible, bool networked = false) => IsVisible = visible;

        public void SetAnimationTrigger(string trigger) => AnimationTriggers.Add(trigger);
        public void SendAnimationTrigger(string trigger) => AnimationTriggers.Add(trigger);
        public void ResetAnimationTrigger(string trigger) => AnimationTriggers.Remove(trigger);
        public void SetAnimationBool(string name, bool value) => AnimationBools[name] = value;

        /// <summary>Equips the avatar with the equippable at the path; returns the path equipped before.</summary>
        public string SetEquippable_Return(string assetPath)
        {
            string before = Avatar?.CurrentEquippable?.AssetPath ?? string.Empty;
            Avatar?.SetEquippable(assetPath);
            return before;
        }
        public void UnequipAll() => Avatar?.SetEquippable(null);

        public void PlayVO(EVOLineType lineType, bool important = false) => VoiceOverEmitter?.Play(lineType);
    }

    public enum EUnlockType { DirectApproach, Recommendation }

    /// <summary>The player's relationship with an NPC: 0..5, and whether the NPC is unlocked (known).</summary>
    public partial class NPCRelationData : Il2CppSystem.Object
    {
        public const float MinRelationship = 0f, MaxRelationship = 5f;
        public float RelationDelta = 2f;
        public bool Unlocked { get; private set; }
        public EUnlockType UnlockType { get; private set; } = EUnlockType.DirectApproach;
        public float NormalizedRelationDelta => RelationDelta / MaxRelationship;

        public void SetRelationship(float value) => RelationDelta = Mathf.Clamp(value, MinRelationship, MaxRelationship);
        public void ChangeRelationship(float delta) => SetRelationship(RelationDelta + delta);
        public void Unlock(EUnlockType type, bool notify = true)
        {
            Unlocked = true;
            UnlockType = type;
        }
    }

    public partial class NPCHealth : MonoBehaviour
    {
        public const float MaxHealth = 100f;
        public float Health = MaxHealth;
        public bool IsDead { get; private set; }
        public bool IsKnockedOut { get; private set; }

        public void TakeDamage(float damage, bool isLethal = true)
        {
            Health = Mathf.Max(0f, Health - damage);
            if (Health <= 0f) { if (isLethal) IsDead = true; else IsKnockedOut = true; }
        }
        public void Revive()
        {
            IsDead = false; IsKnockedOut = false;
            Health = MaxHealth;
        }
    }

    /// <summary>Moves the NPC toward its destination each frame.</summary>
    public partial class NPCMovement : MonoBehaviour
    {
        public float WalkSpeed = 1.8f;
        public Vector3? Destination { get; private set; }
        public bool IsMoving => Destination.HasValue;

        public void SetDestination(Vector3 position) => Destination = position;
        public void Stop() => Destination = null;
        public bool AgentEnabled { get; private set; } = true;
        public string SeatName { get; private set; } = string.Empty;

        /// <summary>With the agent off the NPC does not walk.</summary>
        public void SetAgentEnabled(bool enabled)
        {
            AgentEnabled = enabled;
            if (!enabled) Destination = null;
        }

        /// <summary>Sits on the seat (none: stands up).</summary>
        public void SetSeat(Transform seat, string seatName, float lerpTime)
        {
            SeatName = seat != null ? seatName ?? string.Empty : string.Empty;
            if (seat != null) Warp(seat.position, seat.rotation);
        }

        public void Warp(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            Destination = null;
        }

        private void Update()
        {
            if (!Destination.HasValue || !AgentEnabled) return;
            transform.position = Vector3.MoveTowards(transform.position, Destination.Value, CurrentWalkSpeed * Time.deltaTime);
            if ((transform.position - Destination.Value).sqrMagnitude < 1e-4f) Destination = null;
        }
    }

    /// <summary>A building NPCs enter (and are hidden inside).</summary>
    public partial class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName = "";
    }

    /// <summary>The registry of every NPC in the world.</summary>
    public partial class NPCManager : NetworkSingleton<NPCManager>
    {
        public static readonly List<NPC> NPCRegistry = new List<NPC>();
        public static NPC GetNPC(string id) => NPCRegistry.Find(n => n != null && n.ID == id);
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>One behaviour of an NPC, switched on and off by its NPCBehaviour.</summary>
    public partial class Behaviour : MonoBehaviour
    {
        public int BehaviourIndex;
        public bool Active { get; protected set; }
        public virtual void Activate() => Active = true;
        public virtual void Deactivate() => Active = false;
        public void Deactivate_Server() => Deactivate();
    }

    /// <summary>The NPC's behaviours by index.</summary>
    public partial class NPCBehaviour : MonoBehaviour
    {
        public readonly List<Behaviour> behaviourStack = new List<Behaviour>();
        public Il2CppScheduleOne.Combat.CombatBehaviour CombatBehaviour;

        public void AddBehaviour(Behaviour behaviour)
        {
            behaviour.BehaviourIndex = behaviourStack.Count;
            behaviourStack.Add(behaviour);
        }
        public void ActivateBehaviour_Server(int index) { if (index >= 0 && index < behaviourStack.Count) behaviourStack[index].Activate(); }
        public void DeactivateBehaviour_Server(int index) { if (index >= 0 && index < behaviourStack.Count) behaviourStack[index].Deactivate(); }
        public void DisableBehaviour_Server(int index)
        {
            if (index < 0 || index >= behaviourStack.Count) return;
            behaviourStack[index].Deactivate();
            behaviourStack[index].enabled = false;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>A cleaner walking to a piece of trash.</summary>
    public partial class PickUpTrashBehaviour : Behaviour { public GameObject TargetTrash; }
    /// <summary>A cleaner emptying a trash grabber into a can.</summary>
    public partial class EmptyTrashGrabberBehaviour : Behaviour { public Il2CppScheduleOne.ObjectScripts.TrashContainerItem TargetTrashCan; }
    /// <summary>A cleaner bagging a full trash can.</summary>
    public partial class BagTrashCanBehaviour : Behaviour { public Il2CppScheduleOne.ObjectScripts.TrashContainerItem TargetTrashCan; }
    /// <summary>A cleaner carrying a bag to the disposal area.</summary>
    public partial class DisposeTrashBagBehaviour : Behaviour { public GameObject TargetBag; public GameObject heldTrash; }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>An NPC fighting a player: a target, a speed, a weapon, visibility of the target.</summary>
    public partial class CombatBehaviour : Il2CppScheduleOne.NPCs.Behaviour.Behaviour
    {
        public NetworkObject Target { get; private set; }
        public float MovementSpeed { get; private set; } = 1f;
        public bool HasWeapon { get; private set; } = true;
        public bool PlayerVisible { get; private set; }

        public void SetTarget(NetworkObject target) => Target = target;
        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            Target = target;
            enabled = true;
            Activate();
        }
        public void SetMovementSpeed(float speed) => MovementSpeed = speed;
        public void ClearWeapon() => HasWeapon = false;
        public void MarkPlayerVisible() => PlayerVisible = Target != null;
        public void EndCombat()
        {
            Target = null;
            PlayerVisible = false;
            Deactivate();
        }

        /// <summary>While active with a target, the NPC closes in on it (to 1.5 m) at its walk speed times MovementSpeed.</summary>
        private void Update()
        {
            if (!Active || Target == null) return;
            Vector3 goal = Target.transform.position;
            if ((transform.position - goal).sqrMagnitude <= 2.25f) return;
            float walk = GetComponent<Il2CppScheduleOne.NPCs.NPCMovement>()?.WalkSpeed ?? 1.8f;
            transform.position = Vector3.MoveTowards(transform.position, goal, walk * MovementSpeed * Time.deltaTime);
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    /// <summary>The customer side of an NPC: its addiction.</summary>
    public partial class Customer : NetworkBehaviour
    {
        public float CurrentAddiction;
        public Il2CppScheduleOne.NPCs.NPC NPC => GetComponent<Il2CppScheduleOne.NPCs.NPC>();
    }

    public partial class Dealer : Il2CppScheduleOne.NPCs.NPC { }

    /// <summary>A hidden container where the player collects what was ordered.</summary>
    public partial class DeadDrop : MonoBehaviour
    {
        public string DeadDropName = "";
        public Il2CppScheduleOne.Storage.StorageEntity Storage;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public partial class DialogueController : MonoBehaviour { }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>An NPC's body: what it holds.</summary>
    public partial class Avatar : MonoBehaviour
    {
        public AvatarEquippable CurrentEquippable { get; private set; }

        /// <summary>Holds the equippable found at the asset path (none for an empty path).</summary>
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null) Destroy(CurrentEquippable.gameObject);
            CurrentEquippable = null;
            if (string.IsNullOrEmpty(assetPath)) return null;
            var go = new GameObject(System.IO.Path.GetFileName(assetPath));
            go.transform.SetParent(transform, false);
            CurrentEquippable = go.AddComponent<AvatarEquippable>();
            CurrentEquippable.AssetPath = assetPath;
            return CurrentEquippable;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public partial class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath = "";

        /// <summary>Takes the equippable out of the avatar's hand.</summary>
        public void Unequip()
        {
            Il2CppScheduleOne.AvatarFramework.Avatar avatar = GetComponentInParent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            if (avatar != null && avatar.CurrentEquippable == this) avatar.SetEquippable(null);
            else Destroy(gameObject);
        }
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public enum EVOLineType { Greeting, Question, Surprised, Alerted, Annoyed, Thanks, Concerned, Hurt, Scared }

    /// <summary>Plays an NPC's voice lines; the last one played is kept.</summary>
    public partial class VOEmitter : MonoBehaviour
    {
        public EVOLineType? LastPlayed { get; private set; }
        public int PlayCount { get; private set; }
        public void Play(EVOLineType lineType) { LastPlayed = lineType; PlayCount++; }
    }
}

namespace Il2CppScheduleOne.Police
{
    /// <summary>A police officer: an NPC that may be told to ignore players.</summary>
    public partial class PoliceOfficer : Il2CppScheduleOne.NPCs.NPC
    {
        public bool IgnorePlayers;
    }
}
