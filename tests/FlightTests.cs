/*
 * Drives whole game sessions through Play's text commands and checks the flight-side features: the
 * suit picker, the radiation HUD and timer, Radaway use, death near the radioactive core, the Lich
 * radiation zone and the one-time death tutorial. Each test starts a fresh install, runs batches
 * of commands and asserts on the printed lines. It also asserts on files in the save folder and on
 * the static radiation state that Rad reads by lower-case kerbal name. That state is static, so
 * each check sees whatever the last Run left behind.
 */
using System;
using System.IO;
using NovaHazmatSuits;
using Xunit;

public class FlightTests
{
    /// <summary>
    /// Keys are lower-case full names such as "bill kerman", the same form written to the progress
    /// and radiation files.
    /// </summary>
    private static SuitProgress.KerbalRadData Rad(string kerbal) { return SuitProgress.KerbalRadiationState[kerbal]; }

    [Fact]
    public void SuitPickerDressesACrewMember()
    {
        using var play = new Play();
        // The toolbar steps buy Mk1 first, because without a bought suit the picker only prints a
        // warning, as the next test shows.
        var lines = play.Run("toolbar", "click UPGRADE", "toolbar", "scene FLIGHT", "menu", "menu Select Suit", "menu", "click Jebediah", "click Mk1");
        Assert.Contains("event: Select Suit...", lines);
        Assert.Contains("event: Select Suit... [OPEN]", lines);
        Assert.Contains("[screen] Jebediah Kerman now wears: Mk1 Hazmat suit", lines);
        // The pick is stored twice: a "name:suit" line in the progress file, and a per-kerbal
        // marker file whose length here is 1, the Mk1 tier.
        Assert.Contains("jebediah kerman:Mk1 Hazmat suit", File.ReadAllText(play.SaveFile("progress.donttouchmyfiles")));
        Assert.Equal(1, new FileInfo(play.SaveFile("jebediahkerman.donttouchmyfiles")).Length);
        // Switching to another vessel and back must close the open picker while its menu entry
        // stays available.
        lines = play.Run("switch Radioactive Core", "switch Nova Ship", "show", "menu");
        Assert.DoesNotContain("== Select a Suit ==", lines);
        Assert.Contains("event: Select Suit...", lines);
    }

    [Fact]
    public void SuitPickerNeedsABoughtSuitThenACrew()
    {
        using (var play = new Play())
            Assert.Contains("[screen] BUY ATLEAST ONE SUIT FROM THE BOTTOM RIGHT CORNER WITH THE YELLOW ICON!!!!.",
                play.Run("scene FLIGHT", "menu Select Suit"));
        using (var play = new Play("demo", Play.Files("progress.donttouchmyfiles", "UNLOCKED:Mk1 Hazmat suit\n")))
        {
            // Both crew go on EVA and control returns to the empty ship, so the picker finds
            // nobody aboard even though Mk1 is unlocked.
            var lines = play.Run("scene FLIGHT", "eva Jebediah Kerman", "eva Bill Kerman", "switch Nova Ship", "menu Select Suit", "show");
            Assert.Contains("[screen] There are no Kerbals aboard. if you see this then you got skill issue", lines);
            Assert.DoesNotContain("== Select a Suit ==", lines);
        }
    }

    [Fact]
    public void RadiationHudTogglesAndRadawayBuysTimeByTier()
    {
        // Bill starts in Mk2 with one Radaway and timeLeft -1, the value this test and the
        // boarding test show for a kerbal outside any zone.
        using var play = new Play("demo", Play.Files(
            "progress.donttouchmyfiles", "UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit\nbill kerman:Mk2 Hazmat suit\n",
            "thekerbalradon.radiation", "bill kerman|-1|1\n"));
        var lines = play.Run("scene FLIGHT", "click Hide", "show");
        Assert.Contains("button: Show Radiation HUD", lines);
        Assert.DoesNotContain("== Radiation HUD ==", lines);
        // After two seconds beside the core the HUD reads 01:59, the same 119 seconds the save
        // test writes for a Mk2 wearer in this spot.
        lines = play.Run("click Show", "eva Bill Kerman", "move Bill Kerman 290 0 0", "wait 2", "show");
        Assert.Contains("label: Time Left to survive in radiation: 01:59", lines);
        Assert.Contains("button: Use Radaway (1 left) [+11m]", lines);
        double before = Rad("bill kerman").timeLeft;
        // A tier-2 Radaway adds 660 seconds, which is 11 minutes and matches
        // RadiationRules.GetRadawayBonus(2); the second click finds none left and must not change
        // the timer.
        Assert.Contains("[screen] Bill Kerman used Radaway (+11m)", play.Run("click Use Radaway"));
        Assert.Equal(before + 660, Rad("bill kerman").timeLeft);
        Assert.Contains("[screen] No Radaways left! Go to your command pod first!", play.Run("click Use Radaway"));
        Assert.Equal(before + 660, Rad("bill kerman").timeLeft);
    }

