// Stand-in for the game's scenes: the main menu and the loaded save ("Main"), built from a small world's data.
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        public static void RegisterScenes()
        {
            SceneManager.BuildOrder.Add("Menu");
            SceneManager.BuildOrder.Add("Main");
            SceneManager.Builders["Menu"] = BuildMenu;
            SceneManager.Builders["Main"] = BuildMain;
        }

        private static void BuildMenu()
        {
            new GameObject("MainMenu");
        }

        private static void BuildMain()
        {
            new GameObject("Player");
        }

        public static string StateText()
        {
            var sb = new StringBuilder();
            sb.Append("[state] scene ").Append(SceneManager.GetActiveScene().name);
            return sb.ToString();
        }
    }
}
