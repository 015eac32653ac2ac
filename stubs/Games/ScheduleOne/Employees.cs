// Stand-in for Il2CppScheduleOne.Employees and .Management: employees of each role (botanist, handler, chemist,
// cleaner) assigned to a property, with a home, idle point and configuration; the employee manager that hires
// them; the configurations' object fields and their validity rules (an object must belong to the employee's
// property); the management clipboard and canvas.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Handler, Chemist, Cleaner }

    public partial class Employee : NPC
    {
        public EEmployeeType EmployeeType;
        public PropertyT AssignedProperty;
        public EmployeeHome Home;
        public bool Fired { get; private set; }
        public Il2CppScheduleOne.NPCs.Behaviour.WaitOutsideBehaviour WaitOutside;
        public float DailyWage = 100f;
        public Il2CppScheduleOne.Management.EntityConfiguration Configuration;
        public Il2CppScheduleOne.Management.ConfigurationReplicator ConfigReplicator => GetComponent<Il2CppScheduleOne.Management.ConfigurationReplicator>();

        public void Fire()
        {
            Fired = true;
            AssignedProperty?.Employees.Remove(this);
            Destroy(gameObject);
        }

        /// <summary>The save string the manager can recreate this employee from.</summary>
        public string GetSaveString() => string.Join("|", EmployeeType, FirstName, LastName, AssignedProperty != null ? AssignedProperty.PropertyCode : "", ID);
    }

    public partial class Botanist : Employee { }
    public partial class Packager : Employee { }
    public partial class Chemist : Employee { }
    /// <summary>A cleaner: picks up trash, empties trash grabbers, bags trash cans and carries bags to disposal.</summary>
    public partial class Cleaner : Employee
    {
        public Il2CppScheduleOne.NPCs.Behaviour.PickUpTrashBehaviour PickUpTrashBehaviour;
        public Il2CppScheduleOne.NPCs.Behaviour.EmptyTrashGrabberBehaviour EmptyTrashGrabberBehaviour;
        public Il2CppScheduleOne.NPCs.Behaviour.BagTrashCanBehaviour BagTrashCanBehaviour;
        public Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour DisposeTrashBagBehaviour;
    }

    /// <summary>A bed or locker an employee lives at: it must stand in the employee's property.</summary>
    public partial class EmployeeHome : MonoBehaviour
    {
        public Employee AssignedEmployee;

        public bool IsBuildableEntityAValidEmployeeHome(BuildableItem entity, out string reason)
        {
            reason = string.Empty;
            if (entity == null || entity.GetComponent<EmployeeHome>() == null) { reason = "Not a home"; return false; }
            if (AssignedEmployee != null && entity.ParentProperty != AssignedEmployee.AssignedProperty) { reason = "Wrong property"; return false; }
            return true;
        }
    }

    /// <summary>Hires employees into properties and recreates saved ones.</summary>
    public partial class EmployeeManager : NetworkSingleton<EmployeeManager>
    {
        public readonly List<Employee> AllEmployees = new List<Employee>();
        private static readonly string[] FirstNames = { "Sam", "Alex", "Jo", "Kim", "Lee", "Max", "Pat", "Ray" };

        public Employee CreateNewEmployee(PropertyT property, EEmployeeType type)
        {
            if (property == null) return null;
            string first = FirstNames[AllEmployees.Count % FirstNames.Length];
            return CreateEmployee(property, type, first, type.ToString(), Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        public Employee LoadAndCreateEmployee(string saveString)
        {
            string[] parts = (saveString ?? "").Split('|');
            if (parts.Length < 5 || !Enum.TryParse(parts[0], out EEmployeeType type)) return null;
            PropertyT property = PropertyT.Properties.Find(p => p.PropertyCode == parts[3]);
            // A property loads no more employees than its (native) capacity; saved extras beyond it are dropped.
            return property == null || property.Employees.Count >= property.EmployeeCapacity ? null : CreateEmployee(property, type, parts[1], parts[2], parts[4]);
        }

        private Employee CreateEmployee(PropertyT property, EEmployeeType type, string first, string last, string id)
        {
            var go = new GameObject(first + " " + last);
            Type cls = type switch { EEmployeeType.Botanist => typeof(Botanist), EEmployeeType.Handler => typeof(Packager), EEmployeeType.Chemist => typeof(Chemist), _ => typeof(Cleaner) };
            var employee = (Employee)go.AddComponent(cls);
            employee.EmployeeType = type;
            employee.FirstName = first; employee.LastName = last; employee.ID = id;
            employee.Health = go.AddComponent<NPCHealth>();
            employee.Movement = go.AddComponent<NPCMovement>();
            employee.AssignedProperty = property;
            if (employee is Cleaner cleaner)
            {
                var behaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>();
                employee.Behaviour = behaviour;
                behaviour.AddBehaviour(cleaner.PickUpTrashBehaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.PickUpTrashBehaviour>());
                behaviour.AddBehaviour(cleaner.EmptyTrashGrabberBehaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.EmptyTrashGrabberBehaviour>());
                behaviour.AddBehaviour(cleaner.BagTrashCanBehaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.BagTrashCanBehaviour>());
                behaviour.AddBehaviour(cleaner.DisposeTrashBagBehaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour>());
            }
            go.AddComponent<Il2CppScheduleOne.Management.ConfigurationReplicator>();
            employee.Configuration = type switch
            {
                EEmployeeType.Botanist => new Il2CppScheduleOne.Management.BotanistConfiguration(employee),
                EEmployeeType.Chemist => new Il2CppScheduleOne.Management.ChemistConfiguration(employee),
                EEmployeeType.Cleaner => new Il2CppScheduleOne.Management.CleanerConfiguration(employee),
                _ => new Il2CppScheduleOne.Management.PackagerConfiguration(employee),
            };
            int index = property.Employees.Count;
            Transform idle = property.EmployeeIdlePoints.Count > 0 ? property.EmployeeIdlePoints[index % property.EmployeeIdlePoints.Count] : property.transform;
            go.transform.position = idle.position;
            Il2CppScheduleOne.StandIn.World.GiveIdleBehaviour(employee, idle);
            property.Employees.Add(employee);
            AllEmployees.Add(employee);
            return employee;
        }
    }
}

namespace Il2CppScheduleOne.Management
{
    /// <summary>An employee's settings: its fields (an object or a list of objects, route lists).</summary>
    public abstract partial class EntityConfiguration : Il2CppSystem.Object
    {
        public readonly Il2CppScheduleOne.Employees.Employee Employee;
        public readonly List<ConfigField> Fields = new List<ConfigField>();
        protected EntityConfiguration(Il2CppScheduleOne.Employees.Employee employee) { Employee = employee; }

        /// <summary>An object may be assigned only if it stands in the employee's property.</summary>
        protected bool InEmployeeProperty(BuildableItem obj, out string reason)
        {
            reason = string.Empty;
            if (obj == null) { reason = "Nothing selected"; return false; }
            if (Employee != null && obj.ParentProperty != Employee.AssignedProperty) { reason = "Wrong property"; return false; }
            return true;
        }
    }

    public partial class BotanistConfiguration : EntityConfiguration
    {
        public readonly ObjectField Bed = new ObjectField();
        public readonly ObjectListField Pots = new ObjectListField();
        public BotanistConfiguration(Il2CppScheduleOne.Employees.Employee employee) : base(employee) { Fields.Add(Bed); Fields.Add(Pots); }
        public bool IsStationValid(BuildableItem station, out string reason) => InEmployeeProperty(station, out reason);
    }

    public partial class ChemistConfiguration : EntityConfiguration
    {
        public readonly ObjectField Bed = new ObjectField();
        public readonly ObjectListField Stations = new ObjectListField();
        public ChemistConfiguration(Il2CppScheduleOne.Employees.Employee employee) : base(employee) { Fields.Add(Bed); Fields.Add(Stations); }
        public bool IsStationValid(BuildableItem station, out string reason) => InEmployeeProperty(station, out reason);
    }

    public partial class CleanerConfiguration : EntityConfiguration
    {
        public readonly ObjectField Bed = new ObjectField();
        public readonly ObjectListField Bins = new ObjectListField();
        public CleanerConfiguration(Il2CppScheduleOne.Employees.Employee employee) : base(employee) { Fields.Add(Bed); Fields.Add(Bins); }
        public bool IsObjValid(BuildableItem obj, out string reason) => InEmployeeProperty(obj, out reason);
    }

    public partial class PackagerConfiguration : EntityConfiguration
    {
        public readonly ObjectField Bed = new ObjectField();
        public readonly ObjectListField Stations = new ObjectListField();
        public readonly RouteListField Routes = new RouteListField();
        public PackagerConfiguration(Il2CppScheduleOne.Employees.Employee employee) : base(employee) { Fields.Add(Bed); Fields.Add(Stations); Fields.Add(Routes); }
        public bool IsStationValid(BuildableItem station, out string reason) => InEmployeeProperty(station, out reason);
    }

    public abstract partial class ConfigField : Il2CppSystem.Object
    {
        public int ReplicationCount { get; private set; }
        public void Replicate() => ReplicationCount++;
    }

    public partial class ObjectField : ConfigField
    {
        public BuildableItem SelectedObject;
        public void SetObject(BuildableItem obj, bool network) { SelectedObject = obj; if (network) Replicate(); }
    }

    public partial class ObjectListField : ConfigField
    {
        public readonly List<BuildableItem> SelectedObjects = new List<BuildableItem>();
        public void SetList(List<BuildableItem> list, bool network)
        {
            SelectedObjects.Clear();
            SelectedObjects.AddRange(list);
            if (network) Replicate();
        }
    }

    public partial class RouteListField : ConfigField
    {
        public readonly List<AdvancedTransitRouteData> Routes = new List<AdvancedTransitRouteData>();
        public void Load(Il2CppScheduleOne.Persistence.Datas.RouteListData data)
        {
            Routes.Clear();
            if (data?.Routes != null) foreach (AdvancedTransitRouteData r in data.Routes) Routes.Add(r);
        }
    }

    /// <summary>A route between two objects, with the items it carries.</summary>
    public partial class AdvancedTransitRouteData : Il2CppSystem.Object
    {
        public string SourceGUID = "";
        public string DestinationGUID = "";
        public int FilterMode;
        public Il2CppSystem.Collections.Generic.List<string> FilterItemIDs = new Il2CppSystem.Collections.Generic.List<string>();
    }

    /// <summary>Sends an employee's configuration fields over the network (here: applies them).</summary>
    public partial class ConfigurationReplicator : MonoBehaviour
    {
        public EntityConfiguration Configuration => GetComponent<Il2CppScheduleOne.Employees.Employee>()?.Configuration;

        public void ReceiveObjectField(int fieldIndex, Il2CppFishNet.Object.NetworkObject obj)
        {
            if (Configuration == null || fieldIndex < 0 || fieldIndex >= Configuration.Fields.Count) return;
            if (Configuration.Fields[fieldIndex] is ObjectField field) field.SetObject(obj != null ? obj.GetComponent<BuildableItem>() : null, false);
        }
        public void SendObjectField(int fieldIndex, Il2CppFishNet.Object.NetworkObject obj) => ReceiveObjectField(fieldIndex, obj);

        public void ReceiveRouteListField(int fieldIndex, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AdvancedTransitRouteData> routes)
        {
            if (Configuration == null || fieldIndex < 0 || fieldIndex >= Configuration.Fields.Count) return;
            if (Configuration.Fields[fieldIndex] is RouteListField field)
                field.Load(new Il2CppScheduleOne.Persistence.Datas.RouteListData(new Il2CppSystem.Collections.Generic.List<AdvancedTransitRouteData>(routes)));
        }
    }
}

namespace Il2CppScheduleOne.Tools
{
    /// <summary>The clipboard the player uses to assign employees' objects.</summary>
    public partial class ManagementClipboard : MonoBehaviour
    {
        public bool IsEquipped;
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    /// <summary>The management overlay over a property.</summary>
    public partial class ManagementWorldspaceCanvas : MonoBehaviour
    {
        public PropertyT CurrentProperty;
    }

    /// <summary>The UI of an object field: an object is valid when it stands in the selecting employee's property.</summary>
    public partial class ObjectFieldUI : MonoBehaviour
    {
        public Il2CppScheduleOne.Management.ObjectField Field;
        public Il2CppScheduleOne.Employees.Employee Employee;
        public bool ObjectValid(BuildableItem obj, out string reason)
        {
            reason = string.Empty;
            if (obj == null) { reason = "Nothing selected"; return false; }
            if (Employee != null && obj.ParentProperty != Employee.AssignedProperty) { reason = "Wrong property"; return false; }
            return true;
        }
        public void ObjectSelected(BuildableItem obj) { if (ObjectValid(obj, out _)) Field?.SetObject(obj, true); }
        public void ObjectsSelected(List<BuildableItem> objs) { if (objs.Count > 0) ObjectSelected(objs[0]); }
    }

    public partial class ObjectListFieldUI : MonoBehaviour
    {
        public Il2CppScheduleOne.Management.ObjectListField Field;
        public Il2CppScheduleOne.Employees.Employee Employee;
        public bool ObjectValid(BuildableItem obj, out string reason)
        {
            reason = string.Empty;
            if (obj == null) { reason = "Nothing selected"; return false; }
            if (Employee != null && obj.ParentProperty != Employee.AssignedProperty) { reason = "Wrong property"; return false; }
            return true;
        }
        public void ObjectSelected(BuildableItem obj) { if (ObjectValid(obj, out _)) ObjectsSelected(new List<BuildableItem> { obj }); }
        public void ObjectsSelected(List<BuildableItem> objs) => Field?.SetList(objs.FindAll(o => ObjectValid(o, out _)), true);
    }

    /// <summary>Picks objects in the world for a field: only types the field accepts, in the employee's property.</summary>
    public partial class ObjectSelector : MonoBehaviour
    {
        public readonly List<Type> TypeRequirements = new List<Type>();
        public PropertyT Property;
        public bool IsObjectTypeValid(BuildableItem obj, out string reason)
        {
            reason = string.Empty;
            if (obj == null) return false;
            if (TypeRequirements.Count > 0 && !TypeRequirements.Exists(t => t.IsInstanceOfType(obj))) { reason = "Wrong type"; return false; }
            if (Property != null && obj.ParentProperty != Property) { reason = "Wrong property"; return false; }
            return true;
        }
    }
}
