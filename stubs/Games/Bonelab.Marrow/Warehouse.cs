// Stand-in for the game's asset warehouse (Il2CppSLZ.Marrow.Warehouse): pallets of crates, each crate with a
// barcode, title, hidden (Redacted) flag and tags; spawnable crates and avatar crates hold the object they make.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
        public override string ToString() => ID;
    }

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode { get; set; }
        public string Title { get; set; }
        public bool Redacted { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        /// <summary>The inactive object this crate places (a prop, weapon or avatar).</summary>
        public GameObject Prefab { get; set; }
    }

    public class SpawnableCrate : Crate { }
    public class AvatarCrate : Crate { }

    public class Pallet
    {
        public Barcode Barcode { get; set; }
        public List<Crate> Crates { get; } = new List<Crate>();
    }

    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; set; }
        private readonly List<Pallet> _pallets = new List<Pallet>();
        public void AddPallet(Pallet pallet) => _pallets.Add(pallet);
        public List<Pallet> GetPallets() => _pallets.ToList();
        public Crate GetCrate(string barcode) => _pallets.SelectMany(p => p.Crates).FirstOrDefault(c => c.Barcode.ID == barcode);
    }
}
