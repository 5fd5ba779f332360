/*
 * Reads Kopernicus body configs from the GameDatabase and finds the radiation level and reach of
 * each planet that declares a ModuleRadiationSource module. EnsureConfigsLoaded scans the configs
 * once and caches one entry per body name. TryGetEffectivePlanetRadiation looks up that entry and
 * checks the body with IsKopernicusBody. It then adds the configured extra radius to the body's
 * highest terrain point, which GetHighPointRadius works out from the live PQS and from the same
 * configs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NovaHazmatSuits
{
    /// <summary>
    /// One body's settings as read from a ModuleRadiationSource MODULE in a Kopernicus Body config;
    /// EnsureConfigsLoaded sets every field explicitly when it builds one.
    /// </summary>
    public class PlanetRadiationEntry
    {
        public string bodyName;
        public int radiationCategory = 3;
        public double extraRadiationRadius;
        public bool hasKopernicus;
    }

    public static class PlanetRadiationResolver
    {
        /// <summary>
        /// Keyed by trimmed body name; OrdinalIgnoreCase lets a lookup by CelestialBody.bodyName
        /// match config names that differ only in case.
        /// </summary>
        private static readonly Dictionary<string, PlanetRadiationEntry> entries =
            new Dictionary<string, PlanetRadiationEntry>(StringComparer.OrdinalIgnoreCase);

        private static bool loadedConfigs;

        public static void EnsureConfigsLoaded()
        {
            // The flag is set before any reading, so the config scan runs at most once per
            // process; nothing in this class clears it.
            if (loadedConfigs) return;
            loadedConfigs = true;

            entries.Clear();

            if (GameDatabase.Instance == null) return;

            UrlDir.UrlConfig[] configs = GameDatabase.Instance.GetConfigs("Kopernicus");
            if (configs == null) return;

            for (int i = 0; i < configs.Length; i++)
            {
                ConfigNode root = configs[i].config;
                if (root == null) continue;

                // Only top-level Body nodes of each Kopernicus config are scanned.
                ConfigNode[] bodyNodes = root.GetNodes("Body");
                for (int b = 0; b < bodyNodes.Length; b++)
                {
                    string bodyName = bodyNodes[b].GetValue("name");
                    if (string.IsNullOrEmpty(bodyName)) continue;

                    // The module must sit under Body > Properties > MODULE with name
                    // ModuleRadiationSource; a body without it gets no entry and so no planet
                    // radiation.
                    ConfigNode props = bodyNodes[b].GetNode("Properties");
                    if (props == null) continue;

                    ConfigNode[] propNodes = props.GetNodes("MODULE");
                    for (int m = 0; m < propNodes.Length; m++)
                    {
                        string name = propNodes[m].GetValue("name");
                        if (!string.Equals(name, "ModuleRadiationSource", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // These defaults apply when a key is absent: category 3 and no extra
                        // radius. If a value is present but does not parse, TryParse writes 0 into
                        // the out variable instead.
                        int cat = 3;
                        double extraR = 0.0;

                        string catValue = propNodes[m].GetValue("radiationCategory");
                        if (!string.IsNullOrEmpty(catValue))
                        {
                            int.TryParse(catValue,
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out cat);
                        }

                        string radValue = propNodes[m].GetValue("radiationRadius");
                        if (!string.IsNullOrEmpty(radValue))
                        {
                            double.TryParse(radValue,
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out extraR);
                        }

                        // A later matching MODULE for the same body name, in this config or
                        // another, replaces the earlier entry.
                        entries[bodyName.Trim()] = new PlanetRadiationEntry
                        {
                            bodyName = bodyName.Trim(),
                            radiationCategory = cat,
                            extraRadiationRadius = extraR,
                            hasKopernicus = true
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once for an entry built from configs; otherwise it looks for any
        /// component on the body's GameObject whose type's full name contains "Kopernicus",
        /// ignoring case, and gives false for a null body or GameObject.
        /// </summary>
        public static bool IsKopernicusBody(CelestialBody body, PlanetRadiationEntry entry)
        {
            if (entry != null && entry.hasKopernicus)
                return true;

            if (body == null || body.gameObject == null)
                return false;

            Component[] comps = body.gameObject.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] == null) continue;

                string fullName = comps[i].GetType().FullName ?? string.Empty;
                if (fullName.IndexOf("Kopernicus", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the largest of body.Radius, the PQS radiusMax, and Radius + offset + deformity for
        /// every enabled VertexHeightMap PQSMod and every VertexHeightMap node in a matching
        /// Kopernicus Body config. Example: Radius 600000 with a height map of offset -500 and
        /// deformity 7000 gives 606500, kept if radiusMax is lower. A null body gives 0.
        /// </summary>
        public static double GetHighPointRadius(CelestialBody body)
        {
            if (body == null) return 0.0;

            double maxRadius = body.Radius;

            if (body.pqsController != null)
            {
                if (body.pqsController.radiusMax > maxRadius)
                    maxRadius = body.pqsController.radiusMax;

                // Passing true includes mods on inactive child objects.
                PQSMod[] mods = body.pqsController.GetComponentsInChildren<PQSMod>(true);
                if (mods != null)
                {
                    for (int i = 0; i < mods.Length; i++)
                    {
                        PQSMod mod = mods[i];
                        if (mod == null || !mod.modEnabled) continue;

                        PQSMod_VertexHeightMap hm = mod as PQSMod_VertexHeightMap;
                        if (hm != null)
                        {
                            double candidate = body.Radius + hm.heightMapOffset + hm.heightMapDeformity;
                            if (candidate > maxRadius)
                                maxRadius = candidate;
                        }
                    }
                }
            }

            // The configs are scanned again on each call; the cached entries hold no terrain data.
            if (GameDatabase.Instance != null)
            {
                UrlDir.UrlConfig[] configs = GameDatabase.Instance.GetConfigs("Kopernicus");
                if (configs != null)
                {
                    for (int c = 0; c < configs.Length; c++)
                    {
                        ConfigNode root = configs[c].config;
                        ConfigNode[] bodyNodes = root.GetNodes("Body");

                        for (int i = 0; i < bodyNodes.Length; i++)
                        {
                            if (!string.Equals(bodyNodes[i].GetValue("name"), body.bodyName,
                                StringComparison.OrdinalIgnoreCase))
                                continue;

                            ConfigNode pqs = bodyNodes[i].GetNode("PQS");
                            ConfigNode mods = pqs != null ? pqs.GetNode("Mods") : null;
                            // A Body without PQS or Mods nodes yields an empty array, so the loop
                            // below adds no candidates.
                            ConfigNode[] hmNodes = mods != null ? mods.GetNodes("VertexHeightMap") : new ConfigNode[0];

                            for (int j = 0; j < hmNodes.Length; j++)
                            {
                                // A missing or unparsable offset or deformity counts as 0, since
                                // TryParse writes 0 when it fails.
                                double offset = 0.0;
                                double deformity = 0.0;

                                double.TryParse(hmNodes[j].GetValue("offset"),
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out offset);

                                double.TryParse(hmNodes[j].GetValue("deformity"),
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out deformity);

                                double candidate = body.Radius + offset + deformity;
                                if (candidate > maxRadius)
                                    maxRadius = candidate;
                            }
                        }
                    }
                }
            }

            return maxRadius;
        }

        /// <summary>
        /// Returns false with both outputs at 0 unless the body has a cached entry and counts as a
        /// Kopernicus body. On success the radius from center is the high point plus the extra
        /// radius when that is positive: a high point of 606500 with radiationRadius 2000 gives
        /// 608500, while a radius of 0 or below gives 606500.
        /// </summary>
        public static bool TryGetEffectivePlanetRadiation(CelestialBody body, out int category, out double effectiveRadiusFromCenter)
        {
            category = 0;
            effectiveRadiusFromCenter = 0.0;

            if (body == null) return false;

            // Loads the cache on first use, so callers need no separate setup call.
            EnsureConfigsLoaded();

            PlanetRadiationEntry entry;
            if (!entries.TryGetValue(body.bodyName, out entry))
                return false;

            if (!IsKopernicusBody(body, entry))
                return false;

            double highPoint = GetHighPointRadius(body);
            double extraRad = entry.extraRadiationRadius > 0.0 ? entry.extraRadiationRadius : 0.0;

            // high point + radiationRadius if provided
            effectiveRadiusFromCenter = extraRad > 0.0 ? highPoint + extraRad : highPoint;
            category = entry.radiationCategory;

            return true;
        }
    }
}
