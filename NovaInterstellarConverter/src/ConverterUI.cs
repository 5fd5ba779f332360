/*
 * Drives one matter-converter module in flight through a single persistent window. Show creates
 * the hosting object on its first call, points the window at a module and reopens it. OnGUI then
 * rescans the vessel every half second of real time and lays out the window through Draw. Draw's
 * three tabs read and write the module's public state directly: the deconstruct set, the resource
 * build target and goal, and stored or buildable cargo parts, which go to DeconstructPart and
 * BuildPart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NovaInterstellar.Converter
{
    /// <summary>
    /// Panel for a converter: resource deconstruction toggles, a resource build target,
    /// and deconstruction/building of stored cargo parts.
    /// </summary>
    public class ConverterUI : MonoBehaviour
    {
        /// <summary>
        /// One shared instance, so opening another converter's panel retargets this same window
        /// instead of adding a second one.
        /// </summary>
        private static ConverterUI inst;
        private ModuleNovaMatterConverter mod;
        private int tab;
        private Vector2 scrollA;
        private Vector2 scrollB;
        /// <summary>
        /// Unscaled time after which the next Scan runs; Show resets it to 0 so the first frame
        /// after opening rescans at once.
        /// </summary>
        private float nextScan;
        private bool open;
        /// <summary>
        /// GUILayout.Window returns the dragged rect and it is stored back here, so the position
        /// survives closing and reopening.
        /// </summary>
        private Rect win = new Rect(200f, 120f, 520f, 560f);
        /// <summary>
        /// Shared by the resource filter and the part filter, so text typed on one tab also filters
        /// the other.
        /// </summary>
        private string search = "";
        /// <summary>
        /// Raw text of the amount box; it is parsed only when a resource button is clicked.
        /// </summary>
        private string goal = "";
        private List<KeyValuePair<PartResourceDefinition, double>> vesselRes = new List<KeyValuePair<PartResourceDefinition, double>>();
        /// <summary>
        /// Filled only while empty, so after the first successful fill it is never refreshed, even
        /// for a different module.
        /// </summary>
        private List<AvailablePart> cargo = new List<AvailablePart>();

        public static void Show(ModuleNovaMatterConverter m)
        {
            if (inst == null)
            {
                GameObject go = new GameObject("NovaConverterUI");
                // Keeps the window object across scene loads; OnGUI draws nothing outside flight.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<ConverterUI>();
            }
            inst.mod = m;
            inst.open = true;
            inst.nextScan = 0f;
            // Prefills the box with the remaining goal, e.g. 250.4 shows "250"; a goal of 0 (fill
            // storage) leaves it blank.
            inst.goal = m.buildGoalUnits > 0f ? m.buildGoalUnits.ToString("F0") : "";
        }

        /// <summary>Totals the vessel's convertible resources and, once, collects the available cargo parts.</summary>
        private void Scan()
        {
            vesselRes.Clear();
            var totals = new Dictionary<string, double>();
            foreach (Part p in mod.vessel.parts)
            {
                foreach (PartResource r in p.Resources)
                {
                    if (mod.Excluded.Contains(r.resourceName)) continue;
                    double have;
                    // TryGetValue leaves have at 0 on a first sighting, so amounts add up across
                    // parts, e.g. tanks of 400 and 200 give 600.
                    totals.TryGetValue(r.resourceName, out have);
                    totals[r.resourceName] = have + r.amount;
                }
            }
            foreach (KeyValuePair<string, double> kv in totals)
            {
                PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(kv.Key);
                // Names with no resource definition are dropped from the list.
                if (def != null) vesselRes.Add(new KeyValuePair<PartResourceDefinition, double>(def, kv.Value));
            }
            if (cargo.Count == 0)
            {
                foreach (AvailablePart ap in PartLoader.LoadedPartsList)
                {
                    if (ap.partPrefab == null || ap.partPrefab.FindModuleImplementing<ModuleCargoPart>() == null) continue;
                    // With no R&D instance the tech check is skipped and every cargo part is
                    // listed.
                    if (ResearchAndDevelopment.Instance != null && !ResearchAndDevelopment.PartTechAvailable(ap)) continue;
                    cargo.Add(ap);
                }
            }
        }

        private void OnGUI()
        {
            if (!open || mod == null || mod.vessel == null || !HighLogic.LoadedSceneIsFlight) return;
            if (Time.unscaledTime > nextScan)
            {
                Scan();
                nextScan = Time.unscaledTime + 0.5f;
            }
            // 94417 is the fixed window id; Unity calls Draw to fill the window.
            win = GUILayout.Window(94417, win, Draw, "Matter Deconstructor / Reconstructor");
        }

        private void Draw(int id)
        {
            PartResource atoms = mod.Atoms;
            GUILayout.Label(atoms == null
                ? "No Atoms resource!"
                : "Atoms: " + atoms.amount.ToString("F0") + " / " + atoms.maxAmount.ToString("F0") + " kg      " + mod.status);
            if (!string.IsNullOrEmpty(mod.Message)) GUILayout.Label(mod.Message);
            tab = GUILayout.Toolbar(tab, new[] { "Deconstruct", "Build resource", "Stored parts" });

            if (tab == 0)
            {
                GUILayout.Label("Tick a resource to turn it into atoms continuously (stock + modded).");
                scrollA = GUILayout.BeginScrollView(scrollA, GUILayout.Height(400f));
                foreach (KeyValuePair<PartResourceDefinition, double> res in vesselRes)
                {
                    bool was = mod.Decon.Contains(res.Key.name);
                    bool now = GUILayout.Toggle(was, res.Key.displayName + "  -  " + res.Value.ToString("F1") + " units  ("
                                                     + mod.KgPerUnit(res.Key).ToString("F2") + " kg/unit)");
                    // Only an actual change touches the set, so unchanged rows cost nothing.
                    if (now == was) continue;
                    if (now) mod.Decon.Add(res.Key.name);
                    else mod.Decon.Remove(res.Key.name);
                    // Writes the set back to the persisted string after every toggle so it
                    // survives a save.
                    mod.SaveDecon();
                }
                GUILayout.EndScrollView();
            }
            else if (tab == 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Search");
                search = GUILayout.TextField(search);
                GUILayout.Label("Amount (blank = fill)");
                goal = GUILayout.TextField(goal, GUILayout.Width(70f));
                GUILayout.EndHorizontal();
                string left = mod.buildGoalUnits > 0f ? "  (" + mod.buildGoalUnits.ToString("F0") + " left)" : "";
                GUILayout.Label(string.IsNullOrEmpty(mod.buildTarget) ? "Building: nothing" : "Building: " + mod.buildTarget + left);
                // Clearing the target stops FixedUpdate's build step on its next tick.
                if (!string.IsNullOrEmpty(mod.buildTarget) && GUILayout.Button("Stop building"))
                {
                    mod.buildTarget = "";
                    mod.buildGoalUnits = 0f;
                }
                scrollB = GUILayout.BeginScrollView(scrollB, GUILayout.Height(330f));
                foreach (PartResourceDefinition def in PartResourceLibrary.Instance.resourceDefinitions)
                {
                    if (mod.Excluded.Contains(def.name)) continue;
                    // A resource shows when the search text occurs, ignoring case, in either its
                    // display name or its internal name.
                    if (search.Length > 0
                        && def.displayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                        && def.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (GUILayout.Button(def.displayName + "   (" + mod.KgPerUnit(def).ToString("F2") + " kg/unit)"))
                    {
                        float amount;
                        // Text that fails to parse, or is zero or negative, gives 0, meaning fill
                        // storage: "abc" gives 0, "50" gives 50.
                        mod.buildGoalUnits = float.TryParse(goal, out amount) && amount > 0f ? amount : 0f;
                        mod.buildTarget = def.name;
                    }
                }
                GUILayout.EndScrollView();
            }
            else if (tab == 2)
            {
                GUILayout.Label("Stored parts on this vessel (click = deconstruct into atoms)");
                // Reuses the deconstruct tab's scroll position.
                scrollA = GUILayout.BeginScrollView(scrollA, GUILayout.Height(170f));
                foreach (ModuleInventoryPart inv in mod.Inventories())
                {
                    // Iterates a copy of the keys because a click removes the slot from
                    // storedParts.
                    foreach (int slot in new List<int>(inv.storedParts.Keys))
                    {
                        StoredPart sp;
                        if (!inv.storedParts.TryGetValue(slot, out sp)) continue;
                        AvailablePart ap = PartLoader.getPartInfoByName(sp.partName);
                        string title = ap != null ? ap.title : sp.partName;
                        if (GUILayout.Button(title + "   (" + inv.part.partInfo.title + " slot " + slot + ")"))
                        {
                            mod.DeconstructPart(inv, slot);
                            // Leaves only this inventory's loop; the remaining inventories are
                            // still drawn this frame.
                            break;
                        }
                    }
                }
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Build part - search");
                search = GUILayout.TextField(search);
                GUILayout.EndHorizontal();
                scrollB = GUILayout.BeginScrollView(scrollB, GUILayout.Height(190f));
                foreach (AvailablePart ap in cargo)
                {
                    if (search.Length > 0
                        && ap.title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                        && ap.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Shows the prefab's mass, which is exactly what BuildPart will charge.
                    if (GUILayout.Button(ap.title + "   (" + ModuleNovaMatterConverter.PartKg(ap).ToString("F1") + " kg atoms)"))
                        mod.BuildPart(ap);
                }
                GUILayout.EndScrollView();
            }

            // Only hides the window; the object and its cached lists remain.
            if (GUILayout.Button("Close")) open = false;
            GUI.DragWindow();
        }
    }
}
