/*
 * Starts the harness, checks that three scripts loaded and a drag-race blip exists, then opens the
 * F6 menu with simulated key presses and reads the screen text after each press.
 */
using System.Windows.Forms;
using GTA;
using Xunit;
using static Harness;

public class StartTests
{
    [Fact]
    public void TheThreeScriptsLoadAndF6ShowsTheDealershipsMenu()
    {
        Start();
        Assert.Equal(3, Host.Scripts.Count);
        Assert.Contains(World.GetAllBlips(), b => b.Name == "~h~~y~PREMIUM: Drag Race");

        Press(Keys.F6);
        Assert.Contains("Dealerships", ScreenText);
        Assert.Contains("> Create New Dealership", ScreenText);
        Press(Keys.Down);
        Assert.Contains("> Manage Dealerships", ScreenText);
        // A second F6 press closes the menu, so its items no longer appear in the screen text.
        Press(Keys.F6);
        Assert.DoesNotContain("Manage Dealerships", ScreenText);
    }
}
