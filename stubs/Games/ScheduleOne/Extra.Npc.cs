// Stand-in for the game's NPC economy (Il2CppScheduleOne.Economy customers and dealers, Il2CppScheduleOne.Quests
// contracts) and relationship connections: customers offer deals and request product, dealers work through a queue
// of contracts, each NPC knows the NPCs it is connected to. The small world: Kyle, Jessi and Dean know each other,
// Benji (the dealer) has two deals queued, Dean lies knocked out. Game command `npcs`: each NPC's state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using StandIn;
using UnityEngine;

namespace Il2CppScheduleOne.Quests
{
    /// <summary>A deal with a customer (its object named after its title): active until it is failed or expired.</summary>
    public partial class Contract : MonoBehaviour
    {
        public string title = "";
        public Customer Customer;
        public EQuestState State = EQuestState.Active;

        public void Fail(bool network = true) => State = EQuestState.Failed;
        public void Expire(bool network = true) => State = EQuestState.Expired;
    }
}

namespace Il2CppScheduleOne.Economy
{
    public partial class Customer
    {
        /// <summary>The deal this customer offered and the player has not answered yet.</summary>
        public Contract OfferedContract;
        public bool IsRequestingProduct { get; private set; }
        public bool PotentialCustomerPoIEnabled { get; private set; }

        /// <summary>Offers the player a deal now (unless one is already waiting).</summary>
        public void ForceDealOffer()
        {
            if (OfferedContract != null && OfferedContract.State == EQuestState.Active) return;
            string title = "Deal for " + (NPC != null ? NPC.FullName : name);
            OfferedContract = new GameObject(title).AddComponent<Contract>();
            OfferedContract.title = title;
            OfferedContract.Customer = this;
        }

        public void RequestProduct() => IsRequestingProduct = true;
        public void RejectProductRequestOffer() => IsRequestingProduct = false;
        public void SetPotentialCustomerPoIEnabled(bool enabled) => PotentialCustomerPoIEnabled = enabled;
    }

    public partial class Dealer
    {
        /// <summary>The deals this dealer has to attend, in order; the one being attended.</summary>
        public readonly List<Contract> ActiveContracts = new List<Contract>();
        public Contract currentContract;

        public void AddContract(Contract contract)
        {
            ActiveContracts.Add(contract);
            CheckAttendStart();
        }

        public void CustomerContractEnded(Contract contract)
        {
            ActiveContracts.Remove(contract);
            if (currentContract == contract) currentContract = null;
        }

        /// <summary>Drops deals that are no longer active.</summary>
        public void SortContracts() => ActiveContracts.RemoveAll(c => c == null || c.State != EQuestState.Active);

        public void CheckCurrentDealValidity()
        {
            if (currentContract != null && currentContract.State != EQuestState.Active) currentContract = null;
        }

        /// <summary>With no deal in hand the dealer starts on the next one in the queue.</summary>
        public void CheckAttendStart()
        {
            if (currentContract == null && ActiveContracts.Count > 0) currentContract = ActiveContracts[0];
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPCRelationData
    {
        /// <summary>The NPCs this one knows (the player meets them through it).</summary>
        public readonly List<NPC> Connections = new List<NPC>();

        /// <summary>The connections the player has not unlocked yet; dealers left out when asked.</summary>
        public List<NPC> GetLockedConnections(bool excludeDealers = false) =>
            Connections.Where(n => n != null && !n.RelationData.Unlocked && !(excludeDealers && n is Dealer)).ToList();
    }
}

namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        /// <summary>Connections between the customers, the dealer's queued deals and one NPC down.</summary>
        private static void BuildNpcEconomy()
        {
            NPC kyle = NPCManager.GetNPC("kyle_cooley"), jessi = NPCManager.GetNPC("jessi_waters"), dean = NPCManager.GetNPC("dean_webster");
            var benji = NPCManager.GetNPC("benji_coleman") as Dealer;
            if (kyle != null && jessi != null && dean != null)
            {
                kyle.RelationData.Connections.Add(jessi);
                kyle.RelationData.Connections.Add(dean);
                jessi.RelationData.Connections.Add(kyle);
                dean.RelationData.Connections.Add(kyle);
                dean.Health?.TakeDamage(NPCHealth.MaxHealth, false);
            }
            if (benji != null)
            {
                foreach (NPC npc in new[] { jessi, dean })
                {
                    if (npc == null) continue;
                    var contract = new GameObject("Deal for " + npc.FullName).AddComponent<Contract>();
                    contract.title = contract.name;
                    contract.Customer = npc.GetComponent<Customer>();
                    benji.AddContract(contract);
                }
            }
            HostRunner.Commands["npcs"] = _ => Console.WriteLine(NpcText());
        }

        /// <summary>The `npcs` command: position, relationship, health, what the NPC holds, customer and dealer state.</summary>
        public static string NpcText()
        {
            var sb = new StringBuilder();
            foreach (NPC npc in NPCManager.NPCRegistry.Where(n => n != null))
            {
                Vector3 p = npc.transform.position;
                sb.Append(FormattableString.Invariant($"[npc] {npc.ID} at ({p.x:F1},{p.y:F1},{p.z:F1}) rel={npc.RelationData.RelationDelta:F2} unlocked={npc.RelationData.Unlocked}"));
                if (npc.Health != null) sb.Append(" health=").Append(npc.Health.Health.ToString("F0", CultureInfo.InvariantCulture)).Append(npc.IsConscious ? "" : "(down)");
                if (npc.Movement != null && npc.Movement.Destination.HasValue)
                    sb.Append(FormattableString.Invariant($" walkingTo=({npc.Movement.Destination.Value.x:F1},{npc.Movement.Destination.Value.z:F1})"));
                if (npc.Avatar?.CurrentEquippable != null) sb.Append(" holding=").Append(npc.Avatar.CurrentEquippable.AssetPath);
                if (npc.VoiceOverEmitter != null && npc.VoiceOverEmitter.PlayCount > 0) sb.Append(" spoke=").Append(npc.VoiceOverEmitter.PlayCount);
                Il2CppScheduleOne.Combat.CombatBehaviour combat = npc.Behaviour?.CombatBehaviour;
                if (combat != null && combat.Active)
                    sb.Append(" fighting=").Append(combat.Target != null ? combat.Target.name : "-").Append(FormattableString.Invariant($" speed={combat.MovementSpeed:F1}"));
                if (npc.AnimationTriggers.Count > 0) sb.Append(" gestures=").Append(string.Join("/", npc.AnimationTriggers.OrderBy(t => t)));
                Customer customer = npc.GetComponent<Customer>();
                if (customer != null)
                {
                    sb.Append(FormattableString.Invariant($" addiction={customer.CurrentAddiction:F2} requesting={customer.IsRequestingProduct}"));
                    if (customer.OfferedContract != null) sb.Append(" offer=").Append(customer.OfferedContract.title);
                }
                if (npc is Dealer dealer)
                    sb.Append(" deals=").Append(string.Join(";", dealer.ActiveContracts.Select(c => c.title + (c == dealer.currentContract ? "*" : ""))));
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }
    }
}
