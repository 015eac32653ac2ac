// Stand-in for the game's running jobs that the Teleport tab and the phone map point at: an active "Collect Dead
// Drop" quest whose entry leads to the dead drop behind the motel, and an active customer deal quest ("Deal for
// Kyle Cooley") whose entry leads to the meeting point.
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        private static void BuildTeleportQuests()
        {
            GameObject drop = GameObject.Find("POI_DeadDrop");
            Quest collect = new GameObject("Quest_CollectDeadDrop").AddComponent<Quest>();
            collect.title = "Collect Dead Drop";
            collect.QuestState = EQuestState.Active;
            collect.AddEntry("Collect the package", drop != null ? drop.transform : null).State = EQuestState.Active;

            var meeting = new GameObject("POI_Deal_KyleCooley");
            meeting.transform.position = new Vector3(6f, 0f, 12f);
            Quest deal = new GameObject("Quest_Deal_KyleCooley").AddComponent<Quest>();
            deal.title = "Deal for Kyle Cooley";
            deal.QuestState = EQuestState.Active;
            deal.AddEntry("Meet Kyle Cooley", meeting.transform).State = EQuestState.Active;
        }
    }
}
