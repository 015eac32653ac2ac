// Stand-in for a mod a user has installed: a flashlight plug-in whose config has a bool, an int with a range, a float,
// an enum, a flags enum, a string with a list, a free string and a keyboard shortcut; it keeps a second config file
// of its own, finds one left by an older version on disk, and (when the MenuApi overlay is installed) registers
// a button, a toggle, a choice, a host-only tool, a cheat and a tool that is sometimes unavailable, and one more
// tool two seconds after a round starts. Beside it, a second plug-in whose hard dependency is not installed.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SamplePlugin
{
    public enum BeamShape { Narrow, Wide, Flood, Spot, Ring, Cross, Star }

    [Flags]
    public enum Tint { None = 0, Red = 1, Green = 2, Blue = 4 }

    [BepInPlugin(Guid, "Better Flashlight", "1.4.2")]
    [BepInDependency(MenuApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterFlashlight : BaseUnityPlugin
    {
        public const string Guid = "sample.betterflashlight";
        private const string MenuApiGuid = "modder.lethalcompany.modmenu";

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<int> _batteryMinutes;
        private ConfigEntry<float> _brightness;
        private ConfigEntry<BeamShape> _beam;
        private ConfigEntry<Tint> _tint;
        private ConfigEntry<string> _sound;
        private ConfigEntry<string> _nickname;
        private ConfigEntry<KeyboardShortcut> _toggleKey;

        private ConfigFile _colors;
        private ConfigEntry<Color> _beamColor;
        private ConfigEntry<float> _glow;

        private float _landsAt = -1f;
        private int _fullCharge, _battery;
        private float _glowAtStart;
        private bool _on, _strobe;

        private void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true, "Turn the flashlight mod on or off.");
            _batteryMinutes = Config.Bind("Battery", "BatteryMinutes", 10,
                new ConfigDescription("Minutes a full battery lasts.", new AcceptableValueRange<int>(1, 60)));
            _brightness = Config.Bind("General", "Brightness", 1.5f, "How bright the beam is.");
            _beam = Config.Bind("Beam", "BeamShape", BeamShape.Wide, "Shape of the beam.");
            _tint = Config.Bind("Beam", "Tint", Tint.Red | Tint.Green, "Colour filters in front of the lens.");
            _sound = Config.Bind("General", "ClickSound", "Click",
                new ConfigDescription("Sound of the switch.", new AcceptableValueList<string>("Click", "Snap", "Silent")));
            _nickname = Config.Bind("General", "Nickname", "Old Faithful", "Name engraved on the flashlight.");
            _toggleKey = Config.Bind("Keys", "ToggleKey", new KeyboardShortcut(KeyCode.F), "Switches the flashlight.");

            // The battery size is read once, so a change needs a restart.
            _fullCharge = _batteryMinutes.Value;
            _battery = _fullCharge;
            _brightness.SettingChanged += (s, e) => Logger.LogInfo("Brightness now " + _brightness.Value);

            _colors = new ConfigFile(Path.Combine(Paths.ConfigPath, Guid + ".colors.cfg"), true);
            _beamColor = _colors.Bind("Colors", "BeamColor", new Color(1f, 0.9f, 0.6f, 1f), "Colour of the beam.");
            _glow = _colors.Bind("Colors", "Glow", 0.5f,
                new ConfigDescription("Glow around the lens.", new AcceptableValueRange<float>(0f, 2f)));
            _glowAtStart = _glow.Value;

            WriteOldVersionFile();
            if (Chainloader.PluginInfos.ContainsKey(MenuApiGuid))
            {
                RegisterTools();
                SceneManager.sceneLoaded += (scene, mode) => _landsAt = scene.name == "SampleSceneRelay" ? Time.time + 2f : -1f;
            }
            Logger.LogInfo($"Better Flashlight ready: {_battery} minute battery, {_beam.Value} beam");
        }

        private void Update()
        {
            if (_landsAt >= 0f && Time.time >= _landsAt)
            {
                _landsAt = -1f;
                RegisterShipTools();
            }
            if (_enabled.Value && _toggleKey.Value.IsDown())
            {
                _on = !_on;
                Logger.LogInfo($"Flashlight {(_on ? "on" : "off")} ({_sound.Value}, {_tint.Value}, colour {_beamColor.Value})");
            }
        }

        // Version 1.0 kept its battery settings in a file of its own; it is left on disk after an update.
        private static void WriteOldVersionFile()
        {
            string path = Path.Combine(Paths.ConfigPath, Guid + ".legacy.cfg");
            if (File.Exists(path)) return;
            File.WriteAllLines(path, new[]
            {
                "## Settings file was created by plugin Better Flashlight v1.0.0",
                "## Plugin GUID: " + Guid,
                "",
                "[Legacy]",
                "",
                "## Battery drain per minute.",
                "# Setting type: Int32",
                "# Default value: 5",
                "# Acceptable value range: From 1 to 10",
                "DrainRate = 3",
                "",
                "## Battery saving mode.",
                "# Setting type: String",
                "# Default value: Normal",
                "# Acceptable values: Normal, Eco, Turbo",
                "Mode = Eco",
                "",
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterShipTools() => ModMenu.MenuApi.Button("Ship", "Sound the horn", () => "horn sounded");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterTools()
        {
            ModMenu.MenuApi.Button("Flashlight", "Recharge battery", () =>
            {
                _battery = _fullCharge;
                return "battery recharged to " + _battery + " minutes";
            });
            ModMenu.MenuApi.Toggle("Flashlight", "Strobe", () => _strobe, v =>
            {
                _strobe = v;
                return "strobe " + (v ? "on" : "off");
            });
            ModMenu.MenuApi.Choice("Flashlight", "Beam", Enum.GetNames(typeof(BeamShape)).Take(3).ToArray(), i =>
            {
                _beam.Value = (BeamShape)i;
                return "beam set to " + _beam.Value;
            });
            ModMenu.MenuApi.Button("Flashlight", "Flash signal", () => "signal flashed",
                unavailable: () => _strobe ? "turn the strobe off first" : null, note: "three short flashes");
            ModMenu.MenuApi.Button("Crew", "Give everyone flashlights", () => "flashlights handed out", host: true);
            ModMenu.MenuApi.Button("Crew", "Infinite battery", () =>
            {
                _battery = int.MaxValue;
                return "infinite battery on";
            }, cheat: true);
        }
    }

    /// <summary>Needs a library that is not installed, so the chainloader does not start it.</summary>
    [BepInPlugin("sample.nightvision", "Night Vision", "0.9.0")]
    [BepInDependency("sample.opticslib")]
    public class NightVision : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("Night vision ready");
    }
}
