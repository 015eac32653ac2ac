/*
 * Pauses or resumes a movement object through reflection, calling a preferred parameterless method
 * and falling back to a second name when the first cannot run.
 */
using System;
using System.Reflection;

namespace EvraNo
{
    internal static class NpcMovementCompat
    {
        internal static void Pause(object movement)
        {
            if (!Invoke(movement, "PauseMovement"))
                Invoke(movement, "Stop");
        }

        internal static void Resume(object movement)
        {
            if (!Invoke(movement, "ResumeMovement"))
                Invoke(movement, "Resume");
        }

        /// <summary>
        /// True only when a parameterless instance method of this exact name, public or not, ran
        /// without throwing; a null target, a missing method or a thrown exception gives false, so
        /// a failing first choice also triggers the fallback.
        /// </summary>
        private static bool Invoke(object target, string name)
        {
            if (target == null)
                return false;

            try
            {
                MethodInfo method = target.GetType().GetMethod(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                if (method == null)
                    return false;

                method.Invoke(target, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
