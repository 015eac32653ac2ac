/*
 * Supplies the item spawner's data and actions. RefreshSpawnerItemsFromRegistry reads the game
 * registry by reflection into Items, sorted by name and refreshed at most every 3 s, and it keeps
 * the selection on the same item id. ItemMatchesSpawnerCategory filters that list by the selected
 * category index, using category text and keyword lists. A spawn request goes through
 * SpawnSpawnerItemNativeToSelectedTarget, which either relays the item to another player or calls
 * SpawnSpawnerItemLocally. The local path builds stacks with GetDefaultInstance and then applies
 * product and colour options. Favourites load once from the save store and are saved sorted on
 * every toggle, while RefreshOnlinePlayers rebuilds the list that the give target is checked
 * against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// What the Spawnitems tab (RenderModernSpawnerTab) works with: the item list from the
    /// game's registry, category filters, product and clothing options, favourites, spawning
    /// into an inventory (own or another player's through the host relay), and the online
    /// player list.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Save-store key for the favourites list, which is stored as one item id per line.
        /// </summary>
        private const string SpawnerFavouritesSaveKey = "GLOBAL.SpawnerFavourites";

        #region [-------- Item list and categories --------]
        /// <summary>
        /// Reads every item definition the game's Registry holds (at most every 3 s) into Items,
        /// sorted by name; the selection follows its item id.
        /// </summary>
        private void RefreshSpawnerItemsFromRegistry()
        {
            // The next refresh time is set before the read, so a failed or empty read is not
            // retried for 3 s.
            if (Time.unscaledTime < nextSpawnerRegistryRefresh)
                return;
            nextSpawnerRegistryRefresh = Time.unscaledTime + 3f;
            // Favourites are loaded here so that the Favourites filter has them as soon as the
            // list exists.
            LoadSpawnerFavourites();
            try
            {
                Type registryType = FindLoadedType("Il2CppScheduleOne.Registry", "Registry");
                object registry = GetStaticInstance(registryType);
                object list = null;
                // These member names are tried in order, and the first one found is used.
                string[] listNames = { "ItemRegistry", "itemRegistry", "Items", "AllItems" };
                for (int i = 0; i < listNames.Length && list == null; i++)
                {
                    object value;
                    if (TryGetMemberIncludingStatic(registry, listNames[i], out value))
                        list = value;
                }
                // When none of the names is found, Items is left unchanged and
                // spawnerRegistryLoaded stays unset until a later refresh succeeds.
                if (list == null)
                    return;
                List<ItemDef> found = new List<ItemDef>();
                // Ids are compared case-insensitively, so only the first definition of ids that
                // differ only in case is kept.
                HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int count = GetReflectedCollectionCount(list);
                for (int i = 0; i < count; i++)
                {
                    object register = GetReflectedCollectionItem(list, i);
                    object definition;
                    // A registry entry that wraps a Definition is unwrapped; otherwise the entry
                    // itself is treated as the definition.
                    if (!TryGetMember(register, "Definition", out definition) || definition == null)
                        definition = register;
                    ItemDef def = BuildSpawnerItemDef(definition);
                    if (def != null && ids.Add(def.Id))
                        found.Add(def);
                }
                // An empty read keeps the previous list instead of clearing it.
                if (found.Count == 0)
                    return;
                found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                // The selected id is captured before Items is replaced, because the index points
                // into the old array.
                string selectedId = modernSpawnerSelectedIndex >= 0 && modernSpawnerSelectedIndex < Items.Length ? Items[modernSpawnerSelectedIndex].Id : null;
                Items = found.ToArray();
                // The selection is cleared and then found again by id, so an item that has left
                // the registry ends up unselected (-1).
                modernSpawnerSelectedIndex = -1;
                for (int i = 0; selectedId != null && i < Items.Length; i++)
                {
                    if (string.Equals(Items[i].Id, selectedId, StringComparison.OrdinalIgnoreCase))
                        modernSpawnerSelectedIndex = i;
                }
                spawnerRegistryLoaded = true;
            }
            catch (Exception ex)
            {
                SilentLog("[ITEM SPAWNER] registry read failed: " + ex.Message);
            }
        }

        private ItemDef BuildSpawnerItemDef(object definition)
        {
            if (definition == null)
                return null;
            object id, name, category;
            // Entries whose ID is missing, not a string, or blank are skipped.
            if (!TryGetMember(definition, "ID", out id) || !(id is string) || string.IsNullOrWhiteSpace((string)id))
                return null;
            TryGetMember(definition, "Name", out name);
            TryGetMember(definition, "Category", out category);
            // Id and name are trimmed, and a blank name falls back to the id, so id " Banana "
            // with no name gives Id and Name "Banana". A missing category becomes the empty
            // string.
            return new ItemDef
            {
                Id = ((string)id).Trim(),
                Name = name is string && !string.IsNullOrWhiteSpace((string)name) ? ((string)name).Trim() : ((string)id).Trim(),
                Category = category != null ? category.ToString() : string.Empty
            };
        }

        /// <summary>
        /// Linear, case-insensitive search by id; returns null when the id is absent, including a
        /// null id.
        /// </summary>
        private ItemDef FindSpawnerItem(string id)
        {
            for (int i = 0; i < Items.Length; i++)
            {
                if (string.Equals(Items[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return Items[i];
            }
            return null;
        }

        /// <summary>
        /// Matches substrings case-insensitively, not whole words, so one keyword match anywhere in
        /// the text is enough.
        /// </summary>
        private static bool SpawnerTextHasAny(string text, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (text.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These keyword lists are matched against the item's id and name joined by a space, not
        /// against its category.
        /// </summary>
        private static readonly string[] SpawnerWeaponWords = { "gun", "pistol", "revolver", "shotgun", "rifle", "m1911", "knife", "machete", "bat", "axe", "weapon" };
        private static readonly string[] SpawnerPlantFurnitureWords = { "pot", "tent", "drying", "sprinkler", "pourer", "mushroombed", "mushroom bed", "planter", "grow light", "growlight" };
        private static readonly string[] SpawnerPlantEnhancerWords = { "fertilizer", "fertiliser", "pgr", "speedgrow", "speed grow", "soil", "spore", "additive" };
        private static readonly string[] SpawnerPlantToolWords = { "trimmer", "clipper", "shears", "watering", "trowel", "spray" };

        /// <summary>
        /// The current category filter (the order of the buttons in .19.cs): All, Weapons,
        /// Furniture, Plant Furniture, Plant Enhancer, Plant Tools, Clothes, Drugs, Mixing Items,
        /// Favourites. Categories come from the game's item category, narrowed by the item's
        /// id/name where the game groups several kinds together.
        /// </summary>
        private bool ItemMatchesSpawnerCategory(ItemDef item)
        {
            if (item == null)
                return false;
            string category = item.Category ?? string.Empty;
            string text = (item.Id ?? string.Empty) + " " + (item.Name ?? string.Empty);
            // Category indexes outside 0 to 9 fall through to the final return and show every
            // item.
            switch (modernSpawnerCategory)
            {
                case 0: return true;
                // An item counts as a weapon if its category says Weapon, or if it is Equipment or
                // Tools and its id or name has a weapon keyword.
                case 1: return SpawnerTextHasAny(category, new[] { "Weapon" }) || (SpawnerTextHasAny(category, new[] { "Equipment", "Tools" }) && SpawnerTextHasAny(text, SpawnerWeaponWords));
                // Furniture (2) and Plant Furniture (3) are split by the same keyword list, so a
                // furniture item shows in only one of the two.
                case 2: return SpawnerTextHasAny(category, new[] { "Furniture", "Decoration", "Lighting", "Storage" }) && !SpawnerTextHasAny(text, SpawnerPlantFurnitureWords);
                case 3: return (SpawnerTextHasAny(category, new[] { "Furniture", "Growing", "Agriculture", "Lighting" })) && SpawnerTextHasAny(text, SpawnerPlantFurnitureWords);
                // Plant enhancers are chosen by id or name alone, excluding anything that also
                // matches a plant-furniture keyword.
                case 4: return SpawnerTextHasAny(text, SpawnerPlantEnhancerWords) && !SpawnerTextHasAny(text, SpawnerPlantFurnitureWords);
                case 5: return SpawnerTextHasAny(text, SpawnerPlantToolWords);
                case 6: return SpawnerTextHasAny(category, new[] { "Clothing" });
                case 7: return IsSpawnerProductItem(item.Id);
                case 8: return SpawnerTextHasAny(category, new[] { "Ingredient", "Consumable" });
                // A null id is checked as the empty string.
                case 9: return spawnerFavouriteItemIds.Contains(item.Id ?? string.Empty);
            }
            return true;
        }

        /// <summary>
        /// An item is a product if its cached category is exactly "Product" (case-insensitive), or
        /// if its registry definition's type name contains ProductDefinition. Any exception counts
        /// as not a product.
        /// </summary>
        private bool IsSpawnerProductItem(string id)
        {
            ItemDef item = FindSpawnerItem(id);
            if (item != null && string.Equals(item.Category, "Product", StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                ItemDefinition definition = string.IsNullOrWhiteSpace(id) ? null : Il2CppScheduleOne.Registry.GetItem(id.Trim());
                return definition != null && definition.GetType().Name.IndexOf("ProductDefinition", StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When the selection moves to another item, its product options go back to the first
        /// packaging and the lowest quality, and its clothing colour to the first.
        /// </summary>
        private void SyncSpawnerProductDefaultsForSelection()
        {
            // With no valid selection, the id is the empty string, so deselecting also counts as a
            // change.
            string id = modernSpawnerSelectedIndex >= 0 && modernSpawnerSelectedIndex < Items.Length ? Items[modernSpawnerSelectedIndex].Id : string.Empty;
            // The resets happen only when the selected id actually changes, so options chosen for
            // the current item survive repeated calls.
            if (string.Equals(id, spawnerLastSelectedItemId, StringComparison.OrdinalIgnoreCase))
                return;
            spawnerLastSelectedItemId = id;
            spawnerPackagingIndex = 0;
            spawnerQualityIndex = 0;
            spawnerClothingColorIndex = 0;
        }
        #endregion

        #region [-------- Clothing colours --------]
        /// <summary>
        /// A clothing item takes a colour when its definition says it is colourable.
        /// </summary>
        private bool SpawnerClothingSupportsNativeColor(string id)
        {
            // The cached category must be Clothing before the registry is queried; an unknown or
            // null id returns false.
            ItemDef item = FindSpawnerItem(id);
            if (item == null || !string.Equals(item.Category, "Clothing", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                ItemDefinition definition = Il2CppScheduleOne.Registry.GetItem(id.Trim());
                object colorable;
                // Only a Colorable member that is a bool and true allows a colour.
                return definition != null && TryGetMember(definition, "Colorable", out colorable) && colorable is bool && (bool)colorable;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the game's clothing colours (EClothingColor) once, with a swatch for each: the
        /// game's own colour where it gives one, else the colour its name says.
        /// </summary>
        private void RefreshSpawnerClothingColors(bool force)
        {
            // Colours load once unless force is set; if the enum type is not found, the existing
            // lists stay as they are.
            if (!force && spawnerClothingColorValues.Count > 0)
                return;
            Type colorType = FindLoadedType("Il2CppScheduleOne.Clothing.EClothingColor", "EClothingColor");
            if (colorType == null || !colorType.IsEnum)
                return;
            // Both lists are cleared and filled together in enum order, so index i in one matches
            // index i in the other.
            spawnerClothingColorValues.Clear();
            spawnerClothingColorSwatches.Clear();
            Type extensions = FindLoadedType("Il2CppScheduleOne.Clothing.ClothingColorExtensions", "ClothingColorExtensions");
            // GetActualColor is looked up with the enum type as its single parameter; when it is
            // missing, every swatch comes from the colour's name.
            System.Reflection.MethodInfo actual = extensions != null ? extensions.GetMethod("GetActualColor", new[] { colorType }) : null;
            foreach (object value in Enum.GetValues(colorType))
            {
                spawnerClothingColorValues.Add(value);
                // Gray is the default swatch whenever neither source yields a colour.
                Color swatch = Color.gray;
                try
                {
                    if (actual != null)
                        swatch = (Color)actual.Invoke(null, new[] { value });
                    else
                        swatch = GetSpawnerNamedColor(value.ToString());
                }
                catch
                {
                    // If the game's colour call throws, the swatch falls back to the name lookup.
                    swatch = GetSpawnerNamedColor(value.ToString());
                }
                spawnerClothingColorSwatches.Add(swatch);
            }
        }

        /// <summary>
        /// The first matching word wins in this order, so a name like "DarkRed" gives red and
        /// "Purple" gives magenta.
        /// </summary>
        private static Color GetSpawnerNamedColor(string name)
        {
            string n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("black")) return Color.black;
            if (n.Contains("white")) return Color.white;
            if (n.Contains("red")) return Color.red;
            if (n.Contains("green")) return Color.green;
            if (n.Contains("blue")) return Color.blue;
            if (n.Contains("yellow")) return Color.yellow;
            if (n.Contains("cyan")) return Color.cyan;
            if (n.Contains("magenta") || n.Contains("pink") || n.Contains("purple")) return Color.magenta;
            return Color.gray;
        }

        /// <summary>
        /// Indexes outside the loaded list, or null entries, give "Unavailable".
        /// </summary>
        private string GetSpawnerClothingColorName(int index)
        {
            if (index < 0 || index >= spawnerClothingColorValues.Count || spawnerClothingColorValues[index] == null)
                return "Unavailable";
            string raw = spawnerClothingColorValues[index].ToString();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // A space is inserted before each capital that follows a non-capital, and underscores
            // become spaces, so "NavyBlue" becomes "Navy Blue" while a run of capitals stays
            // together.
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1]))
                    builder.Append(' ');
                builder.Append(raw[i] == '_' ? ' ' : raw[i]);
            }
            return builder.ToString();
        }
        #endregion

        #region [-------- Spawning --------]
        /// <summary>
        /// SPAWN: gives the item to the chosen player. "Me" (or a single-player game) spawns into
        /// the local inventory; another player is reached through the host relay, and only a
        /// player running the menu can take it.
        /// </summary>
        private void SpawnSpawnerItemNativeToSelectedTarget(string itemId, int quantity, int packagingIndex, int qualityIndex, int colorIndex)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                status = "Select an item to spawn.";
                return;
            }
            // The target is normalised first, so a player who has left, or a non-host choosing
            // someone else, falls back to Me.
            NormalizeSpawnerGiveTarget();
            // A game that is not a multiplayer session always spawns locally, whatever target is
            // selected.
            bool toMe = !IsUglyMenuMultiplayerSession() || string.Equals(spawnerGiveTargetPlayerCode, "__ME__", StringComparison.OrdinalIgnoreCase);
            if (!toMe)
            {
                // The reachability check runs before the relay; if either fails, a 4 s warning is
                // shown and nothing is spawned.
                if (!IsOnlinePlayerUglyMenuReachable(spawnerGiveTargetPlayerCode, false) || !TryRelaySpawnerItemToUglyClient(spawnerGiveTargetPlayerCode, itemId, quantity, packagingIndex, qualityIndex))
                {
                    spawnerStorageOpenWarningUntil = Time.unscaledTime + 4f;
                    status = "Could not give to " + spawnerGiveTargetPlayerName + ": they need UglyMenu running.";
                    return;
                }
                // This status reflects only that the relay call returned true.
                status = "Sent " + quantity.ToString(CultureInfo.InvariantCulture) + "x " + itemId + " to " + spawnerGiveTargetPlayerName + ".";
                return;
            }
            // Only the local path uses colorIndex, because the relay call carries no colour.
            SpawnSpawnerItemLocally(itemId, quantity, packagingIndex, qualityIndex, colorIndex);
        }

        /// <summary>
        /// Passing -1 leaves clothing at its default colour.
        /// </summary>
        private bool SpawnSpawnerItemLocally(string itemId, int quantity, int packagingIndex, int qualityIndex)
        {
            return SpawnSpawnerItemLocally(itemId, quantity, packagingIndex, qualityIndex, -1);
        }

        /// <summary>
        /// Adds quantity of the item to the local inventory, in stacks of the item's stack limit;
        /// a product gets the chosen packaging and quality, a colourable garment the chosen
        /// colour (colorIndex &lt; 0 leaves the default).
        /// </summary>
        private bool SpawnSpawnerItemLocally(string itemId, int quantity, int packagingIndex, int qualityIndex, int colorIndex)
        {
            try
            {
                PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
                ItemDefinition definition = Il2CppScheduleOne.Registry.GetItem(itemId.Trim());
                if (inventory == null || definition == null)
                {
                    status = definition == null ? "Unknown item: " + itemId : "Inventory is not ready.";
                    return false;
                }
                // Quantity is clamped to 1–999, so zero or a negative number still spawns one.
                int remaining = Mathf.Clamp(quantity, 1, 999);
                int stackLimit = 1;
                object limit;
                // A missing StackLimit means one item per stack. For example, a quantity of 25
                // with a limit of 10 is added as stacks of 10, 10 and 5.
                if (TryGetMember(definition, "StackLimit", out limit) && limit != null)
                    stackLimit = Mathf.Max(1, Convert.ToInt32(limit, CultureInfo.InvariantCulture));
                int added = 0;
                while (remaining > 0)
                {
                    int stack = Mathf.Min(stackLimit, remaining);
                    object created;
                    // Any failed step stops the loop, but stacks already added stay in the
                    // inventory.
                    if (!TryInvokeOneArgWithResult(definition, "GetDefaultInstance", stack, out created) || created == null)
                        break;
                    ItemInstance instance = created as ItemInstance;
                    if (instance == null)
                        break;
                    if (IsSpawnerProductItem(itemId))
                        ApplySpawnerProductOptions(instance, packagingIndex, qualityIndex);
                    // A colour is applied only when the index is within the loaded colours and the
                    // item is colourable clothing.
                    if (colorIndex >= 0 && colorIndex < spawnerClothingColorValues.Count && SpawnerClothingSupportsNativeColor(itemId))
                        TrySetMember(instance, "Color", spawnerClothingColorValues[colorIndex]);
                    object fits;
                    // Only an explicit false from the fit check stops the loop; if the check
                    // cannot be called, the add is still tried.
                    if (TryInvokeOneArgWithResult(inventory, "CanItemFitInInventory", instance, out fits) && fits is bool && !(bool)fits)
                        break;
                    object addResult;
                    // A non-bool or missing add result counts as success, as long as the call
                    // itself was made.
                    if (!TryInvokeOneArgWithResult(inventory, "AddItemToInventory", instance, out addResult) || (addResult is bool && !(bool)addResult))
                        break;
                    added += stack;
                    remaining -= stack;
                }
                // Any early stop after at least one stack is reported as "(inventory full)",
                // whatever the actual reason was.
                status = added > 0
                    ? "Spawned " + added.ToString(CultureInfo.InvariantCulture) + "x " + definition.Name + (remaining > 0 ? " (inventory full)" : "") + "."
                    : "No room in the inventory for " + definition.Name + ".";
                MelonLogger.Msg("[ITEM SPAWNER] " + status);
                return added > 0;
            }
            catch (Exception ex)
            {
                // The innermost exception's message is shown, since reflection calls wrap the real
                // error.
                status = "Spawn failed: " + ex.GetBaseException().Message;
                MelonLogger.Warning("[ITEM SPAWNER] " + status);
                return false;
            }
        }

        /// <summary>
        /// Packaging: the game's packaging item whose id or name matches the chosen packaging name
        /// (else the n-th one). Quality: counted down from the best, so Heavenly is the game's top
        /// quality and each lower name one step below.
        /// </summary>
        private void ApplySpawnerProductOptions(ItemInstance instance, int packagingIndex, int qualityIndex)
        {
            object qualityValue;
            // Quality is set only when the instance has an enum-valued Quality member.
            if (TryGetMember(instance, "Quality", out qualityValue) && qualityValue != null && qualityValue.GetType().IsEnum)
            {
                Array values = Enum.GetValues(qualityValue.GetType());
                // The quality names are aligned to the top of the enum. For example, with 5 enum
                // values and 4 names, qualityIndex 0 maps to value 1 and qualityIndex 3 maps to
                // value 4, the highest. Out-of-range indexes are clamped first.
                int index = Mathf.Clamp(values.Length - CreatorQualityNames.Length + Mathf.Clamp(qualityIndex, 0, CreatorQualityNames.Length - 1), 0, values.Length - 1);
                // SetQuality is tried first, with a direct write to Quality as the fallback.
                if (!TryInvokeOneArg(instance, "SetQuality", values.GetValue(index)))
                    TrySetMember(instance, "Quality", values.GetValue(index));
            }

            // The Product Creator gives products before the Spawnitems tab has read the registry.
            RefreshSpawnerItemsFromRegistry();
            int wanted = Mathf.Clamp(packagingIndex, 0, CreatorPackagingNames.Length - 1);
            // Only the first word of the chosen packaging name is used as the search term.
            string[] words = CreatorPackagingNames[wanted].Split(' ');
            List<string> packagingIds = new List<string>();
            string match = null;
            for (int i = 0; i < Items.Length; i++)
            {
                if (!string.Equals(Items[i].Category, "Packaging", StringComparison.OrdinalIgnoreCase))
                    continue;
                packagingIds.Add(Items[i].Id);
                // The first Packaging-category item whose id or name contains that word is chosen.
                if (match == null && SpawnerTextHasAny(Items[i].Id + " " + Items[i].Name, new[] { words[0] }))
                    match = Items[i].Id;
            }
            // Otherwise the packaging item at the chosen position in the name-sorted list is used;
            // with too few packaging items, the packaging is left unchanged.
            if (match == null && wanted < packagingIds.Count)
                match = packagingIds[wanted];
            if (match == null)
                return;
            ItemDefinition packaging = Il2CppScheduleOne.Registry.GetItem(match);
            if (packaging != null)
                TryInvokeOneArg(instance, "SetPackaging", packaging);
        }

        /// <summary>
        /// CLEAR INVENTORY: empties every slot of the local inventory.
        /// </summary>
        private void ClearSpawnerInventoryNative()
        {
            try
            {
                PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory == null)
                {
                    status = "Inventory is not ready.";
                    return;
                }
                // If the inventory's own ClearInventory can be called, the slot-by-slot fallback
                // is skipped.
                if (TryInvokeZeroArg(inventory, "ClearInventory"))
                {
                    status = "Inventory cleared.";
                    return;
                }
                object slots;
                int cleared = 0;
                // The fallback clears hotbar slots one by one and counts only the slots that held
                // an item and were cleared.
                if (TryGetMember(inventory, "hotbarSlots", out slots) || TryGetMember(inventory, "HotbarSlots", out slots))
                {
                    int count = GetListLikeCount(slots);
                    for (int i = 0; i < count; i++)
                    {
                        object slot = GetListLikeItem(slots, i);
                        object item;
                        if (slot != null && TryGetMember(slot, "ItemInstance", out item) && item != null && TryInvokeZeroArg(slot, "ClearStoredInstance"))
                            cleared++;
                    }
                }
                // Slots that could not be cleared are not counted, so a zero count reads as
                // already empty.
                status = cleared > 0 ? "Inventory cleared (" + cleared.ToString(CultureInfo.InvariantCulture) + " slots)." : "Inventory is already empty.";
            }
            catch (Exception ex)
            {
                status = "Clear inventory failed: " + ex.GetBaseException().Message;
            }
        }

        private void LoadSpawnerFavourites()
        {
            if (spawnerFavouritesLoaded)
                return;
            // The flag is set before reading, so a failed read is not retried and favourites start
            // empty.
            spawnerFavouritesLoaded = true;
            try
            {
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines(SpawnerFavouritesSaveKey);
                // A null result is treated as no lines; blank lines are skipped and the rest are
                // trimmed.
                for (int i = 0; lines != null && i < lines.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(lines[i]))
                        spawnerFavouriteItemIds.Add(lines[i].Trim());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// FAVOURITE ITEM: adds or removes the selected item from the Favourites filter and saves
        /// the list.
        /// </summary>
        private void ToggleFavouriteSelectedSpawnerItem()
        {
            if (modernSpawnerSelectedIndex < 0 || modernSpawnerSelectedIndex >= Items.Length)
            {
                status = "Select an item first.";
                return;
            }
            LoadSpawnerFavourites();
            ItemDef item = Items[modernSpawnerSelectedIndex];
            // Add returns false for an id that is already present, which turns the call into a
            // toggle that removes it instead.
            bool added = spawnerFavouriteItemIds.Add(item.Id);
            if (!added)
                spawnerFavouriteItemIds.Remove(item.Id);
            // The list is saved sorted; a failed write is ignored and the in-memory set keeps the
            // change.
            List<string> sorted = new List<string>(spawnerFavouriteItemIds);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            try { UglyMenuUnifiedSaveStore.WriteLines(SpawnerFavouritesSaveKey, sorted.ToArray()); }
            catch { }
            status = (added ? "Added to favourites: " : "Removed from favourites: ") + item.Name;
        }
        #endregion

        #region [-------- Players --------]
        /// <summary>
        /// The players in the world (at most every 1 s): object, wire code and name.
        /// </summary>
        private void RefreshOnlinePlayers(bool force)
        {
            // Force bypasses the 1 s limit; the list is cleared before the search, so an exception
            // partway through leaves a partial list.
            if (!force && Time.unscaledTime < nextOnlinePlayersRefresh)
                return;
            nextOnlinePlayersRefresh = Time.unscaledTime + 1f;
            onlinePlayers.Clear();
            try
            {
                // Unity's FindObjectsOfType returns only active objects.
                Player[] players = UnityEngine.Object.FindObjectsOfType<Player>();
                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] == null)
                        continue;
                    onlinePlayers.Add(new OnlinePlayerEntry
                    {
                        Player = players[i],
                        Code = GetHostCommandPlayerCode(players[i]),
                        Name = GetBestObjectName(players[i]) ?? GetHostCommandPlayerCode(players[i])
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The give target falls back to "Me" when its player left, or when this player may not
        /// pick others (only the host can).
        /// </summary>
        private void NormalizeSpawnerGiveTarget()
        {
            // The Me target is never changed here.
            if (string.Equals(spawnerGiveTargetPlayerCode, "__ME__", StringComparison.OrdinalIgnoreCase))
                return;
            bool present = false;
            for (int i = 0; i < onlinePlayers.Count; i++)
            {
                // The target counts as present only if a listed player has its code and is not the
                // local player.
                if (onlinePlayers[i] != null && string.Equals(onlinePlayers[i].Code, spawnerGiveTargetPlayerCode, StringComparison.OrdinalIgnoreCase) && !IsSpawnerLocalPlayer(onlinePlayers[i].Player))
                    present = true;
            }
            // A player who is not the host is always reset to Me, even when the chosen player is
            // present.
            if (!present || !IsUglyMenuHostRole())
            {
                spawnerGiveTargetPlayerCode = "__ME__";
                spawnerGiveTargetPlayerName = "Me";
            }
        }

        private bool IsSpawnerLocalPlayer(object player)
        {
            if (player == null)
                return false;
            try
            {
                Player local = Player.Local;
                // Players are treated as the same when they are the same reference, or when both
                // give the same nonzero value from GetEmployeeReloadProbePointer.
                return local != null && (ReferenceEquals(player, local) || GetEmployeeReloadProbePointer(player) != 0L && GetEmployeeReloadProbePointer(player) == GetEmployeeReloadProbePointer(local));
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
