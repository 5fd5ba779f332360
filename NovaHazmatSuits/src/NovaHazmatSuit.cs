/*
 * Adds hazmat suit upgrades at the space centre, per-kerbal suit choice and a radiation countdown
 * in flight, and a one-time tutorial video on the first radiation death. Each of the four
 * MonoBehaviours is started by KSPAddon in its scene, and they share state through the static
 * SuitProgress members, above all the KerbalRadiationState dictionary keyed by lower-cased kerbal
 * name. RadiationSimulationManager ticks once a second: it refills Radaways for crew inside
 * vessels and counts down EVA kerbals near radiation parts or planets. At zero it kills the kerbal
 * and, the first time, calls DeathTutorialVideoPlayer.PlayTutorial. The flight HUD in
 * SuitSelectWindow reads and edits the same per-kerbal records, so a Radaway used there changes
 * what the next tick counts down from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Video;

namespace NovaHazmatSuits
{
    // A manager that adds a toolbar button and a research window for upgrading hazmat suits.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class HazmatSuitManager : MonoBehaviour
    {
        /// <summary>
        /// GUILayout.Window tracks a window by this id from frame to frame; it is one below the
        /// three ids used by SuitSelectWindow, so all four windows stay distinct.
        /// </summary>
        private const int MainWindowId = 1313822257;
        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points at this object.
        /// </summary>
        public static HazmatSuitManager Instance;

        /// <summary>
        /// Stays null until AddButton succeeds; AddButton tests it so the button is never added
        /// twice.
        /// </summary>
        private ApplicationLauncherButton button;
        /// <summary>
        /// Static, so the texture built by GetIcon is reused each time the space centre loads.
        /// </summary>
        private static Texture2D icon;
        private bool showMain = false;
        /// <summary>
        /// GUILayout.Window returns the rect after dragging, and OnGUI stores it back here so the
        /// window keeps its new position from frame to frame.
        /// </summary>
        private Rect mainRect = new Rect(260f, 160f, 340f, 230f);

        /// <summary>
        /// Built lazily inside OnGUI, because GUI.skin can only be read during a GUI call.
        /// </summary>
        private GUIStyle bigButton;

        void Start()
        {
            Instance = this;

            // Progress is loaded and the marker files synced before the button exists, so the
            // first window draw already has data.
            SuitProgress.EnsureLoaded();
            SuitProgress.SyncMarkerFiles();

            // If the launcher isn't ready yet, AddButton runs later from the ready event instead.
            if (ApplicationLauncher.Ready)
            {
                AddButton();
            }
            else
            {
                GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            }
        }

        void OnDestroy()
        {
            // Unsubscribing first means a destroyed manager is never called back by the ready
            // event; the button itself is then removed from the launcher.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);

            if (button != null && ApplicationLauncher.Instance != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(button);
            }
            button = null;

            // A newer manager may already have replaced Instance, so it is cleared only when it
            // still refers to this one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void AddButton()
        {
            // Both Start and the ready event can reach this method; the early return keeps a
            // second button from being created, and it also waits out a missing launcher.
            if (button != null || ApplicationLauncher.Instance == null)
            {
                return;
            }

            // The on and off callbacks only flip showMain, which OnGUI reads each frame; the
            // button appears in the SPACECENTER scene only.
            button = ApplicationLauncher.Instance.AddModApplication(
                () => { showMain = true;  },
                () => { showMain = false; },
                null, null, null, null,
                ApplicationLauncher.AppScenes.SPACECENTER,
                GetIcon()
            );
        }

        /// <summary>
        /// Returns the cached icon, or else loads the PNG from GameData, or else paints a plain
        /// fallback.
        /// </summary>
        private static Texture2D GetIcon()
        {
            if (icon != null)
            {
                return icon;
            }

            // LoadImage replaces the texture's size with the image's own size, so 38x38 only
            // matters for the painted fallback.
            icon = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NOVA_Interstellar/Icons/hazmat_icon.png");
            if (File.Exists(path))
            {
                icon.LoadImage(File.ReadAllBytes(path));
                return icon;
            }

            // Fallback: yellow toolbar icon that draws a bit dark frame around
            Color yellow = new Color(0.96f, 0.8f, 0.1f, 1f);
            Color dark = new Color(0.1f, 0.1f, 0.1f, 1f);
            for (int x = 0; x < 38; x++)
            {
                for (int y = 0; y < 38; y++)
                {
                    // The frame is three pixels wide on each edge: x = 0..2 and 35..37 (for
                    // example x = 35 passes x > 34), and the same for y.
                    bool border = x < 3 || y < 3 || x > 34 || y > 34;
                    icon.SetPixel(x, y, border ? dark : yellow);
                }
            }
            // Apply uploads the SetPixel changes; without it the icon would not show the painted
            // colours.
            icon.Apply();
            return icon;
        }

        void OnGUI()
        {
            // GUI.skin is per-call GUI state, so it is set again on every OnGUI pass.
            GUI.skin = HighLogic.Skin;

            if (bigButton == null)
            {
                bigButton = new GUIStyle(GUI.skin.button);
                bigButton.fontSize = 20;
                bigButton.fontStyle = FontStyle.Bold;
                bigButton.alignment = TextAnchor.MiddleCenter;
                bigButton.wordWrap = true;
            }

            if (showMain)
            {
                mainRect = GUILayout.Window(MainWindowId, mainRect, DrawMain, "Research place");
            }
        }

        /// <summary>
        /// Reads the upgrade state and shows one big button with three possible meanings:
        /// everything owned, top tier reached, or buy the next tier.
        /// </summary>
        private void DrawMain(int id)
        {
            // Called on each draw, so IsFree and Highest below are read only after progress is
            // loaded.
            SuitProgress.EnsureLoaded();

            bool free = SuitProgress.IsFree;
            int highest = SuitProgress.Highest;

            string label;
            bool close = false;

            // IsFree is tested before the tier check, so it takes precedence even when Highest is
            // still below MaxTier.
            if (free)
            {
                label = "You've gotten them all...\nWhat you want now?";
                close = true;
            }
            else if (highest >= SuitInfo.MaxTier)
            {
                label = "LEAVE MY SHOP NOW!";
                close = true;
            }
            else
            {
                // This is only reached when highest is below MaxTier, so next is at most MaxTier
                // and Costs needs indices up to MaxTier. For example, highest 2 charges Costs[3].
                int next = highest + 1;
                // N0 with the invariant culture adds comma grouping and no decimals, so a cost of
                // 25000 shows as "25,000".
                label = "UPGRADE\n" + SuitInfo.Costs[next].ToString("N0", CultureInfo.InvariantCulture) + " funds\n" + SuitInfo.Name(highest) + " -> " + SuitInfo.Name(next);
            }

            // The same button either closes the window or buys the next tier, depending on the
            // close flag chosen above.
            if (GUILayout.Button(label, bigButton, GUILayout.Height(170f)))
            {
                if (close)
                {
                    showMain = false;
                    if (button != null)
                    {
                        // SetFalse(false) turns the toolbar button off without calling its off
                        // callback; showMain has already been cleared here.
                        button.SetFalse(false);
                    }
                }
                else
                {
                    string error;
                    // On failure, TryUpgrade reports the reason in error, which is posted as is.
                    // On success, Highest is read again, so the message names the new tier.
                    if (SuitProgress.TryUpgrade(out error))
                    {
                        ScreenMessages.PostScreenMessage("Suit upgraded to " + SuitInfo.Name(SuitProgress.Highest) + "!", 4f, ScreenMessageStyle.UPPER_LEFT);
                    }
                    else
                    {
                        ScreenMessages.PostScreenMessage(error, 4f, ScreenMessageStyle.UPPER_LEFT);
                    }
                }
            }

            // Called last, so the button above gets its clicks first; with no rect, the whole
            // window is a drag area.
            GUI.DragWindow();
        }
    }

    // A window that lets the player's crewmembers wear chosen suits and shows a radiation HUD.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SuitSelectWindow : MonoBehaviour
    {
        /// <summary>
        /// Consecutive window ids for this class's three windows, distinct from the space centre
        /// window's id.
        /// </summary>
        private const int SelectWindowId = 1313822258;
        private const int RadiationWindowId = 1313822259;
        private const int ToggleBtnWindowId = 1313822260;

        public static SuitSelectWindow Instance;

        /// <summary>
        /// The state is static so the static Open, Close and Toggle methods can work without an
        /// instance. The rects and HUD flag keep their values across flight scene loads, while
        /// Start resets the selection.
        /// </summary>
        private static bool showSelect = false;
        private static bool showRadiationHUD = true;
        private static Rect selectRect = new Rect(620f, 160f, 320f, 300f);
        private static Rect radRect = new Rect(20f, 150f, 280f, 220f);
        private static Rect toggleBtnRect = new Rect(20f, 110f, 130f, 36f);
        /// <summary>
        /// Scroll position of the kerbal list, kept between frames.
        /// </summary>
        private static Vector2 scroll;

        // vessel & kerbal pending
        private static Guid selectVesselId = Guid.Empty;
        /// <summary>
        /// Null shows the kerbal list; a name shows the suit list for that kerbal.
        /// </summary>
        private static string selectedKerbal = null; // second screen

        void Start()
        {
            Instance = this;
            // Clears any selection left over in the static fields from an earlier flight scene.
            Close();
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Ties the selection window to the vessel it was opened for: if the active vessel changes
        /// or disappears, the window closes.
        /// </summary>
        void Update()
        {
            if (!showSelect)
            {
                return;
            }

            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.id != selectVesselId)
            {
                Close();
            }
        }

        /// <summary>
        /// True only when the window is open and belongs to this vessel; a null vessel gives false.
        /// </summary>
        public static bool IsOpenFor(Vessel v)
        {
            return showSelect && v != null && v.id == selectVesselId;
        }

        public static void Close()
        {
            showSelect = false;
            selectedKerbal = null;
        }

        /// <summary>
        /// A null vessel is ignored. Opening always starts on the kerbal list, because
        /// selectedKerbal is reset.
        /// </summary>
        public static void OpenSelection(Vessel v)
        {
            if (v == null)
            {
                return;
            }
            selectVesselId = v.id;
            selectedKerbal = null;
            showSelect = true;
        }

        /// <summary>
        /// Calling this twice for the same vessel opens and then closes; for a different vessel it
        /// opens that vessel's crew directly.
        /// </summary>
        public static void Toggle(Vessel v)
        {
            if (IsOpenFor(v))
            {
                Close();
            }
            else
            {
                OpenSelection(v);
            }
        }

        /// <summary>
        /// The select window draws only when open and the HUD only when enabled, while the small
        /// toggle button is drawn on every frame of the flight scene.
        /// </summary>
        void OnGUI()
        {
            GUI.skin = HighLogic.Skin;

            if (showSelect)
            {
                selectRect = GUILayout.Window(SelectWindowId, selectRect, DrawSelect, "Select a Suit");
            }

            // GUIStyle.none makes a frameless window whose only content is the toggle button.
            toggleBtnRect = GUI.Window(ToggleBtnWindowId, toggleBtnRect, DrawToggleButtonWindow, string.Empty, GUIStyle.none);

            if (showRadiationHUD)
            {
                radRect = GUILayout.Window(RadiationWindowId, radRect, DrawRadiationHUDWindow, "Radiation HUD");
            }
        }

        private void DrawToggleButtonWindow(int id)
        {
            // The button fills the whole window rect, and its caption shows what a click will do.
            if (GUI.Button(new Rect(0f, 0f, toggleBtnRect.width, toggleBtnRect.height),
                    showRadiationHUD ? "Hide Radiation HUD" : "Show Radiation HUD"))
            {
                showRadiationHUD = !showRadiationHUD;
            }
            GUI.DragWindow(new Rect(0f, 0f, toggleBtnRect.width, toggleBtnRect.height));
        }

        /// <summary>
        /// Finds the chosen vessel by id among all vessels. If it can't be found or has no crew,
        /// the window closes.
        /// </summary>
        private void DrawSelect(int id)
        {
            Vessel v = null;
            foreach (Vessel x in FlightGlobals.Vessels)
            {
                if (x != null && x.id == selectVesselId)
                {
                    v = x;
                    break;
                }
            }

            List<ProtoCrewMember> crew = v != null ? v.GetVesselCrew() : null;
            if (crew == null || crew.Count == 0)
            {
                // Has the same effect as Close, done inline.
                showSelect = false;
                selectedKerbal = null;
                return;
            }

            // Pick a kerbal first!
            if (selectedKerbal != null)
            {
                bool stillAboard = crew.Any(c => c.name == selectedKerbal);
                if (!stillAboard)
                {
                    selectedKerbal = null;
                }
            }

            if (selectedKerbal == null)
            {
                GUILayout.Label("Pick a Kerbal youd like to wear a suit:");
                scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(190f));
                foreach (ProtoCrewMember c in crew)
                {
                    // Each entry shows the kerbal's name and the suit they currently wear;
                    // clicking moves on to the suit screen.
                    if (GUILayout.Button(c.name + "    [" + SuitInfo.Name(SuitProgress.GetEquipped(c.name)) + "]"))
                    {
                        selectedKerbal = c.name;
                    }
                }
                GUILayout.EndScrollView();
            }
            else
            {
                // OK then which suit?
                GUILayout.Label("Suit up " + selectedKerbal + ":");
                // The equipped level is read once here, so the "(equipped)" marker updates on the
                // next frame after a change.
                int eq = SuitProgress.GetEquipped(selectedKerbal);
                // Suit levels run from 0 to MaxTier. Only unlocked levels get a button.
                for (int i = 0; i <= SuitInfo.MaxTier; i++)
                {
                    if (SuitProgress.IsUnlocked(i))
                    {
                        if (GUILayout.Button(SuitInfo.Name(i) + (i == eq ? "    (equipped)" : "")))
                        {
                            // The window stays on the suit screen after equipping, so the player
                            // can pick again or go back with "<".
                            SuitProgress.SetEquipped(selectedKerbal, i);
                            ScreenMessages.PostScreenMessage(selectedKerbal + " now wears: " + SuitInfo.Name(i), 3f, ScreenMessageStyle.UPPER_LEFT);
                        }
                    }
                }

                GUILayout.Space(6f);
                // Goes back to the kerbal list without closing the window.
                if (GUILayout.Button("<"))
                {
                    selectedKerbal = null;
                }
            }

            GUILayout.Space(6f);
            if (GUILayout.Button("X"))
            {
                Close();
            }

            GUI.DragWindow();
        }

        /// <summary>
        /// For each crew member of the active vessel, shows the equipped suit and the radiation
        /// countdown, with a button that uses a Radaway to add time.
        /// </summary>
        private void DrawRadiationHUDWindow(int id)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null)
            {
                GUILayout.Label("No active vessel");
                GUI.DragWindow();
                return;
            }

            List<ProtoCrewMember> crew = v.GetVesselCrew();
            if (crew == null || crew.Count == 0)
            {
                GUILayout.Label("No crew aboard");
                GUI.DragWindow();
                return;
            }

            foreach (ProtoCrewMember kerbal in crew)
            {
                // Lower-cased the same way as in RadiationSimulationManager, so both read and
                // write the same record for a kerbal.
                string key = kerbal.name.ToLowerInvariant();
                if (!SuitProgress.KerbalRadiationState.ContainsKey(key))
                {
                    // Creates a record for a kerbal seen for the first time, so the lookup on the
                    // next line can't fail.
                    SuitProgress.KerbalRadiationState[key] = new SuitProgress.KerbalRadData();
                }
                SuitProgress.KerbalRadData data = SuitProgress.KerbalRadiationState[key];

                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label("Kerbal: " + kerbal.name);

                int eq = SuitProgress.GetEquipped(kerbal.name);
                GUILayout.Label("Suit: " + SuitInfo.Name(eq));

                // A negative timeLeft (the manager uses -1) means no countdown is running. A
                // positive value stays after leaving a zone, so the HUD keeps showing it.
                if (data.timeLeft >= 0)
                {
                    // The mm:ss format shows only the minutes and seconds parts: 125 s shows as
                    // 02:05, and 3700 s as 01:40.
                    string timeStr = TimeSpan.FromSeconds(data.timeLeft).ToString(@"mm\:ss");
                    // With 61 s or less left, the label blinks: (int)(unscaledTime*4) changes
                    // every 0.25 s, so the text is red on every other quarter second. Unscaled
                    // time keeps the blink going under time warp or pause.
                    if (data.timeLeft <= 61 && (int)(Time.unscaledTime * 4) % 2 == 0)
                        GUI.color = Color.red;
                    GUILayout.Label("Time Left to survive in radiation: " + timeStr);
                    // Resets the colour so later labels in this window are not drawn red.
                    GUI.color = Color.white;

                    // The time added comes from RadiationRules by suit level. The button's text is
                    // chosen separately below: levels 0 to 3 get fixed labels, and any other level
                    // gets "+19m".
                    double radawayBonus = RadiationRules.GetRadawayBonus(eq);
                    string bonusLabel = eq switch
                    {
                        3 => "+14m",
                        2 => "+11m",
                        1 => "+9m",
                        0 => "+55s",
                        _ => "+19m"
                    };

                    if (GUILayout.Button("Use Radaway (" + data.radaways + " left) [" + bonusLabel + "]"))
                    {
                        // A Radaway is used up only when one is left; its bonus in seconds is
                        // added to the running countdown.
                        if (data.radaways > 0)
                        {
                            data.radaways--;
                            data.timeLeft += radawayBonus;
                            ScreenMessages.PostScreenMessage(kerbal.name + " used Radaway (" + bonusLabel + ")", 3f, ScreenMessageStyle.UPPER_LEFT);
                        }
                        else
                        {
                            ScreenMessages.PostScreenMessage("No Radaways left! Go to your command pod first!", 2f, ScreenMessageStyle.UPPER_LEFT);
                        }
                    }
                }
                else
                {
                    GUILayout.Label("Rad Status: Safe for now");
                }
                GUILayout.EndVertical();
            }
            GUI.DragWindow();
        }
    }

    // A class that handles the passing of time with radiation.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RadiationSimulationManager : MonoBehaviour
    {
        private const string Tag = "[HazmatSuits] ";

        /// <summary>
        /// Used both as the size of the explosion effect and as the lowest explosionPotential given
        /// to the exploding part.
        /// </summary>
        private const float KerbalExplosionPower = 1.75f;

        /// <summary>
        /// Collects frame time until a full second has passed.
        /// </summary>
        private float timer = 0f;

        void Update()
        {
            // deltaTime is scaled game time, and any time beyond the second is dropped when timer
            // resets. With 0.3 s frames, the check runs when timer reaches 1.2, and the extra 0.2
            // is lost.
            timer += Time.deltaTime;
            if (timer >= 1f)
            {
                timer = 0f;
                CheckRadiationZones();
            }
        }

        /// <summary>
        /// One pass per tick: refills crew inside vessels, finds the strongest radiation reaching
        /// each EVA kerbal, updates its countdown and queues kerbals whose countdown reached zero.
        /// </summary>
        private void CheckRadiationZones()
        {
            if (FlightGlobals.VesselsLoaded == null)
            {
                return;
            }

            // Kills are queued and carried out after the scan, so no vessel is exploded while
            // VesselsLoaded is being enumerated.
            List<KeyValuePair<ProtoCrewMember, Vessel>> deadKerbals = null;

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || !v.loaded)
                {
                    continue;
                }

                // Inside any non-EVA vessel, every crew member is reset to 5 Radaways and no
                // countdown (-1) on each tick.
                if (!v.isEVA)
                {
                    // Crew inside a vessel are safe and get their Radaways refilled
                    List<ProtoCrewMember> crewList = v.GetVesselCrew();
                    if (crewList != null)
                    {
                        foreach (ProtoCrewMember pm in crewList)
                        {
                            string key = pm.name.ToLowerInvariant();
                            if (!SuitProgress.KerbalRadiationState.ContainsKey(key))
                            {
                                SuitProgress.KerbalRadiationState[key] = new SuitProgress.KerbalRadData();
                            }
                            SuitProgress.KerbalRadData data = SuitProgress.KerbalRadiationState[key];
                            data.radaways = 5;
                            data.timeLeft = -1;
                        }
                    }
                    continue;
                }

                // EVA kerbal
                List<ProtoCrewMember> evaList = v.GetVesselCrew();
                if (evaList == null || evaList.Count == 0)
                {
                    continue;
                }

                // The EVA vessel's first crew entry is treated as the kerbal on EVA.
                ProtoCrewMember evaKerbal = evaList[0];
                string evaKey = evaKerbal.name.ToLowerInvariant();
                if (!SuitProgress.KerbalRadiationState.ContainsKey(evaKey))
                {
                    SuitProgress.KerbalRadiationState[evaKey] = new SuitProgress.KerbalRadData();
                }
                SuitProgress.KerbalRadData evaData = SuitProgress.KerbalRadiationState[evaKey];

                // intensity ends as the highest category among all sources in range;
                // inRadiationZone is set if any source is in range at all.
                int intensity = 0;
                bool inRadiationZone = false;

                Vector3d kerbalPos = v.GetWorldPos3D();

                // Every part of every loaded vessel is checked, including parts of the kerbal's
                // own EVA vessel.
                foreach (Vessel otherV in FlightGlobals.VesselsLoaded)
                {
                    if (otherV == null || !otherV.loaded)
                    {
                        continue;
                    }

                    foreach (Part part in otherV.parts)
                    {
                        if (part == null)
                        {
                            continue;
                        }

                        ModuleRadiationSource radModule = part.Modules.GetModule<ModuleRadiationSource>();
                        if (radModule == null)
                        {
                            continue;
                        }

                        Vector3d partPos = part.partTransform != null ? part.partTransform.position : part.transform.position;
                        if (Vector3d.Distance(kerbalPos, partPos) > radModule.radiationRadius)
                        {
                            continue;
                        }

                        inRadiationZone = true;
                        // Only the strongest source counts: parts of category 2 and 3 both in
                        // range give intensity 3.
                        if (radModule.radiationCategory > intensity)
                        {
                            intensity = radModule.radiationCategory;
                        }
                    }
                }

                if (FlightGlobals.Bodies != null)
                {
                    for (int bodyIdx = 0; bodyIdx < FlightGlobals.Bodies.Count; bodyIdx++)
                    {
                        CelestialBody body = FlightGlobals.Bodies[bodyIdx];
                        if (body == null)
                        {
                            continue;
                        }

                        int bodyCategory;
                        double bodyZoneRange;
                        // Bodies for which the resolver returns false have no radiation zone and
                        // are skipped.
                        if (!PlanetRadiationResolver.TryGetEffectivePlanetRadiation(body, out bodyCategory, out bodyZoneRange))
                        {
                            continue;
                        }

                        // Distance is measured from the body's centre, so the zone range includes
                        // the body's radius.
                        if (Vector3d.Distance(kerbalPos, body.position) <= bodyZoneRange)
                        {
                            inRadiationZone = true;
                            if (bodyCategory > intensity)
                            {
                                intensity = bodyCategory;
                            }
                        }
                    }
                }

                // Being in range of category-0 sources only counts as no radiation, so the else
                // branch runs.
                if (inRadiationZone && intensity > 0)
                {
                    int equippedSuitLevel = SuitProgress.GetEquipped(evaKerbal.name);
                    double maxTime = RadiationRules.GetMaxTime(intensity, equippedSuitLevel);

                    // maxTime is applied only on the first tick in a zone; after that, each tick
                    // takes exactly 1 off. With maxTime 120, the kerbal dies on the tick where the
                    // value reaches 0. A suit change mid-zone does not restart the countdown.
                    if (evaData.timeLeft < 0)
                    {
                        evaData.timeLeft = maxTime;
                    }
                    else
                    {
                        evaData.timeLeft -= 1;
                    }

                    if (evaData.timeLeft <= 0)
                    {
                        // Clamped to 0 so the HUD shows 00:00 rather than a negative time.
                        evaData.timeLeft = 0;
                        if (deadKerbals == null)
                        {
                            deadKerbals = new List<KeyValuePair<ProtoCrewMember, Vessel>>();
                        }
                        deadKerbals.Add(new KeyValuePair<ProtoCrewMember, Vessel>(evaKerbal, v));
                    }
                }
                else
                {
                    // Outside a zone, only a spent countdown resets to -1. A positive remainder is
                    // kept and goes on counting down on re-entry to a zone.
                    if (evaData.timeLeft <= 0)
                    {
                        evaData.timeLeft = -1;
                    }
                }
            }

            if (deadKerbals != null)
            {
                for (int i = 0; i < deadKerbals.Count; i++)
                {
                    KillKerbalWithExplosion(deadKerbals[i].Key, deadKerbals[i].Value);
                }
            }
        }

        /// <summary>
        /// Announces the death, drops the kerbal's radiation record, shows the tutorial the first
        /// time, then removes the kerbal from any seat, marks them Dead and explodes the EVA
        /// vessel's root part.
        /// </summary>
        private void KillKerbalWithExplosion(ProtoCrewMember kerbal, Vessel evaVessel)
        {
            if (kerbal == null)
            {
                return;
            }

            ScreenMessages.PostScreenMessage(kerbal.name + " oh no you killed a kerbal! you bastard!", 5f, ScreenMessageStyle.UPPER_LEFT);

            string key = kerbal.name.ToLowerInvariant();
            // Removing the record means any later lookup for this name starts with a new one.
            SuitProgress.KerbalRadiationState.Remove(key);

            // Upon kerbal death, tutorial.
            if (!SuitProgress.HasShownDeathTutorial())
            {
                SuitProgress.MarkDeathTutorialShown();
                DeathTutorialVideoPlayer.PlayTutorial();
            }

            try
            {
                if (kerbal.seat != null)
                {
                    kerbal.seat.part.RemoveCrewmember(kerbal);
                }

                kerbal.rosterStatus = ProtoCrewMember.RosterStatus.Dead;

                if (evaVessel != null && evaVessel.rootPart != null)
                {
                    Part rootPart = evaVessel.rootPart;
                    Vector3d pos = rootPart.partTransform != null ? rootPart.partTransform.position : rootPart.transform.position;

                    // FXMonger.Explode draws the blast effect; explosionPotential is raised to at
                    // least KerbalExplosionPower before explode() destroys the part.
                    FXMonger.Explode(rootPart, pos, KerbalExplosionPower);

                    rootPart.explosionPotential = Mathf.Max(rootPart.explosionPotential, KerbalExplosionPower);
                    rootPart.explode();
                }
            }
            catch (System.Exception ex)
            {
                // The exception is caught here, so the caller's loop still processes the remaining
                // queued kerbals.
                Debug.LogError(Tag + "Failed to kill kerbal " + kerbal.name + ": " + ex);
            }
        }
    }

    // A player for the tutorial video shown on the first kerbal death.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class DeathTutorialVideoPlayer : MonoBehaviour
    {
        private const string Tag = "[HazmatSuits] ";
        /// <summary>
        /// The same control-lock id is set when playback begins and removed in StopPlayback and
        /// CleanUp.
        /// </summary>
        private const string LockId = "NovaDeathTutorialLock";
        private const string VideoRelativePath = "GameData/NOVA_Interstellar/Plugins/tutorial.mp4";

        public static DeathTutorialVideoPlayer Instance;

        /// <summary>
        /// Stays null until PreloadIfNeeded creates it; BeginPlayback does nothing while it is
        /// null.
        /// </summary>
        private VideoPlayer videoPlayer;
        /// <summary>
        /// Sized to the screen at the moment of preloading; the video frames are drawn from here in
        /// OnGUI.
        /// </summary>
        private RenderTexture renderTexture;
        /// <summary>
        /// Together with waitingToPlay, gives three states: idle, waiting (lock set, video still
        /// preparing) and showing.
        /// </summary>
        private bool isShowing = false;
        private bool waitingToPlay = false;

        private GUIStyle skipLabelStyle;
        private GUIStyle loadingLabelStyle;
        /// <summary>
        /// A 1x1 black texture, shared and built on first use by BlackTex.
        /// </summary>
        private static Texture2D blackTex;

        void Awake()
        {
            Instance = this;
            // Preparing in Awake lets the video start with no delay on the first death.
            PreloadIfNeeded();
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // Removing the lock here keeps the controls from staying locked if the scene ends
            // during playback.
            CleanUp();
        }

        // stuff handling death tutorial playback

        public static void PlayTutorial()
        {
            // If no player exists in this scene, the request is ignored.
            if (Instance != null)
            {
                Instance.BeginPlayback();
            }
        }

        /// <summary>
        /// Sets up and starts preparing the video, unless a player already exists, the tutorial was
        /// already shown or the file is missing.
        /// </summary>
        private void PreloadIfNeeded()
        {
            if (videoPlayer != null)
            {
                return;
            }

            if (SuitProgress.HasShownDeathTutorial())
            {
                return;
            }

            string path = Path.Combine(KSPUtil.ApplicationRootPath, VideoRelativePath);
            if (!File.Exists(path))
            {
                Debug.LogWarning(Tag + "Death tutorial video not found at: " + path);
                return;
            }

            try
            {
                videoPlayer = gameObject.AddComponent<VideoPlayer>();
                renderTexture = new RenderTexture(Screen.width, Screen.height, 0);

                videoPlayer.playOnAwake = false;
                videoPlayer.source = VideoSource.Url;
                // Unity needs a file URL with forward slashes, so Windows backslashes in the path
                // are replaced.
                videoPlayer.url = "file://" + path.Replace("\\", "/");
                videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                videoPlayer.targetTexture = renderTexture;
                videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
                videoPlayer.isLooping = false;
                videoPlayer.waitForFirstFrame = true;

                // The handlers are attached before Prepare, so a fast preparation can't finish
                // before prepareCompleted is hooked.
                videoPlayer.prepareCompleted += OnPrepared;
                videoPlayer.loopPointReached += OnFinished;

                videoPlayer.Prepare();
            }
            catch (Exception ex)
            {
                Debug.LogError(Tag + "Failed to preload death tutorial video: " + ex);
            }
        }

        /// <summary>
        /// Ignored while the video is already showing. The control lock is set before any wait, so
        /// input stays blocked during the loading screen as well.
        /// </summary>
        private void BeginPlayback()
        {
            if (isShowing)
            {
                return;
            }

            if (videoPlayer == null)
            {
                PreloadIfNeeded();
            }

            if (videoPlayer == null)
            {
                return;
            }

            InputLockManager.SetControlLock(LockId);

            // If preparation is still running, OnPrepared starts playback when it completes.
            if (videoPlayer.isPrepared)
            {
                StartPlaybackNow();
            }
            else
            {
                waitingToPlay = true;
            }
        }

        /// <summary>
        /// Starts playback only if BeginPlayback asked for it; otherwise preparation just leaves
        /// the player ready.
        /// </summary>
        private void OnPrepared(VideoPlayer vp)
        {
            if (waitingToPlay)
            {
                waitingToPlay = false;
                StartPlaybackNow();
            }
        }

        private void StartPlaybackNow()
        {
            isShowing = true;
            // Rewinds to the start before playing.
            videoPlayer.time = 0;
            videoPlayer.Play();
        }

        private void OnFinished(VideoPlayer vp)
        {
            StopPlayback();
        }

        void Update()
        {
            // Escape cancels both the loading screen and the running video.
            if ((isShowing || waitingToPlay) && Input.GetKeyDown(KeyCode.Escape))
            {
                StopPlayback();
            }
        }

        /// <summary>
        /// Puts everything back to idle: stops the video, clears both flags and releases the
        /// control lock.
        /// </summary>
        private void StopPlayback()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Stop();
            }

            isShowing = false;
            waitingToPlay = false;
            InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// Detaches the video event handlers and releases the render texture.
        /// </summary>
        private void CleanUp()
        {
            InputLockManager.RemoveControlLock(LockId);
            if (videoPlayer != null)
            {
                videoPlayer.prepareCompleted -= OnPrepared;
                videoPlayer.loopPointReached -= OnFinished;
            }
            if (renderTexture != null)
            {
                renderTexture.Release();
                renderTexture = null;
            }
        }

        private static Texture2D BlackTex
        {
            get
            {
                if (blackTex == null)
                {
                    blackTex = new Texture2D(1, 1);
                    blackTex.SetPixel(0, 0, Color.black);
                    blackTex.Apply();
                }
                return blackTex;
            }
        }

        /// <summary>
        /// Draws a full-screen overlay above other GUI: a black "Loading..." screen while waiting,
        /// or the video frame while showing. Each blocks clicks with an invisible button.
        /// </summary>
        void OnGUI()
        {
            Rect fullScreen = new Rect(0, 0, Screen.width, Screen.height);

            if (waitingToPlay && !isShowing)
            {
                // A lower GUI.depth is drawn on top of other OnGUI scripts, so -10000 places the
                // overlay above them.
                GUI.depth = -10000;

                // Cover screen with background color
                GUI.DrawTexture(fullScreen, BlackTex);

                // Eating input silently
                GUI.Button(fullScreen, GUIContent.none, GUIStyle.none);

                // Loading...
                if (loadingLabelStyle == null)
                {
                    loadingLabelStyle = new GUIStyle(GUI.skin.label);
                    loadingLabelStyle.fontSize = 22;
                    loadingLabelStyle.alignment = TextAnchor.MiddleCenter;
                    loadingLabelStyle.normal.textColor = Color.white;
                }
                GUI.Label(fullScreen, "Loading...", loadingLabelStyle);
                return;
            }

            if (!isShowing || renderTexture == null)
            {
                return;
            }

            GUI.depth = -10000;

            // Draw the video frame fitted to the screen.
            GUI.DrawTexture(fullScreen, renderTexture, ScaleMode.ScaleToFit);

            // Eating the input silently while playing. So people don't accidentally click through.
            GUI.Button(fullScreen, GUIContent.none, GUIStyle.none);

            // Skip!
            if (skipLabelStyle == null)
            {
                skipLabelStyle = new GUIStyle(GUI.skin.label);
                skipLabelStyle.fontSize = 16;
                skipLabelStyle.normal.textColor = Color.white;
                skipLabelStyle.alignment = TextAnchor.LowerRight;
            }
            // A 240x30 rect placed 20 px from the right edge and 10 px from the bottom of the
            // screen.
            GUI.Label(new Rect(Screen.width - 260, Screen.height - 40, 240, 30), "", skipLabelStyle);
        }
    }
}
