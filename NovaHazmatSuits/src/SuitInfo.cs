/*
 * Fixed per-tier tables of suit names, unlock costs and texture paths, indexed 0 to MaxTier with
 * index 0 standing for no suit, plus conversions between tier numbers and names.
 */
using UnityEngine;

namespace NovaHazmatSuits
{
    public static class SuitInfo
    {
        /// <summary>
        /// Each table holds MaxTier + 1 entries, and RadiationRules and SuitProgress clamp tiers to
        /// this value, so adding a tier means adding an entry to every table here and a column to
        /// RadiationRules.Durations.
        /// </summary>
        public const int MaxTier = 4;

        public static readonly string[] Names =
        {
            "No suit",
            "Mk1 Hazmat suit",
            "Mk2 Hazmat suit",
            "Mk3 Hazmat suit",
            "Mk4 Hazmat suit"
        };

        public static readonly double[] Costs =
        {
            0,
            10000,
            25000,
            40500,
            95000
        };

        public static readonly string[] Textures =
        {
            null,
            "NOVA_Interstellar/EVAsuits/mk1/radiation_eva_mk1_diffuse",
            "NOVA_Interstellar/EVAsuits/mk2/radiation_eva_mk2_diffuse",
            "NOVA_Interstellar/EVAsuits/mk3/radiation_eva_mk3_diffuse",
            "NOVA_Interstellar/EVAsuits/mk4/radiation_eva_mk4_diffuse"
        };

        /// <summary>
        /// Out-of-range tiers are clamped, so Name(-3) is "No suit" and Name(9) is "Mk4 Hazmat
        /// suit".
        /// </summary>
        public static string Name(int tier)
        {
            return Names[Mathf.Clamp(tier, 0, MaxTier)];
        }

        /// <summary>
        /// Inverse of Name: matches the trimmed text against Names ignoring case and returns its
        /// index; null, empty or unknown text gives 0. SuitProgress stores tiers as these names, so
        /// changing a Names entry stops files written with the old name from reading back as that
        /// tier.
        /// </summary>
        public static int Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            s = s.Trim();

            for (int i = 0; i < Names.Length; i++)
            {
                if (string.Equals(Names[i], s, System.StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return 0;
        }
    }
}
