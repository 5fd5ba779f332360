using Xunit;

public class ShopTests
{
    [Fact]
    public void UpgradeBuysTiersInOrderUntilFundsRunOut()
    {
        using var play = new Play();
        var lines = play.Run("toolbar", "click UPGRADE", "click UPGRADE", "click UPGRADE", "status");
        Assert.Contains("[screen] Suit upgraded to Mk1 Hazmat suit!", lines);
        Assert.Contains("[screen] Suit upgraded to Mk2 Hazmat suit!", lines);
        Assert.Contains("[screen] Not enough funds! You need 40,500.", lines);
        Assert.Contains("funds: 5,000", lines);
    }
}
