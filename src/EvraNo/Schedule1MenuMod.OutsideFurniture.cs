using System;
using Il2CppScheduleOne.EntityFramework;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The registration Schedule1MenuMod.Mod.cs's GetObjectSaveDatas prefix asks for: before a
    /// property collects its save datas, the outside Direct Place furniture it backs is put in its
    /// buildable list, so the game's own save writes those items.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Grid pieces: every live outside grid item (not a surface piece) joins the backing
        /// property, which is the property of the Taco Ticklers grid the pieces are parented to.
        /// </summary>
        private void EnsureOutsideFurnitureNativeRegistration(Il2CppScheduleOne.Property.Property property)
        {
            if (property == null || outsideFurniturePlacements.Count == 0 || !IsOutsideFurnitureBackingProperty(property))
                return;
            foreach (GridItem item in UnityEngine.Object.FindObjectsOfType<GridItem>())
            {
                if (item == null || !item.gameObject.scene.IsValid())
                    continue;
                OutsideFurniturePlacement placement;
                string guid = GetOutsideFurnitureGuid(item);
                if (!string.IsNullOrWhiteSpace(guid) && outsideFurniturePlacements.TryGetValue(guid, out placement) && placement != null && !placement.SurfacePlacement)
                    RegisterOutsideFurnitureWithProperty(property, item);
            }
        }

        /// <summary>
        /// Surface pieces: the same for live surface items with a surface placement record.
        /// </summary>
        private void EnsureOutsideSurfaceFurnitureNativeRegistration(Il2CppScheduleOne.Property.Property property)
        {
            if (property == null || outsideFurniturePlacements.Count == 0 || !IsOutsideFurnitureBackingProperty(property))
                return;
            foreach (SurfaceItem item in UnityEngine.Object.FindObjectsOfType<SurfaceItem>())
            {
                if (item == null || !item.gameObject.scene.IsValid())
                    continue;
                OutsideFurniturePlacement placement;
                string guid = GetOutsideSurfaceFurnitureGuid(item);
                if (!string.IsNullOrWhiteSpace(guid) && outsideFurniturePlacements.TryGetValue(guid, out placement) && placement != null && placement.SurfacePlacement)
                    RegisterOutsideFurnitureWithProperty(property, item);
            }
        }

        private bool IsOutsideFurnitureBackingProperty(Il2CppScheduleOne.Property.Property property)
        {
            try
            {
                Il2CppScheduleOne.Tiles.Grid backing = GetFurnitureMotelGrid();
                return backing != null && backing.ParentProperty != null && backing.ParentProperty == property;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the item to the property's buildable list once and makes the property its parent.
        /// </summary>
        private void RegisterOutsideFurnitureWithProperty(Il2CppScheduleOne.Property.Property property, BuildableItem item)
        {
            object list;
            if (TryGetMember(property, "BuildableItems", out list) && list != null)
            {
                bool listed = false;
                int count = GetListLikeCount(list);
                for (int i = 0; i < count && !listed; i++)
                    listed = ReferenceEquals(GetListLikeItem(list, i), item);
                if (!listed && TryInvokeOneArg(list, "Add", item))
                    SilentLog("[OUTSIDE FURNITURE] registered " + item.name + " with " + property.name);
            }
            TrySetMember(item, "ParentProperty", property);
        }
    }
}
