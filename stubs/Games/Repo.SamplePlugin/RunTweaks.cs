// Stand-in for another installed mod: "Run Tweaks" registers a page through ModMenuAPI with headers, a checkbox,
// int and float sliders, a choice of strings (refusing one) and of an enum, text boxes (one refusing empty or long names), two
// settings bound to its config entries (a float range and an int range), a button and a live info line; it logs
// every value it is given. A second page, "Lobby Music", has a setting shown only outside a run.
using System;
using BepInEx;
using BepInEx.Configuration;
using ModMenu;
using UnityEngine;

namespace RunTweaks
{
    public enum Difficulty { Easy, Normal, Hard }

    [BepInPlugin("sample.runtweaks", "Run Tweaks", "1.0.0")]
    [BepInDependency("TalteRio.ModMenu")]
    public class RunTweaksPlugin : BaseUnityPlugin
    {
        private bool _stamina;
        private int _jumps = 1;
        private float _walk = 1f;
        private string _hat = "Cap";
        private Difficulty _difficulty = Difficulty.Normal;
        private string _nickname = "Scout";
        private int _seed = 42;
        private int _resets;

        private void Awake()
        {
            var loot = Config.Bind("Run", "LootMultiplier", 1f,
                new ConfigDescription("Value of the loot found.", new AcceptableValueRange<float>(0.5f, 3f)));
            var players = Config.Bind("Run", "MaxPlayers", 4,
                new ConfigDescription("Players a lobby takes.", new AcceptableValueRange<int>(1, 6)));

            var page = ModMenuAPI.RegisterMod("Run Tweaks", showInGame: true);
            page.AddHeader("Player", showInGame: true);
            page.AddSetting("Infinite stamina", SettingType.Checkbox, () => _stamina, v => Set(ref _stamina, v, "Infinite stamina"), showInGame: true);
            page.AddSetting("Extra jumps", SettingType.Slider, () => _jumps, v => Set(ref _jumps, v, "Extra jumps"), showInGame: true, min: 0, max: 5);
            page.AddSetting("Walk speed", SettingType.Slider, () => _walk, v => Set(ref _walk, v, "Walk speed"), min: 0.5f, max: 2f);
            page.AddHeader("Look");
            // The crown is refused: it has not been unlocked.
            page.AddSetting("Hat", SettingType.Choice, () => _hat, v => v != "Crown" && Set(ref _hat, v, "Hat"), options: new[] { "None", "Cap", "Crown" });
            page.AddSetting("Difficulty", SettingType.Choice, () => _difficulty, v => Set(ref _difficulty, v, "Difficulty"));
            page.AddSetting("Nickname", SettingType.Textbox, () => _nickname,
                v => v.Trim().Length > 0 && v.Length <= 12 && Set(ref _nickname, v, "Nickname"));
            page.AddSetting("Seed", SettingType.Textbox, () => _seed, v => Set(ref _seed, v, "Seed"));
            page.AddHeader("Config");
            page.AddSetting(loot, "Loot multiplier", SettingType.Slider);
            page.AddSetting(players, "Max players", SettingType.Textbox);
            page.AddButton("Reset run stats", () => { _resets++; Logger.LogInfo("Run stats reset (" + _resets + ")"); }, showInGame: true);
            page.AddInfo(() => $"Jumps: {_jumps}, resets: {_resets}, time {Time.unscaledTime:F1} s", showInGame: true);

            ModMenuAPI.RegisterMod("Lobby Music").AddSetting("Play in lobby", SettingType.Checkbox, () => true, v => true);
        }

        private bool Set<T>(ref T field, T value, string name)
        {
            field = value;
            Logger.LogInfo($"{name} = {value}");
            return true;
        }
    }
}
