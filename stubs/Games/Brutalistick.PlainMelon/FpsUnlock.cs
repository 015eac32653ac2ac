// Stand-in for another installed mod without preferences: it raises the frame-rate cap at start.
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(PlainMelon.FpsUnlock), "Fps Unlock", "0.3.0", "Sample Author")]

namespace PlainMelon
{
    public class FpsUnlock : MelonMod
    {
        public override void OnInitializeMelon() => Application.targetFrameRate = 144;
    }
}