    [Fact]
    public void RadiationKillsAnUnsuitedKerbalNextToTheCore()
    {
        using var play = new Play();
        // With no suit, eight seconds beside the core kill Bill, and his EVA vessel must vanish
        // from the status listing.
        var lines = play.Run("scene FLIGHT", "eva Bill Kerman", "move Bill Kerman 290 0 0", "wait 8", "status");
        Assert.Contains("[screen] Bill Kerman oh no you killed a kerbal! you bastard!", lines);
        Assert.Contains(lines, l => l.StartsWith("[fx] explosion"));
        Assert.Contains("kerbal Bill Kerman: Dead, suit Default", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("vessel Bill Kerman"));
    }

    [Fact]
    public void LeavingAZoneKeepsTheTimeAndBoardingResetsIt()
    {
        using var play = new Play();
        // Using the Radaway drops the default stock of 5 to 4.
        play.Run("scene FLIGHT", "eva Bill Kerman", "move Bill Kerman 290 0 0", "wait 2", "click Use Radaway");
        double left = Rad("bill kerman").timeLeft;
        // At 100 units out Bill has left the zone, and the timer must freeze rather than reset or
        // keep counting.
        play.Run("move Bill Kerman 100 0 0", "wait 3");
        Assert.Equal((left, 4), (Rad("bill kerman").timeLeft, Rad("bill kerman").radaways));
        // Boarding restores both values: timeLeft goes back to -1 and the stock to a full 5.
        play.Run("board Bill Kerman", "wait 2");
        Assert.Equal((-1.0, 5), (Rad("bill kerman").timeLeft, Rad("bill kerman").radaways));
    }

    [Fact]
    public void LichZoneReachesRadiationRadiusAboveItsHighestPoint()
    {
        using var play = new Play();
        // Bill stands 3000 units farther out along z than Jebediah, and only Bill must end up
        // inside Lich's zone.
        play.Run("scene FLIGHT", "eva Jebediah Kerman", "eva Bill Kerman",
            "move Bill Kerman 0 0 2893000", "move Jebediah Kerman 0 0 2890000", "wait 2");
        CelestialBody lich = FlightGlobals.GetBodyByName("Lich");
        Assert.Equal(102500, PlanetRadiationResolver.GetHighPointRadius(lich));
        Assert.True(PlanetRadiationResolver.TryGetEffectivePlanetRadiation(lich, out int category, out double zone));
        // The zone reaches 5000 above the highest point: 102500 + 5000 = 107500, with category 4.
        Assert.Equal((4, 107500.0), (category, zone));
        Assert.Equal(29, Rad("bill kerman").timeLeft);
        Assert.Equal(-1, Rad("jebediah kerman").timeLeft);
    }

    [Fact]
    public void FirstDeathPlaysTheTutorialOnceAndEscapeStopsIt()
    {
        using var play = new Play();
        var lines = play.Run("scene FLIGHT", "eva Bill Kerman", "move Bill Kerman 290 0 0", "wait 8");
        Assert.Contains("[lock] set NovaDeathTutorialLock", lines);
        Assert.Contains(lines, l => l.StartsWith("[video] playing"));
        // The marker file written on the first death is what keeps the tutorial from playing
        // again.
        Assert.True(File.Exists(play.SaveFile("deathtutorial.shown")));
        lines = play.Run("key Escape");
        Assert.Contains("[video] stopped", lines);
        Assert.Contains("[lock] removed NovaDeathTutorialLock", lines);
        // A second death must still print the death message but set no lock and start no video.
        lines = play.Run("eva Jebediah Kerman", "move Jebediah Kerman 290 0 0", "wait 8");
        Assert.Contains("[screen] Jebediah Kerman oh no you killed a kerbal! you bastard!", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("[video] playing") || l.StartsWith("[lock] set"));
    }
}
