/*
 * Drives the main script's hotkeys, settings menu and saved settings through the harness, judging
 * each step by the screen text and the notification feed. Each test starts from a fresh world
 * through Begin, then presses keys or controller controls, each followed by five frames so the
 * scripts react before the next assertion. Rebound keys and toggles are checked again after
 * Restart, which reloads the scripts on the same settings.txt, so persistence shows either in the
 * file's lines or in which keys still work. The settings menu is entered as main-menu item 4.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using Xunit;
using Control = GTA.Control;
using static Harness;

public class InputSettingsTests
{
    /// <summary>
    /// Text that appears on screen only while the main menu or the core menu is open; the tests
    /// look for it to tell which menu is shown.
    /// </summary>
    const string MainMenuShown = "Select an Option", CoreMenuShown = "Management System";

    // A fresh start whose save folder exists, so the settings can be written.
    static void Begin()
    {
        Start();
        Directory.CreateDirectory(SaveFolder);
    }

    /// <summary>
    /// Presses a controller control instead of a keyboard key, then runs the same five frames that
    /// Press gives each key, so pad and keyboard input get equal timing.
    /// </summary>
    static void Pad(Control c)
    {
        Host.PressControl(c);
        Host.RunFrames(5);
    }

    [Fact]
    public void F6AndF5ToggleTheMenusButNotWhileWanted()
    {
        Begin();
        Press(Keys.F5);
        Assert.Contains(CoreMenuShown, ScreenText);
        Press(Keys.F5);
        Assert.DoesNotContain(CoreMenuShown, ScreenText);

        // At wanted level 2 both menu keys refuse: F6 and F5 each post the same notice, so the
        // feed holds it twice and neither menu opens.
        Game.Player.Wanted.SetWantedLevel(2, false);
        Press(Keys.F6);
        Assert.Equal("Cannot access menu while Wanted.", LastFeed);
        Press(Keys.F5);
        Assert.DoesNotContain(MainMenuShown, ScreenText);
        Assert.DoesNotContain(CoreMenuShown, ScreenText);
        Assert.Equal(2, Host.Feed.Count(l => l == "Cannot access menu while Wanted."));
    }

    [Fact]
    public void BothMenuKeysCanBeReboundAndStaySoAfterARestart()
    {
        Begin();
        // Enter on the first settings item starts a key capture, and the next key pressed, F7,
        // becomes the dealership menu key.
        MainMenuItem(4);
        Press(Keys.Enter, Keys.F7);
        Assert.Contains("Dealership Menu hotkey set to ~g~F7", LastFeed);
        // The second settings item captures F8 as the core menu key; the menu then lists both new
        // bindings, with the cursor on the core key line.
        Press(Keys.Down, Keys.Enter, Keys.F8);
        Assert.Contains("> DealerCore Menu Key: F8", ScreenText);
        Assert.Contains("Dealership Menu Key: F7", ScreenText);

        // After the reload the defaults F6 and F5 open nothing, which shows that the bindings were
        // read back from settings.txt.
        Restart();
        Press(Keys.F6);
        Assert.DoesNotContain(MainMenuShown, ScreenText);
        Press(Keys.F5);
        Assert.DoesNotContain(CoreMenuShown, ScreenText);
        Press(Keys.F7);
        Assert.Contains(MainMenuShown, ScreenText);
        // The first F7 closes the main menu it opened, so F8 is checked with no other menu up.
        Press(Keys.F7, Keys.F8);
        Assert.Contains(CoreMenuShown, ScreenText);
    }

    [Fact]
    public void EscapeWhileChoosingAKeyLeavesItAsItWas()
    {
        Begin();
        MainMenuItem(4);
        // Escape during a capture cancels it and saves nothing, so F7 stays unbound, F6 still
        // works and settings.txt is never created.
        Press(Keys.Enter, Keys.Escape);
        Assert.Equal("Hotkey change cancelled.", LastFeed);
        CloseMenus();
        Press(Keys.F7);
        Assert.DoesNotContain(MainMenuShown, ScreenText);
        Press(Keys.F6);
        Assert.Contains(MainMenuShown, ScreenText);
        Assert.False(File.Exists(SaveFile("settings.txt")));
    }

    [Fact]
    public void TheControllersCancelButtonAlsoCancelsTheCapture()
    {
        Begin();
        MainMenuItem(4);
        Press(Keys.Down, Keys.Enter);
        // FrontendCancel on the pad ends the capture of the second key as Escape would, and F5
        // keeps opening the core menu.
        Pad(Control.FrontendCancel);
        Assert.Equal("Hotkey change cancelled.", LastFeed);
        CloseMenus();
        Press(Keys.F5);
        Assert.Contains(CoreMenuShown, ScreenText);
    }

    [Fact]
    public void WantedRealismTogglesAndIsSaved()
    {
        Begin();
        MainMenuItem(4);
        // The third settings item is the Wanted Realism checkbox: one Enter ticks it and writes
        // WantedRealism=True as a whole line of settings.txt.
        Press(Keys.Down, Keys.Down, Keys.Enter);
        Assert.Contains("> Wanted Realism  [x]", ScreenText);
        Assert.Contains("WantedRealism=True", File.ReadAllLines(SaveFile("settings.txt")));

        // After the reload the box is still ticked; a second Enter clears it and rewrites the line
        // as False.
        Restart();
        MainMenuItem(4);
        Press(Keys.Down, Keys.Down);
        Assert.Contains("> Wanted Realism  [x]", ScreenText);
        Press(Keys.Enter);
        Assert.Contains("> Wanted Realism  [ ]", ScreenText);
        Assert.Contains("WantedRealism=False", File.ReadAllLines(SaveFile("settings.txt")));
    }

    [Fact]
    public void TheLinkItemsAndUpgradeToPremiumOpenTheirAddress()
    {
        Begin();
        // Host.Out is swapped for a StringWriter so that what the host prints can be searched; the
        // finally block restores it even if a press throws.
        var printed = new StringWriter();
        var before = Host.Out;
        Host.Out = printed;
        try
        {
            MainMenuItem(4);
            Press(Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Down, Keys.Enter, Keys.Back, Keys.Down, Keys.Down, Keys.Enter, Keys.Down, Keys.Enter);
        }
        finally { Host.Out = before; }

        // No browser here: each Process.Start fails and the host prints where it was called from.
        var starts = Regex.Matches(printed.ToString(), @"Process\.Start \(System\.String fileName\).*\r?\n\s+at Dealership_Management(\S+)");
        // Three calls are expected: two made from OnSettingsMenuSelect, and the third from a
        // lambda declared in the script's constructor, whose frame name contains <.ctor>.
        Assert.Equal(3, starts.Count);
        Assert.Equal(2, starts.Cast<Match>().Count(m => m.Groups[1].Value == ".OnSettingsMenuSelect"));
        Assert.Contains("<.ctor>", starts[2].Groups[1].Value);
    }

    [Fact]
    public void WithGamepadInputThePromptsNameTheButtonsAndTheButtonsOpenTheMenus()
    {
        Begin();
        CreateDealership("Lot One");
        // At 23:00 the black market is open, so standing by the boss posts the talk prompt, which
        // names E after keyboard input.
        Host.SetClock(23, 0);
        Host.RunFrames(5);
        Teleport(806.1f, -2131.5f, 29.4f);
        Assert.Contains("Press E to Talk with Black Boss.", Feed);
        Teleport(700f, -2000f, 0f);

        // InteractionMenu toggles the main menu and VehicleRadioWheel toggles the core menu, with
        // each press opening and the next one closing.
        Pad(Control.InteractionMenu);
        Assert.Contains(MainMenuShown, ScreenText);
        Pad(Control.InteractionMenu);
        Assert.DoesNotContain(MainMenuShown, ScreenText);
        Pad(Control.VehicleRadioWheel);
        Assert.Contains(CoreMenuShown, ScreenText);
        Pad(Control.VehicleRadioWheel);
        Assert.DoesNotContain(CoreMenuShown, ScreenText);

        // After pad input, coming back to the boss makes the newest prompt name D-Pad Right
        // instead of E.
        Teleport(806.1f, -2131.5f, 29.4f);
        Assert.Equal("Press D-Pad Right to Talk with Black Boss.", LastFeed);
    }

    [Fact]
    public void TheOnlyDealershipsDeletionAsksForTheYAndNKeys()
    {
        Begin();
        CreateDealership("Lot One");
        // The name is queued before the menu opens, so it answers the on-screen keyboard that the
        // delete item brings up.
        Type("Lot One");
        Press(Keys.F6, Keys.Down, Keys.Down);
        // Enter and N are sent with no frames between them, and only three frames run after, so
        // the Y/N prompt must be posted at once.
        Host.PressKey(Keys.Enter);
        Host.PressKey(Keys.N);
        Host.RunFrames(3);
        Assert.Contains("Press Y to Delete and Press N to Cancel", Feed);
    }

    [Fact]
    public void ADamagedSettingsLineLeavesItsDefaultAndTheOthersLoad()
    {
        Begin();
        // Of the three lines only DealerCoreKey=F9 is valid; the unknown key name leaves F6 as the
        // menu key, and the line without '=' does not stop F9 from loading.
        File.WriteAllLines(SaveFile("settings.txt"), new[] { "MenuKey=NoSuchKey", "DealerCoreKey=F9", "garbage" });
        Restart();
        Press(Keys.F6);
        Assert.Contains(MainMenuShown, ScreenText);
        CloseMenus();
        Press(Keys.F9);
        Assert.Contains(CoreMenuShown, ScreenText);
    }
}
