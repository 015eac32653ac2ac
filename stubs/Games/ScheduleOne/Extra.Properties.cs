// Stand-in for the game's employee side that properties use: the idle behaviour (WaitOutside: an employee with nothing
// to do walks to its idle point), work speed and pay, an object-list field received over the network, the management
// overlay's open state, and a property's trash disposal area (where cleaners stand and drop bags); plus a second
// special-customer group to search the event list by, a bed in the sweatshop (a home) and a plastic pot in the motel
// room (an object in a second owned property). An employee's home follows its bed field. The `state` lines list each property's employees (position, idle point, work speed, paid), the disposal
// area's stand point and the management overlay. Player actions: `clipboard`, `fields`, `stash`, `storage` (see
// BuildPropertyExtras).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Management;
using StandIn;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.SpecialCustomers;
using UnityEngine;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>An idle employee walks to its idle point and waits there.</summary>
    public partial class WaitOutsideBehaviour : MonoBehaviour
    {
        public Transform IdlePoint;

        private void Update()
        {
            if (IdlePoint == null) return;
            NPCMovement movement = GetComponent<NPCMovement>();
            if (movement == null || !movement.AgentEnabled) return;
            Vector3 target = IdlePoint.position;
            if ((transform.position - target).sqrMagnitude < 0.04f) return;
            if (!movement.Destination.HasValue || (movement.Destination.Value - target).sqrMagnitude > 0.01f)
                movement.SetDestination(target);
        }
    }
}

