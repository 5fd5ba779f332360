/*
 * Keeps one save's suit state in static memory: unlocked tiers, each kerbal's equipped tier,
 * recorded stock suit appearances and radiation timers, all keyed by lower-cased kerbal name. Most
 * public members call EnsureLoaded first, which runs Load whenever HighLogic.SaveFolder differs
 * from the folder last loaded. Load reads the progress file, fills gaps from per-kerbal marker
 * files whose byte length is the tier, reads the radiation file, grants every tier outside career,
 * and restores any recorded stock suits. Writers change the maps and call Save, which rewrites
 * both data files in full. SetEquipped also rewrites that kerbal's marker, and SyncMarkerFiles
 * rewrites the markers for the whole roster. loadedSave doubles as a guard: while it is null after
 * a failed read, Save and marker sync write nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace NovaHazmatSuits
{
    /// <summary>
    /// All persistent modded-suit state: what's unlocked, which suit each
    /// kerbal has, and each kerbal's radiation timer / radaway count.
    /// Stored in the save folder:
    ///   progress.donttouchmyfiles   - unlocks + equipped suits
    ///   thekerbalradon.radiation    - radiation data
    /// </summary>
    public static class SuitProgress
    {
        /// <summary>
        /// Strip spaces from kerbal names before using them as the marker
        /// filename. Display names, lookup keys, logs, and the
        /// progress/radiation save files all still use the unmodified
        /// name with any spaces in it.
        /// </summary>
        public const bool StripSpacesInMarkerName = true;

        private const string Tag = "[HazmatSuits] ";

        /// <summary>
        /// Unlocked tier numbers from 1 to MaxTier; tier 0 is never added, since Load skips it and
        /// IsUnlocked always allows it.
        /// </summary>
        private static readonly HashSet<int> unlocked = new HashSet<int>();
        /// <summary>
        /// Equipped tier per lower-cased kerbal name; marker files can also add keys taken from
        /// their file names.
        /// </summary>
        private static readonly Dictionary<string, int> equipped = new Dictionary<string, int>();
        /// <summary>
        /// Recorded stock suit appearance per lower-cased kerbal name, read from ORIGINALSUIT lines
        /// and emptied by ReconcileKerbalSuits at the end of each load.
        /// </summary>
        private static readonly Dictionary<string, OriginalSuitData> originalSuits = new Dictionary<string, OriginalSuitData>();
        /// <summary>
        /// Radiation timer and radaway count per lower-cased kerbal name; reads of this public
        /// field do not go through EnsureLoaded, so callers see whatever the last load left.
        /// </summary>
        public static readonly Dictionary<string, KerbalRadData> KerbalRadiationState = new Dictionary<string, KerbalRadData>();
        /// <summary>
        /// Save folder the maps were last loaded for; it is null before the first load and after a
        /// failed read, which both makes EnsureLoaded reload and makes Save write nothing.
        /// </summary>
        private static string loadedSave;

        public sealed class OriginalSuitData
        {
            public ProtoCrewMember.KerbalSuit suit;
            public bool useStockTexture;
            public string comboId;
            public string suitTexturePath;
            public string normalTexturePath;
            public string spritePath;
        }

        /// <summary>
        /// One kerbal's radiation state.
        /// </summary>
        public class KerbalRadData
        {
            /// <summary>
            /// Load creates one of these for each radiation line and overwrites these defaults from
            /// the fields it finds.
            /// </summary>
            public double timeLeft = -1;
            public int radaways = 5;
        }

        /// <summary>
        /// Both data files sit directly in saves/&lt;SaveFolder&gt; under the game root; an empty
        /// string means no save is active, and every caller then does nothing.
        /// </summary>
        private static string ProgressPath
        {
            get
            {
                if (string.IsNullOrEmpty(HighLogic.SaveFolder)) return string.Empty;
                return Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"),
                    HighLogic.SaveFolder), "progress.donttouchmyfiles");
            }
        }

        private static string RadiationFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(HighLogic.SaveFolder)) return string.Empty;
                return Path.Combine(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "saves"),
                    HighLogic.SaveFolder), "thekerbalradon.radiation");
            }
        }

        /// <summary>
        /// The save folder itself, taken from the progress file path, so markers and the tutorial
        /// flag sit beside the data files.
        /// </summary>
        private static string MarkerDir
        {
            get
            {
                string p = ProgressPath;
                if (string.IsNullOrEmpty(p)) return string.Empty;
                return Path.GetDirectoryName(p);
            }
        }

        /// <summary>
        /// Lower-cases the name, strips spaces, then removes characters not allowed in file names;
        /// names that differ only in case, spaces or such characters share one marker file.
        /// </summary>
        private static string MarkerPath(string kerbalName)
        {
            string d = MarkerDir;
            if (string.IsNullOrEmpty(d)) return string.Empty;

            string safe = kerbalName.ToLowerInvariant();
            if (StripSpacesInMarkerName) safe = safe.Replace(" ", "");
            foreach (char c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c.ToString(), "");

            return Path.Combine(d, safe + ".donttouchmyfiles");
        }

        private static string TutorialMarkerPath
        {
            get
            {
                string d = MarkerDir;
                if (string.IsNullOrEmpty(d)) return string.Empty;
                return Path.Combine(d, "deathtutorial.shown");
            }
        }

        /// <summary>
        /// The tutorial flag is only the existence of this empty file in the save folder.
        /// </summary>
        public static bool HasShownDeathTutorial()
        {
            EnsureLoaded();
            string path = TutorialMarkerPath;
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>
        /// Failures are logged and not thrown, so a missing flag file only means the tutorial can
        /// show again.
        /// </summary>
        public static void MarkDeathTutorialShown()
        {
            try
            {
                string path = TutorialMarkerPath;
                if (string.IsNullOrEmpty(path)) return;

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, new byte[0]);
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "Failed to write death tutorial marker: " + e);
            }
        }

        /// <summary>
        /// Any mode other than career counts as free; with no current game this is false.
        /// </summary>
        public static bool IsFree
        {
            get { return HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode != Game.Modes.CAREER; }
        }

        /// <summary>
        /// Highest unlocked tier, or 0 when nothing is unlocked; TryUpgrade offers the tier above
        /// this one.
        /// </summary>
        public static int Highest
        {
            get
            {
                EnsureLoaded();
                return unlocked.Count > 0 ? unlocked.Max() : 0;
            }
        }

        public static bool AnyUnlocked
        {
            get
            {
                EnsureLoaded();
                return IsFree || unlocked.Count > 0;
            }
        }

        /// <summary>
        /// Tier 0 is always allowed, and outside career every tier is.
        /// </summary>
        public static bool IsUnlocked(int tier)
        {
            EnsureLoaded();
            return tier == 0 || IsFree || unlocked.Contains(tier);
        }

        /// <summary>
        /// A stored tier that is no longer unlocked reads as 0, as does a kerbal with no entry; the
        /// stored value itself stays in the map.
        /// </summary>
        public static int GetEquipped(string kerbalName)
        {
            EnsureLoaded();
            int tier;
            if (!equipped.TryGetValue(kerbalName.ToLowerInvariant(), out tier))
                return 0;

            if (tier > 0 && !IsUnlocked(tier))
                return 0;

            return tier;
        }

        // ---------------------------------------------------------------
        // Load / save
        // ---------------------------------------------------------------

        public static void EnsureLoaded()
        {
            // Loads only when the save folder differs from the one last loaded, so switching saves
            // swaps in that save's state; with no save folder the maps stay as they are.
            string save = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(save)) return;
            if (loadedSave == save) return;
            Load();
        }

        /// <summary>
        /// Clearing loadedSave makes EnsureLoaded treat the current folder as new and run Load
        /// again.
        /// </summary>
        public static void ForceReload()
        {
            loadedSave = null;
            EnsureLoaded();
        }

        private static void Load()
        {
            // All four maps are emptied first, so nothing from the previous save survives into
            // this one.
            unlocked.Clear();
            equipped.Clear();
            originalSuits.Clear();
            KerbalRadiationState.Clear();
            // Set before reading, so EnsureLoaded calls made during loading do not start another
            // load. A failed read clears it again, so the next EnsureLoaded retries.
            loadedSave = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(loadedSave)) return;

            try
            {
                string path = ProgressPath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0) continue;

                        // The last colon splits key from value, so "ORIGINALSUIT:name:data" keeps
                        // its prefix inside the key, since the Base64 and '|' data holds no colon.
                        // Lines with no colon, or with one only at the start, are skipped.
                        int idx = line.LastIndexOf(':');
                        if (idx <= 0) continue;

                        string key = line.Substring(0, idx).Trim();
                        string value = line.Substring(idx + 1).Trim();

                        if (key.StartsWith("ORIGINALSUIT:", StringComparison.OrdinalIgnoreCase))
                        {
                            OriginalSuitData original;
                            if (TryDeserializeOriginalSuit(value, out original))
                            {
                                string origKey = key.Substring("ORIGINALSUIT:".Length).ToLowerInvariant();
                                originalSuits[origKey] = original;
                            }
                        }
                        else if (key.Equals("UNLOCKED", StringComparison.OrdinalIgnoreCase))
                        {
                            // Names that do not parse, and "No suit", give 0 and are left out.
                            foreach (string part in value.Split(','))
                            {
                                int tier = SuitInfo.Parse(part);
                                if (tier > 0) unlocked.Add(tier);
                            }
                        }
                        else
                        {
                            // Any other key is taken as a kerbal name; an unrecognised suit name
                            // stores tier 0.
                            equipped[key.ToLowerInvariant()] = SuitInfo.Parse(value);
                        }
                    }
                }

                // Merge in any marker files that are missing from the save file.
                // The marker file is filled with N zero bytes where N is the
                // tier - read its length and set equipped accordingly.
                string d = MarkerDir;
                // Entries from the progress file win; a marker only fills a key that is absent.
                // The key is the lower-cased name of the roster kerbal whose marker file it is, or
                // the file name when no roster kerbal has it. Example: a 3-byte file gives tier 3,
                // and longer files give MaxTier.
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d))
                {
                    foreach (string file in Directory.GetFiles(d, "*.donttouchmyfiles"))
                    {
                        if (Path.GetFileName(file)
                                .Equals("progress.donttouchmyfiles", StringComparison.OrdinalIgnoreCase))
                            continue;

                        ProtoCrewMember owner = HighLogic.CurrentGame?.CrewRoster?.Crew.FirstOrDefault(c => c != null &&
                            string.Equals(MarkerPath(c.name), file, StringComparison.OrdinalIgnoreCase));
                        string key = (owner != null ? owner.name : Path.GetFileNameWithoutExtension(file)).ToLowerInvariant();
                        // An error reading one marker is swallowed, so the other markers and the
                        // radiation file still load.
                        try
                        {
                            var fi = new FileInfo(file);
                            int tier = Mathf.Clamp((int)fi.Length, 0, SuitInfo.MaxTier);
                            if (!equipped.ContainsKey(key))
                                equipped[key] = tier;
                        }
                        catch { }
                    }
                }

                // Radiation state
                string rPath = RadiationFilePath;
                if (!string.IsNullOrEmpty(rPath) && File.Exists(rPath))
                {
                    foreach (string raw in File.ReadAllLines(rPath))
                    {
                        string line = raw.Trim();
                        if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                        // Lines are "name|timeLeft|radaways" as Save writes them; with five or
                        // more fields the radaway count is taken from the fourth field instead of
                        // the third. Example: "bill kerman|120.5|4" gives timeLeft 120.5 and
                        // radaways 4.
                        string[] p = line.Split('|');
                        if (p.Length < 2) continue;

                        string key = p[0].Trim().ToLowerInvariant();
                        var data = new KerbalRadData();
                        // If this field does not parse, TryParse stores 0, replacing the -1
                        // default; radaways keeps 5 when its field is missing.
                        double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out data.timeLeft);

                        int radawayIdx = p.Length >= 5 ? 3 : 2;
                        if (p.Length > radawayIdx)
                            int.TryParse(p[radawayIdx], out data.radaways);

                        KerbalRadiationState[key] = data;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "Failed to load progress/radiation: " + e);
                loadedSave = null;
            }

            // Outside career every tier is added; Save runs only when this added something, and
            // writes nothing if the read above failed.
            if (IsFree)
            {
                bool changed = false;
                for (int t = 1; t <= SuitInfo.MaxTier; t++)
                {
                    if (unlocked.Add(t)) changed = true;
                }
                if (changed) Save();
            }

            // Runs last because it consumes the originalSuits entries read from the progress file.
            ReconcileKerbalSuits();
        }

        /// <summary>
        /// Rewrites both files whole from memory, so entries removed from the maps also vanish from
        /// disk; the radiation file always gets the three-field form.
        /// </summary>
        public static void Save()
        {
            // Nothing is written while the files failed to load, so they are not overwritten.
            if (string.IsNullOrEmpty(HighLogic.SaveFolder) || loadedSave == null) return;

            try
            {
                string path = ProgressPath;
                if (string.IsNullOrEmpty(path)) return;

                Directory.CreateDirectory(Path.GetDirectoryName(path));

                var sb = new System.Text.StringBuilder();
                // Tiers are written as names in ascending order, e.g. "UNLOCKED:Mk1 Hazmat
                // suit,Mk2 Hazmat suit", which Load turns back into numbers with SuitInfo.Parse.
                sb.AppendLine("UNLOCKED:" + string.Join(",",
                    unlocked.OrderBy(t => t).Select(t => SuitInfo.Name(t)).ToArray()));
                foreach (var kv in equipped)
                    sb.AppendLine(kv.Key + ":" + SuitInfo.Name(kv.Value));
                foreach (var kv in originalSuits)
                    sb.AppendLine("ORIGINALSUIT:" + kv.Key + ":" + SerializeOriginalSuit(kv.Value));

                File.WriteAllText(path, sb.ToString());

                string rPath = RadiationFilePath;
                var rsb = new System.Text.StringBuilder();
                foreach (var kv in KerbalRadiationState)
                {
                    rsb.AppendLine(kv.Key + "|" +
                        kv.Value.timeLeft.ToString(CultureInfo.InvariantCulture) + "|" +
                        kv.Value.radaways);
                }
                File.WriteAllText(rPath, rsb.ToString());
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "Failed to save progress/radiation: " + e);
            }
        }

        // ---------------------------------------------------------------
        // Upgrading / equipping
        // ---------------------------------------------------------------

        public static bool TryUpgrade(out string error)
        {
            error = null;

            EnsureLoaded();

            if (IsFree)
            {
                error = "All suits are already unlocked.";
                return false;
            }

            // Tiers are bought strictly in order: with tiers 1 and 2 unlocked, next is 3 and costs
            // 40500; with tier 4 unlocked, next is 5 and the purchase is refused.
            int next = Highest + 1;
            if (next > SuitInfo.MaxTier)
            {
                error = "Nothing left to upgrade.";
                return false;
            }

            double cost = SuitInfo.Costs[next];

            if (Funding.Instance == null)
            {
                error = "Funds are not available right now.";
                return false;
            }

            if (Funding.Instance.Funds < cost)
            {
                error = "Not enough funds! You need " +
                    cost.ToString("N0", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            // Funds are taken only after every check passes, and the new tier is saved at once.
            Funding.Instance.AddFunds(-cost, TransactionReasons.None);
            unlocked.Add(next);
            Save();
            return true;
        }

        /// <summary>
        /// Clamps the tier and returns silently if it is locked; otherwise it stores the tier under
        /// the lower-cased name, saves, and writes the marker from the name as given.
        /// </summary>
        public static void SetEquipped(string kerbalName, int tier)
        {
            EnsureLoaded();

            tier = Mathf.Clamp(tier, 0, SuitInfo.MaxTier);

            if (!IsUnlocked(tier)) return;

            string key = kerbalName.ToLowerInvariant();
            equipped[key] = tier;
            Save();

            WriteMarker(kerbalName, tier);
        }

        /// <summary>
        /// The match ignores case, so the lower-cased keys in originalSuits still find their
        /// kerbal; the first match wins, and a missing roster or empty name gives null.
        /// </summary>
        private static ProtoCrewMember FindKerbal(string kerbalName)
        {
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null ||
                HighLogic.CurrentGame.CrewRoster.Crew == null || string.IsNullOrEmpty(kerbalName))
                return null;

            foreach (ProtoCrewMember crew in HighLogic.CurrentGame.CrewRoster.Crew)
            {
                if (crew != null && string.Equals(crew.name, kerbalName, StringComparison.OrdinalIgnoreCase))
                    return crew;
            }

            return null;
        }

        /// <summary>
        /// Null combo id and paths are applied as empty strings.
        /// </summary>
        private static void RestoreOriginalSuit(ProtoCrewMember kerbal, OriginalSuitData original)
        {
            if (kerbal == null || original == null) return;

            kerbal.suit = original.suit;
            kerbal.ComboId = original.comboId ?? string.Empty;
            kerbal.UseStockTexture = original.useStockTexture;
            kerbal.SuitTexturePath = original.suitTexturePath ?? string.Empty;
            kerbal.NormalTexturePath = original.normalTexturePath ?? string.Empty;
            kerbal.SpritePath = original.spritePath ?? string.Empty;
        }

        /// <summary>
        /// Applies each recorded original suit to the roster kerbal of that name and drops it;
        /// entries with no matching kerbal are dropped as well, so the map ends empty and Save runs
        /// if anything was removed.
        /// </summary>
        private static void ReconcileKerbalSuits()
        {
            if (originalSuits.Count == 0) return;

            bool changed = false;

            // ToArray takes a copy so entries can be removed during the loop.
            foreach (var kv in originalSuits.ToArray())
            {
                ProtoCrewMember crew = FindKerbal(kv.Key);
                if (crew == null) continue;

                RestoreOriginalSuit(crew, kv.Value);
                originalSuits.Remove(kv.Key);
                changed = true;
            }

            if (originalSuits.Count > 0)
            {
                originalSuits.Clear();
                changed = true;
            }

            if (changed) Save();
        }

        /// <summary>
        /// Base64 keeps the '|' and ':' separators out of the stored text; null is stored as an
        /// empty string.
        /// </summary>
        private static string EncodeSuitText(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string DecodeSuitText(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// Six '|' fields: the suit enum as an integer, 1 or 0 for the stock texture flag, then
        /// four Base64 strings.
        /// </summary>
        private static string SerializeOriginalSuit(OriginalSuitData data)
        {
            return string.Join("|", new string[]
            {
                ((int)data.suit).ToString(CultureInfo.InvariantCulture),
                data.useStockTexture ? "1" : "0",
                EncodeSuitText(data.comboId),
                EncodeSuitText(data.suitTexturePath),
                EncodeSuitText(data.normalTexturePath),
                EncodeSuitText(data.spritePath)
            });
        }

        /// <summary>
        /// Accepts only six fields with a suit value from 0 to 3; invalid Base64 throws inside the
        /// try, which also returns false with data null.
        /// </summary>
        private static bool TryDeserializeOriginalSuit(string value, out OriginalSuitData data)
        {
            data = null;
            try
            {
                string[] p = value.Split('|');
                int suitValue;
                if (p.Length != 6 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out suitValue) || suitValue < 0 || suitValue > 3)
                    return false;

                data = new OriginalSuitData
                {
                    suit = (ProtoCrewMember.KerbalSuit)suitValue,
                    useStockTexture = p[1] == "1",
                    comboId = DecodeSuitText(p[2]),
                    suitTexturePath = DecodeSuitText(p[3]),
                    normalTexturePath = DecodeSuitText(p[4]),
                    spritePath = DecodeSuitText(p[5])
                };

                return true;
            }
            catch
            {
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Marker file that records which suit a kerbal has.
        /// Filled with N zero bytes where N is the tier.
        ///
        /// The filename is built from the kerbal's lowercased name with
        /// spaces stripped first, so "Bill Kerman" produces a file called
        /// "billkerman.donttouchmyfiles".
        /// </summary>
        public static void WriteMarker(string kerbalName, int tier)
        {
            try
            {
                string d = MarkerDir;
                if (string.IsNullOrEmpty(d)) return;

                Directory.CreateDirectory(d);
                string path = MarkerPath(kerbalName);
                // The tier is clamped to 0 to MaxTier, so the file length always reads back as a
                // valid tier in Load.
                if (!string.IsNullOrEmpty(path))
                    File.WriteAllBytes(path, new byte[Mathf.Clamp(tier, 0, SuitInfo.MaxTier)]);
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "Failed to write marker for " + kerbalName + ": " + e);
            }
        }

        /// <summary>
        /// Rewrites every roster kerbal's marker from GetEquipped, so a kerbal with no entry or a
        /// locked tier gets an empty file.
        /// </summary>
        public static void SyncMarkerFiles()
        {
            try
            {
                EnsureLoaded();

                // Markers are not rewritten from empty state while the files failed to load.
                if (loadedSave == null || HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null) return;

                foreach (ProtoCrewMember kerbal in HighLogic.CurrentGame.CrewRoster.Crew)
                {
                    WriteMarker(kerbal.name, GetEquipped(kerbal.name));
                }
            }
            catch (Exception e)
            {
                Debug.LogError(Tag + "Marker sync failed: " + e);
            }
        }
    }
}
