// Stand-in for another installed mod: a speedrun timer melon that counts frames on the HUD while it runs,
// with a preference category of each entry kind, and one leftover category no melon owns.
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(SampleMelon.SpeedrunTimer), "Speedrun Timer", "1.2.0", "Sample Author")]

namespace SampleMelon
{
    public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>Base of HUD widgets: an abstract lifecycle method with no body to hook.</summary>
    public abstract class HudWidget
    {
        protected abstract void Update();
    }

    public class SpeedrunTimer : MelonMod
    {
        private Text _hud;
        private int _frames;

        public override void OnInitializeMelon()
        {
            var cat = MelonPreferences.CreateCategory("SpeedrunTimer", "Speedrun Timer");
            cat.CreateEntry("Enabled", true);
            cat.CreateEntry("ShowMillis", false);
            cat.CreateEntry("Precision", 3);
            cat.CreateEntry("Scale", 1.5f);
            cat.CreateEntry("Corner", Corner.TopLeft);
            cat.CreateEntry("Label", "Time");
            cat.CreateEntry("Splits", 5);
            var legacy = MelonPreferences.CreateCategory("LegacyHud", "Legacy HUD");
            legacy.CreateEntry("Opacity", 0.8f);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            GameObject hud = GameObject.Find("Hud");
            if (hud == null) return;
            var go = new GameObject("TimerText");
            go.transform.SetParent(hud.transform, false);
            _hud = go.AddComponent<Text>();
        }

        public override void OnUpdate()
        {
            _frames++;
            if (_hud != null) _hud.text = "timer " + _frames;
        }
    }
}
