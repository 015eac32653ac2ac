// Stand-in for the game's menu manager (Il2Cpp.MenuUIManager): switches the menu's tab pages.
using System.Collections.Generic;
using UnityEngine;

namespace Il2Cpp
{
    public class MenuUIManager : MonoBehaviour
    {
        public List<GameObject> pages = new List<GameObject>();
        public int activeTab;

        public void ChangeActiveTab(int tabIndex)
        {
            activeTab = tabIndex;
            for (int i = 0; i < pages.Count; i++) pages[i].SetActive(i == tabIndex);
        }
    }
}
