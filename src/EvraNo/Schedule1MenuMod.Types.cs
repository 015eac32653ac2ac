/*
 * Declares the nested record types that the menu's tabs and background jobs share: World Edit
 * placement and undo entries, NPC, vehicle and dealer snapshots, event, quest, player and item
 * rows, and property and employee bookkeeping. Nearly all of them are mutable classes with public
 * fields, so a record handed to a list or dictionary is shared by reference, and whoever holds it
 * sees every later change. Collections are created where the field is declared, so a new record
 * never starts with a null list, set or map.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The record types nested in Schedule1MenuMod: plain holders of the state the menu's tabs
    /// and jobs read and write.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- World Edit --------]
        /// <summary>
        /// One object placed by World Edit (a legacy mesh, a Studio primitive or an unlocked game
        /// group); compared by reference.
        /// </summary>
        internal sealed class WorldEditPlacedObject
        {
            /// <summary>
            /// The live scene object. The Studio helpers check it for null before touching the
            /// renderer or colliders, so a destroyed object leaves the record in place but inert.
            /// </summary>
            public GameObject Object;
            public string MeshName;
            public bool StudioPrimitive;
            /// <summary>
            /// Compared trimmed and case-insensitively against "Block", "Sphere", "Cylinder" and
            /// "Triangle" by the Studio helpers; any other value creates nothing and is never
            /// walkable.
            /// </summary>
            public string StudioShape;
            public Color StudioColor = Color.white;
            /// <summary>
            /// Used as the material's alpha after clamping to 0..1, so 1.4 behaves as 1.
            /// </summary>
            public float StudioOpacity = 1f;
            /// <summary>
            /// Looked up by name, case-insensitively, in the Studio material picker; a name that is
            /// missing there resolves to index 0, "Solid".
            /// </summary>
            public string StudioMaterialName;
            /// <summary>
            /// Clamped to 0.25..8 when applied, so a stored 10 renders as 8 on both texture axes.
            /// </summary>
            public float StudioTextureTiling = 1f;
            public bool StudioCollision = true;
            /// <summary>
            /// The material copy the appearance code instantiates for this item; it is destroyed
            /// and replaced whenever the material is rebuilt.
            /// </summary>
            public Material StudioRuntimeMaterial;
            /// <summary>
            /// The second choice of source when rebuilding the runtime material: used when the
            /// chosen preset has no material (as with "Solid").
            /// </summary>
            public Material StudioOriginalMaterial;
            public bool StudioSceneObject;
            public string StudioSceneName;
            public string StudioSceneChildName;
            /// <summary>
            /// When both this and StudioSceneObject are set, the appearance and collision helpers
            /// return without changing the object.
            /// </summary>
            public bool StudioSceneLocked;
            public bool StudioSceneUnlockedClone;
            public GameObject StudioSceneOriginalObject;
            public Renderer[] StudioSceneOriginalRenderers;
            public Collider[] StudioSceneOriginalColliders;
            public bool[] StudioSceneOriginalRendererEnabled;
            public bool[] StudioSceneOriginalColliderEnabled;
        }

        /// <summary>
        /// A mesh found in the scene for the legacy placer. Its Materials are also what the Studio
        /// material picker is built from, with null entries skipped.
        /// </summary>
        internal sealed class WorldEditMeshEntry
        {
            public string Name;
            public string Category;
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 DefaultScale = Vector3.one;
        }

        /// <summary>
        /// Tells an undo step which kind of removal it reverses, and with it which of the entry's
        /// fields apply.
        /// </summary>
        internal enum WorldEditDeleteUndoKind
        {
            LegacyPlacedObject,
            SceneObject,
            NativePlacedObject
        }

        internal sealed class WorldEditDeleteUndoEntry
        {
            /// <summary>
            /// Selects which of the other fields describe what was removed.
            /// </summary>
            public WorldEditDeleteUndoKind Kind;
            public GameObject Object;
            public WorldEditPlacedObject LegacyItem;
            /// <summary>
            /// A path into the scene hierarchy. Deleted paths elsewhere are held in an ordinal,
            /// case-sensitive set, so the text must match exactly.
            /// </summary>
            public string ScenePath;
            public string Label;
        }

        internal sealed class WorldEditMaterialPreset
        {
            public string Name;
            public Material Material;
        }
        #endregion

        #region [-------- NPC, vehicles, dealers --------]
        /// <summary>
        /// A struct, so copying an entry copies the three references rather than sharing one
        /// record.
        /// </summary>
        internal struct NpcEntry
        {
            public object Npc;
            public string Name;
            public string Id;

            public NpcEntry(object npc, string name, string id)
            {
                Npc = npc;
                Name = name;
                Id = id;
            }
        }

        /// <summary>
        /// Its fields are readonly and set only by the constructor, so an entry never changes after
        /// it is built.
        /// </summary>
        internal sealed class OwnedVehicleEntry
        {
            public readonly object Vehicle;
            public readonly string Name;
            public readonly string Code;

            public OwnedVehicleEntry(object vehicle, string name, string code)
            {
                Vehicle = vehicle;
                Name = name;
                Code = code;
            }
        }

        internal sealed class VehicleDef
        {
            public string Code;
            public string Name;
        }

        internal sealed class DealerReloadDealRefresh
        {
            public Il2CppScheduleOne.Economy.Dealer Dealer;
            public Il2CppScheduleOne.Economy.Customer Customer;
            public string DealerName;
            public string CustomerName;
            public string CustomerId;
            public object Contract;
        }

        internal sealed class PendingNpcPhoneUse
        {
            public Il2CppScheduleOne.NPCs.NPC Npc;
            public string Name;
            /// <summary>
            /// A deadline value; the clock it is measured against is set wherever the record is
            /// filled.
            /// </summary>
            public float EndAt;
            public string PreviousEquippablePath;
            public bool CleanupActive;
            public float CleanupUntil;
        }

        internal sealed class PendingNpcConversation
        {
            public Il2CppScheduleOne.NPCs.NPC Npc1;
            public Il2CppScheduleOne.NPCs.NPC Npc2;
            public string Name1;
            public string Name2;
            public bool TalkStarted;
            public int TalkCount;
            public Vector3 ApproachPoint1;
            public Vector3 ApproachPoint2;
            public float ApproachDeadline;
            public float NextApproachRefreshAt;
            public float NextControlRefreshAt;
            public float EndAt;
            public float NextTalkAt;
            public object Behaviour1;
            public object Behaviour2;
            public bool RestoreBehaviour1;
            public bool RestoreBehaviour2;
            public string[] GestureTriggers1;
            public string[] GestureTriggers2;
        }
        #endregion

        #region [-------- Events, quests, players, items --------]
        /// <summary>
        /// One row of the events list. Value holds the game object the row stands for, typed as
        /// object so rows of unrelated game types can share one list.
        /// </summary>
        internal sealed class EventRecord
        {
            public object Value;
            public string GroupId;
            public string Label;
            public string Description;
            public string TypeName;
            public string Source;
        }

        /// <summary>
        /// One row of the quest list; State is kept as text, as shown, rather than as the game's
        /// own enum.
        /// </summary>
        internal sealed class QuestRecord
        {
            public string Label;
            public string TypeName;
            public string State;
            public object Value;
        }

        internal sealed class OnlinePlayerEntry
        {
            public object Player;
            public string Code;
            public string Name;
        }

        /// <summary>
        /// One spawnable item: its registry id, display name and the category the game gives it
        /// (as text, e.g. "Furniture", "Clothing"), which the spawner's filters read.
        /// </summary>
        internal sealed class ItemDef
        {
            public string Id;
            public string Name;
            public string Category;
        }
        #endregion

        #region [-------- Properties and employees --------]
        internal sealed class PropertyBusinessEntry
        {
            public string Key;
            public string Code;
            public string Name;
            public string Kind;
            public float Price;
            public bool IsOwned;
            public int EmployeeCapacity;
            public int EmployeeCount;
            public object Target;
            /// <summary>
            /// Role names are matched without regard to case, so "Chemist" and "chemist" count
            /// toward the same entry.
            /// </summary>
            public Dictionary<string, int> RoleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        internal sealed class PropertyEmployeeRole
        {
            public string Name;
            public string Command;
        }

        internal sealed class EmployeeRuntimeControlRecord
        {
            public string Key;
            public object Employee;
            public float TimeScale = 1f;
            public bool WorkForFree;
        }

        internal sealed class PendingRemoteHirePlacement
        {
            public PropertyBusinessEntry Entry;
            public string Role;
            /// <summary>
            /// Keys are compared ordinally and case-sensitively, unlike the role maps.
            /// </summary>
            public HashSet<string> BeforeKeys = new HashSet<string>(StringComparer.Ordinal);
            public Vector3 Position;
            public float Yaw;
            public float NextAttemptAt;
            public float ExpiresAt;
        }

        internal sealed class EmployeeIdlePositionRecord
        {
            public string Key;
            public string EmployeeId;
            public string EmployeeName;
            public string Role;
            public string PropertyCode;
            public string PropertyKey;
            public string PropertyName;
            public int RoleOrdinal;
            public Vector3 Position;
            public float Yaw;
            public float CleanerWorkGraceUntil;
            public bool IsGroupGenerated;
            public bool RestoreWarpPending;
            public bool NativeIdlePointCaptured;
            public GameObject RuntimeAnchor;
            public GameObject RuntimeWorkHoldAnchor;
            public Transform NativeIdlePoint;
        }

        internal sealed class PropertyGroupIdlePositionRecord
        {
            public string PropertyCode;
            public string PropertyKey;
            public string PropertyName;
            public Vector3 Position;
            public float Yaw;
            public bool RestoreWarpActive;
            /// <summary>
            /// Starts empty on every new record; names compare ordinally.
            /// </summary>
            public HashSet<string> RestoreWarpedEmployees = new HashSet<string>(StringComparer.Ordinal);
        }

        internal sealed class PropertyDisposalPositionRecord
        {
            public string PropertyCode;
            public string PropertyKey;
            public string PropertyName;
            public Vector3 Position;
            public float Yaw;
        }

        internal sealed class InfiniteEmployeeRouteRecord
        {
            public string SourceGuid;
            public string DestinationGuid;
            /// <summary>
            /// A plain int, with no enum tying its values to meanings in these types.
            /// </summary>
            public int FilterMode;
            /// <summary>
            /// Item ids for the route's filter, in list order; duplicates are not prevented.
            /// </summary>
            public List<string> FilterItemIds = new List<string>();
        }

        internal sealed class InfiniteEmployeeAssignmentTargetRecord
        {
            public string TargetId;
            public string TargetName;
            public string TargetType;
            public Vector3 Position;
            /// <summary>
            /// Position is meaningful only while this is true; a default Vector3.zero is otherwise
            /// indistinguishable from a real spot.
            /// </summary>
            public bool PositionValid;
        }

        internal sealed class InfiniteEmployeeAssignmentFieldRecord
        {
            /// <summary>
            /// The index of the assignment field this snapshot was taken from.
            /// </summary>
            public int FieldIndex;
            /// <summary>"ROUTE", "LIST" or "OBJECT".</summary>
            public string FieldKind;
            public List<InfiniteEmployeeAssignmentTargetRecord> Targets = new List<InfiniteEmployeeAssignmentTargetRecord>();
            public List<InfiniteEmployeeRouteRecord> Routes = new List<InfiniteEmployeeRouteRecord>();
        }

        internal sealed class InfiniteEmployeeMemberRecord
        {
            public List<InfiniteEmployeeAssignmentFieldRecord> Assignments = new List<InfiniteEmployeeAssignmentFieldRecord>();
            /// <summary>
            /// Separates a member whose Assignments list was captured, even if empty, from one that
            /// never had a snapshot.
            /// </summary>
            public bool AssignmentSnapshotAvailable;
            public bool HasAssignedHome;
            public bool HomePositionValid;
            public bool NativeCreateAttempted;
            public bool RestoreApplied;
            public string EmployeeId;
            public string EmployeeName;
            public string FirstName;
            public string LastName;
            public string Role;
            public string HomeId;
            public string HomeName;
            public string HomeType;
            public string NativeSaveString;
            public int RoleOrdinal;
            public Vector3 HomePosition;
        }

        internal sealed class InfiniteEmployeeRosterRecord
        {
            public List<InfiniteEmployeeMemberRecord> Members = new List<InfiniteEmployeeMemberRecord>();
            /// <summary>
            /// Employee ids held as ints in a HashSet, so adding the same id twice keeps one.
            /// </summary>
            public HashSet<int> RestoreBaseEmployeeIds = new HashSet<int>();
            /// <summary>
            /// Case-insensitive like PropertyBusinessEntry.RoleCounts.
            /// </summary>
            public Dictionary<string, int> RoleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public string LastLiveSnapshotSignature;
            public bool RestoreBaseSnapshotCaptured;
            public bool RestoreComplete;
            public bool MemberRestoreComplete;
            public bool AutomaticAssignmentRestoreAttempted;
            public string PropertyCode;
            public string PropertyKey;
            public string PropertyName;
            public float NextRestoreAttemptAt;
            public bool UserRosterCapturePending;
            public float UserRosterCaptureAt;
            public bool PendingAutoAddAcknowledge;
            public int PendingAutoAddExpectedEmployeeCount;
            public float PendingAutoAddUntil;
            public bool AutoRosterRestoreDisabledForSession;
        }
        #endregion
    }
}
