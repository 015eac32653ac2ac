// Stand-in for another installed mod: "Kingdom Tweaks", a BepInEx 5 plug-in with a bool, two enums (few and many
// names), a flags enum, an int and a float with ranges, a free string and a string from a list. Each change that
// reaches its entries (for example when the file is reread) is logged.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace KingdomTweaks
{
    public enum Difficulty { Easy, Normal, Hard }
    public enum Weather { Clear, Cloudy, Rain, Storm, Snow, Fog }
    [Flags] public enum Notices { None = 0, Battles = 1, Harvest = 2, Visitors = 4 }

    [BepInPlugin("kingdom.tweaks", "Kingdom Tweaks", "1.4.0")]
    public class KingdomTweaksPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Watch(Config.Bind("General", "Enabled", true, "Turns the tweaks on."));
            Watch(Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the raids are."));
            Watch(Config.Bind("General", "Weather", Weather.Clear, "The weather the first season starts with."));
            Watch(Config.Bind("General", "Notices", Notices.Battles | Notices.Harvest, "Which events show a notice."));
            Watch(Config.Bind("Economy", "StartingGold", 100,
                new ConfigDescription("Gold in the treasury on day one.", new AcceptableValueRange<int>(0, 1000))));
            Watch(Config.Bind("Economy", "TaxRate", 0.25f,
                new ConfigDescription("Share of income taken as tax.", new AcceptableValueRange<float>(0f, 1f))));
            Watch(Config.Bind("Economy", "KingdomName", "Avalon", "The name shown on the banner."));
            Watch(Config.Bind("Economy", "Banner", "Lion",
                new ConfigDescription("The banner's emblem.", new AcceptableValueList<string>("Lion", "Eagle", "Dragon"))));
            Logger.LogInfo("Kingdom Tweaks ready");
        }

        private void Watch<T>(ConfigEntry<T> entry) =>
            entry.SettingChanged += (_, _) => Logger.LogInfo($"{entry.Definition.Key} is now {entry.Value}");
    }
}
