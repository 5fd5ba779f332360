/*
 * Looks up a value per radiation category and suit tier in a fixed table, and a radaway bonus per
 * tier, clamping the inputs so that any integer gives a value.
 */
using UnityEngine;

namespace NovaHazmatSuits
{
    public static class RadiationRules
    {
        // [category][tier], category 1..5, tier 0..4
        public static readonly double[,] Durations =
        {
            { 0,    0,   0,   0,    0   },
            { 300,  1380, 1920, 2880, 3600 },
            { 120,  720,  1380, 1920, 2880 },
            { 60,   480,  660,  1380, 2700 },
            { 30,   240,  420,  1140, 1380 },
            { 5,    60,   120,   660,  960 }
        };

        /// <summary>
        /// Example: GetMaxTime(3, 2) reads row 3, column 2 and returns 660; GetMaxTime(9, -1)
        /// clamps to (5, 0) and returns 5. Row 0 is never read because category is clamped to at
        /// least 1.
        /// </summary>
        public static double GetMaxTime(int category, int tier)
        {
            category = Mathf.Clamp(category, 1, 5);
            tier = Mathf.Clamp(tier, 0, SuitInfo.MaxTier);
            return Durations[category, tier];
        }

        /// <summary>
        /// Tiers 1 to 4 map to the listed values; tier 0, and anything clamped to 0, falls to the
        /// default of 55.
        /// </summary>
        public static double GetRadawayBonus(int tier)
        {
            tier = Mathf.Clamp(tier, 0, SuitInfo.MaxTier);
            switch (tier)
            {
                case 1: return 540.0;
                case 2: return 660.0;
                case 3: return 840.0;
                case 4: return 1140.0;
                default: return 55.0;
            }
        }
    }
}
