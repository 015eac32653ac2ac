// Stand-in for the game's world systems: Il2CppScheduleOne.Map (map position utility, map dimensions),
// .Quests (quests with entries and states), .Vehicles (the vehicle manager, land vehicles), .Money (money manager,
// ATMs), .GameTime (time of day), .Weather, .Variables, .Casino, .Building.Doors, .Properties/.Effects (product
// effects), .Cartel, .SpecialCustomers, .UI.Shop (shops).
using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    /// <summary>Converts world positions to map positions: the map covers MapDimensions metres around the origin.</summary>
    public partial class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public float MapDimensions = 400f;
        public Transform OriginPoint;

        /// <summary>Size in pixels of the map image, centred on the origin.</summary>
        public float MapImageSize = 512f;

        /// <summary>Map position in the map image's local space: pixels from its centre (x east, y north).</summary>
        public Vector2 GetMapPosition(Vector3 worldPosition)
        {
            Vector3 origin = OriginPoint != null ? OriginPoint.position : Vector3.zero;
            return new Vector2((worldPosition.x - origin.x) / MapDimensions * MapImageSize, (worldPosition.z - origin.z) / MapDimensions * MapImageSize);
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public partial class Quest : MonoBehaviour
    {
        public static readonly List<Quest> Quests = new List<Quest>();
        public string title = "";
        public EQuestState QuestState;
        public readonly List<QuestEntry> Entries = new List<QuestEntry>();
        public string Title => title;

        protected virtual void Awake() { if (!Quests.Contains(this)) Quests.Add(this); }
        protected virtual void OnDestroy() => Quests.Remove(this);

        public void SetQuestState(EQuestState state, bool network = true) => QuestState = state;
        public void Begin(bool network = true) => QuestState = EQuestState.Active;
        public void Complete(bool network = true) => QuestState = EQuestState.Completed;

        public QuestEntry AddEntry(string title, Transform poi)
        {
            var go = new GameObject(title);
            go.transform.SetParent(transform, false);
            QuestEntry entry = go.AddComponent<QuestEntry>();
            entry.Title = title; entry.ParentQuest = this; entry.PoILocation = poi;
            Entries.Add(entry);
            return entry;
        }
    }

    /// <summary>One step of a quest, with a point of interest.</summary>
    public partial class QuestEntry : MonoBehaviour
    {
        public string Title = "";
        public Quest ParentQuest;
        public Transform PoILocation;
        public EQuestState State;
        public void SetState(EQuestState state, bool network = true)
        {
            State = state;
            if (ParentQuest != null && state == EQuestState.Completed && ParentQuest.Entries.TrueForAll(e => e.State == EQuestState.Completed))
                ParentQuest.Complete();
        }
        public void Complete() => SetState(EQuestState.Completed);
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    /// <summary>A drivable vehicle (owned by the player or not).</summary>
    public partial class LandVehicle : NetworkBehaviour
    {
        public string VehicleCode = "";
        public string VehicleName = "";
        public bool IsPlayerOwned;
        public Guid GUID = Guid.NewGuid();
        public Color Color = Color.white;
        public Il2CppScheduleOne.PlayerScripts.Player Occupant;

        public void ApplyColor(Color color) => Color = color;
        public void ExitVehicle() => Occupant = null;
        public void DestroyVehicle()
        {
            VehicleManager.Instance?.AllVehicles.Remove(this);
            VehicleManager.Instance?.PlayerOwnedVehicles.Remove(this);
            Destroy(gameObject);
        }
    }

    /// <summary>Every vehicle in the world, the player's, and the prefabs to spawn new ones from.</summary>
    public partial class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public readonly List<LandVehicle> AllVehicles = new List<LandVehicle>();
        public readonly List<LandVehicle> PlayerOwnedVehicles = new List<LandVehicle>();
        public readonly List<LandVehicle> VehiclePrefabs = new List<LandVehicle>();

        public void SpawnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned) =>
            SpawnAndReturnVehicle(vehicleCode, position, rotation, playerOwned);

        public LandVehicle GetVehiclePrefab(string vehicleCode) => VehiclePrefabs.Find(v => string.Equals(v.VehicleCode, vehicleCode, StringComparison.OrdinalIgnoreCase));

        /// <summary>Spawns a vehicle of the code at the position; a player-owned one is added to the player's list.</summary>
        public LandVehicle SpawnAndReturnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned)
        {
            LandVehicle prefab = GetVehiclePrefab(vehicleCode);
            if (prefab == null) return null;
            LandVehicle vehicle = Instantiate(prefab, position, rotation);
            vehicle.name = prefab.name;
            vehicle.gameObject.SetActive(true);
            vehicle.IsPlayerOwned = playerOwned;
            vehicle.GUID = Guid.NewGuid();
            AllVehicles.Add(vehicle);
            if (playerOwned) PlayerOwnedVehicles.Add(vehicle);
            return vehicle;
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>The player's cash and online balance.</summary>
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;
        public float LifetimeEarnings;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance = Mathf.Max(0f, cashBalance + change);

        public void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
        {
            float amount = unitAmount * quantity;
            onlineBalance += amount;
            if (amount > 0f) LifetimeEarnings += amount;
        }
    }

    /// <summary>An ATM: moves cash into the online balance, up to a weekly deposit limit.</summary>
    public partial class ATM : NetworkBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public void RegenerateGUID() => GUID = Guid.NewGuid();
        public const float WEEKLY_DEPOSIT_LIMIT = 10000f;
        public static float WeeklyDepositSum;

        public bool Deposit(float amount)
        {
            MoneyManager money = MoneyManager.Instance;
            if (money == null || amount <= 0f || amount > money.cashBalance || WeeklyDepositSum + amount > WEEKLY_DEPOSIT_LIMIT) return false;
            money.ChangeCashBalance(-amount);
            money.CreateOnlineTransaction("ATM Deposit", amount, 1f, string.Empty);
            WeeklyDepositSum += amount;
            return true;
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>The time of day (hhmm, one game minute per real second), the day, and sleeping.</summary>
    public partial class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 700;
        public int ElapsedDays;
        public float TimeProgressionMultiplier = 1f;
        public bool TimeFrozen;
        public bool IsSleeping { get; private set; }
        private float _minuteProgress;

        public void SetTime(int hhmm, bool local = false)
        {
            int h = Mathf.Clamp(hhmm / 100, 0, 23), m = Mathf.Clamp(hhmm % 100, 0, 59);
            CurrentTime = h * 100 + m;
        }

        public void SetTimeSpeedMultiplier(float multiplier) => TimeProgressionMultiplier = multiplier;

        /// <summary>Sleeping skips to 7:00 the next day.</summary>
        public void StartSleep()
        {
            IsSleeping = true;
            ElapsedDays++;
            CurrentTime = 700;
            IsSleeping = false;
        }

        private void Update()
        {
            if (TimeFrozen) return;
            _minuteProgress += Time.deltaTime * TimeProgressionMultiplier;
            while (_minuteProgress >= 1f)
            {
                _minuteProgress -= 1f;
                int h = CurrentTime / 100, m = CurrentTime % 100 + 1;
                if (m >= 60) { m = 0; h++; }
                if (h >= 24) { h = 0; ElapsedDays++; }
                CurrentTime = h * 100 + m;
            }
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    /// <summary>Whether it rains.</summary>
    public partial class WeatherManager : NetworkSingleton<WeatherManager>
    {
        public bool IsRaining;
        public void SetRain(bool raining) => IsRaining = raining;
    }
}

namespace Il2CppScheduleOne.Variables
{
    /// <summary>The save's named variables.</summary>
    public partial class VariableDatabase : Singleton<VariableDatabase>
    {
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetVariableValue(string variableName, string value, bool network = true) => Variables[variableName] = value;
        public string GetValue(string variableName) => Variables.TryGetValue(variableName, out string v) ? v : null;
    }
}

namespace Il2CppScheduleOne.Casino
{
    public partial class BlackjackGameController : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Building.Doors
{
    /// <summary>A property's door: open or closed, locked to non-owners.</summary>
    public enum EDoorSide { Interior, Exterior }

    /// <summary>A property's door: open or closed (from a side), unlocked or not.</summary>
    public partial class PropertyDoorController : MonoBehaviour
    {
        public bool IsOpen;
        public bool IsUnlocked;
        public EDoorSide lastOpenSide = EDoorSide.Exterior;
        public void SetIsOpen(bool open, EDoorSide openSide)
        {
            IsOpen = open;
            if (open) lastOpenSide = openSide;
        }
    }
}

namespace Il2CppScheduleOne.Effects
{
    /// <summary>A product effect (a property of a drug).</summary>
    public partial class Effect : ScriptableObject
    {
        public string Name = "";
        public string ID = "";
        public float Addictiveness;
        public float ValueMultiplier = 1f;
    }
}

namespace Il2CppScheduleOne.Properties
{
    /// <summary>Every product effect of the game.</summary>
    public partial class PropertyUtility : Singleton<PropertyUtility>
    {
        public readonly List<Il2CppScheduleOne.Effects.Effect> AllProperties = new List<Il2CppScheduleOne.Effects.Effect>();
    }
}

namespace Il2CppScheduleOne.Cartel
{
    public partial class Cartel : NetworkSingleton<Cartel> { }
    public partial class GoonPool : MonoBehaviour { }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    public partial class SpecialCustomerManager : NetworkSingleton<SpecialCustomerManager> { }

}

namespace Il2CppScheduleOne.UI.Shop
{
    /// <summary>A shop: its name and where it stands.</summary>
    public partial class ShopInterface : MonoBehaviour
    {
        public static readonly List<ShopInterface> AllShops = new List<ShopInterface>();
        public string ShopName = "";
        public string ShopCode = "";
        protected virtual void Awake() { if (!AllShops.Contains(this)) AllShops.Add(this); }
        protected virtual void OnDestroy() => AllShops.Remove(this);
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The multiplayer lobby: whether the game is in one, whether this player hosts it, and its shared data.</summary>
    public partial class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby;
        public bool IsHost;
        private readonly Dictionary<string, string> _data = new Dictionary<string, string>();
        public string GetLobbyData(string key) => _data.TryGetValue(key, out string v) ? v : string.Empty;
        public void SetLobbyData(string key, string value) => _data[key] = value ?? string.Empty;
    }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    /// <summary>A group of special customers that arrives together as an event.</summary>
    public partial class SpecialCustomerGroup : ScriptableObject
    {
        public string GroupId = "";
        public string GroupName = "";
        public string GroupDescription = "";
        public readonly List<Il2CppScheduleOne.NPCs.NPC> Members = new List<Il2CppScheduleOne.NPCs.NPC>();
    }

    public enum ESpecialCustomerPhase { Inactive, WaitingForArrival, Arrived, Leaving }

    /// <summary>The state of the queued group: which one, its phase, and the days left in that phase.</summary>
    public partial class SpecialCustomerData : Il2CppSystem.Object
    {
        public string GroupId = "";
        public ESpecialCustomerPhase Phase;
        public int DaysLeftInPhase;
    }

    /// <summary>
    /// Special-customer events: a group is queued, waits some days, then arrives (its members walk to a camp near
    /// town, the first one leading) and stays until removed, when they go home and the camp is taken down.
    /// </summary>
    public partial class SpecialCustomerManager
    {
        public const int DaysUntilArrival = 2;
        public static readonly Vector3 CampPosition = new Vector3(20f, 0f, 20f);
        public readonly List<SpecialCustomerGroup> SpecialCustomerGroups = new List<SpecialCustomerGroup>();
        public bool _debugMode;
        public SpecialCustomerData _currentData;
        public SpecialCustomerGroup CurrentGroupData { get; private set; }
        public GameObject _currentCamp;
        public Il2CppScheduleOne.NPCs.NPC _leaderInstance;
        public readonly List<Il2CppScheduleOne.NPCs.NPC> _customerInstances = new List<Il2CppScheduleOne.NPCs.NPC>();
        private readonly Dictionary<Il2CppScheduleOne.NPCs.NPC, Vector3> _homes = new Dictionary<Il2CppScheduleOne.NPCs.NPC, Vector3>();

        /// <summary>Queues the group with this id (nothing happens for an unknown id).</summary>
        public void QueueCustomerGroup(string groupId)
        {
            SpecialCustomerGroup group = SpecialCustomerGroups.Find(g => string.Equals(g.GroupId, groupId, StringComparison.OrdinalIgnoreCase));
            if (group == null) return;
            _currentData = new SpecialCustomerData { GroupId = group.GroupId, Phase = ESpecialCustomerPhase.WaitingForArrival, DaysLeftInPhase = DaysUntilArrival };
        }

        /// <summary>Days pass for the queued group: when its wait is over it arrives.</summary>
        public void UpdatePhase(int daysPassed)
        {
            if (_currentData == null || _currentData.Phase != ESpecialCustomerPhase.WaitingForArrival) return;
            _currentData.DaysLeftInPhase -= daysPassed;
            if (_currentData.DaysLeftInPhase > 0) return;
            SpecialCustomerGroup group = SpecialCustomerGroups.Find(g => g.GroupId == _currentData.GroupId);
            if (group == null) return;
            _currentData.Phase = ESpecialCustomerPhase.Arrived;
            _currentData.DaysLeftInPhase = 3;
            CurrentGroupData = group;
            _currentCamp = new GameObject(group.GroupName + " Camp");
            _currentCamp.transform.position = CampPosition;
            for (int i = 0; i < group.Members.Count; i++)
            {
                Il2CppScheduleOne.NPCs.NPC member = group.Members[i];
                if (member == null) continue;
                _homes[member] = member.transform.position;
                member.Movement?.Warp(CampPosition + new Vector3(i * 1.5f, 0f, 2f), Quaternion.identity);
                _customerInstances.Add(member);
            }
            _leaderInstance = _customerInstances.Count > 0 ? _customerInstances[0] : null;
        }

        /// <summary>Ends the current event: the members go home and the camp is taken down.</summary>
        public void RemoveCustomerGroup()
        {
            foreach (Il2CppScheduleOne.NPCs.NPC member in _customerInstances)
                if (member != null && _homes.TryGetValue(member, out Vector3 home)) member.Movement?.Warp(home, Quaternion.identity);
            _customerInstances.Clear();
            _homes.Clear();
            _leaderInstance = null;
            if (_currentCamp != null) Destroy(_currentCamp);
            _currentCamp = null;
            CurrentGroupData = null;
            _currentData = null;
        }
    }
}
