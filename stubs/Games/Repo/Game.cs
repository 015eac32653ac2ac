// Stand-in for the game's menu and run types: MenuPage (a page of the menu, with its interaction priority),
// MenuManager (the open pages, which one is on top and takes clicks and Esc, the menu click sounds, the page
// "prefabs" it opens), MenuButton (a clickable row with a TMP label), MenuPageSettings (the settings page's list),
// RunManager (the current level) and SemiFunc.IsMainMenu.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public class MenuPage : MonoBehaviour
{
    public string menuPageName = "";
    // Pages with a higher priority are above lower ones; among equals the one opened last is on top.
    private int interactionPriority;
    /// <summary>Asked before Esc closes the page; false keeps it open.</summary>
    public Func<bool> escapeAllowed;

    internal int Priority { get => interactionPriority; set => interactionPriority = value; }

    public void PageStateSet(bool open)
    {
        if (open) MenuManager.instance.PageAdd(this);
        else { MenuManager.instance.PageRemove(this); Destroy(gameObject); }
    }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Error, Tick }
    public enum MenuPageIndex { Main, Settings, Escape }

    public static MenuManager instance;

    /// <summary>Open pages, in the order they were opened.</summary>
    public readonly List<MenuPage> allPages = new List<MenuPage>();
    /// <summary>Every menu sound played, in order.</summary>
    public readonly List<string> sounds = new List<string>();
    /// <summary>How each page is built (the game's page prefabs); filled by the game's start.</summary>
    public static readonly Dictionary<MenuPageIndex, Func<Transform, MenuPage>> Prefabs = new Dictionary<MenuPageIndex, Func<Transform, MenuPage>>();
    public Transform menuHolder;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    public MenuPage PageOpen(MenuPageIndex index)
    {
        MenuPage page = Prefabs[index](menuHolder);
        page.PageStateSet(true);
        return page;
    }

    internal void PageAdd(MenuPage page)
    {
        if (!allPages.Contains(page)) allPages.Add(page);
    }

    internal void PageRemove(MenuPage page) => allPages.Remove(page);

    public void PageCloseAll()
    {
        foreach (MenuPage p in allPages.ToList()) p.PageStateSet(false);
    }

    /// <summary>The page that takes clicks and Esc.</summary>
    public MenuPage TopPage()
    {
        allPages.RemoveAll(p => p == null);
        MenuPage top = null;
        foreach (MenuPage p in allPages)
            if (top == null || p.Priority >= top.Priority) top = p;
        return top;
    }

    private int HighestOpenPriority()
    {
        allPages.RemoveAll(p => p == null);
        return allPages.Count == 0 ? 0 : allPages.Max(p => p.Priority);
    }

    public void MenuEffectClick(MenuClickEffectType type, MenuPage parentPage = null)
    {
        sounds.Add(type.ToString());
        HostRunner.Log("[Game] menu sound " + type + (parentPage != null ? " on " + parentPage.menuPageName : ""));
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        MenuPage top = TopPage();
        if (top == null)
        {
            // In a run, Esc opens the pause menu.
            if (!SemiFunc.IsMainMenu()) PageOpen(MenuPageIndex.Escape);
            return;
        }
        if (top.menuPageName == "Main Menu") return;
        if (top.escapeAllowed != null && !top.escapeAllowed()) return;
        top.PageStateSet(false);
    }
}

/// <summary>A menu row: a label that takes clicks when its page is on top.</summary>
public class MenuButton : MonoBehaviour, IPointerClickHandler
{
    public UnityEvent onClick = new UnityEvent();
    public TextMeshProUGUI buttonText;

    public void OnPointerClick(PointerEventData eventData)
    {
        MenuPage page = GetComponentInParent<MenuPage>();
        if (!isActiveAndEnabled || MenuManager.instance == null || page == null || MenuManager.instance.TopPage() != page) return;
        MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Action, page);
        onClick.Invoke();
    }
}

/// <summary>The settings page; its buttons stand in one column under it.</summary>
public class MenuPageSettings : MonoBehaviour
{
    public Transform buttonList;

    private void Start() => HostRunner.Log("[Game] settings page shown");
}

public class RunManager : MonoBehaviour
{
    public const string MainMenuLevel = "Main Menu";
    public static RunManager instance;
    public string levelCurrent = MainMenuLevel;

    private void Awake() => instance = this;

    public void ChangeLevel(string level)
    {
        levelCurrent = level;
        SceneManager.LoadScene(level);
    }
}

public static class SemiFunc
{
    public static bool IsMainMenu() => RunManager.instance == null || RunManager.instance.levelCurrent == RunManager.MainMenuLevel;
}
