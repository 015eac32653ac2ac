/*
 * Offers a message call that accepts any arguments and writes nothing.
 */
using MelonLoader;

namespace EvraNo
{
    internal static class UglyMenuQuietLog
    {
        internal static void Msg(params object[] args)
        {
        }
    }
}
