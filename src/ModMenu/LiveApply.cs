/*
 * Classifies each BepInEx config entry of a loaded mod as taking effect live, needing a restart,
 * or unknown, and adds a "Mods" button to a game menu panel that opens the mod window. The
 * classification pairs reflection, which finds which fields of the plugin's assembly hold each
 * entry, with a Mono.Cecil scan of the mod's DLL that counts where those fields are read, whether
 * each read is followed by a value get or a SettingChanged subscription, and in which kind of
 * method. Results are cached per mod Guid. The button injector clones the topmost button of the
 * panel's main column, rewires its click to open the window and shortens it to a fixed width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
namespace ModMenu
{
    // =================================================================
    // Which setting changes actually take effect on a running game
    // =================================================================
    internal static class LiveApply
    {
        /// <summary>
        /// Reads in methods with these names count as startup reads; reads anywhere else count as
        /// tick reads, which make an entry Live.
        /// </summary>
        private static readonly HashSet<string> StartupMethods =
            new HashSet<string> { ".ctor", ".cctor", "Awake", "Start", "OnEnable" };

        /// <summary>
        /// Keyed by mod Guid; each value maps every analysed entry of that mod to its mode.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<ConfigEntryBase, ApplyMode>> Cache =
            new Dictionary<string, Dictionary<ConfigEntryBase, ApplyMode>>();

        /// <summary>
        /// Entries that IsFromFile reports are always Restart and never reach the analysis.
        /// </summary>
        public static ApplyMode Get(ModEntry mod, ConfigEntryBase entry)
        {
            if (mod.IsFromFile(entry)) return ApplyMode.Restart;

            Dictionary<ConfigEntryBase, ApplyMode> modes;
            // Any entry missing from the cached map triggers a fresh analysis of the whole mod,
            // which replaces that mod's cached map.
            if (!Cache.TryGetValue(mod.Guid, out modes) || !modes.ContainsKey(entry))
            {
                // Only groups that are not offline and have a File contribute entries to the
                // analysis.
                var entries = mod.Groups.Where(g => !g.Offline && g.File != null)
                                        .SelectMany(g => g.Sections).SelectMany(s => s.Entries).ToList();
                modes = SafeAnalyze(mod.PluginObject, mod.DllPath, entries);
                Cache[mod.Guid] = modes;
            }
            ApplyMode m;
            return modes.TryGetValue(entry, out m) ? m : ApplyMode.Unknown;
        }

        private static Dictionary<ConfigEntryBase, ApplyMode> SafeAnalyze(
            object plugin, string dll, List<ConfigEntryBase> entries)
        {
            // Any exception during analysis is logged at debug level, and the empty map means
            // every entry of the mod resolves to Unknown.
            try { return Analyze(plugin, dll, entries); }
            catch (Exception e)
            {
                ModMenuPlugin.Log.LogDebug("Live-apply analysis failed for " + dll + ": " + e.Message);
                return new Dictionary<ConfigEntryBase, ApplyMode>();
            }
        }

        internal static Dictionary<ConfigEntryBase, ApplyMode> Analyze(
            object plugin, string dll, ConfigFile cfg)
        {
            // ConfigFile enumerates definition/entry pairs, so only the entry values are passed
            // on.
            return Analyze(plugin, dll,
                cfg == null ? new List<ConfigEntryBase>() : cfg.Select(kv => kv.Value).ToList());
        }

        internal static Dictionary<ConfigEntryBase, ApplyMode> Analyze(
            object plugin, string dll, List<ConfigEntryBase> entries)
        {
            var result = new Dictionary<ConfigEntryBase, ApplyMode>();
            // Without entries or a DLL path there is nothing to classify; with a null plugin no
            // fields get mapped, so only Bind calls found by key can still classify entries.
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(dll)) return result;

            var map = new Dictionary<ConfigEntryBase, List<string>>();
            var asm = plugin != null ? plugin.GetType().Assembly : null;
            if (asm != null) MapFields(asm, plugin, entries, map);

            // Per Cecil field id: [0] value reads in startup methods, [1] other reads, [2]
            // SettingChanged subscriptions.
            var fieldInfo = new Dictionary<string, int[]>();
            var startKeys = new HashSet<string>();
            var tickKeys = new HashSet<string>();
            bool hasEvent = false;

            // InMemory loads the whole file into memory, so the module is disposed in the finally
            // block below once the scan is done.
            var md = Mono.Cecil.ModuleDefinition.ReadModule(dll,
                new Mono.Cecil.ReaderParameters { ReadSymbols = false, InMemory = true });
            try
            {
                foreach (var type in AllTypes(md))
                {
                    foreach (var m in type.Methods)
                    {
                        if (!m.HasBody) continue;
                        // A method counts as startup purely by name, whatever type declares it.
                        bool startup = StartupMethods.Contains(m.Name);
                        var ins = m.Body.Instructions;
                        for (int i = 0; i < ins.Count; i++)
                        {
                            var op = ins[i].OpCode;

                            if (op == Mono.Cecil.Cil.OpCodes.Call || op == Mono.Cecil.Cil.OpCodes.Callvirt)
                            {
                                var callee = ins[i].Operand as Mono.Cecil.MethodReference;
                                if (callee != null)
                                {
                                    // A single SettingChanged subscription on a ConfigFile
                                    // anywhere in the module marks every entry Live further down.
                                    if (callee.Name == "add_SettingChanged"
                                        && callee.DeclaringType.Name == "ConfigFile")
                                        hasEvent = true;
                                    // A Bind whose result is read straight away through Value is
                                    // counted by its key string, for entries never stored in a
                                    // field.
                                    if (callee.Name == "Bind" && callee.DeclaringType.Name == "ConfigFile"
                                        && NextIsValueGet(ins, i))
                                    {
                                        string key = FindKeyString(ins, i);
                                        if (key != null) (startup ? startKeys : tickKeys).Add(key);
                                    }
                                }
                            }

                            if (op != Mono.Cecil.Cil.OpCodes.Ldfld && op != Mono.Cecil.Cil.OpCodes.Ldsfld) continue;
                            var fr = ins[i].Operand as Mono.Cecil.FieldReference;
                            if (fr == null) continue;
                            string fid = FieldId(fr);
                            // Only fields that MapFields found holding one of the entries are
                            // counted.
                            if (!map.Values.Any(l => l.Contains(fid))) continue;

                            int[] c;
                            if (!fieldInfo.TryGetValue(fid, out c)) fieldInfo[fid] = c = new int[3];
                            // A plain load with no value get inside a startup method adds nothing,
                            // while the same load elsewhere counts as a tick read.
                            if (NextIsSubscription(ins, i)) c[2]++;
                            else if (NextIsValueGet(ins, i)) c[startup ? 0 : 1]++;
                            else if (!startup) c[1]++;
                        }
                    }
                }
            }
            finally { md.Dispose(); }

            foreach (var e in entries)
            {
                // A config-wide subscription short-circuits the per-entry counting.
                if (hasEvent) { result[e] = ApplyMode.Live; continue; }

                int startup = 0, tick = 0, subs = 0;
                List<string> ids;
                // An entry can be held by several fields; their counts are summed.
                if (map.TryGetValue(e, out ids))
                    foreach (var id in ids)
                    {
                        int[] c;
                        if (fieldInfo.TryGetValue(id, out c)) { startup += c[0]; tick += c[1]; subs += c[2]; }
                    }
                string k = e.Definition.Key;
                if (tickKeys.Contains(k)) tick++;
                if (startKeys.Contains(k)) startup++;

                // Example: a field read via Value once in Awake and once in Update gives startup
                // 1, tick 1, so Live; only the Awake read would give Restart; no reads at all
                // gives Unknown.
                result[e] = subs > 0 || tick > 0 ? ApplyMode.Live
                          : startup > 0 ? ApplyMode.Restart : ApplyMode.Unknown;
            }
            return result;
        }

        /// <summary>
        /// First scans static fields of every type in the assembly, then instance fields of the
        /// plugin and of the objects found, recording each field that holds a wanted entry.
        /// </summary>
        private static void MapFields(Assembly asm, object plugin, List<ConfigEntryBase> entries,
            Dictionary<ConfigEntryBase, List<string>> map)
        {
            var want = new HashSet<ConfigEntryBase>(entries);
            var queue = new List<object>();
            if (plugin != null) queue.Add(plugin);

            Type[] types;
            // When some types fail to load, the types that did load are still scanned.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (var t in types)
            {
                // Static fields of open generic types cannot be read, so such types are skipped.
                if (t.ContainsGenericParameters) continue;
                foreach (var fi in SafeFields(t, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    object v;
                    try { v = fi.GetValue(null); } catch { continue; }
                    Record(v, fi, want, map);
                    // Same-assembly class instances held in static fields are queued as holders
                    // whose instance fields are scanned in the loop below.
                    if (v != null && IsHolderCandidate(v.GetType(), asm)) queue.Add(v);
                }
            }

            var seen = new HashSet<object>();
            for (int q = 0; q < queue.Count; q++)
            {
                object holder = queue[q];
                // The seen set keeps an object reached through several fields from being scanned
                // twice.
                if (holder == null || !seen.Add(holder)) continue;
                foreach (var fi in SafeFields(holder.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    object v;
                    try { v = fi.GetValue(holder); } catch { continue; }
                    Record(v, fi, want, map);
                    // Only values found directly on the plugin object are queued, and only while
                    // the queue index is below 64, so the walk goes one level below the plugin.
                    if (q < 64 && v != null && holder == plugin && IsHolderCandidate(v.GetType(), asm)) queue.Add(v);
                }
            }
        }

        private static bool IsHolderCandidate(Type t, Assembly asm)
        {
            // Holders are class instances from the plugin's own assembly that are not config
            // entries themselves.
            return t.Assembly == asm && t.IsClass && !typeof(ConfigEntryBase).IsAssignableFrom(t);
        }

        private static IEnumerable<FieldInfo> SafeFields(Type t, BindingFlags flags)
        {
            try { return t.GetFields(flags); } catch { return new FieldInfo[0]; }
        }

        private static void Record(object value, FieldInfo f, HashSet<ConfigEntryBase> entries,
            Dictionary<ConfigEntryBase, List<string>> map)
        {
            var e = value as ConfigEntryBase;
            if (e == null || !entries.Contains(e)) return;
            List<string> l;
            if (!map.TryGetValue(e, out l)) map[e] = l = new List<string>();
            // Reflection names nested types with '+', Cecil with '/'; the swap lets these ids
            // match FieldId's output.
            string id = f.DeclaringType.FullName.Replace('+', '/') + "::" + f.Name;
            if (!l.Contains(id)) l.Add(id);
        }

        private static IEnumerable<Mono.Cecil.TypeDefinition> AllTypes(Mono.Cecil.ModuleDefinition m)
        {
            // Depth-first walk that yields top-level types and all their nested types, in no fixed
            // order.
            var stack = new Stack<Mono.Cecil.TypeDefinition>(m.Types);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                yield return t;
                foreach (var n in t.NestedTypes) stack.Push(n);
            }
        }

        private static string FieldId(Mono.Cecil.FieldReference f)
        {
            return f.DeclaringType.FullName + "::" + f.Name;
        }

        private static bool NextIsValueGet(IList<Mono.Cecil.Cil.Instruction> ins, int i)
        {
            // Looks only at the next two instructions for a call to get_Value or get_BoxedValue,
            // covering a direct load-then-get sequence.
            for (int j = i + 1; j < ins.Count && j <= i + 2; j++)
            {
                var callee = ins[j].Operand as Mono.Cecil.MethodReference;
                if (callee != null && (callee.Name == "get_Value" || callee.Name == "get_BoxedValue"))
                    return true;
            }
            return false;
        }

        private static bool NextIsSubscription(IList<Mono.Cecil.Cil.Instruction> ins, int i)
        {
            // Looks up to 14 instructions ahead for an add_SettingChanged call on any type; a
            // value get found first means the load was a read, not a subscription.
            for (int j = i + 1; j < ins.Count && j <= i + 14; j++)
            {
                var callee = ins[j].Operand as Mono.Cecil.MethodReference;
                if (callee == null) continue;
                if (callee.Name == "add_SettingChanged") return true;
                if (callee.Name == "get_Value" || callee.Name == "get_BoxedValue") return false;
            }
            return false;
        }

        /// <summary>
        /// Collects string literals from the 12 instructions before a Bind call, stopping at an
        /// earlier Bind, and returns the second one in code order, which for Bind(section, key,
        /// ...) is the key.
        /// </summary>
        private static string FindKeyString(IList<Mono.Cecil.Cil.Instruction> ins, int bindIndex)
        {
            var strs = new List<string>();
            for (int k = bindIndex - 1; k >= 0 && k >= bindIndex - 12; k--)
            {
                // Inserting at the front keeps the strings in the order the code loads them while
                // walking backwards.
                if (ins[k].OpCode == Mono.Cecil.Cil.OpCodes.Ldstr) strs.Insert(0, (string)ins[k].Operand);
                if (ins[k].OpCode == Mono.Cecil.Cil.OpCodes.Call || ins[k].OpCode == Mono.Cecil.Cil.OpCodes.Callvirt)
                {
                    var callee = ins[k].Operand as Mono.Cecil.MethodReference;
                    if (callee != null && callee.Name == "Bind") break;
                }
            }
            return strs.Count >= 2 ? strs[1] : null;
        }
    }

    // =================================================================
    // Opens the menu from within the game: clones the top button of a
    // menu panel and places the copy beside or above it
    // =================================================================
    internal static class MenuButtonInjector
    {
        /// <summary>
        /// RightOfFirst places the clone beside the top button; AboveFirst stacks it above, falling
        /// back to beside when the column has fewer than two buttons.
        /// </summary>
        public enum Placement { RightOfFirst, AboveFirst }

        /// <summary>
        /// Also serves as the marker that makes Inject skip a panel that already has the button.
        /// </summary>
        private const string ObjectName = "ModMenuButton";
        /// <summary>
        /// Target width of the clone in its parent's local units, also used as the threshold in
        /// ShortenBar.
        /// </summary>
        private const float Width = 300f;
        private const float Gap = 40f;

        public static void Inject(GameObject panel, Placement placement, GameObject closeWindowWhenHidden)
        {
            if (panel == null) { ModMenuPlugin.Log.LogWarning("Menu panel not found."); return; }
            // The search includes inactive children, so a hidden earlier copy also prevents a
            // second one.
            if (panel.GetComponentsInChildren<Transform>(true).Any(t => t.name == ObjectName)) return;

            // Only buttons carrying a TextMeshPro label are candidates, since the clone's label is
            // rewritten.
            var all = panel.GetComponentsInChildren<Button>(true)
                .Where(b => b.GetComponentInChildren<TMP_Text>(true) != null).ToList();
            if (all.Count == 0)
            {
                ModMenuPlugin.Log.LogWarning("No menu buttons to copy in " + panel.name + ".");
                return;
            }

            // the column holding the most buttons
            Transform columnParent = all.GroupBy(b => b.transform.parent)
                                        .OrderByDescending(g => g.Count()).First().Key;
            // Active buttons of that column are ordered top to bottom by world y, so column[0] is
            // the topmost.
            var column = all.Where(b => b.transform.parent == columnParent && b.gameObject.activeSelf)
                             .OrderByDescending(b => b.transform.position.y).ToList();
            // If every column button is inactive, the unsorted full list is used and its first
            // entry becomes the template.
            if (column.Count == 0) column = all;

            var first = column[0];
            var clone = CreateClone(first);

            if (placement == Placement.AboveFirst && column.Count >= 2)
                PlaceAbove(clone, first, column[1]);
            else
                PlaceBeside(clone, first);

            ModMenuWindow.Instance.TrackMenuButton(clone, panel, closeWindowWhenHidden);
        }

        // ----- clone -------------------------------------------------
        private static GameObject CreateClone(Button template)
        {
            // Parented like the template so it shares its canvas, scale and anchoring space.
            var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            clone.name = ObjectName;

            // the clone inherits the original's click and submit triggers and
            // its click handlers; drop the triggers and replace the click event
            // outright, since UnityEvent.RemoveAllListeners leaves persistent
            // handlers in place
            foreach (var t in clone.GetComponents<EventTrigger>())
                t.triggers.RemoveAll(e => e.eventID == EventTriggerType.PointerClick
                                       || e.eventID == EventTriggerType.Submit);
            var button = clone.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => ModMenuWindow.Instance.Open());

            var label = clone.GetComponentInChildren<TMP_Text>(true);
            // Keeps the template's prefix and casing style, e.g. "> Play" becomes "> Mods".
            label.text = Relabel(label.text);
            return clone;
        }

        // ----- placement A: stacked, above the first button ----------
        private static void PlaceAbove(GameObject clone, Button first, Button second)
        {
            // The step between the two top buttons is repeated upward, e.g. first at y 100 and
            // second at y 40 put the clone at y 160.
            var p = first.transform.position - second.transform.position;
            clone.transform.position = first.transform.position + p;
            ShortenBar(clone, Width);
            FinishPlacement(clone);
            ModMenuPlugin.Log.LogInfo("Added Mods button above '" + Label(first).Trim()
                + "'. Game menu buttons untouched.");
        }

        private static void FinishPlacement(GameObject clone)
        {
            // Reuses an existing LayoutElement so the copy of one from the template is not
            // duplicated.
            var le = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            clone.transform.SetAsLastSibling();
            clone.SetActive(true);
        }

        // ----- placement B: side by side (default) -------------------
        private static void PlaceBeside(GameObject clone, Button first)
        {
            var cloneRT = (RectTransform)clone.transform;
            var firstRT = Rect(first);

            // real bounds of the first button (its own children included)
            float left = float.MaxValue, right = float.MinValue;
            var corners = new Vector3[4];
            // Children can reach past the button's own rect, so the widest extent of every child
            // is taken in world space.
            foreach (var r in firstRT.GetComponentsInChildren<RectTransform>(true))
            {
                r.GetWorldCorners(corners);
                left = Mathf.Min(left, corners[0].x);
                right = Mathf.Max(right, corners[2].x);
            }
            // Converts the world width into parent-local units, e.g. 600 world units under a
            // parent scaled 2 give 300; a zero or negative scale falls back to 1.
            float unitBarW = (right - left) /
                             (firstRT.parent != null && firstRT.parent.lossyScale.x > 0 ? firstRT.parent.lossyScale.x : 1f);

            // Example: a 300 unit bar plus the 40 unit gap places the clone 340 units right of the
            // first button.
            cloneRT.anchoredPosition = firstRT.anchoredPosition + new Vector2(unitBarW + Gap, 0);

            ShortenBar(clone, Width);

            // keep it out of the parent's layout group, which would
            // otherwise move it back into the column
            var le = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            // As the last sibling the clone is drawn above the other buttons.
            clone.transform.SetAsLastSibling();
            clone.SetActive(true);

            ModMenuPlugin.Log.LogInfo("Added Mods button to the right of '" + Label(first).Trim()
                + "' (bar " + unitBarW.ToString("0") + " -> " + Width.ToString("0")
                + "). Game menu buttons untouched.");
        }

        // ----- shortening (left edges kept in place) -----------------
        // width only: height and vertical position are never touched
        private static void ShortenBar(GameObject clone, float width)
        {
            // Left edges and positions of all rects are recorded before any resize, because
            // resizing a parent shifts its children.
            var rects = clone.GetComponentsInChildren<RectTransform>(true);
            var corners = new Vector3[4];
            var left = new float[rects.Length];
            var pos = new Vector3[rects.Length];
            for (int i = 0; i < rects.Length; i++)
            {
                rects[i].GetWorldCorners(corners);
                left[i] = corners[0].x;
                pos[i] = rects[i].position;
            }

            for (int i = 0; i < rects.Length; i++)
            {
                var r = rects[i];
                // horizontally stretched rects take their width from the anchors
                bool fixedWidth = !Mathf.Approximately(r.anchorMin.x, r.anchorMax.x);
                // Rects whose anchors differ on x take their width from the parent and are left as
                // they are.
                if (fixedWidth) continue;

                // Only rects more than one unit wider than the target are resized; the rest are
                // put back at their recorded position.
                if (r.rect.width > width + 1f)
                {
                    r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                    r.position = pos[i];
                    r.GetWorldCorners(corners);
                    // Resizing around the pivot moves the left edge, so the rect is shifted back
                    // until its left edge matches the recorded one.
                    r.position += new Vector3(left[i] - corners[0].x, 0, 0);
                }
                else
                {
                    r.position = pos[i];
                }
            }
        }

        // ----- helpers -----------------------------------------------
        private static RectTransform Rect(Button b) { return (RectTransform)b.transform; }

        internal static string Relabel(string original)
        {
            // An empty label gets a default prefix; a label with no letters keeps its text and
            // gets "Mods" appended, e.g. ">>" becomes ">>Mods".
            if (string.IsNullOrEmpty(original)) return "> Mods";
            int i = 0;
            while (i < original.Length && !char.IsLetter(original[i])) i++;   // skip "> " etc.
            if (i >= original.Length) return original + "Mods";

            string word = original.Substring(i).Trim();
            // An all-caps word gives "MODS", an all-lowercase one gives "mods", and mixed case
            // gives "Mods"; everything after the prefix is replaced.
            string fix = word == word.ToUpperInvariant() ? "MODS"
                       : word == word.ToLowerInvariant() ? "mods" : "Mods";
            return original.Substring(0, i) + fix;
        }

        private static string Label(Button b)
        {
            var t = b.GetComponentInChildren<TMP_Text>(true);
            // Returns an empty string when there is no label or its text is null, so callers can
            // Trim safely.
            return t != null ? t.text ?? string.Empty : string.Empty;
        }
    }
}
