// Stand-in for Il2CppScheduleOne.NPCs, .Economy and .Dialogue: NPCs, their behaviours, customers and dealers.
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC : NetworkBehaviour { }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public partial class Behaviour : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Economy
{
    public partial class Customer : NetworkBehaviour { }
    public partial class Dealer : Il2CppScheduleOne.NPCs.NPC { }
}

namespace Il2CppScheduleOne.Dialogue
{
    public partial class DialogueController : MonoBehaviour { }
}
