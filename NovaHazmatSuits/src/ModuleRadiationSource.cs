using UnityEngine;

namespace NovaHazmatSuits
{
    public class ModuleRadiationSource : PartModule
    {
        /// <summary>
        /// GetMaxTime clamps this to 1..5 when it is looked up.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int radiationCategory = 1; // default to slowest

        /// <summary>
        /// Radiation radius in meters.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double radiationRadius = 100.0;
    }
}
