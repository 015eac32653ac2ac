/*
 * Drives the Product Creator. The editor's choices (base, quality, packaging, addictiveness,
 * quantity and effect checkboxes) are priced, turned into a product id and effect ids, and handed
 * to the game's ProductManager by name. Registration is asynchronous: StartCreatorRegistration
 * records a pending id, quantity and optional preset, and UpdateCreatorRegistration gives the
 * items once the Registry knows the id or drops the request after 10 s of unscaled time. Saved
 * creations live in savedCreatorPresets and are stored as one pipe-separated line each under a
 * single UglyMenuUnifiedSaveStore key, loaded on first need.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Properties;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// A saved Product Creator recipe: everything LOAD puts back into the editor, plus the
        /// quantity SPAWN gives and the product id once the game has registered it.
        /// </summary>
        private sealed class SavedCreatorPreset
        {
            /// <summary>
            /// Also the key SAVE CURRENT matches on, ignoring case.
            /// </summary>
            public string ProductName;
            public int DrugIndex;
            public int QualityIndex;
            public int PackagingIndex;
            public float Addictiveness;
            public int Quantity = 1;
            /// <summary>
            /// Quantity restores the editor field; SpawnQuantity is what SPAWN gives, kept at least
            /// 1 when captured.
            /// </summary>
            public int SpawnQuantity = 1;
            /// <summary>
            /// Positions in PropertyUtility.AllProperties, the same indexing as
            /// creatorEffectSelected.
            /// </summary>
            public List<int> EffectIndices = new List<int>();
            /// <summary>
            /// Empty until the registry confirms the product; until then SPAWN derives the id from
            /// ProductName.
            /// </summary>
            public string ProductId;
        }

        // Suggested base price per entry of CreatorDrugNames.
        private static readonly float[] CreatorBasePrices = { 70f, 150f, 35f, 35f, 35f, 150f, 60f, 120f };
        /// <summary>
        /// Cycle order for a saved creation's spawn quantity; GetNextSavedCreatorQuantity steps
        /// through it and wraps.
        /// </summary>
        private static readonly int[] SavedCreatorQuantitySteps = { 1, 5, 10, 20, 50, 99 };
        private const string CreatorPresetsSaveKey = "GLOBAL.CreatorPresets";

        /// <summary>
        /// These four are meaningful only while creatorRegistrationPending is true and are set
        /// together when a registration starts.
        /// </summary>
        private string creatorPendingProductId;
        private int creatorPendingGiveQuantity;
        private float creatorRegistrationTimeoutAt;
        private SavedCreatorPreset creatorPendingPreset;

        private int CountSelectedCreatorEffects()
        {
            int count = 0;
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                if (creatorEffectSelected[i]) count++;
            }
            return count;
        }

        private string GetRuntimeEffectName(Effect effect, int index)
        {
            string name = GetBestObjectName(effect);
            // Falls back to a one-based label, e.g. index 4 becomes "Effect 5".
            return string.IsNullOrWhiteSpace(name) ? "Effect " + (index + 1).ToString(CultureInfo.InvariantCulture) : name;
        }

        private object GetCreatorEffect(int index)
        {
            PropertyUtility utility = PropertyUtility.Instance;
            // Checkbox i maps to AllProperties[i]; out-of-range indices or a missing list give
            // null.
            if (utility == null || utility.AllProperties == null || index < 0 || index >= utility.AllProperties.Count) return null;
            return utility.AllProperties[index];
        }

        private static float ReadCreatorEffectNumber(Schedule1MenuMod mod, object effect, string member)
        {
            object value;
            if (effect == null || !mod.TryGetMember(effect, member, out value) || value == null) return 0f;
            // Missing, null or non-numeric members count as 0, so they neither raise nor lower the
            // price.
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); } catch { return 0f; }
        }

        /// <summary>
        /// Base price of the chosen base, raised by each selected effect's value multiplier and
        /// value change, scaled by the quantity.
        /// </summary>
        private float CalculateCreatorSuggestedPrice()
        {
            // The index is clamped into the table, so an out-of-range index prices as the first or
            // last entry.
            float basePrice = CreatorBasePrices[Mathf.Clamp(creatorDrugIndex, 0, CreatorBasePrices.Length - 1)];
            float multiplier = 1f;
            float change = 0f;
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                if (!creatorEffectSelected[i]) continue;
                object effect = GetCreatorEffect(i);
                multiplier += ReadCreatorEffectNumber(this, effect, "ValueMultiplier");
                change += ReadCreatorEffectNumber(this, effect, "ValueChange");
            }
            // Multipliers add rather than compound. E.g. base 70 with effects of ValueMultiplier
            // 0.2 and 0.1 and ValueChange 5 and 0: 70 x 1.3 + 5 = 96, times quantity 3 gives 288;
            // the unit price is floored at 1 and a quantity below 1 counts as 1.
            return Mathf.Max(1f, basePrice * multiplier + change) * Mathf.Max(1, creatorQuantity);
        }

        private List<string> GetSelectedCreatorEffectIds()
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                if (!creatorEffectSelected[i]) continue;
                object effect = GetCreatorEffect(i);
                object id;
                // Uses the effect's ID string when it has one, else its display name, so every
                // existing selected effect yields one entry; selected indices past the list end
                // are skipped.
                if (effect != null && TryGetMember(effect, "ID", out id) && id is string && !string.IsNullOrWhiteSpace((string)id))
                    ids.Add((string)id);
                else if (effect != null)
                    ids.Add(GetRuntimeEffectName((Effect)effect, i));
            }
            return ids;
        }

        private static string GetCreatorProductId(string productName)
        {
            // Lower-cases the trimmed name and turns every non letter or digit into an underscore,
            // e.g. "Blue Dream!" gives "uglymenu_blue_dream_"; names differing only in case or
            // punctuation share an id.
            StringBuilder sb = new StringBuilder("uglymenu_");
            foreach (char c in (productName ?? string.Empty).Trim().ToLowerInvariant())
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Asks the game's ProductManager to register the editor's product, then gives the quantity
        /// to the player once the registry knows it (polled by UpdateCreatorRegistration).
        /// </summary>
        private void CreateAndGiveCustomProduct()
        {
            StartCreatorRegistration(null, creatorQuantity);
        }

        private void StartCreatorRegistration(SavedCreatorPreset preset, int giveQuantity)
        {
            // Only one registration runs at a time; a request made while one is pending is dropped
            // without a message.
            if (creatorRegistrationPending) return;
            // A blank name becomes "Custom", matching CaptureCreatorPreset.
            string name = string.IsNullOrWhiteSpace(creatorProductName) ? "Custom" : creatorProductName.Trim();
            string id = GetCreatorProductId(name);
            // An id that is already registered skips CreateProduct, so re-creating an existing
            // name just gives more of it without applying the editor's current base or effects.
            if (Il2CppScheduleOne.Registry.GetItem(id) == null)
            {
                object manager = GetStaticInstance(FindLoadedType("Il2CppScheduleOne.Product.ProductManager", "ProductManager"));
                if (manager == null)
                {
                    status = "Product Creator: ProductManager not found.";
                    return;
                }
                string baseName = CreatorDrugNames[Mathf.Clamp(creatorDrugIndex, 0, CreatorDrugNames.Length - 1)];
                // Arguments go in the order name, id, base name, effect ids, addictiveness; a
                // false result ends the request before anything is marked pending.
                if (!TryInvokeArgs(manager, "CreateProduct", name, id, baseName, GetSelectedCreatorEffectIds().ToArray(), creatorAddictiveness))
                {
                    status = "Product Creator: the game refused to create " + name + ".";
                    return;
                }
            }
            creatorRegistrationPending = true;
            creatorPendingProductId = id;
            // Give quantity is clamped to 1..999.
            creatorPendingGiveQuantity = Mathf.Clamp(giveQuantity, 1, 999);
            creatorPendingPreset = preset;
            // Unscaled time keeps the 10 s timeout running even when the game's time scale is 0.
            creatorRegistrationTimeoutAt = Time.unscaledTime + 10f;
            status = "Registering product...";
            // Checked once at once, so an already-registered id is given within this same call.
            UpdateCreatorRegistration();
        }

        /// <summary>
        /// Per frame while a product is being registered: gives it once the registry has it, or
        /// gives up after 10 s.
        /// </summary>
        private void UpdateCreatorRegistration()
        {
            if (!creatorRegistrationPending) return;
            if (Il2CppScheduleOne.Registry.GetItem(creatorPendingProductId) != null)
            {
                creatorRegistrationPending = false;
                if (creatorPendingPreset != null)
                {
                    // The preset learns its id only now, and is saved so later spawns can find the
                    // product directly.
                    creatorPendingPreset.ProductId = creatorPendingProductId;
                    SaveCreatorPresets();
                }
                // Packaging and quality come from the editor's current indices; for a preset,
                // LoadCreatorPresetIntoEditor has just set them from it.
                SpawnSpawnerItemLocally(creatorPendingProductId, creatorPendingGiveQuantity, creatorPackagingIndex, creatorQualityIndex);
                status = "Product Creator: gave " + creatorPendingGiveQuantity.ToString(CultureInfo.InvariantCulture) + " x " + creatorProductName + ".";
                creatorPendingPreset = null;
                return;
            }
            if (Time.unscaledTime >= creatorRegistrationTimeoutAt)
            {
                // On timeout nothing is given and the pending preset is not saved with an id.
                creatorRegistrationPending = false;
                creatorPendingPreset = null;
                status = "Product Creator: the product was not registered in time.";
            }
        }

        private SavedCreatorPreset CaptureCreatorPreset()
        {
            SavedCreatorPreset preset = new SavedCreatorPreset();
            preset.ProductName = string.IsNullOrWhiteSpace(creatorProductName) ? "Custom" : creatorProductName.Trim();
            preset.DrugIndex = creatorDrugIndex;
            preset.QualityIndex = creatorQualityIndex;
            preset.PackagingIndex = creatorPackagingIndex;
            preset.Addictiveness = creatorAddictiveness;
            preset.Quantity = creatorQuantity;
            preset.SpawnQuantity = Mathf.Max(1, creatorQuantity);
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                if (creatorEffectSelected[i]) preset.EffectIndices.Add(i);
            }
            return preset;
        }

        /// <summary>
        /// A saved creation with the same name is replaced, so SAVE CURRENT updates it.
        /// </summary>
        private void SaveCurrentCreatorPreset()
        {
            SavedCreatorPreset preset = CaptureCreatorPreset();
            // Case-insensitive match, so "custom" overwrites "Custom" and the list keeps one entry
            // per name.
            int existing = savedCreatorPresets.FindIndex(p => string.Equals(p.ProductName, preset.ProductName, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0) savedCreatorPresets[existing] = preset;
            else savedCreatorPresets.Add(preset);
            SaveCreatorPresets();
            status = "Saved creation: " + preset.ProductName;
        }

        private void LoadCreatorPresetIntoEditor(SavedCreatorPreset preset)
        {
            if (preset == null) return;
            creatorProductName = preset.ProductName ?? "Custom";
            // Every index is clamped into its name list, addictiveness to 0..1 and quantity to
            // 1..99, so stale or hand-edited saves cannot push the editor out of range.
            creatorDrugIndex = Mathf.Clamp(preset.DrugIndex, 0, CreatorDrugNames.Length - 1);
            creatorQualityIndex = Mathf.Clamp(preset.QualityIndex, 0, CreatorQualityNames.Length - 1);
            creatorPackagingIndex = Mathf.Clamp(preset.PackagingIndex, 0, CreatorPackagingNames.Length - 1);
            creatorAddictiveness = Mathf.Clamp01(preset.Addictiveness);
            creatorQuantity = Mathf.Clamp(preset.Quantity, 1, 99);
            // All effects are cleared first so only the preset's effects end up selected, each
            // with quantity 1.
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                creatorEffectSelected[i] = false;
                creatorEffectQuantity[i] = 0;
            }
            foreach (int index in preset.EffectIndices)
            {
                // Indices outside the current effect list, including the -1 that a bad saved
                // number becomes, are skipped.
                if (index < 0 || index >= creatorEffectSelected.Length) continue;
                creatorEffectSelected[index] = true;
                creatorEffectQuantity[index] = 1;
            }
            status = "Loaded creation: " + creatorProductName;
        }

        /// <summary>
        /// Gives the preset's spawn quantity: at once when its product is registered, else it is
        /// loaded into the editor and created first.
        /// </summary>
        private void SpawnSavedCreatorPreset(SavedCreatorPreset preset)
        {
            if (preset == null) return;
            // A preset saved before registration has no ProductId, so the id is rebuilt from its
            // name the same way creation builds it.
            string id = string.IsNullOrWhiteSpace(preset.ProductId) ? GetCreatorProductId(preset.ProductName) : preset.ProductId;
            if (Il2CppScheduleOne.Registry.GetItem(id) != null)
            {
                SpawnSpawnerItemLocally(id, preset.SpawnQuantity, preset.PackagingIndex, preset.QualityIndex);
                status = "Spawned " + preset.SpawnQuantity.ToString(CultureInfo.InvariantCulture) + " x " + preset.ProductName + ".";
                return;
            }
            // Loading into the editor first matters: StartCreatorRegistration reads the name,
            // base, effects and addictiveness from the editor fields, not from the preset.
            LoadCreatorPresetIntoEditor(preset);
            StartCreatorRegistration(preset, preset.SpawnQuantity);
        }

        private int GetNextSavedCreatorQuantity(int current)
        {
            for (int i = 0; i < SavedCreatorQuantitySteps.Length; i++)
            {
                // Returns the first step above current, e.g. 7 gives 10 and 10 gives 20; 99 or
                // more wraps back to 1.
                if (SavedCreatorQuantitySteps[i] > current) return SavedCreatorQuantitySteps[i];
            }
            return SavedCreatorQuantitySteps[0];
        }

        // Line: b64(name)|drug|quality|packaging|addictiveness|quantity|spawnQuantity|effects(comma)|b64(productId)
        private void SaveCreatorPresets()
        {
            // The name and product id are stored as Base64 of their UTF-8 bytes, so a '|' or ','
            // inside them cannot break the split on load; the whole list is rewritten each time.
            try
            {
                List<string> lines = new List<string>();
                foreach (SavedCreatorPreset p in savedCreatorPresets)
                {
                    List<string> effects = p.EffectIndices.ConvertAll(i => i.ToString(CultureInfo.InvariantCulture));
                    lines.Add(string.Join("|", new[]
                    {
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(p.ProductName ?? string.Empty)),
                        p.DrugIndex.ToString(CultureInfo.InvariantCulture),
                        p.QualityIndex.ToString(CultureInfo.InvariantCulture),
                        p.PackagingIndex.ToString(CultureInfo.InvariantCulture),
                        FloatInvariant(p.Addictiveness),
                        p.Quantity.ToString(CultureInfo.InvariantCulture),
                        p.SpawnQuantity.ToString(CultureInfo.InvariantCulture),
                        string.Join(",", effects),
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(p.ProductId ?? string.Empty))
                    }));
                }
                UglyMenuUnifiedSaveStore.WriteLines(CreatorPresetsSaveKey, lines.ToArray());
            }
            catch (Exception ex)
            {
                // Failures are only logged; the in-memory list is unchanged.
                MelonLogger.Warning("Product Creator presets save failed: " + ex.Message);
            }
        }

        private bool creatorPresetsLoaded;

        private void EnsureCreatorPresetsLoaded()
        {
            if (creatorPresetsLoaded) return;
            // The flag is set before loading, so a failed load is not retried on every call.
            creatorPresetsLoaded = true;
            LoadCreatorPresets();
        }

        private void LoadCreatorPresets()
        {
            // Cleared first, so a read failure partway leaves only the presets read before it.
            savedCreatorPresets.Clear();
            try
            {
                foreach (string line in UglyMenuUnifiedSaveStore.ReadLines(CreatorPresetsSaveKey))
                {
                    string[] f = line.Split('|');
                    // Lines with fewer than nine fields are skipped; extra fields are ignored.
                    if (f.Length < 9) continue;
                    SavedCreatorPreset p = new SavedCreatorPreset();
                    // Invalid Base64 throws, which ends the whole loop through the catch, not just
                    // this line.
                    p.ProductName = Encoding.UTF8.GetString(Convert.FromBase64String(f[0]));
                    p.DrugIndex = ParseIntValue(f[1], 0);
                    p.QualityIndex = ParseIntValue(f[2], 0);
                    p.PackagingIndex = ParseIntValue(f[3], 0);
                    float addictiveness;
                    p.Addictiveness = TryParseInvariant(f[4], out addictiveness) ? addictiveness : 0f;
                    // Unparseable numbers fall back to 0 for indices and 1 for quantities.
                    p.Quantity = ParseIntValue(f[5], 1);
                    p.SpawnQuantity = ParseIntValue(f[6], 1);
                    foreach (string e in f[7].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        p.EffectIndices.Add(ParseIntValue(e, -1));
                    p.ProductId = Encoding.UTF8.GetString(Convert.FromBase64String(f[8]));
                    savedCreatorPresets.Add(p);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Product Creator presets load failed: " + ex.Message);
            }
        }
    }
}
