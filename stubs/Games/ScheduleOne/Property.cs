// Stand-in for Il2CppScheduleOne.Property: properties (owned or not, bounds, grids, buildable items, employees with
// their idle points and disposal area) and the RV (a property that can be blown up and repaired).
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public partial class Property : NetworkBehaviour
    {
        public static readonly List<Property> Properties = new List<Property>();
        public static readonly List<Property> OwnedProperties = new List<Property>();

        public string PropertyName = "";
        public string PropertyCode = "";
        public float Price;
        public bool IsOwned;
        public int EmployeeCapacity = 4;
        /// <summary>The box (centre and size, world space) the property covers.</summary>
        public Bounds BoundingBox;
        public Transform SpawnPoint;
        public DisposalArea DisposalArea;
        public readonly List<Transform> EmployeeIdlePoints = new List<Transform>();
        public readonly List<Il2CppScheduleOne.Employees.Employee> Employees = new List<Il2CppScheduleOne.Employees.Employee>();
        public readonly List<Grid> Grids = new List<Grid>();
        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new Il2CppSystem.Collections.Generic.List<BuildableItem>();
        public bool HasChanged;
        public bool ContentCulled { get; private set; }

        protected virtual void Awake()
        {
            if (!Properties.Contains(this)) Properties.Add(this);
            if (IsOwned && !OwnedProperties.Contains(this)) OwnedProperties.Add(this);
        }
        protected virtual void OnDestroy() { Properties.Remove(this); OwnedProperties.Remove(this); }

        public void SetOwned()
        {
            IsOwned = true;
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
            HasChanged = true;
        }

        public void AddBuildableItem(BuildableItem item)
        {
            if (item == null || BuildableItems.Contains(item)) return;
            BuildableItems.Add(item);
            item.ParentProperty = this;
            HasChanged = true;
        }

        public void RemoveBuildableItem(BuildableItem item)
        {
            if (BuildableItems.Remove(item)) HasChanged = true;
        }

        public bool DoBoundsContainPoint(Vector3 point) => BoundingBox.Contains(point);

        public bool IsPointInsideBox(Vector3 point, Vector3 boxCenter, Vector3 boxSize) => new Bounds(boxCenter, boxSize).Contains(point);

        /// <summary>Hides (culls) the property's contents when the player is elsewhere.</summary>
        public void SetContentCulled(bool culled)
        {
            ContentCulled = culled;
            foreach (BuildableItem item in BuildableItems) item.SetCulled(culled);
        }

        /// <summary>The save data of every buildable item of the property.</summary>
        public List<BuildableItemData> GetObjectSaveDatas()
        {
            var datas = new List<BuildableItemData>();
            foreach (BuildableItem item in BuildableItems)
                if (item != null) datas.Add(item.GetBaseData());
            return datas;
        }
    }

    /// <summary>A business: a property that launders money.</summary>
    public partial class Business : Property
    {
        public static readonly List<Business> Businesses = new List<Business>();
        protected override void Awake() { base.Awake(); if (!Businesses.Contains(this)) Businesses.Add(this); }
        protected override void OnDestroy() { base.OnDestroy(); Businesses.Remove(this); }
    }

    /// <summary>The RV: a property with grids that can be blown up (model hidden, fire shown) and restored.</summary>
    public partial class RV : Property
    {
        public Transform ModelContainer;
        public Transform FXContainer;
        public bool IsDestroyed { get; private set; }
        public bool RVDestroyedVariable { get; private set; }
        public Il2CppSystem.Collections.Generic.List<Grid> Grids = new Il2CppSystem.Collections.Generic.List<Grid>();

        public void BlowUp()
        {
            SetDestroyed();
            UpdateVariables();
        }

        public void SetDestroyed()
        {
            IsDestroyed = true;
            if (ModelContainer != null) ModelContainer.gameObject.SetActive(false);
            if (FXContainer != null) FXContainer.gameObject.SetActive(true);
        }

        /// <summary>Writes the RV's state into the save variables.</summary>
        public void UpdateVariables() => RVDestroyedVariable = IsDestroyed;
    }
}
