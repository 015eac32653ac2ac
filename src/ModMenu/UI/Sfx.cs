using FMODUnity;
using UnityEngine;

namespace ModMenu.UI
{
    // The game's own interface sounds, played through the game's FMOD event system.
    internal static class Sfx
    {
        internal static void Click()
        {
            Play("event:/SFX/UI/Click");
        }

        internal static void Cancel()
        {
            Play("event:/SFX/UI/Cancel");
        }

        /// <summary>
        /// Plays at the world origin. Any exception from FMOD is swallowed, so a menu action never
        /// fails over a sound.
        /// </summary>
        private static void Play(string path)
        {
            try
            {
                RuntimeManager.PlayOneShot(path, Vector3.zero);
            }
            catch (System.Exception)
            {
                // Never block a menu action on a sound the game didn't play.
            }
        }
    }
}
