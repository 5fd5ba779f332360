/*
 * Checks the files the suit add-on keeps in the save folder and how it reads them back: the
 * progress file, the per-kerbal marker files, the radiation file and stored original suits. Most
 * tests write files through Play.Files or a setup callback before the game starts, then inspect
 * the static SuitProgress state, the status output or the rewritten files. The remaining tests
 * call SuitInfo.Parse and RadiationRules directly, without a game.
 */
using System;
using System.IO;
using System.Text;
using NovaHazmatSuits;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// Stored suit fields are Base64 of UTF-8 text, so the tests build them the same way.
    /// </summary>
    private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

    [Fact]
    public void SaveWritesSuitFilesAndLoadRereadsThem()
    {
        using var play = new Play();
        // Two UPGRADE clicks unlock Mk1 and Mk2, and Bill wears Mk2 for two seconds beside the
        // core before saving.
        play.Run("toolbar", "click UPGRADE", "click UPGRADE", "toolbar", "scene FLIGHT",
            "menu Select Suit", "click Bill", "click Mk2", "eva Bill Kerman", "move Bill Kerman 290 0 0", "wait 2");
        Assert.Contains("[host] saved demo", play.Run("save"));
        string progress = File.ReadAllText(play.SaveFile("progress.donttouchmyfiles"));
        Assert.Contains("UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit", progress);
        Assert.Contains("bill kerman:Mk2 Hazmat suit", progress);
        // Radiation lines are name|timeLeft|radaways, here 119 seconds left and the default 5
        // Radaways.
        Assert.Contains("bill kerman|119|5", File.ReadAllText(play.SaveFile("thekerbalradon.radiation")));
        // A marker file's length equals the tier worn: 2 bytes for Bill's Mk2 and 0 for each
        // kerbal without a suit.
        Assert.Equal(2, new FileInfo(play.SaveFile("billkerman.donttouchmyfiles")).Length);
        foreach (string k in new[] { "jebediahkerman", "valentinakerman", "bobkerman" })
            Assert.Equal(0, new FileInfo(play.SaveFile(k + ".donttouchmyfiles")).Length);

        // After the files are rewritten, a load must replace the state in memory, putting Bill
        // back in Mk1 with 100 seconds and 3 Radaways.
        File.WriteAllText(play.SaveFile("progress.donttouchmyfiles"), "UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit\nbill kerman:Mk1 Hazmat suit\n");
        File.WriteAllText(play.SaveFile("thekerbalradon.radiation"), "bill kerman|100|3\n");
        var lines = play.Run("load", "scene FLIGHT", "show");
        Assert.Contains("label: Suit: Mk1 Hazmat suit", lines);
        // 100 seconds shows as 01:40, and a tier-1 Radaway adds 9 minutes against 11 for tier 2.
        Assert.Contains("label: Time Left to survive in radiation: 01:40", lines);
        Assert.Contains("button: Use Radaway (3 left) [+9m]", lines);
        // The load rewrites Bill's marker to 1 byte to match Mk1.
        Assert.Equal(1, new FileInfo(play.SaveFile("billkerman.donttouchmyfiles")).Length);
    }

    [Theory]
    [InlineData("mk2 hazmat suit", 2)]
    [InlineData("  MK4 HAZMAT SUIT ", 4)]
    [InlineData("Mk5 Hazmat suit", 0)]
    [InlineData("", 0)]
    [InlineData(null, 0)]
    public void SuitNamesParseInAnyCase(string text, int tier)
    {
        // Parsing ignores case and surrounding spaces, while unknown names, the empty string and
        // null all give tier 0.
        Assert.Equal(tier, SuitInfo.Parse(text));
    }

    [Fact]
    public void RadiationRulesClampCategoryAndTier()
    {
        // Out-of-range inputs still return fixed values: category 9, tier -1 and tier 7 give
        // times, and the Radaway bonus for tier -2 equals tier 0's 55 seconds while tier 9 gives
        // 1140.
        Assert.Equal(300, RadiationRules.GetMaxTime(0, 0));
        Assert.Equal(120, RadiationRules.GetMaxTime(9, 2));
        Assert.Equal(60, RadiationRules.GetMaxTime(3, -1));
        Assert.Equal(2700, RadiationRules.GetMaxTime(3, 7));
        Assert.Equal(55, RadiationRules.GetRadawayBonus(-2));
        Assert.Equal(55, RadiationRules.GetRadawayBonus(0));
        Assert.Equal(660, RadiationRules.GetRadawayBonus(2));
        Assert.Equal(1140, RadiationRules.GetRadawayBonus(9));
    }

    [Fact]
    public void ProgressFileAndMarkersAreRead()
    {
        using var play = new Play("demo", root =>
        {
            // The first line has no colon and must be ignored, "Bogus suit" is dropped from the
            // unlock list, Jebediah's entry is padded and lower case, and Bob's Mk3 is not
            // unlocked.
            Play.Files("progress.donttouchmyfiles", "no colon here\nUNLOCKED:Mk1 Hazmat suit, Bogus suit ,Mk2 Hazmat suit\n Jebediah Kerman : mk2 hazmat suit \nbob kerman:Mk3 Hazmat suit\n")(root);
            // Bill has a 2-byte marker and no progress line, so the marker alone gives him tier 2.
            File.WriteAllBytes(Path.Combine(root, "saves", "demo", "billkerman.donttouchmyfiles"), new byte[2]);
            File.WriteAllBytes(Path.Combine(root, "saves", "demo", "jebediahkerman.donttouchmyfiles"), new byte[1]);
        });
        Assert.Equal(2, SuitProgress.Highest);
        Assert.False(SuitProgress.IsUnlocked(3));
        // Jebediah's progress line wins over his 1-byte marker, which is then rewritten to 2
        // bytes.
        Assert.Equal(2, SuitProgress.GetEquipped("Jebediah Kerman"));
        // Bob's Mk3 is above the highest unlocked tier, so he gets 0.
        Assert.Equal(0, SuitProgress.GetEquipped("Bob Kerman"));
        Assert.Equal(2, SuitProgress.GetEquipped("Bill Kerman"));
        Assert.Equal(2, new FileInfo(play.SaveFile("billkerman.donttouchmyfiles")).Length);
        Assert.Equal(2, new FileInfo(play.SaveFile("jebediahkerman.donttouchmyfiles")).Length);
        play.Run("save");
        // The saved unlock line keeps only known suits, in tier order, followed by the platform
        // newline.
        Assert.StartsWith("UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit" + Environment.NewLine,
            File.ReadAllText(play.SaveFile("progress.donttouchmyfiles")));
    }

    [Fact]
    public void RadiationFileIsRead()
    {
        using var play = new Play("demo", Play.Files("thekerbalradon.radiation",
            "# note|1|1\njebediah kerman|12.5|3\nbill kerman|abc|x\nvalentina kerman|7|9|2|extra\nshort\nbob kerman|9\n"));
        var state = SuitProgress.KerbalRadiationState;
        Assert.Equal((12.5, 3), (state["jebediah kerman"].timeLeft, state["jebediah kerman"].radaways));
        Assert.Equal((0.0, 0), (state["bill kerman"].timeLeft, state["bill kerman"].radaways));
        Assert.Equal((7.0, 2), (state["valentina kerman"].timeLeft, state["valentina kerman"].radaways));
        Assert.Equal((9.0, 5), (state["bob kerman"].timeLeft, state["bob kerman"].radaways));
        Assert.Equal(4, state.Count);
    }

    [Fact]
    public void StoredOriginalSuitsGoBackOnTheRosterThenLeaveTheFile()
    {
        // Every stored suit line ends with three more Base64 fields.
        string rest = "|" + B64("a") + "|" + B64("b") + "|" + B64("c");
        using var play = new Play("demo", Play.Files("progress.donttouchmyfiles",
            "ORIGINALSUIT:jebediah kerman:1|0|" + B64("combo:1") + rest + "\n" +
            "ORIGINALSUIT:bill kerman:2|0" + rest + "\n" +
            "ORIGINALSUIT:bob kerman:7|0|" + B64("x") + rest + "\n" +
            "ORIGINALSUIT:valentina kerman:2|0|!!" + rest + "\n"));
        var lines = play.Run("status");
        // Jebediah gets the suit back with its "combo:1" text, Valentina gets Vintage without any
        // text, and Bill and Bob stay on Default.
        Assert.Contains("kerbal Jebediah Kerman: Assigned, suit Vintage (combo:1)", lines);
        Assert.Contains("kerbal Bill Kerman: Assigned, suit Default", lines);
        Assert.Contains("kerbal Bob Kerman: Available, suit Default", lines);
        Assert.Contains("kerbal Valentina Kerman: Assigned, suit Vintage", lines);
        // Once applied, the stored suit lines are removed from the progress file.
        Assert.DoesNotContain("ORIGINALSUIT", File.ReadAllText(play.SaveFile("progress.donttouchmyfiles")));
    }

    [Fact]
    public void FilesThatCannotBeReadAreReadAgainLaterAndNotOverwritten()
    {
        FileStream locked = null;
        using var play = new Play("demo", root =>
        {
            Play.Files("progress.donttouchmyfiles", "UNLOCKED:Mk1 Hazmat suit\njebediah kerman:Mk1 Hazmat suit\n", "jebediahkerman.donttouchmyfiles", "x")(root);
            // FileShare.None keeps the progress file locked while the game starts, so the first
            // read fails and must log an error.
            locked = new FileStream(Path.Combine(root, "saves", "demo", "progress.donttouchmyfiles"), FileMode.Open, FileAccess.Read, FileShare.None);
        });
        Assert.Contains(play.Lines, l => l.StartsWith("[error]") && l.Contains("Failed to load progress/radiation"));
        locked.Dispose();
        // Once the lock is released, saving must leave the original text in place, keep the 1-byte
        // marker, and still report Jebediah in tier 1.
        play.Run("save");
        Assert.Equal("UNLOCKED:Mk1 Hazmat suit\njebediah kerman:Mk1 Hazmat suit\n", File.ReadAllText(play.SaveFile("progress.donttouchmyfiles")));
        Assert.Equal(1, new FileInfo(play.SaveFile("jebediahkerman.donttouchmyfiles")).Length);
        Assert.Equal(1, SuitProgress.GetEquipped("Jebediah Kerman"));
    }

    [Fact]
    public void SandboxUnlocksEveryTier()
    {
        // A sandbox save unlocks all four tiers and writes them to the progress file at start.
        using var play = new Play("sandbox");
        Assert.Equal(4, SuitProgress.Highest);
        Assert.Contains("UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit,Mk3 Hazmat suit,Mk4 Hazmat suit",
            File.ReadAllText(play.SaveFile("progress.donttouchmyfiles")));
    }
}