namespace Il2CppScheduleOne.Property
{
    /// <summary>Where a property's cleaners carry trash bags: they stand at StandPoint and drop at TrashDropPoint.</summary>
    public partial class DisposalArea : MonoBehaviour
    {
        public Transform StandPoint;
        public Transform TrashDropPoint;
    }
}

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        /// <summary>A second event group, so the event list has more than one row to search.</summary>
        private static void BuildMoreEventGroups(SpecialCustomerManager manager)
        {
            var group = ScriptableObject.CreateInstance<SpecialCustomerGroup>();
            group.name = "Partygoers"; group.GroupId = "partygoers"; group.GroupName = "Weekend Partygoers"; group.GroupDescription = "Two partygoers looking for a supplier.";
            for (int i = 0; i < 2; i++)
            {
                NPC member = MakeNpc<NPC>("partygoer_" + i, "Partygoer", (i + 1).ToString(CultureInfo.InvariantCulture), new Vector3(110f + i, 0f, 100f));
                member.gameObject.AddComponent<Il2CppScheduleOne.Economy.Customer>();
                group.Members.Add(member);
            }
            manager.SpecialCustomerGroups.Add(group);
        }

        /// <summary>
        /// The player's own actions these jobs need:
        /// `clipboard NAME FIELD PROPERTY [ITEM]`: with the management clipboard at the employee's property, pick the
        /// employee's field and click the first object of PROPERTY (or its ITEM); prints what the field holds; the
        /// management overlay stays open. `fields NAME`: what each of the employee's fields holds. `stash ITEM QTY`: put
        /// items into the first empty slot of the open storage. `storage`: the open storage's slots.
        /// World data: a bed (an employee home) in the sweatshop and a plastic pot in the motel room (an object in a
        /// second owned property), each placed when the property has none.
        /// </summary>
        private static void BuildPropertyExtras()
        {
            HostRunner.Commands["clipboard"] = ClipboardCommand;
            HostRunner.Commands["fields"] = name =>
            {
                Employee e = UnityEngine.Object.FindObjectsOfType<Employee>().FirstOrDefault(x => x.FirstName == name.Trim());
                if (e?.Configuration == null) { HostRunner.Log("[fields] none"); return; }
                HostRunner.Log("[fields] " + e.FullName + ": " + string.Join(" | ", e.Configuration.Fields.Select(f =>
                    f is ObjectField o ? (o.SelectedObject == null ? "-" : o.SelectedObject.name + "@" + o.SelectedObject.ParentProperty?.PropertyCode)
                    : f is ObjectListField l ? "[" + string.Join("/", l.SelectedObjects.Select(x => x.name + "@" + x.ParentProperty?.PropertyCode)) + "]"
                    : f is RouteListField r ? "routes=" + r.Routes.Count : "?")));
            };
            HostRunner.Commands["stash"] = args =>
            {
                string[] a = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                ItemSlot slot = StorageMenu.Instance?.OpenedStorageEntity?.ItemSlots.FirstOrDefault(x => x.ItemInstance == null);
                ItemDefinition def = a.Length > 0 ? Registry.GetItem(a[0]) : null;
                if (slot != null && def != null) slot.SetStoredItem(def.GetDefaultInstance(a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1));
            };
            HostRunner.Commands["storage"] = _ =>
            {
                StorageEntity open = StorageMenu.Instance?.OpenedStorageEntity;
                HostRunner.Log("[storage] " + (open == null ? "none" : open.StorageEntityName + ": "
                    + string.Join(" ", open.ItemSlots.Select(x => x.ItemInstance == null ? "-" : x.ItemInstance.ID + "x" + x.Quantity))));
            };
            if (Registry.GetItem("bed") == null)
            {
                Furniture<GridItem>(Registry.Instance, Registry.Instance.transform, "bed", "Single Bed", 1f, 2f);
                ((BuildableItemDefinition)Registry.GetItem("bed")).BuiltItem.gameObject.AddComponent<EmployeeHome>();
            }
            PropertyT sweatshop = PropertyT.Properties.FirstOrDefault(x => x != null && x.PropertyCode == "sweatshop");
            if (sweatshop != null && sweatshop.Grids.Count > 0 && !sweatshop.BuildableItems.Any(b => b.GetComponent<EmployeeHome>() != null))
                BuildManager.Instance.CreateGridItem(Registry.GetItem("bed").GetDefaultInstance(1), sweatshop.Grids[0], new Vector2(8f, 6f), 0, Guid.NewGuid().ToString(), null);
            PropertyT motel = PropertyT.Properties.FirstOrDefault(x => x != null && x.PropertyCode == "motelroom");
            ItemDefinition pot = Registry.GetItem("plasticpot");
            if (motel != null && motel.Grids.Count > 0 && motel.BuildableItems.Count == 0 && pot != null)
                BuildManager.Instance.CreateGridItem(pot.GetDefaultInstance(1), motel.Grids[0], new Vector2(2f, 2f), 0, Guid.NewGuid().ToString(), null);
        }

        private static void ClipboardCommand(string args)
        {
            string[] a = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Employee employee = a.Length > 2 ? UnityEngine.Object.FindObjectsOfType<Employee>().FirstOrDefault(e => e.FirstName == a[0]) : null;
            PropertyT from = a.Length > 2 ? PropertyT.Properties.FirstOrDefault(x => x != null && x.PropertyCode == a[2]) : null;
            int field = a.Length > 2 ? int.Parse(a[1], CultureInfo.InvariantCulture) : -1;
            if (employee == null || from == null || employee.Configuration == null || field < 0 || field >= employee.Configuration.Fields.Count || from.BuildableItems.Count == 0)
            {
                HostRunner.Log("[clipboard] nothing to assign");
                return;
            }
            BuildableItem item = a.Length > 3 ? from.BuildableItems.FirstOrDefault(x => x is GridItem g && g.ItemInstance != null && g.ItemInstance.ID == a[3]) : from.BuildableItems[0];
            if (item == null)
            {
                HostRunner.Log("[clipboard] nothing to assign");
                return;
            }
            ManagementWorldspaceCanvas canvas = UnityEngine.Object.FindObjectOfType<ManagementWorldspaceCanvas>()
                ?? new GameObject("ManagementWorldspaceCanvas").AddComponent<ManagementWorldspaceCanvas>();
            canvas.CurrentProperty = employee.AssignedProperty;
            canvas.IsOpen = true;
            var uiGo = new GameObject("FieldUI");
            uiGo.transform.SetParent(canvas.transform, false);
            string held;
            if (employee.Configuration.Fields[field] is ObjectListField list)
            {
                var ui = uiGo.AddComponent<ObjectListFieldUI>();
                ui.Field = list; ui.Employee = employee;
                ui.ObjectSelected(item);
                held = string.Join("/", list.SelectedObjects.Select(o => o.name + "@" + (o.ParentProperty != null ? o.ParentProperty.PropertyCode : "-")));
            }
            else
            {
                var single = (ObjectField)employee.Configuration.Fields[field];
                var ui = uiGo.AddComponent<ObjectFieldUI>();
                ui.Field = single; ui.Employee = employee;
                ui.ObjectSelected(item);
                held = single.SelectedObject == null ? "" : single.SelectedObject.name + "@" + (single.SelectedObject.ParentProperty != null ? single.SelectedObject.ParentProperty.PropertyCode : "-");
            }
            UnityEngine.Object.Destroy(uiGo);
            HostRunner.Log("[clipboard] " + employee.FullName + " field " + field + ": " + (held.Length == 0 ? "(nothing)" : held));
        }

        /// <summary>Gives a hired employee its idle behaviour, pointed at the property's idle point for it.</summary>
        internal static void GiveIdleBehaviour(Employee employee, Transform idlePoint)
        {
            employee.WaitOutside = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.WaitOutsideBehaviour>();
            employee.WaitOutside.IdlePoint = idlePoint;
        }

        /// <summary>A disposal area with its stand and drop points.</summary>
        private static Il2CppScheduleOne.Property.DisposalArea MakeDisposalArea(Transform parent, Vector3 localPosition)
        {
            var go = new GameObject("DisposalArea");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var area = go.AddComponent<Il2CppScheduleOne.Property.DisposalArea>();
            area.StandPoint = new GameObject("StandPoint").transform;
            area.StandPoint.SetParent(go.transform, false);
            area.StandPoint.localPosition = new Vector3(0f, 0f, -1f);
            area.TrashDropPoint = new GameObject("TrashDropPoint").transform;
            area.TrashDropPoint.SetParent(go.transform, false);
            area.TrashDropPoint.localPosition = new Vector3(0f, 0.8f, 0f);
            return area;
        }

        /// <summary>
        /// "[state] staff=sweatshop:Sam Botanist(Botanist)@(x,z)[idle (x,z)] work=1x [paid],…" per property with employees,
        /// "[state] disposal=sweatshop@(x,z)", and "[state] management=open(code)|closed" once the clipboard was used.
        /// </summary>
        private static string PropertiesStateText()
        {
            var sb = new StringBuilder();
            ManagementWorldspaceCanvas management = UnityEngine.Object.FindObjectOfType<ManagementWorldspaceCanvas>();
            if (management != null)
                sb.AppendLine().Append("[state] management=").Append(management.IsOpen && management.CurrentProperty != null ? "open(" + management.CurrentProperty.PropertyCode + ")" : "closed");
            foreach (PropertyT p in PropertyT.Properties.Where(x => x != null && x.Employees.Count > 0))
            {
                sb.AppendLine().Append("[state] staff=").Append(p.PropertyCode).Append(":").Append(string.Join(",", p.Employees.Where(e => e != null).Select(e =>
                {
                    Vector3 at = e.transform.position;
                    string idle = e.WaitOutside != null && e.WaitOutside.IdlePoint != null
                        ? FormattableString.Invariant($"[idle ({e.WaitOutside.IdlePoint.position.x:F1},{e.WaitOutside.IdlePoint.position.z:F1})]") : "";
                    string work = FormattableString.Invariant($" work={e.WorkSpeedController.DefaultValue:0.##}x") + (e.PaidForToday ? " paid" : "");
                    return FormattableString.Invariant($"{e.FullName}({e.EmployeeType})@({at.x:F1},{at.z:F1}){idle}{work}");
                })));
                if (p.DisposalArea != null && p.DisposalArea.StandPoint != null)
                {
                    Vector3 s = p.DisposalArea.StandPoint.position;
                    sb.AppendLine().Append(FormattableString.Invariant($"[state] disposal={p.PropertyCode}@({s.x:F1},{s.z:F1})"));
                }
            }
            return sb.ToString();
        }
    }
}

