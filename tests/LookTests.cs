/*
 * Checks how the suit texture is painted onto kerbal models, and how lights, flares and the Lich
 * pulsar behave in flight. The tests add extra GameObjects with Add and find seated crew with
 * Model, then run commands and read the "look" output. Each look line gives a renderer's type,
 * whether it is on, and the texture name in every material slot. Most asserts compare those lines
 * to exact strings, so the look format and the Suit path must stay in step with the code under
 * test. The pulsar tests sample the static LichPulsarController values in 0.02-second steps, 25
 * times.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NOVA_Interstellar;
using UnityEngine;
using Xunit;

public class LookTests
{
    const string Suit = "NOVA_Interstellar/EVAsuits/mk1/radiation_eva_mk1_diffuse";

    /// <summary>
    /// Single throws unless exactly one line starts with "name:", so each part looked at must
    /// appear once.
    /// </summary>
    static string Shown(List<string> lines, string name) { return lines.Single(l => l.StartsWith(name + ":")); }

    static GameObject Model(string kerbal)
    {
        // Seated kerbals are found through the seats of the first part's internal model, so this
        // reaches only crew sitting in the active vessel's first part.
        return FlightGlobals.ActiveVessel.parts[0].internalModel.seats.First(s => s.crew?.name == kerbal).kerbalRef.gameObject;
    }

    /// <summary>
    /// Builds a child renderer with one material whose shader, material name and texture name can
    /// be set; the defaults give an ordinary part, so each test changes only the feature it checks.
    /// </summary>
    static Renderer Add<T>(Transform parent, string name, string shader = "KSP/Bumped Specular", string mat = "suitMat", string tex = "suitTex") where T : Renderer
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        T r = go.AddComponent<T>();
        r.sharedMaterials = new[] { new Material(Shader.Find(shader)) { name = mat, mainTexture = new Texture2D(2, 2) { name = tex } } };
        return r;
    }

    [Fact]
    public void SuitShowsOnSuitPartsOfEvaAndSeatedKerbalsUntilTakenOffOrFlightEnds()
    {
        using var play = new Play();
        // Valentina boards so three crew can get Mk1 from the picker, where "<" returns to the
        // crew list and "X" closes it; then she walks out, giving one EVA and one seated kerbal to
        // compare.
        play.Run("toolbar", "click UPGRADE", "toolbar", "scene FLIGHT", "board Valentina Kerman", "menu Select Suit",
            "click Valentina", "click Mk1", "click <", "click Jebediah", "click Mk1", "click <", "click Bill", "click Mk1", "click X",
            "eva Valentina Kerman", "wait 0.5");
        var lines = play.Run("look Valentina Kerman", "look Jebediah Kerman");
        // Each expected line appears twice, once per kerbal: body and helmet take the suit texture
        // while head, visor and jetpack keep their own.
        Assert.Equal(2, lines.Count(l => l == "body01: SkinnedMeshRenderer on, slot 0: " + Suit));
        Assert.Equal(2, lines.Count(l => l == "helmet: MeshRenderer on, slot 0: " + Suit));
        Assert.Equal(2, lines.Count(l => l == "headMesh01: SkinnedMeshRenderer on, slot 0: kerbalHead"));
        Assert.Equal(2, lines.Count(l => l == "visor: MeshRenderer on, slot 0: kerbalVisorTex"));
        Assert.Equal(2, lines.Count(l => l == "jetpack_base01: MeshRenderer on, slot 0: EVAjetpack"));

        play.Run("switch Nova Ship");
        // Kept so that Jebediah's body renderer can still be checked after leaving flight.
        Renderer jeb = Model("Jebediah Kerman").GetComponentsInChildren<Renderer>().Single(r => r.name == "body01");
        // Choosing "No suit" must bring back the grey body and helmet textures.
        lines = play.Run("look Bill Kerman", "menu Select Suit", "click Bill", "click No suit", "click X", "wait 0.5", "look Bill Kerman");
        Assert.Equal("body01: SkinnedMeshRenderer on, slot 0: " + Suit, lines.First(l => l.StartsWith("body01:")));
        Assert.Equal("body01: SkinnedMeshRenderer on, slot 0: kerbalMainGrey", lines.Last(l => l.StartsWith("body01:")));
        Assert.Equal("helmet: MeshRenderer on, slot 0: kerbalHelmetGrey", lines.Last(l => l.StartsWith("helmet:")));

        play.Run("scene SPACECENTER");
        var block = new MaterialPropertyBlock();
        // After leaving flight, Jebediah's body renderer must carry no property overrides in slot
        // 0.
        jeb.GetPropertyBlock(block, 0);
        Assert.True(block.isEmpty);
    }

    [Fact]
    public void SuitSkipsLightsTinyQuadsEffectsAndFacePartsButTakesHelmetVisor()
    {
        using var play = new Play();
        play.Run("toolbar", "click UPGRADE", "toolbar", "scene FLIGHT");
        Transform root = Model("Jebediah Kerman").transform;
        var lamp = new GameObject("lampHolder");
        lamp.transform.parent = root;
        // A part under an object named lampHolder must be left alone.
        Add<MeshRenderer>(lamp.transform, "strap");
        // An 8-vertex MeshRenderer is skipped, yet the same mesh on a SkinnedMeshRenderer (sleeve)
        // is painted.
        Add<MeshRenderer>(root, "patch").gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertexCount = 8 };
        Add<SkinnedMeshRenderer>(root, "sleeve").gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertexCount = 8 };
        // A particle shader, or a render queue of 3000 (Unity's transparent queue), must also keep
        // the part out of the suit.
        Add<MeshRenderer>(root, "cape", "KSP/Particles/Additive");
        Add<MeshRenderer>(root, "cloak").sharedMaterials[0].renderQueue = 3000;
        Add<MeshRenderer>(root, "helmetVisor");
        // An eye-named material and a teeth-named texture mark face parts to skip.
        Add<MeshRenderer>(root, "badge", mat: "kerbalEyeMat");
        Add<MeshRenderer>(root, "pocket", tex: "teethTex");
        Renderer vest = Add<MeshRenderer>(root, "vest");
        // Only slot 0 of a two-material renderer is repainted, while slot 1 keeps vestTex.
        vest.sharedMaterials = new[] { vest.sharedMaterials[0], new Material(Shader.Find("KSP/Bumped Specular")) { name = "vestGlass", mainTexture = new Texture2D(2, 2) { name = "vestTex" } } };

        var lines = play.Run("menu Select Suit", "click Jebediah", "click Mk1", "click X", "wait 0.5", "look Jebediah Kerman");
        foreach (string stock in new[] { "strap", "patch", "cape", "cloak", "badge" })
            Assert.Equal(stock + ": MeshRenderer on, slot 0: suitTex", Shown(lines, stock));
        Assert.Equal("pocket: MeshRenderer on, slot 0: teethTex", Shown(lines, "pocket"));
        Assert.Equal("sleeve: SkinnedMeshRenderer on, slot 0: " + Suit, Shown(lines, "sleeve"));
        // A renderer named helmetVisor is painted, unlike the plain visor in the first test.
        Assert.Equal("helmetVisor: MeshRenderer on, slot 0: " + Suit, Shown(lines, "helmetVisor"));
        Assert.Equal("vest: MeshRenderer on, slot 0: " + Suit + ", slot 1: vestTex", Shown(lines, "vest"));
    }

    [Fact]
    public void SunLosesItsFlaresButCoronaAndPartLightsKeepTheirs()
    {
        using var play = new Play();
        // The one-second wait gives the flare handling frames to run before looking.
        var lines = play.Run("scene FLIGHT", "wait 1", "look Sun", "look SunCorona", "look podSpotlight");
        // The sun light loses its flare, its LensFlare goes off with zero brightness and the
        // SunFlare mesh is switched off, while the corona light and a part spotlight keep their
        // flares.
        Assert.Contains("Sun: Light intensity 1, flare none", lines);
        Assert.Contains("Sun: LensFlare off, brightness 0", lines);
        Assert.Contains("SunFlare: MeshRenderer off, slot 0: sunFlareTexture", lines);
        Assert.Contains("SunCorona: Light intensity 1, flare coronaFlare", lines);
        Assert.Contains("podSpotlight: Light intensity 1, flare podSpotlightFlare", lines);
    }

    [Fact]
    public void FlaresMadeLaterGoUnlessUnderCoronaOrOnAPartAndOnlyFlareNamedRenderersGoOff()
    {
        using var play = new Play();
        play.Run("scene FLIGHT", "wait 1");
        // These objects are made after flight has started, so the checks cover flares that appear
        // later.
        new GameObject("Lantern").AddComponent<Light>().flare = new Flare { name = "lanternFlare" };
        var corona = new GameObject("Corona");
        var ray = new GameObject("ray");
        ray.transform.parent = corona.transform;
        ray.AddComponent<Light>().flare = new Flare { name = "rayFlare" };
        Add<MeshRenderer>(corona.transform, "flareHalo");
        // podFlare sits under the vessel's first part, so it belongs to a part.
        Add<MeshRenderer>(FlightGlobals.ActiveVessel.parts[0].transform, "podFlare").gameObject.AddComponent<LensFlare>();
        // godray has no parent, and glow has a plain name under the flare-named flareRig.
        Add<MeshRenderer>(null, "godray");
        var rig = new GameObject("flareRig");
        Add<MeshRenderer>(rig.transform, "glow");

        // Expected results: Lantern loses its flare, the ray under Corona keeps its own, flareHalo
        // and podFlare stay on with the LensFlare untouched, godray goes off and glow stays on.
        var lines = play.Run("wait 1", "look Lantern", "look Corona", "look podFlare", "look godray", "look flareRig");
        Assert.Contains("Lantern: Light intensity 1, flare none", lines);
        Assert.Contains("ray: Light intensity 1, flare rayFlare", lines);
        Assert.Contains("flareHalo: MeshRenderer on, slot 0: suitTex", lines);
        Assert.Contains("podFlare: MeshRenderer on, slot 0: suitTex", lines);
        Assert.Contains("podFlare: LensFlare on, brightness 1", lines);
        Assert.Contains("godray: MeshRenderer off, slot 0: suitTex", lines);
        Assert.Contains("glow: MeshRenderer on, slot 0: suitTex", lines);
    }

    static float LichIntensity(Play play)
    {
        string line = play.Run("wait 0.02", "look Lich").Single(l => l.StartsWith("Lich light:"));
        // Takes the fifth space-separated word of the Lich light line, drops a trailing comma and
        // parses it with the invariant culture, so the decimal point parses whatever the machine
        // locale.
        return float.Parse(line.Split(' ')[4].TrimEnd(','), CultureInfo.InvariantCulture);
    }

    [Fact]
    public void LichLightPulsesBetweenMinAndMaxWithThePulseStrength()
    {
        using var play = new Play();
        // Leaving flight and entering it again first checks that the pulse still runs in a second
        // flight scene.
        play.Run("scene FLIGHT", "scene SPACECENTER", "scene FLIGHT");
        var seen = new List<float>();
        for (int i = 0; i < 25; i++)
        {
            float intensity = LichIntensity(play);
            // Intensity maps pulse strength onto 0.25 + 1.25 × strength: strength 0 gives 0.25 and
            // strength 1 gives 1.5.
            Assert.Equal(0.25f + 1.25f * LichPulsarController.CurrentPulseStrength, intensity, 0.001f);
            seen.Add(intensity);
        }
        // The 25 samples over half a second must come within 0.01 of both ends, so that span has
        // to include a trough and a peak.
        Assert.InRange(seen.Min(), 0.25f, 0.26f);
        Assert.InRange(seen.Max(), 1.49f, 1.5f);
    }

    [Theory]
    [InlineData("0 1000000 3000000", true)]
    [InlineData("0 -1000000 3000000", true)]
    [InlineData("1000000 0 3000000", false)]
    public void PulsarBeamHitsOnlyInsideTheConeAtEitherEndDuringAPulse(string where, bool inCone)
    {
        using var play = new Play();
        // The first two positions sit 1,000,000 either way along y with z at 3,000,000, inside the
        // two ends of the cone; the third is shifted along x and lies outside.
        play.Run("scene FLIGHT", "move Nova Ship " + where);
        bool hit = false;
        for (int i = 0; i < 25; i++)
        {
            play.Run("wait 0.02");
            hit |= LichPulsarController.IsInPulsarBeam;
            // The beam flag follows the pulse: it is on only inside the cone and only while the
            // strength is above 0.35.
            Assert.Equal(inCone && LichPulsarController.CurrentPulseStrength > 0.35f, LichPulsarController.IsInPulsarBeam);
        }
        // Across the 25 steps a position inside the cone must be hit at least once, and a position
        // outside never.
        Assert.Equal(inCone, hit);
    }

    [Fact]
    public void MissingLichIsWarnedAboutOnce()
    {
        using var play = new Play("demo", root =>
        {
            string world = Path.Combine(root, "GameData", "StandIn", "World.cfg");
            // Renames Lich in the world config before the game starts, so no body has that name.
            File.WriteAllText(world, File.ReadAllText(world).Replace("name = Lich", "name = Lych"));
        });
        var lines = play.Run("scene FLIGHT", "wait 1");
        // Many frames pass in that second, yet the warning must appear exactly once.
        Assert.Single(lines, l => l.StartsWith("[warning]") && l.Contains("could not find body 'Lich'"));
    }
}
