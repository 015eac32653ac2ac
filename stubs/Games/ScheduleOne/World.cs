// Stand-in for the game's scenes and save: the main menu ("Menu") and a loaded save ("Main"), built from a small
// world's data: the local player (movement, camera, inventory with hotbar, health), money, time and weather, NPCs
// (customers, a dealer, employees of each role), properties (owned and not, with grids, idle points, a disposal area,
// employees), the item registry (products, clothing, furniture), shops, quests with entries, vehicles, the phone map,
// special-customer events, storage and an RV. Game commands: `loadgame` (load the save), `save`, `exitmenu`.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        public const string SaveName = "SaveGame_1";
        public static string SaveFolder => Path.Combine(HostRunner.RunFolder, "Saves", SaveName);

        public static void RegisterScenes()
        {
            SceneManager.BuildOrder.Add("Menu");
            SceneManager.BuildOrder.Add("Main");
            SceneManager.Builders["Menu"] = BuildMenu;
            SceneManager.Builders["Main"] = BuildMain;
            HostRunner.Commands["loadgame"] = _ => { SceneManager.LoadScene("Main"); Engine.RunFrame(); };
            HostRunner.Commands["save"] = _ => { SaveManager.Instance?.Save(); Engine.RunFrame(); };
            HostRunner.Commands["exitmenu"] = _ => { LoadManager.Instance?.ExitToMenu(); Engine.RunFrame(); };
            SaveManager.Saving += WriteSave;
        }

        // ---- Persistent managers (created once, kept across scenes) ----
        private static void EnsurePersistent()
        {
            if (LoadManager.Instance != null) return;
            var root = new GameObject("PersistentSingletons");
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<LoadManager>();
            root.AddComponent<SaveManager>();
            Registry registry = root.AddComponent<Registry>();
            FillRegistry(registry, root.transform);
            var effects = root.AddComponent<Il2CppScheduleOne.Properties.PropertyUtility>();
            foreach (var (name, add, value) in new[] { ("Calming", 0.1f, 1.1f), ("Energizing", 0.34f, 1.22f), ("Munchies", 0.1f, 1.12f), ("Euphoric", 0.23f, 1.18f) })
            {
                var e = ScriptableObject.CreateInstance<Il2CppScheduleOne.Effects.Effect>();
                e.name = name; e.Name = name; e.ID = name.ToLowerInvariant(); e.Addictiveness = add; e.ValueMultiplier = value;
                effects.AllProperties.Add(e);
            }
        }

        private static T Def<T>(Registry registry, string id, string name, EItemCategory category, int stack) where T : ItemDefinition
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name; def.ID = id; def.Name = name; def.Category = category; def.StackLimit = stack;
            registry.AddToRegistry(def);
            return def;
        }

        /// <summary>Products, clothing, furniture (grid and surface items, storage) with their inactive prefabs.</summary>
        private static void FillRegistry(Registry registry, Transform prefabRoot)
        {
            Def<Il2CppScheduleOne.Product.ProductDefinition>(registry, "ogkush", "OG Kush", EItemCategory.Product, 20);
            Def<Il2CppScheduleOne.Product.ProductDefinition>(registry, "meth", "Meth", EItemCategory.Product, 20);
            Def<StorableItemDefinition>(registry, "baggie", "Baggie", EItemCategory.Packaging, 20);
            Def<Il2CppScheduleOne.Clothing.ClothingDefinition>(registry, "cap", "Cap", EItemCategory.Clothing, 1);
            Def<StorableItemDefinition>(registry, "cuke", "Cuke", EItemCategory.Consumable, 20);
            Furniture<Pot>(registry, prefabRoot, "plasticpot", "Plastic Pot", 2, 2);
            Furniture<PlaceableStorageEntity>(registry, prefabRoot, "smallstoragerack", "Small Storage Rack", 2, 1);
            Furniture<PlaceableStorageEntity>(registry, prefabRoot, "hugestoragecloset", "Huge Storage Closet", 3, 2);
            Furniture<MixingStation>(registry, prefabRoot, "mixingstation", "Mixing Station", 2, 2);
            Furniture<SurfaceStorageEntity>(registry, prefabRoot, "wallshelf", "Wall Shelf", 1, 1);
        }

        private static void Furniture<T>(Registry registry, Transform prefabRoot, string id, string name, float sizeX, float sizeZ) where T : BuildableItem
        {
            var def = Def<BuildableItemDefinition>(registry, id, name, EItemCategory.Furniture, 10);
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot, false);
            go.SetActive(false);
            T item = go.AddComponent<T>();
            go.AddComponent<NetworkObject>();
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(sizeX * Grid.TileSize, 1f, sizeZ * Grid.TileSize);
            box.center = new Vector3(0f, 0.5f, 0f);
            var mesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), box.size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = name };
            var point = new GameObject("BuildPoint");
            point.transform.SetParent(go.transform, false);
            item.BuildPoint = point.transform;
            if (typeof(PlaceableStorageEntity).IsAssignableFrom(typeof(T)) || typeof(SurfaceStorageEntity).IsAssignableFrom(typeof(T)))
                go.AddComponent<StorageEntity>().StorageEntityName = name;
            def.BuiltItem = item;
        }

        // ---- Menu ----
        private static void BuildMenu()
        {
            EnsurePersistent();
            var menu = new GameObject("MainMenu");
            var camGo = new GameObject("Menu Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(menu.transform, false);
            camGo.AddComponent<Camera>();
        }

        // ---- Loaded save ----
        private static void BuildMain()
        {
            EnsurePersistent();
            LoadManager.Instance.SetLoaded(SaveFolder);
            SaveData save = SaveData.Read(SaveFolder);

            var ground = new GameObject("Ground");
            var groundBox = ground.AddComponent<BoxCollider>();
            groundBox.size = new Vector3(400f, 1f, 400f);
            groundBox.center = new Vector3(0f, -0.5f, 0f);

            var managers = new GameObject("@Managers");
            var money = managers.AddComponent<MoneyManager>();
            money.cashBalance = save.Cash; money.onlineBalance = save.Online;
            var time = managers.AddComponent<TimeManager>();
            time.CurrentTime = save.Time; time.ElapsedDays = save.Day;
            managers.AddComponent<WeatherManager>().IsRaining = save.Raining;
            managers.AddComponent<NPCManager>();
            managers.AddComponent<EmployeeManager>();
            VehicleManager vehicles = managers.AddComponent<VehicleManager>();
            managers.AddComponent<BuildManager>();
            managers.AddComponent<InteractionManager>();
            managers.AddComponent<StorageMenu>();
            managers.AddComponent<Il2CppScheduleOne.Variables.VariableDatabase>();
            managers.AddComponent<Il2CppScheduleOne.Networking.Lobby>();
            managers.AddComponent<Il2CppFishNet.Managing.NetworkManager>();
            managers.AddComponent<Il2CppScheduleOne.Cartel.Cartel>();
            var hud = new GameObject("HUD");
            hud.AddComponent<HUD>();
            hud.AddComponent<CanvasGroup>();

            BuildPlayer(save);
            BuildProperties(save);
            BuildNpcs();
            BuildVehicles(vehicles, save);
            BuildShopsQuestsMap(save);
            BuildSpawnerExtras(); BuildNpcEconomy(); RegisterVehicleCommand();
            BuildWorldEditMap();
            BuildTeleportQuests();
            BuildProductManager(managers);
        }

        private static void BuildPlayer(SaveData save)
        {
            var go = new GameObject("Player_Local");
            go.transform.position = save.PlayerPosition;
            Player player = go.AddComponent<Player>();
            Player.Local = player;
            go.AddComponent<NetworkObject>().Spawn();
            go.AddComponent<PlayerMovement>();
            go.AddComponent<PlayerInput>();
            go.AddComponent<PunchController>();
            go.AddComponent<Il2CppScheduleOne.PlayerScripts.Health.Health>();
            PlayerInventory inventory = go.AddComponent<PlayerInventory>();
            var container = new GameObject("CameraContainer");
            container.transform.SetParent(go.transform, false);
            container.transform.localPosition = new Vector3(0f, Player.EyeHeight, 0f);
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(container.transform, false);
            Camera cam = camGo.AddComponent<Camera>();
            var overlayGo = new GameObject("OverlayCamera");
            overlayGo.transform.SetParent(camGo.transform, false);
            Camera overlay = overlayGo.AddComponent<Camera>();
            PlayerCamera playerCamera = camGo.AddComponent<PlayerCamera>();
            playerCamera.Camera = cam; playerCamera.OverlayCamera = overlay; playerCamera.CameraContainer = container.transform;
            for (int i = 0; i < save.Slots.Length && i < inventory.hotbarSlots.Count; i++)
            {
                (string id, int qty) = save.Slots[i];
                ItemDefinition def = Registry.GetItem(id);
                if (def != null && qty > 0) inventory.hotbarSlots[i].SetStoredItem(def.GetDefaultInstance(qty));
            }
            inventory.UpdateInventoryVariables();
        }

        private static PropertyT MakeProperty<T>(string name, string code, Vector3 at, Vector3 size, bool owned, float price) where T : PropertyT
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.SetActive(false);
            T p = go.AddComponent<T>();
            p.PropertyName = name; p.PropertyCode = code; p.IsOwned = owned; p.Price = price;
            p.BoundingBox = new Bounds(at + new Vector3(0f, size.y * 0.5f, 0f), size);
            var spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(go.transform, false);
            spawn.transform.localPosition = new Vector3(0f, 0f, -size.z * 0.5f - 1f);
            p.SpawnPoint = spawn.transform;
            go.SetActive(true);
            return p;
        }

        private static Grid AddGrid(PropertyT property, Vector3 localOrigin, int width, int height)
        {
            var go = new GameObject("Grid");
            go.transform.SetParent(property.transform, false);
            go.transform.localPosition = localOrigin;
            Grid grid = go.AddComponent<Grid>();
            grid.ParentProperty = property;
            grid.Container = go.transform;
            grid.BuildTiles(width, height);
            property.Grids.Add(grid);
            return grid;
        }

        private static void BuildProperties(SaveData save)
        {
            PropertyT motel = MakeProperty<PropertyT>("Motel Room", "motelroom", new Vector3(-20f, 0f, 10f), new Vector3(6f, 3f, 6f), true, 0f);
            AddGrid(motel, new Vector3(-2f, 0f, -2f), 8, 8);
            PropertyT sweatshop = MakeProperty<PropertyT>("Sweatshop", "sweatshop", new Vector3(30f, 0f, -15f), new Vector3(12f, 4f, 10f), true, 800f);
            Grid grid = AddGrid(sweatshop, new Vector3(-5f, 0f, -4f), 16, 12);
            for (int i = 0; i < 4; i++)
            {
                var idle = new GameObject("IdlePoint_" + i);
                idle.transform.SetParent(sweatshop.transform, false);
                idle.transform.localPosition = new Vector3(-4f + i * 2f, 0f, 4f);
                sweatshop.EmployeeIdlePoints.Add(idle.transform);
            }
            sweatshop.DisposalArea = MakeDisposalArea(sweatshop.transform, new Vector3(5f, 0f, 4f));
            var wall = new GameObject("Wall");
            wall.transform.SetParent(sweatshop.transform, false);
            wall.transform.localPosition = new Vector3(0f, 1.5f, 5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(12f, 3f, 0.2f);
            Surface surface = wall.AddComponent<Surface>();
            surface.ParentProperty = sweatshop; surface.Container = wall.transform; surface.SurfaceType = ESurfaceType.Wall;
            MakeProperty<PropertyT>("Barn", "barn", new Vector3(80f, 0f, 60f), new Vector3(20f, 6f, 15f), false, 25000f);
            PropertyT laundromat = MakeProperty<Il2CppScheduleOne.Property.Business>("Laundromat", "laundromat", new Vector3(-40f, 0f, -30f), new Vector3(10f, 4f, 8f), false, 4000f);
            AddGrid(laundromat, new Vector3(-4f, 0f, -3f), 10, 8);

            BuildRv(save);
            BuildTacoTicklers();

            if (save.Owned != null)
                foreach (PropertyT p in PropertyT.Properties.ToList())
                    if (save.Owned.Contains(p.PropertyCode)) p.SetOwned(); else if (p.IsOwned) { p.IsOwned = false; PropertyT.OwnedProperties.Remove(p); }
            BuildManager build = BuildManager.Instance;
            foreach (var (code, gridIndex, id, x, y, rot) in save.Furniture)
            {
                ItemDefinition def = Registry.GetItem(id);
                PropertyT owner = PropertyT.Properties.FirstOrDefault(p => p.PropertyCode == code);
                if (def == null || owner == null || gridIndex < 0 || gridIndex >= owner.Grids.Count) continue;
                build.CreateGridItem(def.GetDefaultInstance(1), owner.Grids[gridIndex], new Vector2(x, y), rot, Guid.NewGuid().ToString(), null);
            }
            foreach (StorageEntity storage in UnityEngine.Object.FindObjectsOfType<StorageEntity>().Where(x => x.StorageEntityName == "Small Storage Rack"))
            {
                ItemDefinition product = Registry.GetItem("ogkush");
                if (save.StoredProduct > 0) storage.ItemSlots[0].SetStoredItem(product.GetDefaultInstance(save.StoredProduct));
                break;
            }

            EmployeeManager employees = EmployeeManager.Instance;
            foreach (string record in save.Employees) employees.LoadAndCreateEmployee(record);
            BuildPropertyExtras();
        }

        private static void BuildRv(SaveData save)
        {
            var rv = (Il2CppScheduleOne.Property.RV)MakeProperty<Il2CppScheduleOne.Property.RV>("RV", "rv", new Vector3(10f, 0f, 40f), new Vector3(8f, 3f, 3f), true, 0f);
            var model = new GameObject("Model");
            model.transform.SetParent(rv.transform, false);
            var fx = new GameObject("FX");
            fx.transform.SetParent(rv.transform, false);
            fx.SetActive(false);
            rv.ModelContainer = model.transform; rv.FXContainer = fx.transform;
            rv.Grids.Add(AddGrid(rv, new Vector3(-3f, 0f, -1f), 12, 4));
            var door = new GameObject("Door");
            door.transform.SetParent(model.transform, false);
            door.AddComponent<Il2CppScheduleOne.Building.Doors.PropertyDoorController>();
            if (save.RvDestroyed) rv.SetDestroyed();
        }

        private static NPC MakeNpc<T>(string id, string first, string last, Vector3 at) where T : NPC
        {
            var go = new GameObject(first + " " + last);
            go.transform.position = at;
            go.SetActive(false);
            T npc = go.AddComponent<T>();
            npc.ID = id; npc.FirstName = first; npc.LastName = last;
            go.AddComponent<NetworkObject>().Spawn();
            npc.Health = go.AddComponent<NPCHealth>();
            npc.Movement = go.AddComponent<NPCMovement>();
            npc.Avatar = go.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            npc.VoiceOverEmitter = go.AddComponent<Il2CppScheduleOne.VoiceOver.VOEmitter>();
            var behaviour = go.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>();
            npc.Behaviour = behaviour;
            var combat = go.AddComponent<CombatBehaviour>();
            combat.enabled = false;
            behaviour.CombatBehaviour = combat;
            behaviour.AddBehaviour(combat);
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
            go.SetActive(true);
            return npc;
        }

        private static void BuildNpcs()
        {
            var kyle = MakeNpc<NPC>("kyle_cooley", "Kyle", "Cooley", new Vector3(5f, 0f, 8f));
            kyle.gameObject.AddComponent<Customer>().CurrentAddiction = 0.2f;
            var jessi = MakeNpc<NPC>("jessi_waters", "Jessi", "Waters", new Vector3(-6f, 0f, 12f));
            jessi.gameObject.AddComponent<Customer>().CurrentAddiction = 0.5f;
            var dean = MakeNpc<NPC>("dean_webster", "Dean", "Webster", new Vector3(15f, 0f, -5f));
            dean.gameObject.AddComponent<Customer>();
            MakeNpc<Dealer>("benji_coleman", "Benji", "Coleman", new Vector3(-12f, 0f, -8f));
            MakeNpc<Il2CppScheduleOne.Police.PoliceOfficer>("officer_bailey", "Officer", "Bailey", new Vector3(40f, 0f, 40f));

            var events = new GameObject("SpecialCustomers");
            SpecialCustomerManager manager = events.AddComponent<SpecialCustomerManager>();
            var group = ScriptableObject.CreateInstance<SpecialCustomerGroup>();
            group.name = "BikerGang"; group.GroupId = "biker_gang"; group.GroupName = "Biker Gang"; group.GroupDescription = "Three bikers who buy in bulk.";
            for (int i = 0; i < 3; i++)
            {
                NPC biker = MakeNpc<NPC>("biker_" + i, "Biker", (i + 1).ToString(CultureInfo.InvariantCulture), new Vector3(100f + i, 0f, 100f));
                biker.gameObject.AddComponent<Customer>();
                group.Members.Add(biker);
            }
            manager.SpecialCustomerGroups.Add(group);
            BuildMoreEventGroups(manager);
        }

        private static void BuildVehicles(VehicleManager vehicles, SaveData save)
        {
            var prefabs = new GameObject("VehiclePrefabs");
            prefabs.SetActive(false);
            foreach (var (code, name) in new[] { ("shitbox", "Shitbox"), ("veeper", "Veeper"), ("hounddog", "Hounddog") })
            {
                var go = new GameObject(name);
                go.transform.SetParent(prefabs.transform, false);
                LandVehicle v = go.AddComponent<LandVehicle>();
                v.VehicleCode = code; v.VehicleName = name;
                go.AddComponent<NetworkObject>();
                go.AddComponent<BoxCollider>().size = new Vector3(2f, 1.5f, 4f);
                vehicles.VehiclePrefabs.Add(v);
            }
            foreach (var (code, pos) in save.Vehicles)
            {
                LandVehicle v = vehicles.SpawnAndReturnVehicle(code, pos, Quaternion.identity, true);
                v?.transform.SetParent(null, true);
                v?.GetComponent<NetworkObject>()?.Spawn();
            }
        }

        private static void BuildShopsQuestsMap(SaveData save)
        {
            foreach (var (name, code, pos) in new[] { ("Gas-Mart", "gasmart", new Vector3(50f, 0f, 0f)), ("Hardware Store", "hardware", new Vector3(-60f, 0f, 20f)), ("Dan's Hardware", "danshardware", new Vector3(0f, 0f, -70f)) })
            {
                var go = new GameObject(name + " Shop");
                go.transform.position = pos;
                ShopInterface shop = go.AddComponent<ShopInterface>();
                shop.ShopName = name; shop.ShopCode = code;
            }

            var questGo = new GameObject("Quest_WelcomeToHylandPoint");
            Quest quest = questGo.AddComponent<Quest>();
            quest.title = "Welcome to Hyland Point";
            quest.QuestState = EQuestState.Active;
            var motelPoi = new GameObject("POI_Motel");
            motelPoi.transform.position = new Vector3(-20f, 0f, 10f);
            var dealPoi = new GameObject("POI_DeadDrop");
            dealPoi.transform.position = new Vector3(12f, 0f, -30f);
            quest.AddEntry("Go to the motel room", motelPoi.transform).State = save.QuestEntry0;
            quest.AddEntry("Collect the dead drop", dealPoi.transform).State = EQuestState.Active;
            var drop = dealPoi.AddComponent<DeadDrop>();
            drop.DeadDropName = "Dead drop behind the motel";
            drop.Storage = dealPoi.AddComponent<StorageEntity>();

            var map = new GameObject("MapPositionUtility");
            map.AddComponent<MapPositionUtility>();
            var phone = new GameObject("Phone");
            var mapApp = new GameObject("MapApp");
            mapApp.transform.SetParent(phone.transform, false);
            var tex = new Texture2D(512, 512) { name = "Map" };
            mapApp.AddComponent<MapApp>().MainMapSprite = Sprite.Create(tex, new Rect(0f, 0f, 512f, 512f), new Vector2(0.5f, 0.5f), 100f);

            var atm = new GameObject("ATM");
            atm.transform.position = new Vector3(48f, 0f, 4f);
            atm.AddComponent<ATM>();
            atm.AddComponent<PhysicsDamageable>();
            atm.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            var pickups = new GameObject("PickupPrefabs");
            pickups.SetActive(false);
            var cashPrefab = new GameObject("CashPickup");
            cashPrefab.transform.SetParent(pickups.transform, false);
            cashPrefab.AddComponent<CashPickup>().Value = 20f;
            cashPrefab.AddComponent<NetworkObject>();
            var cukePrefab = new GameObject("Cuke");
            cukePrefab.transform.SetParent(pickups.transform, false);
            cukePrefab.AddComponent<NetworkedItemPickup>().ItemInstance = Registry.GetItem("cuke").GetDefaultInstance(1);
            cukePrefab.AddComponent<NetworkObject>();
            var vending = new GameObject("VendingMachine");
            vending.transform.position = new Vector3(46f, 0f, 4f);
            VendingMachine machine = vending.AddComponent<VendingMachine>();
            machine.CashPrefab = cashPrefab.GetComponent<CashPickup>();
            machine.CukePrefab = cukePrefab.GetComponent<NetworkedItemPickup>();
            foreach (string point in new[] { "ItemSpawnPoint", "CashSpawnPoint", "AccessPoint" })
            {
                var t = new GameObject(point).transform;
                t.SetParent(vending.transform, false);
                t.localPosition = point == "AccessPoint" ? new Vector3(0f, 0f, 1f) : new Vector3(0f, 0.5f, 0.8f);
            }
            machine.ItemSpawnPoint = vending.transform.Find("ItemSpawnPoint");
            machine.CashSpawnPoint = vending.transform.Find("CashSpawnPoint");
            machine.AccessPoint = vending.transform.Find("AccessPoint");
            var vendingButton = vending.AddComponent<InteractableObject>();
            vendingButton.Message = "Buy cuke";
            vendingButton.onInteractStart.AddListener(() => machine.Purchase());
            vending.AddComponent<PhysicsDamageable>();
            vending.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        }

        // ---- The save: a small text file in the save folder ----
        private static void WriteSave(string folder)
        {
            var sb = new StringBuilder();
            Player p = Player.Local;
            Vector3 pos = p != null ? p.transform.position : new SaveData().PlayerPosition;
            sb.AppendLine(FormattableString.Invariant($"player={pos.x},{pos.y},{pos.z}"));
            MoneyManager money = MoneyManager.Instance;
            if (money != null) sb.AppendLine(FormattableString.Invariant($"money={money.cashBalance},{money.onlineBalance}"));
            TimeManager time = TimeManager.Instance;
            if (time != null) sb.AppendLine(FormattableString.Invariant($"time={time.CurrentTime},{time.ElapsedDays}"));
            sb.AppendLine("rain=" + (WeatherManager.Instance != null && WeatherManager.Instance.IsRaining));
            PlayerInventory inv = PlayerInventory.Instance;
            if (inv != null) sb.AppendLine("slots=" + string.Join(";", inv.hotbarSlots.Select(s => s.ItemInstance == null ? "" : s.ItemInstance.ID + "," + s.Quantity)));
            sb.AppendLine("owned=" + string.Join(";", PropertyT.Properties.Where(x => x != null && x.IsOwned).Select(x => x.PropertyCode)));
            // Furniture is saved only for grid items in the sweatshop, and only as property code,
            // grid index, item ID, origin and rotation. This differs from the game, whose save
            // keeps the placed items of every owned property.
            sb.AppendLine("furniture=" + string.Join(";", UnityEngine.Object.FindObjectsOfType<GridItem>()
                .Where(g => g.OwnerGrid != null && g.OwnerGrid.ParentProperty != null && g.OwnerGrid.ParentProperty.PropertyCode == "sweatshop" && g.ItemInstance != null)
                .Select(g => FormattableString.Invariant($"{g.OwnerGrid.ParentProperty.PropertyCode},{g.OwnerGrid.ParentProperty.Grids.IndexOf(g.OwnerGrid)},{g.ItemInstance.ID},{g.OriginCoordinate.x},{g.OriginCoordinate.y},{g._rotation}"))));
            StorageEntity storage = UnityEngine.Object.FindObjectsOfType<StorageEntity>().FirstOrDefault(x => x.StorageEntityName == "Small Storage Rack");
            // Only the quantity in the first slot of the first Small Storage Rack is saved, and
            // loading always refills it as ogkush. The game instead saves each storage's contents
            // with their item IDs.
            if (storage != null) sb.AppendLine("stored=" + storage.ItemSlots[0].Quantity.ToString(CultureInfo.InvariantCulture));
            var rv = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Property.RV>();
            if (rv != null) sb.AppendLine("rvdestroyed=" + rv.IsDestroyed);
            sb.AppendLine("employees=" + string.Join(";", UnityEngine.Object.FindObjectsOfType<Employee>().Where(e => !e.Fired).Select(e => e.GetSaveString())));
            if (VehicleManager.Instance != null)
                sb.AppendLine("vehicles=" + string.Join(";", VehicleManager.Instance.PlayerOwnedVehicles.Where(v => v != null)
                    .Select(v => FormattableString.Invariant($"{v.VehicleCode},{v.transform.position.x},{v.transform.position.y},{v.transform.position.z}"))));
            Quest quest = Quest.Quests.FirstOrDefault();
            if (quest != null && quest.Entries.Count > 0) sb.AppendLine("quest0=" + quest.Entries[0].State);
            File.WriteAllText(Path.Combine(folder, "Game.txt"), sb.ToString());
        }

        /// <summary>What a save holds; a missing file gives a new game's start.</summary>
        private sealed class SaveData
        {
            public Vector3 PlayerPosition = new Vector3(0f, 0f, 0f);
            public float Cash = 500f, Online = 2000f;
            public int Time = 700, Day;
            public bool Raining, RvDestroyed;
            public (string id, int qty)[] Slots = { ("ogkush", 5), ("plasticpot", 2), ("wallshelf", 1), ("cuke", 3) };
            public (string code, int grid, string id, float x, float y, int rot)[] Furniture = { ("sweatshop", 0, "smallstoragerack", 2f, 2f, 0) };
            public string[] Owned;
            public int StoredProduct = 10;
            public (string code, Vector3 pos)[] Vehicles = { ("shitbox", new Vector3(6f, 0f, -6f)) };
            public EQuestState QuestEntry0 = EQuestState.Active;
            public string[] Employees = { "Botanist|Sam|Botanist|sweatshop|emp01", "Handler|Alex|Handler|sweatshop|emp02", "Chemist|Jo|Chemist|sweatshop|emp03", "Cleaner|Kim|Cleaner|sweatshop|emp04" };

            private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

            public static SaveData Read(string folder)
            {
                var d = new SaveData();
                string file = Path.Combine(folder, "Game.txt");
                if (!File.Exists(file)) return d;
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq), v = line.Substring(eq + 1);
                    string[] parts = v.Split(',');
                    switch (key)
                    {
                        case "player": d.PlayerPosition = new Vector3(F(parts[0]), F(parts[1]), F(parts[2])); break;
                        case "money": d.Cash = F(parts[0]); d.Online = F(parts[1]); break;
                        case "time": d.Time = int.Parse(parts[0], CultureInfo.InvariantCulture); d.Day = int.Parse(parts[1], CultureInfo.InvariantCulture); break;
                        case "rain": d.Raining = bool.Parse(v); break;
                        case "rvdestroyed": d.RvDestroyed = bool.Parse(v); break;
                        case "stored": d.StoredProduct = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "quest0": d.QuestEntry0 = Enum.Parse<EQuestState>(v); break;
                        case "slots":
                            d.Slots = v.Split(';').Select(s => s.Length == 0 ? ("", 0) : (s.Split(',')[0], int.Parse(s.Split(',')[1], CultureInfo.InvariantCulture))).ToArray();
                            break;
                        case "employees": d.Employees = v.Length == 0 ? new string[0] : v.Split(';'); break;
                        case "furniture":
                            d.Furniture = v.Length == 0 ? new (string, int, string, float, float, int)[0] : v.Split(';').Select(s => s.Split(','))
                                .Select(a => (a[0], int.Parse(a[1], CultureInfo.InvariantCulture), a[2], F(a[3]), F(a[4]), int.Parse(a[5], CultureInfo.InvariantCulture))).ToArray();
                            break;
                        case "owned":
                            d.Owned = v.Length == 0 ? new string[0] : v.Split(';');
                            break;
                        case "vehicles":
                            d.Vehicles = v.Length == 0 ? new (string, Vector3)[0] : v.Split(';').Select(s => s.Split(',')).Select(a => (a[0], new Vector3(F(a[1]), F(a[2]), F(a[3])))).ToArray();
                            break;
                    }
                }
                return d;
            }
        }

        // ---- state ----
        public static string StateText()
        {
            var sb = new StringBuilder();
            sb.Append("[state] scene=").Append(SceneManager.GetActiveScene().name);
            LoadManager load = LoadManager.Instance;
            sb.Append(" loaded=").Append(load != null && load.IsGameLoaded);
            if (SaveManager.Instance != null) sb.Append(" saves=").Append(SaveManager.Instance.SaveCount);
            Player p = Player.Local;
            if (p == null) return sb.ToString();
            Vector3 pos = p.transform.position;
            sb.AppendLine().Append(FormattableString.Invariant($"[state] player=({pos.x:F2},{pos.y:F2},{pos.z:F2})"));
            PlayerMovement move = PlayerMovement.Instance;
            if (move != null) sb.Append(" canMove=").Append(move.CanMove).Append(" canJump=").Append(move.CanJump);
            PlayerCamera cam = PlayerCamera.Instance;
            if (cam != null)
            {
                Vector3 c = cam.transform.position;
                sb.Append(FormattableString.Invariant($" camera=({c.x:F2},{c.y:F2},{c.z:F2}) canLook={cam.CanLook} freecam={cam.FreeCamEnabled}"));
            }
            PunchController punch = p.GetComponent<PunchController>();
            if (punch != null) sb.Append(" punching=").Append(punch.PunchingEnabled);
            sb.Append(" wanted=").Append(p.CrimeData.CurrentPursuitLevel);
            if (p.CurrentVehicle != null) sb.Append(" vehicle=").Append(p.CurrentVehicle.VehicleCode);
            MoneyManager money = MoneyManager.Instance;
            if (money != null) sb.AppendLine().Append(FormattableString.Invariant($"[state] cash={money.cashBalance:F0} online={money.onlineBalance:F0}"));
            TimeManager time = TimeManager.Instance;
            if (time != null) sb.Append(FormattableString.Invariant($" time={time.CurrentTime:0000} day={time.ElapsedDays} timescale={Time.timeScale:0.##}"));
            if (WeatherManager.Instance != null) sb.Append(" raining=").Append(WeatherManager.Instance.IsRaining);
            PlayerInventory inv = PlayerInventory.Instance;
            if (inv != null)
                sb.AppendLine().Append("[state] hotbar=").Append(string.Join(" ", inv.hotbarSlots.Select((s, i) => (i + 1) + ":" + (s.ItemInstance == null ? "-" : s.ItemInstance.ID + "x" + s.Quantity))))
                  .Append(" equipped=").Append(inv.EquippedSlotIndex + 1).Append(" hotbarEnabled=").Append(inv.HotbarEnabled).Append(" equipping=").Append(inv.EquippingEnabled);
            sb.AppendLine().Append("[state] npcs=").Append(NPCManager.NPCRegistry.Count(n => n != null))
              .Append(" employees=").Append(UnityEngine.Object.FindObjectsOfType<Employee>().Length)
              .Append(" vehicles=").Append(VehicleManager.Instance != null ? VehicleManager.Instance.PlayerOwnedVehicles.Count(v => v != null) : 0)
              .Append(" buildables=").Append(UnityEngine.Object.FindObjectsOfType<BuildableItem>().Count(b => b.GetComponentInParent<BuildUpdate_Base>() == null));
            sb.AppendLine().Append("[state] properties=").Append(string.Join(",", PropertyT.Properties.Where(x => x != null).Select(x => x.PropertyCode + (x.IsOwned ? "(owned)" : ""))));
            var rv = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Property.RV>();
            if (rv != null) sb.Append(" rvDestroyed=").Append(rv.IsDestroyed);
            StorageMenu menu = StorageMenu.Instance;
            if (menu != null) sb.Append(" storageOpen=").Append(menu.IsOpen ? menu.OpenedStorageEntity.StorageEntityName : "none");
            Quest quest = Quest.Quests.FirstOrDefault(q => q != null);
            SpecialCustomerManager events = SpecialCustomerManager.Instance;
            if (events != null)
                sb.AppendLine().Append("[state] event=").Append(events.CurrentGroupData != null ? events.CurrentGroupData.GroupId + "(arrived, " + events._customerInstances.Count + " at camp)"
                    : events._currentData != null ? events._currentData.GroupId + "(" + events._currentData.Phase + ")" : "none");
            if (quest != null) sb.AppendLine().Append("[state] quest=").Append(quest.title).Append(':').Append(quest.QuestState)
                .Append(' ').Append(string.Join(",", quest.Entries.Select(e => e.Title + "=" + e.State)));
            sb.Append(WorldEditStateText());
            sb.Append(PropertiesStateText());
            return sb.ToString();
        }
    }
}
