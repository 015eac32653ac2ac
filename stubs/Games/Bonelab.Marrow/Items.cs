// Stand-in for the game's items (Il2CppSLZ.Marrow): magazines with their ammo state, pooled objects (Poolee)
// that despawn back to their pool, and the asset spawner that places a spawnable crate's object in the world.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    public class MagazineState
    {
        public int AmmoCount { get; set; }
        public int MaxRounds { get; set; }
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Magazine : MonoBehaviour
    {
        public MagazineState magazineState { get; set; } = new MagazineState();
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>Returns the object to its pool: it leaves the world until spawned again.</summary>
        public void Despawn() => gameObject.SetActive(false);
    }

    public static class AssetSpawner
    {
        /// <summary>Places a copy of the crate's object at the point; null when the barcode names no spawnable.</summary>
        public static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var crate = AssetWarehouse.Instance?.GetCrate(barcode) as SpawnableCrate;
            if (crate == null || crate.Prefab == null) return null;
            GameObject go = Object.Instantiate(crate.Prefab, position, rotation);
            go.name = crate.Title;
            go.transform.localScale = Vector3.Scale(crate.Prefab.transform.localScale, scale);
            if (go.GetComponent<Poolee>() == null) go.AddComponent<Poolee>();
            go.SetActive(true);
            return go;
        }
    }
}
