using System;

namespace EvraNo
{
    internal static partial class MoreInventorySystem
    {
        /// <summary>
        /// Index of the page whose storage is the given entity (compared by native pointer, so
        /// any wrapper of the same storage matches); false when it is not one of the pages.
        /// </summary>
        private static bool TryGetPageIndex(Il2CppScheduleOne.Storage.StorageEntity storage, out int index)
        {
            index = -1;
            if (storage == null) return false;
            for (int i = 0; i < pages.Count; i++)
            {
                StoragePage page = pages[i];
                if (page == null || page.Storage == null) continue;
                if (page.Storage.Pointer == storage.Pointer)
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }
    }
}
