/*
 * Tests the shop that the toolbar opens at the space center: buying tiers one at a time, the texts
 * shown when all are bought and in sandbox, and closing the shop.
 */
using Xunit;

public class ShopTests
{
    [Fact]
    public void UpgradeBuysTiersInOrderUntilFundsRunOut()
    {
        using var play = new Play();
        Assert.Contains("[toolbar] button added (SPACECENTER, icon 38x38)", play.Lines);
        // Each UPGRADE buys the next tier; the third fails naming a price of 40,500 and leaves
        // 5,000 funds, and the second toolbar toggle closes the shop.
        var lines = play.Run("toolbar", "click UPGRADE", "click UPGRADE", "click UPGRADE", "status", "toolbar", "show");
        Assert.Contains("[screen] Suit upgraded to Mk1 Hazmat suit!", lines);
        Assert.Contains("[screen] Suit upgraded to Mk2 Hazmat suit!", lines);
        Assert.Contains("[screen] Not enough funds! You need 40,500.", lines);
        Assert.Contains("funds: 5,000", lines);
        Assert.Contains("[toolbar] button off", lines);
        Assert.DoesNotContain("== Research place ==", lines);
    }

    [Fact]
    public void AllBoughtShopSendsThePlayerAwayAndClosesWithItsButton()
    {
        // With all four tiers unlocked the shop offers only LEAVE, which closes it without
        // spending funds.
        using var play = new Play("demo", Play.Files("progress.donttouchmyfiles",
            "UNLOCKED:Mk1 Hazmat suit,Mk2 Hazmat suit,Mk3 Hazmat suit,Mk4 Hazmat suit\n"));
        Assert.Contains("button: LEAVE MY SHOP NOW!", play.Run("toolbar", "show"));
        var lines = play.Run("click LEAVE", "show", "status");
        Assert.Contains("[toolbar] button off", lines);
        Assert.DoesNotContain("== Research place ==", lines);
        Assert.Contains("funds: 40,000", lines);
    }

    [Fact]
    public void SandboxShopHasNothingToSell()
    {
        using var play = new Play("sandbox");
        var lines = play.Run("toolbar", "show");
        Assert.Contains("button: You've gotten them all... / What you want now?", lines);
    }
}
