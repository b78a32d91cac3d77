/*
 * Boots the game host and walks the entry path: the activation line is logged, the home screen
 * shows its icons, Empire opens with every tab, and the exit key closes it.
 */
using System.Linq;
using Il2CppScheduleOne.UI.Phone;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void Loads_shows_both_icons_opens_Empire_and_the_exit_key_closes_it()
    {
        var host = Game.Start();
        Assert.Contains(host.Log, l => l.Contains("ScheduleTweaks active in save."));
        // Assert.Equal on sequences compares order as well, so Empire must come before Control and
        // no third icon may appear.
        Assert.Equal(new[] { "Empire", "Control" }, host.Buttons(host.Home.transform).Select(Example.Host.LabelOf));

        host.OpenApp("Empire");
        Assert.NotNull(Phone.ActiveApp);
        foreach (var tab in new[] { "Today", "Deals", "Dealers", "Stock", "Deliveries", "Auto orders", "Transfers", "Stations", "Recipes", "Staff", "Laundering" })
            Assert.True(host.HasButton(tab), tab);

        host.PressExit();
        Assert.Null(Phone.ActiveApp);
        Assert.True(host.Home.gameObject.activeSelf);
    }
}
