// Stand-in for Il2CppScheduleOne.ItemFramework: item definitions and item instances.
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition : ScriptableObject { }
    public partial class ItemInstance : Il2CppSystem.Object { }
}
