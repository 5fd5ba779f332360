// Stand-in game host, written from this project's calls: it starts a game from a folder and a save, loads the
// scenes, runs frames and carries out what a player does. It is not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KspStandIn
{
    public static class Host
    {
        private static readonly List<Assembly> plugins = new List<Assembly>();
        private static readonly HashSet<Type> startedOnce = new HashSet<Type>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Root { get; private set; }

        /// <summary>
        /// Reads ROOT/GameData, loads the plug-ins found there, starts the Instantly add-ons, loads the save and
        /// goes to the space centre.
        /// </summary>
        public static void StartGame(string root, string save)
        {
            foreach (GameObject go in GameObject.All.ToArray()) Object.Destroy(go);
            startedOnce.Clear();
            Root = Path.GetFullPath(root);
            KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
            string gameData = Path.Combine(Root, "GameData");
            GameDatabase.Instance = new GameDatabase(gameData);

            PartResourceLibrary.Instance = new PartResourceLibrary();
            foreach (UrlDir.UrlConfig c in GameDatabase.Instance.GetConfigs("RESOURCE_DEFINITION"))
            {
                PartResourceLibrary.Instance.resourceDefinitions.Add(new PartResourceDefinition
                {
                    name = c.config.GetValue("name"),
                    displayName = c.config.GetValue("displayName") ?? c.config.GetValue("name"),
                    density = float.Parse(c.config.GetValue("density") ?? "0", Inv),
                    id = PartResourceLibrary.Instance.resourceDefinitions.Count + 1
                });
            }

            plugins.Clear();
            foreach (string dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                plugins.Add(LoadPlugin(dll));

            PartLoader.LoadedPartsList.Clear();
            var partNodes = GameDatabase.Instance.GetConfigs("PART").Select(c => c.config).ToList();
            // The stub builds one EVA part, kerbalEVA, from this fixed text and uses it for every
            // kerbal. KSP has separate EVA parts, kerbalEVAfemale among them.
            partNodes.Add(ConfigNode.Parse("PART { name = kerbalEVA\n title = Kerbal\n mass = 0.09 }").nodes[0]);
            foreach (ConfigNode node in partNodes)
            {
                var ap = new AvailablePart { name = node.GetValue("name"), title = node.GetValue("title"), TechRequired = node.GetValue("TechRequired"), config = node };
                PartLoader.LoadedPartsList.Add(ap);
                ap.partPrefab = PartLoader.Create(ap);
                ap.partPrefab.gameObject.SetActive(false);
                Object.DontDestroyOnLoad(ap.partPrefab.gameObject);
            }

            ApplicationLauncher.Instance = new ApplicationLauncher();
            HighLogic.LoadedScene = GameScenes.LOADING;
            StartAddons(KSPAddon.Startup.Instantly);
            LoadSave(save);
        }

        private static Assembly LoadPlugin(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }

        /// <summary>
        /// Creates the [KSPAddon] classes for this startup; once-only ones a single time, and the PSystemSpawn ones
        /// too, because the planetary system spawns once a game.
        /// </summary>
        private static void StartAddons(KSPAddon.Startup startup)
        {
            foreach (Type t in plugins.SelectMany(a => a.GetTypes()))
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (a == null || a.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                if ((a.once || startup == KSPAddon.Startup.PSystemSpawn) && !startedOnce.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
            }
            Engine.StartPending();
        }

        // ------------------------------------------------------------- saves

        private static string SavePath(string save) { return Path.Combine(Root, "saves", save, "persistent.sfs"); }

        /// <summary>Reads the save's mode, funds, techs, roster and vessels, then fires onGameStateLoad.</summary>
        public static void LoadSave(string save)
        {
            // The save is read as a flat GAME node whose direct entries are Mode, funds, tech
            // values, KERBAL nodes and VESSEL nodes. A save written by KSP keeps kerbals in a
            // ROSTER node, vessels in FLIGHTSTATE, and funds and techs in SCENARIO nodes, so none
            // of those are found here.
            ConfigNode node = ConfigNode.Parse(File.ReadAllText(SavePath(save))).GetNode("GAME");
            var game = new Game { Mode = Enum.Parse<Game.Modes>(node.GetValue("Mode")), activeVessel = node.GetValue("activeVessel") };
            foreach (string tech in node.GetValues("tech")) game.researchedTechs.Add(tech);
            foreach (ConfigNode k in node.GetNodes("KERBAL"))
            {
                game.CrewRoster.Crew.Add(new ProtoCrewMember
                {
                    name = k.GetValue("name"),
                    rosterStatus = Enum.Parse<ProtoCrewMember.RosterStatus>(k.GetValue("state") ?? "Available"),
                    suit = Enum.Parse<ProtoCrewMember.KerbalSuit>(k.GetValue("suit") ?? "Default"),
                    ComboId = k.GetValue("comboId") ?? "",
                    UseStockTexture = (k.GetValue("useStockTexture") ?? "True") == "True",
                    SuitTexturePath = k.GetValue("suitTexturePath") ?? "",
                    NormalTexturePath = k.GetValue("normalTexturePath") ?? "",
                    SpritePath = k.GetValue("spritePath") ?? ""
                });
            }
            game.vessels.AddRange(node.GetNodes("VESSEL"));
            bool career = game.Mode == Game.Modes.CAREER;

            HighLogic.SaveFolder = save;
            HighLogic.CurrentGame = game;
            Funding.Instance = career ? new Funding { Funds = double.Parse(node.GetValue("funds") ?? "0", Inv) } : null;
            // Only a career game gets research and development here, unlike KSP, where a science
            // game has it too. Funds belong to career games alone in both.
            ResearchAndDevelopment.Instance = career ? new ResearchAndDevelopment() : null;
            GameEvents.onGameStateLoad.Fire(node);
            LoadScene(GameScenes.SPACECENTER);
        }

        /// <summary>Fires onGameStateSave and writes the game to the save file.</summary>
        public static void Save()
        {
            Game game = HighLogic.CurrentGame;
            if (HighLogic.LoadedSceneIsFlight) StoreVessels();
            // Writes the same flat layout that LoadSave reads, not KSP's ROSTER, FLIGHTSTATE and
            // SCENARIO nodes.
            var node = new ConfigNode("GAME");
            node.AddValue("Mode", game.Mode);
            if (Funding.Instance != null) node.AddValue("funds", Funding.Instance.Funds);
            if (game.activeVessel != null) node.AddValue("activeVessel", game.activeVessel);
            foreach (string tech in game.researchedTechs) node.AddValue("tech", tech);
            foreach (ProtoCrewMember k in game.CrewRoster.Crew)
            {
                ConfigNode kn = node.AddNode("KERBAL");
                kn.AddValue("name", k.name);
                kn.AddValue("state", k.rosterStatus);
                kn.AddValue("suit", k.suit);
                kn.AddValue("comboId", k.ComboId);
                kn.AddValue("useStockTexture", k.UseStockTexture);
                kn.AddValue("suitTexturePath", k.SuitTexturePath);
                kn.AddValue("normalTexturePath", k.NormalTexturePath);
                kn.AddValue("spritePath", k.SpritePath);
            }
            node.nodes.AddRange(game.vessels);
            GameEvents.onGameStateSave.Fire(node);
            string path = SavePath(HighLogic.SaveFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, node.ToString());
            Output.Line("[host] saved " + HighLogic.SaveFolder);
        }

        /// <summary>Writes the live vessels back into the game, as the game does when it leaves flight.</summary>
        private static void StoreVessels()
        {
            Game game = HighLogic.CurrentGame;
            game.vessels.Clear();
            game.activeVessel = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.vesselName : null;
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                var vn = new ConfigNode("VESSEL");
                vn.AddValue("name", v.vesselName);
                vn.AddValue("position", Vec(v.transform.position));
                foreach (Part p in v.parts)
                {
                    ConfigNode pn = vn.AddNode("PART");
                    pn.AddValue("name", p.partName);
                    pn.AddValue("position", Vec(p.transform.localPosition));
                    foreach (ProtoCrewMember c in p.protoModuleCrew) pn.AddValue("crew", c.name);
                    foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE"));
                    foreach (PartResource r in p.Resources)
                    {
                        ConfigNode rn = pn.AddNode("RESOURCE");
                        rn.AddValue("name", r.resourceName);
                        rn.AddValue("amount", r.amount);
                    }
                }
                game.vessels.Add(vn);
            }
        }

        private static string Vec(Vector3 v) { return v.x.ToString(Inv) + "," + v.y.ToString(Inv) + "," + v.z.ToString(Inv); }

        private static Vector3 ParseVec(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.zero;
            float[] f = s.Split(',').Select(x => float.Parse(x, Inv)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        // ------------------------------------------------------------- scenes

        public static void LoadScene(GameScenes scene)
        {
            if (HighLogic.LoadedSceneIsFlight) StoreVessels();
            ApplicationLauncher.Ready = false;
            Engine.UnloadScene();
            FlightGlobals.fetch = null;
            FlightGlobals.Vessels.Clear();
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.ActiveVessel = null;
            HighLogic.LoadedScene = scene;
            Output.Line("[host] scene " + scene);

            if (scene == GameScenes.SPACECENTER) StartAddons(KSPAddon.Startup.SpaceCentre);
            if (scene == GameScenes.FLIGHT) MakeFlight();

            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Engine.Frame();
        }

        private static void MakeFlight()
        {
            FlightGlobals.fetch = new GameObject("FlightGlobals").AddComponent<FlightGlobals>();
            foreach (UrlDir.UrlConfig c in GameDatabase.Instance.GetConfigs("BODY")) MakeBody(c.config);
            StartAddons(KSPAddon.Startup.PSystemSpawn);

            Game game = HighLogic.CurrentGame;
            foreach (ConfigNode vn in game.vessels)
            {
                Vessel v = NewVessel(vn.GetValue("name"), ParseVec(vn.GetValue("position")));
                foreach (ConfigNode pn in vn.GetNodes("PART"))
                {
                    Part p = AddPart(v, pn.GetValue("name"), pn);
                    p.transform.localPosition = ParseVec(pn.GetValue("position"));
                    foreach (string crew in pn.GetValues("crew"))
                    {
                        ProtoCrewMember k = game.CrewRoster.Crew.FirstOrDefault(c => c.name == crew);
                        if (k != null && k.rosterStatus != ProtoCrewMember.RosterStatus.Dead) Board(p, k);
                    }
                }
                if (v.parts.Count == 0 || (v.isEVA && v.GetVesselCrew().Count == 0)) v.Remove();
            }
            FlightGlobals.ActiveVessel = FlightGlobals.Vessels.FirstOrDefault(x => x.vesselName == game.activeVessel) ?? FlightGlobals.Vessels.FirstOrDefault();

            var sun = new GameObject("Sun");
            sun.AddComponent<Light>().flare = new Flare { name = "sunFlare" };
            sun.AddComponent<LensFlare>().flare = new Flare { name = "sunLensFlare" };
            var sunFlare = new GameObject("SunFlare");
            sunFlare.transform.parent = sun.transform;
            sunFlare.AddComponent<MeshRenderer>().sharedMaterials = new[] { NewMaterial("sunFlare", "KSP/Particles/Additive", "sunFlareTexture") };
            new GameObject("SunCorona").AddComponent<Light>().flare = new Flare { name = "coronaFlare" };

            StartAddons(KSPAddon.Startup.Flight);
            foreach (Vessel v in FlightGlobals.Vessels)
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules) m.OnStart(PartModule.StartState.Flying);
        }

        private static void MakeBody(ConfigNode node)
        {
            string name = node.GetValue("name");
            var go = new GameObject(name);
            go.transform.position = ParseVec(node.GetValue("position"));
            CelestialBody body = go.AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = double.Parse(node.GetValue("radius"), Inv);
            var pqs = new GameObject(name + " PQS");
            pqs.transform.parent = go.transform;
            body.pqsController = pqs.AddComponent<PQS>();
            body.pqsController.radiusMax = double.Parse(node.GetValue("radiusMax") ?? "0", Inv);
            foreach (ConfigNode hm in node.GetNodes("VertexHeightMap"))
            {
                var mod = new GameObject("VertexHeightMap");
                mod.transform.parent = pqs.transform;
                PQSMod_VertexHeightMap m = mod.AddComponent<PQSMod_VertexHeightMap>();
                m.heightMapOffset = double.Parse(hm.GetValue("offset"), Inv);
                m.heightMapDeformity = double.Parse(hm.GetValue("deformity"), Inv);
                m.modEnabled = (hm.GetValue("enabled") ?? "True") == "True";
            }
            body.scaledBody = new GameObject(name + " scaled");
            body.scaledBody.transform.parent = go.transform;
            // The scaled body stands in scaled space, where distances are 1/6000 of the world's.
            body.scaledBody.transform.position = go.transform.position / 6000f;
            body.scaledBody.transform.up = ParseVec(node.GetValue("up") ?? "0,1,0");
            var light = new GameObject(name + " light");
            light.transform.parent = body.scaledBody.transform;
            light.AddComponent<Light>().intensity = float.Parse(node.GetValue("lightIntensity") ?? "1", Inv);
            FlightGlobals.Bodies.Add(body);
        }

        private static Vessel NewVessel(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            Vessel v = go.AddComponent<Vessel>();
            v.vesselName = name;
            FlightGlobals.Vessels.Add(v);
            FlightGlobals.VesselsLoaded.Add(v);
            return v;
        }

        private static Part AddPart(Vessel v, string partName, ConfigNode saved)
        {
            Part p = PartLoader.Create(PartLoader.getPartInfoByName(partName), saved);
            p.transform.parent = v.transform;
            p.transform.localPosition = Vector3.zero;
            p.vessel = v;
            v.parts.Add(p);
            if (partName == "kerbalEVA") v.isEVA = true;
            return p;
        }

        /// <summary>Puts a kerbal in the part: in a free seat with a model, or as an EVA kerbal on its vessel.</summary>
        private static void Board(Part p, ProtoCrewMember k)
        {
            p.protoModuleCrew.Add(k);
            k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            if (p.vessel.isEVA) { MakeKerbalModel(p.vessel.gameObject, k); return; }
            InternalSeat seat = p.internalModel?.seats.FirstOrDefault(s => s.crew == null);
            if (seat == null) return;
            var model = new GameObject(k.name);
            model.transform.parent = p.transform;
            seat.crew = k;
            seat.kerbalRef = MakeKerbalModel(model, k);
            k.seat = seat;
        }

        private static Material NewMaterial(string name, string shader, string texture)
        {
            return new Material(Shader.Find(shader)) { name = name, mainTexture = new Texture2D(2, 2) { name = texture } };
        }

        /// <summary>A suit body, a helmet, a head, a transparent visor and a jetpack, each with its stock texture.</summary>
        private static Kerbal MakeKerbalModel(GameObject root, ProtoCrewMember k)
        {
            Kerbal kerbal = root.AddComponent<Kerbal>();
            kerbal.protoCrewMember = k;
            Renderer Piece(string name, Renderer r, Material m)
            {
                r.transform.parent = root.transform;
                r.sharedMaterials = new[] { m };
                return r;
            }
            Piece("body01", new GameObject("body01").AddComponent<SkinnedMeshRenderer>(), NewMaterial("kerbalSuit", "KSP/Bumped Specular", "kerbalMainGrey"));
            Renderer helmet = Piece("helmet", new GameObject("helmet").AddComponent<MeshRenderer>(), NewMaterial("kerbalHelmet", "KSP/Bumped Specular", "kerbalHelmetGrey"));
            helmet.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertexCount = 240 };
            Piece("headMesh01", new GameObject("headMesh01").AddComponent<SkinnedMeshRenderer>(), NewMaterial("kerbalHeadMat", "KSP/Bumped Specular", "kerbalHead"));
            Material visor = NewMaterial("kerbalVisor", "KSP/Alpha/Translucent Specular", "kerbalVisorTex");
            visor.renderQueue = 3000;
            Piece("visor", new GameObject("visor").AddComponent<MeshRenderer>(), visor);
            Piece("jetpack_base01", new GameObject("jetpack_base01").AddComponent<MeshRenderer>(), NewMaterial("jetpackMat", "KSP/Bumped Specular", "EVAjetpack"));
            return kerbal;
        }

        // ------------------------------------------------------------- what the player does

        public static void Wait(double seconds)
        {
            // Frames run back to back with no real time passing, unlike the game. The count is the
            // seconds over Engine.FrameSeconds, rounded with Math.Round, so a wait shorter than
            // half a frame runs no frame.
            int frames = (int)Math.Round(seconds / Engine.FrameSeconds);
            for (int i = 0; i < frames; i++) Engine.Frame();
        }

        public static IReadOnlyList<string> Show() { return Imgui.Screen; }

        public static bool Click(string text)
        {
            Imgui.Click(text);
            Engine.Frame();
            bool hit = Imgui.LastClickHit;
            if (!hit) Output.Line("[host] nothing to click: " + text);
            Engine.Frame();
            return hit;
        }

        public static bool Type(string label, string text)
        {
            Imgui.Type(label, text);
            Engine.Frame();
            bool hit = Imgui.LastTypeHit;
            if (!hit) Output.Line("[host] no text field after: " + label);
            Engine.Frame();
            return hit;
        }

        public static void Key(string name)
        {
            Engine.PressKey(Enum.Parse<KeyCode>(name, true));
            Engine.Frame();
        }

        /// <summary>Clicks the app launcher button shown in this scene.</summary>
        public static void Toolbar()
        {
            var scene = HighLogic.LoadedSceneIsFlight ? ApplicationLauncher.AppScenes.FLIGHT : ApplicationLauncher.AppScenes.SPACECENTER;
            ApplicationLauncherButton b = ApplicationLauncher.Instance.buttons.FirstOrDefault(x => (x.scenes & scene) != 0);
            if (b == null) { Output.Line("[host] no toolbar button"); return; }
            if (b.on) b.SetFalse(); else b.SetTrue();
            Engine.Frame();
        }

        /// <summary>The active vessel's part menus: events shown in flight and fields with guiActive.</summary>
        public static List<string> Menu()
        {
            var lines = new List<string>();
            if (FlightGlobals.ActiveVessel == null) return lines;
            foreach (Part p in FlightGlobals.ActiveVessel.parts)
            {
                lines.Add("== " + p.partInfo.title + " ==");
                foreach (PartModule m in p.Modules)
                {
                    foreach (BaseEvent e in m.Events) if (e.guiActive && e.active) lines.Add("event: " + e.guiName);
                    foreach (var (f, a) in PartModule.KspFields(m.GetType()))
                        if (a.guiActive) lines.Add("field: " + (a.guiName ?? f.Name) + ": " + f.GetValue(m));
                }
            }
            return lines;
        }

        public static bool MenuClick(string text)
        {
            BaseEvent e = FlightGlobals.ActiveVessel?.parts.SelectMany(p => p.Modules).SelectMany(m => m.Events)
                .FirstOrDefault(x => x.guiActive && x.active && x.guiName.StartsWith(text, StringComparison.Ordinal));
            if (e == null) { Output.Line("[host] no menu item: " + text); return false; }
            e.Invoke();
            Engine.Frame();
            return true;
        }

        private static Vessel FindVessel(string name)
        {
            Vessel v = FlightGlobals.Vessels.FirstOrDefault(x => x.vesselName == name);
            if (v == null) Output.Line("[host] no vessel: " + name);
            return v;
        }

        /// <summary>The kerbal leaves its seat and becomes an EVA vessel beside its vessel, which is now active.</summary>
        public static void Eva(string kerbalName)
        {
            Part part = FlightGlobals.Vessels.SelectMany(v => v.parts).FirstOrDefault(p => !p.vessel.isEVA && p.protoModuleCrew.Any(c => c.name == kerbalName));
            if (part == null) { Output.Line("[host] " + kerbalName + " is in no vessel"); return; }
            ProtoCrewMember k = part.protoModuleCrew.First(c => c.name == kerbalName);
            part.RemoveCrewmember(k);
            // The EVA kerbal is put 2 units along x from the vessel's origin, not at a hatch as in
            // KSP.
            Vessel eva = NewVessel(kerbalName, part.vessel.transform.position + new Vector3(2f, 0f, 0f));
            Board(AddPart(eva, "kerbalEVA", null), k);
            FlightGlobals.ActiveVessel = eva;
            Output.Line("[host] " + kerbalName + " is on EVA");
            Engine.Frame();
        }

        /// <summary>The EVA kerbal boards the nearest vessel with a free seat, which is now active.</summary>
        public static void Board(string kerbalName)
        {
            Vessel eva = FlightGlobals.Vessels.FirstOrDefault(v => v.isEVA && v.vesselName == kerbalName);
            if (eva == null) { Output.Line("[host] " + kerbalName + " is not on EVA"); return; }
            // Any vessel with a free seat can be boarded, however far away, and the nearest one is
            // taken. KSP lets a kerbal board only when it is close to a hatch.
            Part seat = FlightGlobals.Vessels.Where(v => !v.isEVA).SelectMany(v => v.parts)
                .Where(p => p.internalModel != null && p.internalModel.seats.Any(s => s.crew == null))
                .OrderBy(p => Vector3d.Distance(p.transform.position, eva.transform.position)).FirstOrDefault();
            if (seat == null) { Output.Line("[host] no free seat"); return; }
            ProtoCrewMember k = eva.GetVesselCrew()[0];
            eva.parts[0].protoModuleCrew.Clear();
            eva.Remove();
            Board(seat, k);
            FlightGlobals.ActiveVessel = seat.vessel;
            Output.Line("[host] " + kerbalName + " boarded " + seat.vessel.vesselName);
            Engine.Frame();
        }

        public static void Switch(string vesselName)
        {
            Vessel v = FindVessel(vesselName);
            if (v == null) return;
            FlightGlobals.ActiveVessel = v;
            Engine.Frame();
        }

        public static void Move(string vesselName, float x, float y, float z)
        {
            Vessel v = FindVessel(vesselName);
            if (v == null) return;
            v.transform.position = new Vector3(x, y, z);
            Engine.Frame();
        }

        /// <summary>What the named objects show: renderers with the texture in effect per slot, lights and lens flares.</summary>
        public static List<string> Look(string name)
        {
            var lines = new List<string>();
            foreach (GameObject root in GameObject.All.Where(g => g.name == name && g.activeInHierarchy).ToArray())
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] ms = r.sharedMaterials ?? new Material[0];
                    lines.Add(r.gameObject.name + ": " + r.GetType().Name + (r.enabled ? " on" : " off") + string.Concat(
                        ms.Select((m, i) => ", slot " + i + ": " + (r.TextureInEffect(i)?.name ?? "none"))));
                }
                foreach (Light l in root.GetComponentsInChildren<Light>(true))
                    lines.Add(l.gameObject.name + ": Light intensity " + l.intensity.ToString("0.###", Inv) + ", flare " + (l.flare != null ? l.flare.name : "none"));
                foreach (LensFlare f in root.GetComponentsInChildren<LensFlare>(true))
                    lines.Add(f.gameObject.name + ": LensFlare " + (f.enabled ? "on" : "off") + ", brightness " + f.brightness.ToString("0.###", Inv));
            }
            if (lines.Count == 0) lines.Add("[host] nothing named " + name);
            return lines;
        }

        /// <summary>Funds, the roster, and the vessels with their crew, positions and resources.</summary>
        public static List<string> Status()
        {
            var lines = new List<string>();
            lines.Add("funds: " + (Funding.Instance != null ? Funding.Instance.Funds.ToString("N0", Inv) : "none"));
            foreach (ProtoCrewMember k in HighLogic.CurrentGame.CrewRoster.Crew)
                lines.Add("kerbal " + k.name + ": " + k.rosterStatus + ", suit " + k.suit + (k.ComboId.Length > 0 ? " (" + k.ComboId + ")" : ""));
            if (HighLogic.LoadedSceneIsFlight)
            {
                foreach (Vessel v in FlightGlobals.Vessels)
                {
                    var res = v.parts.SelectMany(p => p.Resources).GroupBy(r => r.resourceName)
                        .Select(g => g.Key + " " + g.Sum(r => r.amount).ToString("0.##", Inv) + "/" + g.Sum(r => r.maxAmount).ToString("0.##", Inv));
                    lines.Add("vessel " + v.vesselName + (v == FlightGlobals.ActiveVessel ? " (active)" : "") + " at " + v.transform.position
                        + "; crew: " + string.Join(", ", v.GetVesselCrew().Select(c => c.name)) + "; " + string.Join(", ", res));
                }
            }
            else
            {
                foreach (ConfigNode vn in HighLogic.CurrentGame.vessels)
                    lines.Add("vessel " + vn.GetValue("name") + "; crew: " + string.Join(", ", vn.GetNodes("PART").SelectMany(p => p.GetValues("crew"))));
            }
            return lines;
        }
    }
}
