// Stand-in for the game's map, quests and avatar types: Il2CppScheduleOne.Map, .Quests, .AvatarFramework.
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public partial class MapPositionUtility : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Quests
{
    public partial class QuestEntry : MonoBehaviour { }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public partial class AvatarEquippable : MonoBehaviour { }
}
