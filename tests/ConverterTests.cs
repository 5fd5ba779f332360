/*
 * Drives the matter converter through scripted play sessions and checks both what its panel shows
 * and what it does to the active vessel's resources and cargo. Each test opens a Play session,
 * sends text commands such as scene, menu, click, type, wait, show, save and load through Run, and
 * asserts on the returned screen lines or on amounts read straight from the parts. The static
 * helpers reach the vessel through FlightGlobals.ActiveVessel: Conv expects exactly one converter
 * module, Amount sums a resource over all parts, and Set writes it tank by tank. Some tests change
 * converter fields directly instead of using the panel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NovaInterstellar.Converter;
using Xunit;

public class ConverterTests
{
    static ModuleNovaMatterConverter Conv
    {
        // Single throws unless the active vessel carries exactly one converter module.
        get { return FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Modules).OfType<ModuleNovaMatterConverter>().Single(); }
    }

    static IEnumerable<PartResource> All(string name)
    {
        return FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Resources).Where(r => r.resourceName == name);
    }

    static double Amount(string name) { return All(name).Sum(r => r.amount); }

    static void Set(string name, double amount)
    {
        // Fills the matching tanks in part order, each up to its maxAmount, and carries the rest
        // on; once the amount runs out, later tanks get 0, and anything over total capacity is
        // dropped. For example, tanks of 100 and 100 with a request of 150 end at 100 and 50.
        foreach (PartResource r in All(name)) { r.amount = System.Math.Min(amount, r.maxAmount); amount -= r.amount; }
    }

    static ModuleInventoryPart Cargo { get { return Conv.Inventories().Single(); } }

    [Fact]
    public void TickedResourceBecomesAtomsForChargeAndBuildTargetsFillToGoalOrRoom()
    {
        using var play = new Play();
        Assert.Contains("field: Converter: Idle  (0 kg atoms)", play.Run("scene FLIGHT", "menu"));
        play.Run("menu Open Converter Panel", "click Liquid Fuel");
        double atoms = Amount("Atoms"), fuel = Amount("LiquidFuel"), ec = Amount("ElectricCharge");
        // One second of converting liquid fuel turns 4 units at 5 kg/unit into 20 kg of atoms and
        // costs 100 charge, which is 5 charge per kg.
        play.Run("wait 1");
        Assert.Equal(20, Amount("Atoms") - atoms, 3);
        Assert.Equal(4, fuel - Amount("LiquidFuel"), 3);
        Assert.Equal(100, ec - Amount("ElectricCharge"), 3);

        Set("ElectricCharge", 0);
        Assert.Contains("field: Converter: No electric charge", play.Run("wait 0.1", "menu"));
        Set("ElectricCharge", 2000);
        Set("Atoms", 500);
        // With atom storage full at 500 nothing is converted, so the 2000 charge just set stays
        // untouched.
        Assert.Contains("field: Converter: Atom storage full", play.Run("wait 0.1", "menu"));
        Assert.Equal(2000, Amount("ElectricCharge"), 3);

        // The first click unticks the liquid fuel conversion started above, so the later atom
        // counts reflect building only.
        play.Run("click Liquid Fuel", "click Build resource", "type Amount (blank = fill) = 5");
        Set("LiquidFuel", 50);
        Assert.Contains("label: Build finished", play.Run("click Liquid Fuel", "wait 2", "show"));
        Assert.Equal(55, Amount("LiquidFuel"), 3);
        // An amount of 0 acts as fill: from 88 the tank tops out at its 90 units, so 2 units are
        // built. Atoms drop by 25 for the earlier 5 units and by 10 for these 2, and the target
        // stays set after filling.
        Set("LiquidFuel", 88);
        play.Run("type Amount (blank = fill) = 0", "click Liquid Fuel", "wait 1");
        Assert.Equal(90, Amount("LiquidFuel"), 3);
        Assert.Equal(500 - 25 - 10, Amount("Atoms"), 3);
        Assert.Equal("LiquidFuel", Conv.buildTarget);
    }

    [Fact]
    public void PanelTabsToggleBuildAndConvertStoredParts()
    {
        using var play = new Play();
        var lines = play.Run("scene FLIGHT", "menu Open Converter Panel", "show");
        Assert.Contains("== Matter Deconstructor / Reconstructor ==", lines);
        Assert.Contains("toggle [ ] Oxidizer  -  110.0 units  (5.00 kg/unit)", lines);
        // The ticked oxidizer must survive a save and reload, both as the deconList entry in
        // persistent.sfs and as a ticked toggle on the reopened panel.
        play.Run("click Oxidizer", "save", "load", "scene FLIGHT", "menu Open Converter Panel");
        Assert.Contains("deconList = Oxidizer", File.ReadAllText(play.SaveFile("persistent.sfs")));
        Assert.Contains(play.Run("show"), l => l.StartsWith("toggle [x] Oxidizer"));
        // Unticks oxidizer again so it is not turned into atoms during the rest of the test.
        play.Run("click Oxidizer");
        Set("Atoms", 0);

        // With no atoms the build cannot progress, so all 5 units are still left. The search text
        // filters the build list, so liquid fuel's button disappears while oxidizer can still be
        // chosen.
        lines = play.Run("click Build resource", "type Search = oxi", "type Amount (blank = fill) = 5", "click Oxidizer", "show");
        Assert.Contains("label: Building: Oxidizer  (5 left)", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("button: Liquid Fuel"));
        Assert.Contains("label: Building: nothing", play.Run("click Stop building", "show"));

        play.Run("type Search = ", "click Stored parts");
        Set("Atoms", 450);
        // Deconstructing the 60 kg tool box needs 60 kg of free atom room, and 450 of 500 leaves
        // only 50.
        Assert.Contains("label: Atom storage full", play.Run("click Tool Box   (Cargo", "show"));
        Set("Atoms", 0);
        Set("ElectricCharge", 299);
        // At 5 charge per kg the 60 kg tool box needs 300 charge; with 299 the attempt is refused
        // and no charge is taken.
        Assert.Contains("label: Not enough electric charge (300 needed)", play.Run("click Tool Box   (Cargo", "show"));
        Assert.Equal(299, Amount("ElectricCharge"), 3);
        // The entry starting "Tool Box   (2" builds a tool box (see the cargo check below); with
        // no atoms it reports the 20 kg one build takes.
        Assert.Contains("label: Need 20.0 kg atoms", play.Run("click Tool Box   (2", "show"));
        Set("ElectricCharge", 2000);
        lines = play.Run("click Tool Box   (Cargo", "show");
        Assert.Contains("label: Deconstructed Tool Box (60.0 kg)", lines);
        Assert.DoesNotContain(lines, l => l.Contains("Experiment Kit"));
        Assert.Equal(60, Amount("Atoms"), 3);
        Assert.Empty(Cargo.storedParts);

        Set("ElectricCharge", 99);
        // Building a 20 kg tool box needs 100 charge at 5 per kg.
        Assert.Contains("label: Not enough electric charge (100 needed)", play.Run("click Tool Box   (2", "show"));
        Set("ElectricCharge", 2000);
        Set("Atoms", 100);
        // Two tool boxes and a monopropellant canister use 70 kg of atoms (100 down to 30) and 350
        // charge. The fourth build is refused for lack of a slot and takes nothing, as the atom
        // count shows.
        play.Run("click Tool Box   (2", "click Tool Box   (2", "click Monopropellant");
        Assert.Equal(new[] { "toolBox", "toolBox", "monoCanister" }, Cargo.storedParts.OrderBy(p => p.Key).Select(p => p.Value.partName));
        Assert.Contains("label: No free inventory slot (or part does not fit)", play.Run("click Tool Box   (2", "show"));
        Assert.Equal(30, Amount("Atoms"), 3);
        Assert.Equal(2000 - 70 * 5, Amount("ElectricCharge"), 3);

        // Cuts the first resource of the part stored under key 2 to 1 unit. Deconstructing the
        // canister then yields 14 kg.
        Cargo.storedParts[2].snapshot.resources[0].amount = 1;
        Assert.Contains("label: Deconstructed Monopropellant Canister (14.0 kg)", play.Run("click Monopropellant Canister   (Cargo", "show"));
    }

    [Fact]
    public void ChargeAtomsAndPowerAreNeverOfferedTickedOrBuiltEvenWhenTheCfgOmitsThem()
    {
        // The setup callback adds "excluded = Oxidizer" under the converter module in
        // MatterConverter.cfg and appends an Ether resource definition with density 0.
        using var play = new Play("demo", root =>
        {
            string cfg = Path.Combine(root, "GameData", "NOVA_Interstellar", "Parts", "MatterConverter.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("name = ModuleNovaMatterConverter", "name = ModuleNovaMatterConverter\n excluded = Oxidizer")
                + "\nRESOURCE_DEFINITION\n{\n name = Ether\n density = 0\n}\n");
        });
        var lines = play.Run("scene FLIGHT", "menu Open Converter Panel", "show", "click Build resource", "show");
        // Only liquid fuel is offered for conversion, since oxidizer is excluded. The build list
        // holds exactly Ether (shown at 0.10 kg/unit), liquid fuel and monopropellant, so atoms
        // and charge are not among them.
        Assert.Equal(new[] { "toggle [ ] Liquid Fuel  -  90.0 units  (5.00 kg/unit)" }, lines.Where(l => l.StartsWith("toggle")));
        Assert.Equal(new[] { "button: Ether   (0.10 kg/unit)", "button: Liquid Fuel   (5.00 kg/unit)", "button: Monopropellant   (4.00 kg/unit)" },
            lines.Where(l => l.StartsWith("button") && l.EndsWith("kg/unit)")).OrderBy(l => l));

        Set("Atoms", 100);
        double ec = Amount("ElectricCharge");
        // Atoms and charge put straight into the conversion set are left untouched by a tick.
        Conv.Decon.Add("Atoms");
        Conv.Decon.Add("ElectricCharge");
        play.Run("wait 0.1");
        Assert.Equal(100, Amount("Atoms"), 3);
        Assert.Equal(ec, Amount("ElectricCharge"), 3);
        Conv.Decon.Clear();
        // Each target that is atoms, charge, excluded or undefined is cleared to "" within one
        // short wait, and no atoms are spent on it.
        foreach (string target in new[] { "Atoms", "ElectricCharge", "Oxidizer", "Unobtainium" })
        {
            Conv.buildTarget = target;
            play.Run("wait 0.02");
            Assert.Equal("", Conv.buildTarget);
        }
        Assert.Equal(100, Amount("Atoms"), 3);
    }

    [Fact]
    public void EfficiencyShrinksTheAtomsRoomCapsTheInputAndPowerIsPaidOnInput()
    {
        using var play = new Play();
        play.Run("scene FLIGHT");
        Set("Atoms", 490);
        // At efficiency 0.5, the 10 kg of free atom room takes 20 kg of input, which is 4 of the
        // 90 fuel units. Charge is paid on those 20 kg: 4 units × 5 kg × 5 per kg = 100, taken
        // from the starting 2050.
        Conv.efficiency = 0.5f;
        Conv.Decon.Add("LiquidFuel");
        play.Run("wait 2");
        Assert.Equal(500, Amount("Atoms"), 3);
        Assert.Equal(86, Amount("LiquidFuel"), 3);
        Assert.Equal(2050 - 4 * 5 * 5, Amount("ElectricCharge"), 3);
    }

    [Fact]
    public void ShortChargeScalesTheWorkAndUnusedChargeIsGivenBack()
    {
        using var play = new Play();
        play.Run("scene FLIGHT");
        Conv.Decon.Add("LiquidFuel");
        // A 0.02 s step would take 0.08 units (0.4 kg) and 2 charge. With only 1 charge it runs at
        // half, giving 0.2 kg of atoms.
        Set("ElectricCharge", 1);
        play.Run("wait 0.02");
        Assert.Equal(0.2, Amount("Atoms"), 3);
        Assert.Equal(0, Amount("ElectricCharge"), 3);

        Set("ElectricCharge", 100);
        // Only 0.1 kg of room is left, which costs 0.5 charge, so the rest of the 100 stays.
        Set("Atoms", 499.9);
        play.Run("wait 0.02");
        Assert.Equal(500, Amount("Atoms"), 3);
        Assert.Equal(99.5, Amount("ElectricCharge"), 3);
    }

    [Fact]
    public void BuildGoalCountsDownAndNeverOvershoots()
    {
        using var play = new Play();
        play.Run("scene FLIGHT");
        Set("Atoms", 100);
        Set("LiquidFuel", 80);
        Conv.buildTarget = "LiquidFuel";
        // A 3-unit goal drops by 0.08 units (4 units/s for 0.02 s) in the first step. Within the
        // next second it stops at exactly 3 units and 15 kg of atoms, then clears the target and
        // goal and sets the message.
        Conv.buildGoalUnits = 3;
        play.Run("wait 0.02");
        Assert.Equal(2.92, Conv.buildGoalUnits, 3);
        play.Run("wait 1");
        Assert.Equal(83, Amount("LiquidFuel"), 3);
        Assert.Equal(85, Amount("Atoms"), 3);
        Assert.Equal("", Conv.buildTarget);
        Assert.Equal(0, Conv.buildGoalUnits);
        Assert.Equal("Build finished", Conv.Message);
    }
}
