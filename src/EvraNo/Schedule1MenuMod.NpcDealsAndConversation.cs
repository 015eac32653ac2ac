/*
 * Handles NPC actions started from the menu: skipping a dealer's current deal, forcing a customer
 * to offer a deal, re-issuing dealer deals after a save loads, making an NPC hold a phone for ten
 * seconds, and helpers that stage a conversation between two NPCs. Game objects are found with
 * FindObjectsOfType, and their members are reached through the TryGetMember, TrySetMember and
 * TryInvoke helpers. Nearly every access sits in its own try/catch, so a missing or throwing
 * member falls through to the next fallback instead of aborting the action. The reload refresh is
 * a small state machine in the dealerReloadDealRefresh fields, advanced by repeated calls to
 * UpdateDealerDealRefreshOnLoad. Phone use is queued in pendingNpcPhoneUses and advanced by
 * ProcessPendingNpcPhoneUses, while the active conversation lives in pendingNpcConversation until
 * EndPendingNpcConversation tears it down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.AvatarFramework.Customization;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.ExportTool;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Money.UI;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Movement;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.UI;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.NetworkDataStructs;
using Il2CppScheduleOne.Responders;
using Il2CppScheduleOne.Responders.PoliceDepartment;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Internal.Gradients;
using Il2CppScheduleOne.Internal.AudioDebugging;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Money.Casino;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Banking;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Karma;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Persistence.Datas;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour;
using AvatarEquippable = Il2CppScheduleOne.AvatarFramework.Equipping.AvatarEquippable;
using LayerMask = UnityEngine.LayerMask;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Ray = UnityEngine.Ray;
using RaycastHit = UnityEngine.RaycastHit;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Resolves the selected menu entry to a Dealer and then to that dealer's current contract,
        /// and hands both to SkipDealerCurrentDealCore with status updates turned on. Each failed
        /// step leaves a message in status and changes nothing in the game.
        /// </summary>
        private void SkipSelectedDealerCurrentDeal()
        {
            NpcEntry? selectedNpcEntry = GetSelectedNpcEntry();
            Dealer dealer = ResolveDealerFromNpcEntry(selectedNpcEntry);
            // Both checks are needed because nothing may be selected, or the selection may be an
            // NPC that has no Dealer.
            if (!selectedNpcEntry.HasValue || dealer == null)
            {
                status = "Skip Current Deal is only available for dealer NPCs.";
                return;
            }

            object contract = ResolveDealerDealContract(dealer);
            if (contract == null)
            {
                status = "Dealer has no current deal to skip: " + selectedNpcEntry.Value.Name;
                return;
            }

            SkipDealerCurrentDealCore(dealer, contract, selectedNpcEntry.Value.Name, true);
        }

        /// <summary>
        /// Scans every Customer, inactive ones included because of FindObjectsOfType(true), and
        /// returns the first that matches the selection. A match is the same reference, the same
        /// GameObject, or a Customer whose NPC member is the selected object. Returns null when
        /// nothing matches, and each call costs one pass over all customers.
        /// </summary>
        private Customer ResolveSelectedCustomer(NpcEntry selected)
        {
            Customer[] customers = (Customer[])UnityEngine.Object.FindObjectsOfType<Customer>(true);
            for (int i = 0; i < customers.Length; i++)
            {
                Customer candidate = customers[i];
                if (candidate == null)
                {
                    continue;
                }

                // The cast to object forces a plain reference comparison instead of Unity's
                // overloaded == operator.
                if ((object)candidate == selected.Npc)
                {
                    return candidate;
                }

                // This covers a selection that stored the NPC component instead of the Customer. A
                // throw from a destroyed object is swallowed so the scan moves on to the next
                // candidate.
                try
                {
                    Component component = selected.Npc as Component;
                    if (component != null && ((UnityEngine.Component)candidate).gameObject == component.gameObject)
                    {
                        return candidate;
                    }
                }
                catch
                {
                }

                // Last resort: read the Customer's NPC member through reflection and compare it by
                // reference with the selected object.
                object npc;
                if (TryGetMember(candidate, "NPC", out npc) && npc != null && npc == selected.Npc)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries three assembly-qualified names in a fixed order and returns the first one
        /// Type.GetType resolves. With throwOnError false an unknown name yields null, and the
        /// surrounding try/catch also absorbs load exceptions, so the method returns null when none
        /// of the three resolve.
        /// </summary>
        private Type GetRuntimeUnityUiImageType()
        {
            try
            {
                Type type = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI", throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }
            catch
            {
            }

            try
            {
                Type type2 = Type.GetType("UnityEngine.UI.Image, UnityEngine.UIModule", throwOnError: false);
                if (type2 != null)
                {
                    return type2;
                }
            }
            catch
            {
            }

            try
            {
                Type type3 = Type.GetType("Il2CppUnityEngine.UI.Image, UnityEngine.UIModule", throwOnError: false);
                if (type3 != null)
                {
                    return type3;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the component unchanged when it already is a targetType. Otherwise it builds a
        /// targetType wrapper through that type's IntPtr constructor, passing the component's
        /// native Pointer, which is the Il2CppInterop wrapper pattern. Returns null when an input
        /// is null, the pointer is zero, no such constructor exists, or any step throws.
        /// </summary>
        private object WrapIl2CppComponentAsType(Component component, Type targetType)
        {
            if (component == null || targetType == null)
            {
                return null;
            }

            try
            {
                if (targetType.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            catch
            {
            }

            try
            {
                Il2CppObjectBase il2cppObject = component;
                if (il2cppObject == null || il2cppObject.Pointer == IntPtr.Zero)
                {
                    return null;
                }

                ConstructorInfo ctor = targetType.GetConstructor(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { typeof(IntPtr) },
                    null);
                if (ctor != null)
                {
                    return ctor.Invoke(new object[] { il2cppObject.Pointer });
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Raises the customer's cooldown timers and then asks it for a deal, trying ForceDealOffer
        /// first and RequestProduct second. The result is whatever TryInvokeZeroArg reports for the
        /// call that ran. Status is written only when updateStatus is true, which lets the reload
        /// refresh call this silently.
        /// </summary>
        private bool RequestDealFromCustomer(Customer customer, string customerName, bool updateStatus)
        {
            if (customer == null)
            {
                return false;
            }

            try
            {
                // Each timer is set through both its property name and its backing-field name, so
                // whichever member the type exposes receives 999 before the
                // offer is forced.
                TrySetMember(customer, "TimeSinceLastDealOffered", 999);
                TrySetMember(customer, "<TimeSinceLastDealOffered>k__BackingField", 999);
                TrySetMember(customer, "TimeSinceLastDealCompleted", 999);
                TrySetMember(customer, "<TimeSinceLastDealCompleted>k__BackingField", 999);
                TrySetMember(customer, "TimeSincePlayerApproached", 999);
                TrySetMember(customer, "<TimeSincePlayerApproached>k__BackingField", 999);

                // RequestProduct is tried only when ForceDealOffer could not be invoked, so at
                // most one of the two is called on a successful path.
                bool ok = TryInvokeZeroArg(customer, "ForceDealOffer");
                if (!ok)
                {
                    ok = TryInvokeZeroArg(customer, "RequestProduct");
                }

                if (updateStatus)
                {
                    status = ok
                        ? "Requested deal from: " + customerName
                        : "Deal request method unavailable: " + customerName;
                }
                return ok;
            }
            catch (Exception ex)
            {
                // Even when status is not written, a thrown exception still makes the method
                // return false, so callers can count it as a failed request.
                if (updateStatus)
                {
                    status = "Request Deal error: " + ex.Message;
                }
                return false;
            }
        }

        /// <summary>
        /// Menu entry point for Request Deal. It rejects a missing selection and any NPC that has
        /// no Customer before calling the shared request method with status on.
        /// </summary>
        private void RequestDealFromSelectedNpc()
        {
            NpcEntry? selectedNpcEntry = GetSelectedNpcEntry();
            if (!selectedNpcEntry.HasValue)
            {
                status = "NPC: select an NPC first.";
                return;
            }

            Customer customer = ResolveSelectedCustomer(selectedNpcEntry.Value);
            if (customer == null)
            {
                status = "Request Deal is only available for customer NPCs.";
                return;
            }

            RequestDealFromCustomer(customer, selectedNpcEntry.Value.Name, true);
        }

        /// <summary>
        /// Builds the dealer label used in status and refresh records: FullName first, then the
        /// GameObject name, then the literal "Dealer". Each source sits in its own try so a throw
        /// falls through to the next one.
        /// </summary>
        private string GetDealerReloadName(Dealer dealer)
        {
            if (dealer == null)
            {
                return "Dealer";
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(dealer.FullName))
                {
                    return dealer.FullName;
                }
            }
            catch
            {
            }

            try
            {
                if (((UnityEngine.Component)dealer).gameObject != null && !string.IsNullOrWhiteSpace(dealer.gameObject.name))
                {
                    return dealer.gameObject.name;
                }
            }
            catch
            {
            }

            return "Dealer";
        }

        /// <summary>
        /// Builds the customer label used for later re-lookup. The NPC's GameObject name is
        /// preferred over its FullName, the reverse of the dealer order, and the Customer's own
        /// GameObject name comes next. FindReloadCustomer also compares FullName separately, so a
        /// stored label from either source can still match.
        /// </summary>
        private string GetCustomerReloadName(Customer customer)
        {
            if (customer == null)
            {
                return "Customer";
            }

            try
            {
                if (customer.NPC != null)
                {
                    if (((UnityEngine.Component)customer.NPC).gameObject != null && !string.IsNullOrWhiteSpace(customer.NPC.gameObject.name))
                    {
                        return customer.NPC.gameObject.name;
                    }
                    if (!string.IsNullOrWhiteSpace(customer.NPC.FullName))
                    {
                        return customer.NPC.FullName;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (((UnityEngine.Component)customer).gameObject != null && !string.IsNullOrWhiteSpace(customer.gameObject.name))
                {
                    return customer.gameObject.name;
                }
            }
            catch
            {
            }

            return "Customer";
        }

        /// <summary>
        /// Returns the NPC's ID, or an empty string when there is none. An empty ID makes
        /// FindReloadCustomer fall back to name matching.
        /// </summary>
        private string GetCustomerReloadId(Customer customer)
        {
            if (customer == null)
            {
                return "";
            }

            try
            {
                if (customer.NPC != null && !string.IsNullOrWhiteSpace(customer.NPC.ID))
                {
                    return customer.NPC.ID;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Finds a display name for a contract: the Unity object name first, then the members
        /// title, Title and name in that order. The first non-null member wins. Callers test the
        /// result for the "Deal for " prefix, and an empty string means no name was found.
        /// </summary>
        private string GetContractReloadName(object contract)
        {
            if (contract == null)
            {
                return "";
            }

            try
            {
                UnityEngine.Object unityObject = contract as UnityEngine.Object;
                if (unityObject != null && !string.IsNullOrWhiteSpace(unityObject.name))
                {
                    return unityObject.name;
                }
            }
            catch
            {
            }

            object value;
            value = null;
            if (TryGetMember(contract, "title", out value) && value != null)
            {
                return value.ToString();
            }
            if (TryGetMember(contract, "Title", out value) && value != null)
            {
                return value.ToString();
            }
            if (TryGetMember(contract, "name", out value) && value != null)
            {
                return value.ToString();
            }

            return "";
        }

        /// <summary>
        /// Linear scan of all customers, compared case-insensitively. For each customer the ID is
        /// checked first, then the reload name and FullName. The first customer in scan order that
        /// matches either way is returned, so a name match on an earlier customer wins over an ID
        /// match on a later one. A blank id and a blank name give null.
        /// </summary>
        private Customer FindReloadCustomer(string id, string name)
        {
            Customer[] customers = (Customer[])UnityEngine.Object.FindObjectsOfType<Customer>(true);
            for (int i = 0; i < customers.Length; i++)
            {
                Customer customer = customers[i];
                if (customer == null)
                {
                    continue;
                }

                string customerId = GetCustomerReloadId(customer);
                if (!string.IsNullOrWhiteSpace(id) && string.Equals(customerId, id, StringComparison.OrdinalIgnoreCase))
                {
                    return customer;
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    string customerName = GetCustomerReloadName(customer);
                    if (string.Equals(customerName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return customer;
                    }
                    try
                    {
                        if (customer.NPC != null && string.Equals(customer.NPC.FullName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return customer;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the customer a contract belongs to through three strategies in turn: a typed
        /// Customer member, a Customer component on the member's GameObject, and finally parsing
        /// the contract name.
        /// </summary>
        private Customer ResolveContractReloadCustomer(object contract)
        {
            if (contract == null)
            {
                return null;
            }

            object customerValue = null;
            // The backing field is read only when the Customer property is missing or null.
            if (!TryGetMember(contract, "Customer", out customerValue) || customerValue == null)
            {
                TryGetMember(contract, "_Customer_k__BackingField", out customerValue);
            }

            try
            {
                Customer typedCustomer = customerValue as Customer;
                if (typedCustomer != null)
                {
                    return typedCustomer;
                }
            }
            catch
            {
            }

            // This handles a Customer member that holds some other component, such as the NPC, by
            // looking up the Customer on the same GameObject.
            try
            {
                Component component = customerValue as Component;
                if (component != null && component.gameObject != null)
                {
                    Customer fromObject = component.gameObject.GetComponent<Customer>();
                    if (fromObject != null)
                    {
                        return fromObject;
                    }
                }
            }
            catch
            {
            }

            // "Deal for ".Length is 9, so a contract named "Deal for  Bob " gives the trimmed name
            // "Bob", which is then matched by name alone.
            string contractName = GetContractReloadName(contract);
            if (contractName.StartsWith("Deal for ", StringComparison.OrdinalIgnoreCase))
            {
                string customerName = contractName.Substring("Deal for ".Length).Trim();
                return FindReloadCustomer("", customerName);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds dealerReloadDealRefreshes from scratch. A dealer is kept only when its current
        /// contract is named "Deal for ..." and its customer resolves. Dealers are deduplicated by
        /// instance ID, and the array index is used as the key when GetInstanceID throws.
        /// </summary>
        private void ScanDealerDealsForReloadRefresh()
        {
            dealerReloadDealRefreshes.Clear();
            Dealer[] dealers = (Dealer[])UnityEngine.Object.FindObjectsOfType<Dealer>(true);
            HashSet<int> seenInstanceIds = new HashSet<int>();
            for (int i = 0; i < dealers.Length; i++)
            {
                Dealer dealer = dealers[i];
                if (dealer == null)
                {
                    continue;
                }

                int key;
                try
                {
                    key = ((UnityEngine.Object)dealer).GetInstanceID();
                }
                catch
                {
                    key = i;
                }
                if (!seenInstanceIds.Add(key))
                {
                    continue;
                }

                object contract = ResolveDealerDealContract(dealer);
                if (contract == null)
                {
                    continue;
                }

                string contractName = GetContractReloadName(contract);
                if (string.IsNullOrWhiteSpace(contractName) || !contractName.StartsWith("Deal for ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Customer customer = ResolveContractReloadCustomer(contract);
                if (customer == null)
                {
                    continue;
                }

                // Names and the ID are captured now so that phase 2 can find the customer again by
                // ID or name if the stored Customer reference has become null by then.
                dealerReloadDealRefreshes.Add(new DealerReloadDealRefresh
                {
                    Dealer = dealer,
                    Customer = customer,
                    DealerName = GetDealerReloadName(dealer),
                    CustomerName = GetCustomerReloadName(customer),
                    CustomerId = GetCustomerReloadId(customer),
                    Contract = contract
                });
            }
        }

        /// <summary>
        /// Returns the refresh to idle (phase 0). Clearing the save path makes the next loaded save
        /// count as new, so the refresh starts again at phase 1.
        /// </summary>
        private void ResetDealerDealRefreshOnLoad()
        {
            dealerReloadDealRefreshes.Clear();
            dealerReloadDealRefreshSavePath = "";
            dealerReloadDealRefreshPhase = 0;
            dealerReloadDealRefreshAt = 0f;
        }

        /// <summary>
        /// Refresh state machine. Phase 0 is idle, phase 1 waits and then scans and skips deals,
        /// phase 2 waits and then requests new deals, and phase 3 means this save is done. Phase 1
        /// starts only when LoadedGameFolderPath differs from the remembered path, so each newly
        /// loaded save triggers the refresh once, and the same path triggers it again only after a
        /// reset.
        /// </summary>
        private void UpdateDealerDealRefreshOnLoad(bool gameplayWorldReady)
        {
            LoadManager loadManager = GetFurnitureLoadManager();
            // When the world is ready but no LoadManager is found, the state is left untouched
            // rather than reset.
            if (!gameplayWorldReady || loadManager == null)
            {
                if (!gameplayWorldReady)
                {
                    ResetDealerDealRefreshOnLoad();
                }
                return;
            }

            bool isGameLoaded;
            string savePath;
            try
            {
                isGameLoaded = loadManager.IsGameLoaded;
                savePath = loadManager.LoadedGameFolderPath;
            }
            catch
            {
                // A throw while reading the load state keeps all refresh state as it is, so the
                // next call simply tries again.
                return;
            }

            if (!isGameLoaded || string.IsNullOrWhiteSpace(savePath))
            {
                ResetDealerDealRefreshOnLoad();
                return;
            }

            // realtimeSinceStartup does not follow Time.timeScale, so pausing the game does not
            // stretch these delays.
            float now = Time.realtimeSinceStartup;
            // Example: a new save path seen at now=100 schedules phase 1 for 102.5. The first call
            // at or after 102.5 scans and skips, then schedules phase 2 for 1.25 s after that
            // call.
            if (!string.Equals(dealerReloadDealRefreshSavePath, savePath, StringComparison.OrdinalIgnoreCase))
            {
                dealerReloadDealRefreshes.Clear();
                dealerReloadDealRefreshSavePath = savePath;
                dealerReloadDealRefreshPhase = 1;
                dealerReloadDealRefreshAt = now + 2.5f;
                return;
            }

            // Phase 0 means idle and phase 3 means already finished for this save path. Either way
            // there is nothing to do until the path changes.
            if (dealerReloadDealRefreshPhase == 0 || dealerReloadDealRefreshPhase >= 3)
            {
                return;
            }

            if (dealerReloadDealRefreshPhase == 1)
            {
                if (now < dealerReloadDealRefreshAt)
                {
                    return;
                }

                ScanDealerDealsForReloadRefresh();
                // With no matching deals the machine jumps straight to phase 3 and leaves status
                // unchanged.
                if (dealerReloadDealRefreshes.Count == 0)
                {
                    dealerReloadDealRefreshPhase = 3;
                    return;
                }

                for (int i = 0; i < dealerReloadDealRefreshes.Count; i++)
                {
                    DealerReloadDealRefresh refreshItem = dealerReloadDealRefreshes[i];
                    if (refreshItem == null || refreshItem.Dealer == null || refreshItem.Contract == null)
                    {
                        continue;
                    }

                    // Each captured deal is skipped with status off. The record stays in the list
                    // so that phase 2 can request a new deal from the same customer.
                    SkipDealerCurrentDealCore(refreshItem.Dealer, refreshItem.Contract, refreshItem.DealerName, false);
                }

                dealerReloadDealRefreshPhase = 2;
                // The phase 2 deadline is measured from the time of this scan, not from the
                // original load.
                dealerReloadDealRefreshAt = now + 1.25f;
                return;
            }

            if (dealerReloadDealRefreshPhase == 2)
            {
                if (now < dealerReloadDealRefreshAt)
                {
                    return;
                }

                int requested = 0;
                for (int i = 0; i < dealerReloadDealRefreshes.Count; i++)
                {
                    DealerReloadDealRefresh refreshItem = dealerReloadDealRefreshes[i];
                    if (refreshItem == null)
                    {
                        continue;
                    }

                    // The stored reference is used first. Only when it has become null is the
                    // customer looked up again by the ID and name captured during the scan.
                    Customer customer = refreshItem.Customer;
                    if (customer == null)
                    {
                        customer = FindReloadCustomer(refreshItem.CustomerId, refreshItem.CustomerName);
                    }
                    if (customer == null)
                    {
                        continue;
                    }

                    if (RequestDealFromCustomer(customer, refreshItem.CustomerName, false))
                    {
                        requested++;
                    }
                }

                // The count is read before Clear, so the status reports, for example, "2/3" when
                // two of three recorded customers had a request method invoked.
                int sourceCount = dealerReloadDealRefreshes.Count;
                dealerReloadDealRefreshPhase = 3;
                dealerReloadDealRefreshes.Clear();
                status = "Reload dealer deals refreshed: " + requested + "/" + sourceCount;
            }
        }

        /// <summary>
        /// Returns the first non-blank string among five candidate path members, tried in order, or
        /// an empty string. The phone and smoke checks below rely on this value.
        /// </summary>
        private string GetNpcEquippablePath(object equippable)
        {
            if (equippable == null)
            {
                return "";
            }

            object value;
            string[] paths = new[] { "AssetPath", "_AssetPath_k__BackingField", "assetPath", "Path", "path" };
            for (int i = 0; i < paths.Length; i++)
            {
                if (TryGetMember(equippable, paths[i], out value) && value != null)
                {
                    string text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// True when either the equippable's object name or its asset path contains
        /// "Phone_Lowered", compared case-insensitively. The name check is wrapped separately so
        /// that a throw there still lets the path check run.
        /// </summary>
        private bool IsNpcPhoneLowered(object equippable)
        {
            if (equippable == null)
            {
                return false;
            }

            try
            {
                UnityEngine.Object unityObject = equippable as UnityEngine.Object;
                if (unityObject != null)
                {
                    string name = unityObject.name ?? "";
                    if (name.IndexOf("Phone_Lowered", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            string path = GetNpcEquippablePath(equippable);
            return path.IndexOf("Phone_Lowered", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Joins the asset path and the object name, lowercases them, and looks for any smoking
        /// keyword as a substring. For example, "Avatar/Equippables/Joint" becomes
        /// "avatar/equippables/joint", which contains "joint", so the result is true. Substring
        /// matching also hits longer words such as "cigarette".
        /// </summary>
        private bool IsNpcSmokeEquippable(object equippable)
        {
            if (equippable == null)
            {
                return false;
            }

            string value = GetNpcEquippablePath(equippable) ?? "";
            try
            {
                UnityEngine.Object unityObject = equippable as UnityEngine.Object;
                if (unityObject != null)
                {
                    value += " " + unityObject.name;
                }
            }
            catch
            {
            }

            value = value.ToLowerInvariant();
            return value.Contains("cig") ||
                   value.Contains("joint") ||
                   value.Contains("blunt") ||
                   value.Contains("pipe") ||
                   value.Contains("smoke") ||
                   value.Contains("shroom");
        }

        /// <summary>
        /// Same keyword test for a bare path string, used where only a stored path is available.
        /// Its keyword list has to be kept in step with IsNpcSmokeEquippable.
        /// </summary>
        private bool IsNpcSmokeEquippablePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string value = path.ToLowerInvariant();
            return value.Contains("cig") ||
                   value.Contains("joint") ||
                   value.Contains("blunt") ||
                   value.Contains("pipe") ||
                   value.Contains("smoke") ||
                   value.Contains("shroom");
        }

        /// <summary>
        /// Clears a smoking item that shows up after the phone is put away. Only a smoke-type
        /// current equippable is unequipped, but the "Smoking" animator bool is cleared on every
        /// call, even when nothing was held. ProcessPendingNpcPhoneUses calls this repeatedly
        /// during the cleanup window.
        /// </summary>
        private void ClearNpcPostPhoneSmoke(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null || npc.Avatar == null)
            {
                return;
            }

            try
            {
                object current = npc.Avatar.CurrentEquippable;
                if (IsNpcSmokeEquippable(current))
                {
                    TryInvokeZeroArg(current, "Unequip");
                    try
                    {
                        npc.UnequipAll();
                    }
                    catch
                    {
                    }

                    // The equippable is read again so that a smoke item still current after
                    // Unequip and UnequipAll gets one more Unequip.
                    object after = null;
                    try
                    {
                        after = npc.Avatar.CurrentEquippable;
                    }
                    catch
                    {
                    }
                    if (IsNpcSmokeEquippable(after))
                    {
                        TryInvokeZeroArg(after, "Unequip");
                    }
                }
            }
            catch
            {
            }

            try
            {
                npc.SetAnimationBool("Smoking", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Equips a phone on the selected NPC for 10 s of unscaled time. The NPC is taken directly
        /// or through the entry's NPC member. A second request for an NPC already queued only
        /// extends its timer, and an NPC already holding a phone is refused.
        /// </summary>
        private void UseSelectedNpcPhone()
        {
            NpcEntry? selectedNpcEntry = GetSelectedNpcEntry();
            if (!selectedNpcEntry.HasValue)
            {
                status = "Use Phone: select an NPC first.";
                return;
            }

            Il2CppScheduleOne.NPCs.NPC npc = selectedNpcEntry.Value.Npc as Il2CppScheduleOne.NPCs.NPC;
            if (npc == null)
            {
                object npcMemberValue;
                if (TryGetMember(selectedNpcEntry.Value.Npc, "NPC", out npcMemberValue))
                {
                    npc = npcMemberValue as Il2CppScheduleOne.NPCs.NPC;
                }
            }

            if (npc == null || npc.Avatar == null)
            {
                status = "Use Phone: selected NPC is unavailable.";
                return;
            }

            // Queued entries are matched by native Pointer rather than by wrapper reference,
            // because two Il2CppInterop wrappers can point at the same native object.
            for (int i = 0; i < pendingNpcPhoneUses.Count; i++)
            {
                PendingNpcPhoneUse existing = pendingNpcPhoneUses[i];
                if (existing != null && existing.Npc != null && existing.Npc.Pointer == npc.Pointer)
                {
                    // A repeat request resets the deadline to 10 s from now without equipping the
                    // phone again or changing the remembered previous item.
                    existing.EndAt = Time.unscaledTime + 10f;
                    status = "Use Phone: " + selectedNpcEntry.Value.Name + " restarted for 10s.";
                    return;
                }
            }

            object before = null;
            try
            {
                before = npc.Avatar.CurrentEquippable;
            }
            catch
            {
            }
            if (IsNpcPhoneLowered(before))
            {
                status = "Use Phone: " + selectedNpcEntry.Value.Name + " is already using a phone.";
                return;
            }

            // The previous path stays empty when the current item counts as smoke, by object or by
            // path, so a smoking item is never restored after the phone.
            string previousEquippablePath = "";
            if (!IsNpcSmokeEquippable(before))
            {
                string beforePath = GetNpcEquippablePath(before);
                if (!IsNpcSmokeEquippablePath(beforePath))
                {
                    previousEquippablePath = beforePath;
                }
            }

            object result = null;
            object after = null;
            string equippedPath = "";
            // The full asset path is tried before the bare name. The loop stops at the first
            // attempt that returns an object or leaves a Phone_Lowered item equipped.
            string[] phonePaths = new[] { "Avatar/Equippables/Phone_Lowered", "Phone_Lowered" };
            for (int pathIndex = 0; pathIndex < phonePaths.Length; pathIndex++)
            {
                result = null;
                try
                {
                    result = npc.SetEquippable_Return(phonePaths[pathIndex]);
                }
                catch
                {
                    result = null;
                }

                after = null;
                try
                {
                    after = npc.Avatar.CurrentEquippable;
                }
                catch
                {
                    after = null;
                }

                if (result != null || IsNpcPhoneLowered(after))
                {
                    equippedPath = phonePaths[pathIndex];
                    break;
                }
            }

            // After the loop, result and after hold the values from the last attempt, so this
            // check fails only when every path failed.
            if (result == null && !IsNpcPhoneLowered(after))
            {
                status = "Use Phone: native phone asset could not be equipped on " + selectedNpcEntry.Value.Name + ".";
                MelonLogger.Warning("[UglyMenu NPC] USE PHONE equip failed " + selectedNpcEntry.Value.Name);
                return;
            }

            UglyMenuQuietLog.Msg(new object[] { "[UglyMenu NPC] USE PHONE equip " + selectedNpcEntry.Value.Name + " path=" + equippedPath });

            // Movement is stopped here and again on every ProcessPendingNpcPhoneUses call until
            // EndAt, so the NPC stays in place while on the phone.
            try
            {
                if (npc.Movement != null)
                {
                    npc.Movement.Stop();
                }
            }
            catch
            {
            }

            // EndAt uses Time.unscaledTime, the same clock ProcessPendingNpcPhoneUses compares
            // against.
            pendingNpcPhoneUses.Add(new PendingNpcPhoneUse
            {
                Npc = npc,
                Name = selectedNpcEntry.Value.Name,
                EndAt = Time.unscaledTime + 10f,
                PreviousEquippablePath = previousEquippablePath
            });
            status = "Use Phone: " + selectedNpcEntry.Value.Name + " for 10s.";
        }

        /// <summary>
        /// Advances each queued phone use. Before EndAt it keeps the NPC stopped. At EndAt it
        /// removes the phone, restores the previous item and opens a 2.5 s cleanup window. During
        /// that window it clears smoking on every call, and then it drops the entry. The loop runs
        /// backwards so that RemoveAt does not skip the next entry.
        /// </summary>
        private void ProcessPendingNpcPhoneUses()
        {
            if (pendingNpcPhoneUses.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            for (int i = pendingNpcPhoneUses.Count - 1; i >= 0; i--)
            {
                PendingNpcPhoneUse item = pendingNpcPhoneUses[i];
                // Entries whose NPC or avatar has gone are dropped at once, without any cleanup.
                if (item == null || item.Npc == null || item.Npc.Avatar == null)
                {
                    pendingNpcPhoneUses.RemoveAt(i);
                    continue;
                }

                // During cleanup the smoke clear runs on every call. The entry is removed on the
                // first call at or after CleanupUntil.
                if (item.CleanupActive)
                {
                    ClearNpcPostPhoneSmoke(item.Npc);
                    if (now >= item.CleanupUntil)
                    {
                        pendingNpcPhoneUses.RemoveAt(i);
                    }
                    continue;
                }

                if (now < item.EndAt)
                {
                    try
                    {
                        if (item.Npc.Movement != null)
                        {
                            item.Npc.Movement.Stop();
                        }
                    }
                    catch
                    {
                    }
                    continue;
                }

                // If the NPC no longer holds the phone, nothing is unequipped or restored here,
                // but the cleanup window still starts below.
                try
                {
                    object current = item.Npc.Avatar.CurrentEquippable;
                    if (IsNpcPhoneLowered(current))
                    {
                        TryInvokeZeroArg(current, "Unequip");
                        try
                        {
                            item.Npc.UnequipAll();
                        }
                        catch
                        {
                        }

                        // The path was already filtered when it was stored. It is checked again
                        // here before the item is re-equipped.
                        if (!string.IsNullOrWhiteSpace(item.PreviousEquippablePath) &&
                            !IsNpcSmokeEquippablePath(item.PreviousEquippablePath))
                        {
                            try
                            {
                                item.Npc.SetEquippable_Return(item.PreviousEquippablePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
                // Example: expiry at now=50 gives CleanupUntil 52.5. Clearing the path stops a
                // second restore, and cleanup starts whether or not the unequip above succeeded.
                item.PreviousEquippablePath = "";
                item.CleanupActive = true;
                item.CleanupUntil = now + 2.5f;
                ClearNpcPostPhoneSmoke(item.Npc);
            }
        }

        /// <summary>
        /// Rotates npc about the vertical axis only, to face target. The y difference is zeroed,
        /// and a horizontal gap under 0.01 units (sqrMagnitude 0.0001) leaves the rotation
        /// unchanged instead of feeding a zero vector to LookRotation.
        /// </summary>
        private static void FaceNpcToward(Il2CppScheduleOne.NPCs.NPC npc, Il2CppScheduleOne.NPCs.NPC target)
        {
            if (npc == null || target == null)
            {
                return;
            }

            try
            {
                Vector3 direction = ((UnityEngine.Component)target).transform.position - ((UnityEngine.Component)npc).transform.position;
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.0001f)
                {
                    ((UnityEngine.Component)npc).transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the behaviour currently active on the NPC's behaviour controller, read from
        /// activeBehaviour or from its backing field. Returns null when neither member can be read.
        /// </summary>
        private object GetNpcConversationActiveBehaviour(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null)
            {
                return null;
            }

            try
            {
                object behaviour = npc.Behaviour;
                if (behaviour == null)
                {
                    return null;
                }

                object active;
                if (TryGetMember(behaviour, "activeBehaviour", out active) && active != null)
                {
                    return active;
                }
                if (TryGetMember(behaviour, "_activeBehaviour_k__BackingField", out active) && active != null)
                {
                    return active;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Disables an active behaviour and returns true only when it was enabled and Disable could
        /// be invoked. An unreadable Enabled counts as enabled. A behaviour that was already off
        /// returns false, which fits the restore flag of RestoreNpcConversationBehaviour, so it is
        /// not switched on later.
        /// </summary>
        private bool SuspendNpcConversationBehaviour(Il2CppScheduleOne.NPCs.NPC npc, object behaviour)
        {
            if (npc == null || behaviour == null)
            {
                return false;
            }

            bool wasEnabled = true;
            object enabled;
            if (TryGetMember(behaviour, "Enabled", out enabled) && enabled is bool)
            {
                wasEnabled = (bool)enabled;
            }

            if (!wasEnabled)
            {
                return false;
            }

            return TryInvokeZeroArg(behaviour, "Disable");
        }

        /// <summary>
        /// Disables the behaviour again if it has re-enabled itself. An unreadable Enabled counts
        /// as disabled here, the opposite default from SuspendNpcConversationBehaviour, so nothing
        /// is invoked in that case.
        /// </summary>
        private void KeepNpcConversationBehaviourSuspended(object behaviour)
        {
            if (behaviour == null)
            {
                return;
            }

            bool enabled = false;
            object value;
            if (TryGetMember(behaviour, "Enabled", out value) && value is bool)
            {
                enabled = (bool)value;
            }

            if (enabled)
            {
                TryInvokeZeroArg(behaviour, "Disable");
            }
        }

        /// <summary>
        /// Re-enables the behaviour only when restore is true, so a behaviour that this code did
        /// not disable is left alone.
        /// </summary>
        private void RestoreNpcConversationBehaviour(Il2CppScheduleOne.NPCs.NPC npc, object behaviour, bool restore)
        {
            if (npc == null || !restore || behaviour == null)
            {
                return;
            }

            TryInvokeZeroArg(behaviour, "Enable");
        }

        /// <summary>
        /// Finds the NPC's movement object through the typed property, then through the members
        /// Movement and movement. It resumes that object and tries SetDestination(Vector3), then
        /// SetDestinationPosition(Vector3), and finally SetDestination on the NPC itself. It
        /// returns true on the first call that can be invoked.
        /// </summary>
        private bool SetNpcConversationDestination(Il2CppScheduleOne.NPCs.NPC npc, Vector3 target)
        {
            if (npc == null)
            {
                return false;
            }

            object movement = null;
            try
            {
                movement = npc.Movement;
            }
            catch
            {
            }
            if (movement == null)
            {
                if (!TryGetMember(npc, "Movement", out movement) || movement == null)
                {
                    TryGetMember(npc, "movement", out movement);
                }
            }

            if (movement != null)
            {
                // Resuming comes first because Movement.Stop is called in UseSelectedNpcPhone and
                // ProcessPendingNpcPhoneUses, and a stopped movement may ignore a new destination.
                TryInvokeZeroArg(movement, "ResumeMovement", "Resume");
                if (TryInvokeExactSingleArg(movement, "SetDestination", typeof(Vector3), target))
                {
                    return true;
                }
                if (TryInvokeExactSingleArg(movement, "SetDestinationPosition", typeof(Vector3), target))
                {
                    return true;
                }
            }

            return TryInvokeExactSingleArg(npc, "SetDestination", typeof(Vector3), target);
        }

        /// <summary>
        /// Distance on the XZ plane, ignoring height. For example, (0,5,0) and (3,0,4) give
        /// sqrt(9+16)=5.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Plays a greeting voice line, first through PlayVO and then through the VoiceOverEmitter.
        /// Returns true when either call completes without throwing.
        /// </summary>
        private static bool PlayNpcConversationVoice(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null)
            {
                return false;
            }

            try
            {
                npc.PlayVO(Il2CppScheduleOne.VoiceOver.EVOLineType.Greeting, true);
                return true;
            }
            catch
            {
            }

            try
            {
                if (npc.VoiceOverEmitter != null)
                {
                    npc.VoiceOverEmitter.Play(Il2CppScheduleOne.VoiceOver.EVOLineType.Greeting);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Adds gesture trigger names from either a single string or any indexable collection,
        /// keeping only non-blank strings and skipping duplicates. Items that are not strings are
        /// ignored, and a count that is unreadable or zero or less adds nothing.
        /// </summary>
        private void AddNpcConversationGestureTriggers(object source, List<string> output)
        {
            if (source == null || output == null)
            {
                return;
            }

            string text = source as string;
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (!output.Contains(text))
                {
                    output.Add(text);
                }
                return;
            }

            // The value -1 marks that Count was not found, so Length is tried only in that case.
            int count = -1;
            object countValue;
            if (TryGetMember(source, "Count", out countValue) && countValue != null)
            {
                try
                {
                    count = Convert.ToInt32(countValue);
                }
                catch
                {
                }
            }
            if (count < 0 && TryGetMember(source, "Length", out countValue) && countValue != null)
            {
                try
                {
                    count = Convert.ToInt32(countValue);
                }
                catch
                {
                }
            }
            if (count <= 0)
            {
                return;
            }

            // At most 64 items are read. For example, a Count of 100 reads indices 0 to 63. Each
            // item comes from get_Item, or from the reflected Item indexer when that fails.
            for (int i = 0; i < count && i < 64; i++)
            {
                object item = null;
                if (!TryInvokeOneArgWithResult(source, "get_Item", i, out item) || item == null)
                {
                    try
                    {
                        PropertyInfo indexer = source.GetType().GetProperty(
                            "Item",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (indexer != null)
                        {
                            item = indexer.GetValue(source, new object[] { i });
                        }
                    }
                    catch
                    {
                    }
                }

                string trigger = item as string;
                if (!string.IsNullOrWhiteSpace(trigger) && !output.Contains(trigger))
                {
                    output.Add(trigger);
                }
            }
        }

        /// <summary>
        /// Picks a trigger by cycling on turn, for example turn 5 with 3 triggers gives index 2,
        /// and Math.Abs maps negative turns the same way. It resets the trigger, then sends it,
        /// falling back to SetAnimationTrigger. Returns true when a send call completes.
        /// </summary>
        private static bool PlayNpcConversationGesture(Il2CppScheduleOne.NPCs.NPC npc, string[] triggers, int turn)
        {
            if (npc == null || triggers == null || triggers.Length == 0)
            {
                return false;
            }

            string trigger = triggers[Math.Abs(turn) % triggers.Length];
            if (string.IsNullOrWhiteSpace(trigger))
            {
                return false;
            }

            // Resetting first clears the trigger if it is still set from an earlier turn, so the
            // send below starts from a clean state.
            try
            {
                npc.ResetAnimationTrigger(trigger);
            }
            catch
            {
            }

            try
            {
                npc.SendAnimationTrigger(trigger);
                return true;
            }
            catch
            {
            }

            try
            {
                npc.SetAnimationTrigger(trigger);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Clears pendingNpcConversation before tearing down, so a later call finds null and
        /// returns at once. It then resumes both NPCs' movement and re-enables only the behaviours
        /// flagged for restore.
        /// </summary>
        private void EndPendingNpcConversation(bool logEnd)
        {
            PendingNpcConversation conversation = pendingNpcConversation;
            pendingNpcConversation = null;
            if (conversation == null)
            {
                return;
            }

            try
            {
                if (conversation.Npc1 != null && conversation.Npc1.Movement != null)
                {
                    NpcMovementCompat.Resume(conversation.Npc1.Movement);
                }
            }
            catch
            {
            }

            try
            {
                if (conversation.Npc2 != null && conversation.Npc2.Movement != null)
                {
                    NpcMovementCompat.Resume(conversation.Npc2.Movement);
                }
            }
            catch
            {
            }

            // Restoration runs after both movement resumes, each of which is wrapped in its own
            // try, so a failure on one NPC does not stop the other NPC or its behaviour from being
            // restored.
            RestoreNpcConversationBehaviour(conversation.Npc1, conversation.Behaviour1, conversation.RestoreBehaviour1);
            RestoreNpcConversationBehaviour(conversation.Npc2, conversation.Behaviour2, conversation.RestoreBehaviour2);

            if (logEnd)
            {
                UglyMenuQuietLog.Msg(new object[] { "[UglyMenu NPC] TALK end " + conversation.Name1 + " <-> " + conversation.Name2 });
            }
        }
    }
}