namespace Il2CppScheduleOne.Employees
{
    /// <summary>Pay and work speed: an employee paid for today works without taking its wage; stations scale their durations by the work speed.</summary>
    public partial class Employee
    {
        public bool PaidForToday { get; set; }
        public readonly WorkSpeedController WorkSpeedController = new WorkSpeedController();
    }

    public partial class Employee
    {
        /// <summary>The game keeps the employee's home in step with its configuration's bed (its first field).</summary>
        private void LateUpdate()
        {
            var bed = Configuration != null && Configuration.Fields.Count > 0 ? Configuration.Fields[0] as ObjectField : null;
            EmployeeHome home = bed != null && bed.SelectedObject != null ? bed.SelectedObject.GetComponent<EmployeeHome>() : null;
            if (home == Home) return;
            if (Home != null && Home.AssignedEmployee == this) Home.AssignedEmployee = null;
            Home = home;
            if (home != null) home.AssignedEmployee = this;
        }
    }

    public partial class WorkSpeedController : Il2CppSystem.Object
    {
        public float DefaultValue = 1f;
        public void SetDefaultValue(float value) => DefaultValue = value;
    }
}

namespace Il2CppScheduleOne.Management
{
    public partial class ConfigurationReplicator
    {
        /// <summary>Sets an object-list field to the buildables of these network objects.</summary>
        public void ReceiveItemListField(int fieldIndex, Il2CppSystem.Collections.Generic.List<Il2CppFishNet.Object.NetworkObject> objects)
        {
            if (Configuration == null || fieldIndex < 0 || fieldIndex >= Configuration.Fields.Count) return;
            if (Configuration.Fields[fieldIndex] is ObjectListField field && objects != null)
                field.SetList(objects.Select(o => o != null ? o.GetComponent<Il2CppScheduleOne.EntityFramework.BuildableItem>() : null).Where(b => b != null).ToList(), false);
        }
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    public partial class ManagementWorldspaceCanvas
    {
        public bool IsOpen;
        public void Close() => IsOpen = false;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>Walking speed multipliers of an NPC.</summary>
    public partial class NPCSpeedController : MonoBehaviour
    {
        public float SpeedMultiplier = 1f;
        public void SetSpeedMultiplier(float multiplier) => SpeedMultiplier = multiplier;
    }

    public partial class NPCMovement
    {
        private NPCSpeedController _speedController;
        public float AngularSpeedMultiplier = 1f;
        public NPCSpeedController SpeedController => _speedController != null ? _speedController : (_speedController = gameObject.AddComponent<NPCSpeedController>());
        public void SetAngularSpeedMultiplier(float multiplier) => AngularSpeedMultiplier = multiplier;
        /// <summary>The walking speed with the speed controller's multiplier.</summary>
        public float CurrentWalkSpeed => WalkSpeed * (_speedController != null ? _speedController.SpeedMultiplier : 1f);
    }
}
