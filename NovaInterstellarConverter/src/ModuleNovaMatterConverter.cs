/*
 * Turns selected vessel resources into a mass pool held as a resource on this part, and spends
 * that pool to make a chosen resource or whole cargo parts. OnStart fills the Excluded and Decon
 * sets from comma-separated strings. FixedUpdate, each physics tick, buys a mass budget with
 * electric charge, spends it first on deconstruction and then on the build target, and refunds the
 * charge for any budget left over. DeconstructPart and BuildPart are one-shot panel actions that
 * charge for a part's whole mass at once and refund when they can't finish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NovaInterstellar.Converter
{
    /// <summary>
    /// Continuously converts whatever resources the crew toggled into the pooled
    /// <c>Atoms</c> resource (counted in kg), and spends atoms from the pool on building
    /// a chosen resource or any cargo part that fits an inventory slot.  Drains electric
    /// charge while running; idles with no power.
    /// </summary>
    public class ModuleNovaMatterConverter : PartModule
    {
        /// <summary>
        /// Pool resource on this part; OnStart always adds it to Excluded.
        /// </summary>
        [KSPField] public string atomsResource = "Atoms";
        /// <summary>
        /// Comma list of names that are never deconstructed or built.
        /// </summary>
        [KSPField] public string excluded = "ElectricCharge,Atoms";
        [KSPField] public float rateKgPerSec = 20f;
        /// <summary>
        /// Charge per kg moved, in either direction.
        /// </summary>
        [KSPField] public float ecPerKg = 5f;
        /// <summary>
        /// Scales only the atoms gained from deconstruction; building always costs the full mass.
        /// </summary>
        [KSPField] public float efficiency = 1f;
        /// <summary>
        /// Mass given to resources whose density is zero.
        /// </summary>
        [KSPField] public float zeroDensityKgPerUnit = 0.1f;
        /// <summary>
        /// Persisted comma form of Decon, rewritten by SaveDecon.
        /// </summary>
        [KSPField(isPersistant = true)] public string deconList = "";
        [KSPField(isPersistant = true)] public string buildTarget = "";
        /// <summary>
        /// Counted down as units are built; the target is cleared when it reaches 0.
        /// </summary>
        [KSPField(isPersistant = true)] public float buildGoalUnits; // 0 = fill storage

        [KSPField(guiActive = true, guiName = "Converter")] public string status = "Idle";

        public HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Decon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Message = "";

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            Excluded.Clear();
            foreach (string e in excluded.Split(','))
            {
                string t = e.Trim();
                if (t.Length > 0) Excluded.Add(t);
            }
            // Charge and the pool are excluded even when the config list omits them.
            Excluded.Add("ElectricCharge");
            Excluded.Add(atomsResource);
            Decon.Clear();
            foreach (string e in deconList.Split(','))
            {
                string t = e.Trim();
                if (t.Length > 0) Decon.Add(t);
            }
        }

        [KSPEvent(guiActive = true, guiName = "Open Converter Panel")]
        public void OpenPanel()
        {
            ConverterUI.Show(this);
        }

        public void SaveDecon()
        {
            deconList = string.Join(",", new List<string>(Decon).ToArray());
        }

        // ------------------------------------------------------------- internals

        public PartResource Atoms { get { return part.Resources[atomsResource]; } }

        public double KgPerUnit(PartResourceDefinition d)
        {
            // Density is in tonnes per unit, so 0.005 gives 5 kg/unit.
            return d.density > 0 ? d.density * 1000.0 : zeroDensityKgPerUnit;
        }

        /// <summary>dry mass + resource mass of a part definition, in kg.</summary>
        public static double PartKg(AvailablePart ap)
        {
            // Uses the prefab's loaded resource amounts: 0.5 t dry plus 100 units at 0.005 t gives
            // 1.0 t, i.e. 1000 kg.
            double tons = ap.partPrefab.mass;
            foreach (PartResource r in ap.partPrefab.Resources)
                tons += r.amount * r.info.density;
            return tons * 1000.0;
        }

        /// <summary>Stored part stack size, read by reflection; 1 when missing or unreadable.</summary>
        private static int Qty(object storedPart)
        {
            // A missing field or a failed cast ends in 1, and values below 1 are raised to 1.
            try
            {
                var f = storedPart.GetType().GetField("quantity");
                if (f != null) return Math.Max(1, (int)f.GetValue(storedPart));
            }
            catch
            {
            }
            return 1;
        }

        private double TakeEC(double amount)
        {
            if (amount <= 0) return 0;
            // Returns what was actually drawn, which may be less than asked.
            return part.RequestResource("ElectricCharge", amount, ResourceFlowMode.ALL_VESSEL);
        }

        private void GiveEC(double amount)
        {
            // A negative request puts charge back into the vessel.
            if (amount > 0) part.RequestResource("ElectricCharge", -amount, ResourceFlowMode.ALL_VESSEL);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            PartResource atoms = this.Atoms;
            if (atoms == null)
            {
                status = "No Atoms resource in cfg";
                return;
            }
            bool doDecon = Decon.Count > 0;
            bool doBuild = !string.IsNullOrEmpty(buildTarget);
            if (!doDecon && !doBuild)
            {
                status = "Idle  (" + atoms.amount.ToString("F0") + " kg atoms)";
                return;
            }

            double dt = TimeWarp.fixedDeltaTime;
            // For example, 20 kg/s at a 0.02 s tick wants 0.4 kg and 2 EC at 5 EC/kg.
            double want = rateKgPerSec * dt;
            double ecWant = want * ecPerKg;
            double ecGot = TakeEC(ecWant);
            // Less than 0.1% of the wanted charge counts as unpowered.
            if (ecGot < ecWant * 0.001)
            {
                status = "No electric charge";
                return;
            }
            // Scales the budget by the share of charge obtained: 1 of 2 EC gives 0.2 kg.
            double work = want * (ecGot / ecWant); // kg of matter to move this tick

            // decon one resource at a time until the work budget is gone (or none enabled)
            double moved = 0;
            // Loops over a copy of the set; resources are drained in the set's enumeration order.
            foreach (string name in new List<string>(Decon))
            {
                if (work - moved <= 1e-9) break;
                PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(name);
                if (def == null || Excluded.Contains(name)) continue;
                double kg = KgPerUnit(def);
                double room = atoms.maxAmount - atoms.amount;
                if (room <= 1e-6) { status = "Atom storage full"; break; }
                // Caps units by the remaining budget and by free pool room after efficiency: work
                // 0.4 kg at 5 kg/unit gives 0.08 units.
                double units = Math.Min((work - moved) / kg, room / (kg * Math.Max(0.0001, efficiency)));
                if (units <= 0) continue;
                double got = part.RequestResource(def.id, units, ResourceFlowMode.ALL_VESSEL);
                if (got <= 0) continue;
                moved += got * kg;
                // The pool gains got*kg*efficiency, while moved counts the raw mass for charge
                // accounting.
                atoms.amount = Math.Min(atoms.maxAmount, atoms.amount + got * kg * efficiency);
            }

            if (doBuild)
            {
                PartResourceDefinition tgt = PartResourceLibrary.Instance.GetDefinition(buildTarget);
                if (tgt == null || Excluded.Contains(buildTarget)) { buildTarget = ""; }
                else
                {
                    double kg = KgPerUnit(tgt);
                    // Building uses only the budget left after deconstruction and what the pool
                    // can pay.
                    double units = Math.Min((work - moved) / kg, atoms.amount / kg);
                    if (buildGoalUnits > 0) units = Math.Min(units, buildGoalUnits);
                    if (units > 1e-9)
                    {
                        // A negative request fills tanks; negating the result gives the units
                        // actually accepted.
                        double built = -part.RequestResource(tgt.id, -units, ResourceFlowMode.ALL_VESSEL);
                        if (built > 0)
                        {
                            moved += built * kg;
                            atoms.amount = Math.Max(0, atoms.amount - built * kg);
                            if (buildGoalUnits > 0)
                            {
                                buildGoalUnits -= (float)built;
                                // A small threshold ends the goal despite float rounding.
                                if (buildGoalUnits <= 0.0001f) { buildGoalUnits = 0; buildTarget = ""; Message = "Build finished"; }
                            }
                        }
                        else if (atoms.amount < kg)
                            status = "Not enough atoms";
                    }
                }
            }

            // Refunds charge for unused budget: with 2 EC taken and 0.3 kg moved at 5 EC/kg, 0.5
            // EC returns; a fully used budget refunds 0.
            GiveEC(ecGot - moved * ecPerKg);
            status = moved > 0
                ? "Working  " + (moved / dt).ToString("F1") + " kg/s  (" + atoms.amount.ToString("F0") + " kg atoms)"
                : (status.StartsWith("Working") ? "Idle" : status);
        }

        /// <summary>Every cargo inventory on this vessel.</summary>
        public List<ModuleInventoryPart> Inventories()
        {
            var list = new List<ModuleInventoryPart>();
            if (vessel != null) list.AddRange(vessel.FindPartModulesImplementing<ModuleInventoryPart>());
            return list;
        }

        public bool DeconstructPart(ModuleInventoryPart inv, int slot)
        {
            PartResource atoms = this.Atoms;
            StoredPart sp;
            if (atoms == null || !inv.storedParts.TryGetValue(slot, out sp)) return false;
            AvailablePart ap = PartLoader.getPartInfoByName(sp.partName);
            if (ap == null) { Message = "Unknown part " + sp.partName; return false; }
            // A whole stack is converted at once, so its mass scales with the stored quantity. The
            // resources count as stored, not at the prefab's load.
            double kg = ap.partPrefab.mass;
            // Resources count at their stored snapshot amounts, not the prefab's.
            foreach (ProtoPartResourceSnapshot r in sp.snapshot.resources) kg += r.amount * r.definition.density;
            kg *= 1000.0 * Qty(sp);
            // Checked before any charge is taken, so a full pool costs nothing.
            if (atoms.amount + kg * efficiency > atoms.maxAmount + 1e-6) { Message = "Atom storage full"; return false; }
            double ec = kg * ecPerKg;
            double got = TakeEC(ec);
            // Refunds a partial draw and aborts.
            if (got < ec * 0.999) { GiveEC(got); Message = "Not enough electric charge (" + ec.ToString("F0") + " needed)"; return false; }
            // Uses ClearPartAtSlot through reflection when present, otherwise removes the
            // dictionary entry directly.
            MethodInfo slotClear = typeof(ModuleInventoryPart).GetMethod("ClearPartAtSlot", new Type[] { typeof(int) });
            if (slotClear != null) slotClear.Invoke(inv, new object[] { slot });
            else inv.storedParts.Remove(slot);
            atoms.amount = Math.Min(atoms.maxAmount, atoms.amount + kg * efficiency);
            Message = "Deconstructed " + ap.title + " (" + kg.ToString("F1") + " kg)";
            return true;
        }

        public bool BuildPart(AvailablePart ap)
        {
            PartResource atoms = this.Atoms;
            if (atoms == null) return false;
            double kg = PartKg(ap);
            // Checked before charging so a short pool costs no charge.
            if (atoms.amount < kg) { Message = "Need " + kg.ToString("F1") + " kg atoms"; return false; }
            double ec = kg * ecPerKg;
            double got = TakeEC(ec);
            if (got < ec * 0.999) { GiveEC(got); Message = "Not enough electric charge (" + ec.ToString("F0") + " needed)"; return false; }
            foreach (ModuleInventoryPart inv in Inventories())
            {
                // Takes the first empty slot, visiting inventories in the vessel's order; a
                // refused store moves on to the next slot.
                for (int s = 0; s < inv.InventorySlots; s++)
                {
                    if (inv.storedParts.ContainsKey(s)) continue;
                    if (inv.StoreCargoPartAtSlot(ap.partPrefab, s))
                    {
                        // Atoms are deducted only after the part is stored.
                        atoms.amount -= kg;
                        Message = "Built " + ap.title;
                        return true;
                    }
                }
            }
            // Nothing was stored, so all the charge is returned.
            GiveEC(got);
            Message = "No free inventory slot (or part does not fit)";
            return false;
        }
    }
}
