/*
 * Checks the progression layer opened with F5: the Dealer Core menu of mission categories and
 * skills, how claimed missions and skill levels are saved in dealer_stats.txt, and how those
 * levels change play (customer offers, the Bargain option, the Snatcher drop in wanted level).
 * Each test seeds save files through StartWith's alternating file-name and content arguments. It
 * then drives the game by key presses and reads results from the feed, the drawn screen text, the
 * save file or private fields of Main. Menu moves are counted Down presses from the current
 * selection, so they depend on where earlier steps left each menu.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using Xunit;
using static Harness;

public class DealerCoreTests
{
    /// <summary>
    /// Each argument becomes one key=value line of dealer_stats.txt; no arguments gives an empty
    /// file.
    /// </summary>
    static void StartWithStats(params string[] lines) => StartWith("dealer_stats.txt", string.Join("\n", lines));

    // A dealership open with a sultan listed far above its price, the player standing by the slot.
    static void StartAtListedCar(string stats)
    {
        StartWith("dealerships.txt", "Lot", "dealership_entrances.txt", "Lot|10|0|0", "dealership_status.txt", "Lot|True",
            "dealership_slots.txt", "Lot|Slot 1|5|0|0|True|1000000|CORE1|sultan", "dealer_stats.txt", stats);
        Teleport(7, 1, 0);
    }

    // Waits for a customer, talks to them and returns the offer they make.
    static int Offer()
    {
        // Polls for at most 120 game seconds; if no customer prompt appears, the loop just ends
        // and the assertion below fails with the whole feed as its message.
        for (int s = 0; s < 120 && !Feed.Contains("to make deal with"); s++) Seconds(1);
        Press(Keys.E);
        Seconds(5);
        // The last match is used, so an offer from an earlier talk in the same feed is passed
        // over; commas are stripped before parsing, so "offers $12,500." gives 12500.
        var m = Regex.Matches(Feed, @"offers \$([\d,]+)\.");
        Assert.True(m.Count > 0, Feed);
        return int.Parse(m[m.Count - 1].Groups[1].Value.Replace(",", ""));
    }

    // F5, then the items at these indexes (Down and Enter for each).
    static void DealerCore(params int[] path)
    {
        Press(Keys.F5);
        foreach (int i in path)
        {
            // Down is counted from the menu's current selection, which menus keep between
            // openings, so an index is absolute only in a menu not yet moved in.
            for (int d = 0; d < i; d++) Press(Keys.Down);
            Press(Keys.Enter);
        }
    }

    [Fact]
    public void F5OpensDealerCoreAndASaleMovesRideRevenue()
    {
        StartAtListedCar("");
        DealerCore();
        Assert.Contains("Dealer Core", ScreenText);
        // The first Enter opens Dealer Core's first item, the list of mission categories.
        Press(Keys.Enter);
        foreach (var c in new[] { "Ride Revenue", "Garage Growth", "Revenue Rise", "Defense", "Miscellaneous" })
            Assert.Contains(c, ScreenText);
        // The second Enter opens the first category, whose first mission still reads 0/1 before
        // any sale.
        Press(Keys.Enter);
        Assert.Contains("Sell your first vehicle  0/1", ScreenText);
        CloseMenus();

        Offer();
        // Y accepts the offer, which counts as the first sale and starts the streak.
        Press(Keys.Y);
        // No Down presses are needed: both menus still have their first item selected, so two
        // Enters land back on the same mission list.
        DealerCore(0, 0); // the menus keep their selection
        Assert.Contains("Sell your first vehicle  ~g~Claim +1 SP", ScreenText);
        Assert.Contains("Make 5 sales in a row  1/5", ScreenText);
    }

    [Fact]
    public void DealerLevelChangesWhatCustomersOffer()
    {
        // The same car listed far above its price: level 1 offers at most its price, level 5 at least.
        StartAtListedCar("skillLevel_Dealer=1");
        int low = Offer();
        StartAtListedCar("skillLevel_Dealer=5");
        // Only a strict increase is asserted, so any offer at level 5 above the level-1 offer
        // passes.
        Assert.True(Offer() > low);
    }

    [Fact]
    public void BargainAboveZeroMakesBAvailableInASaleAndAtTheBlackMarket()
    {
        StartAtListedCar("skillLevel_Bargain=1\nStat_HasBlackPass=True");
        Offer();
        Assert.Contains("[N] Reject | [B] Bargain.", LastFeed);
        // The typed amount is what B bargains for; at the lot the customer takes $1,000, while the
        // same ask at the black market below is refused.
        Type("1000");
        Press(Keys.B);
        Assert.Contains("Sold vehicle for $1,000.", Feed);

        Host.SetClock(21, 0);
        Teleport(813.1f, -2121f, 29f); // a black market dealer
        Press(Keys.E);
        Assert.Contains("[N] Reject [B] Bargain", LastFeed);
        Type("1000");
        Press(Keys.B);
        Assert.Contains("Dealer: Are you joking? No way.", Feed);
    }

    [Fact]
    public void AFinishedMissionIsClaimedOnceAndAnUnfinishedOneIsRefused()
    {
        Start();
        Game.Player.Money = 1000;
        Teleport(-360.5f, -141.5f, 38.2f); // the beggar
        Press(Keys.E);
        // Index 4 after Dealer Core's first item reaches the fifth category, Miscellaneous; its
        // first mission is unfinished and is refused.
        DealerCore(0, 4);
        Press(Keys.Enter);
        Assert.Equal("Mission not complete yet: 0/1.", LastFeed);
        // Two Downs move to the third mission, the one the E press at the beggar completed; it is
        // saved as misc_beggar.
        Press(Keys.Down, Keys.Down, Keys.Enter);
        Assert.Contains("+1 Skill Point", LastFeed);
        // A second claim is refused, and the point total stays at 1.
        Press(Keys.Enter);
        Assert.Equal("Mission already claimed.", LastFeed);
        Assert.Equal(1, Field<int>(Main, "skillPoints"));
        Assert.Contains("ClaimedMission=misc_beggar", File.ReadAllText(SaveFile("dealer_stats.txt")));
    }

    [Fact]
    public void EachSkillUpgradesWithEnoughPointsAndIsSaved()
    {
        StartWithStats("skillPoints=10");
        // The path opens Dealer Core's second item (the skills), then the first skill, Dealer, and
        // Enter upgrades it; each later Back, Down, Enter, Enter returns to the skill list and
        // upgrades the next skill.
        DealerCore(1, 0, 0);
        Assert.Equal("~g~Dealer upgraded to level 2.", LastFeed);
        Press(Keys.Back, Keys.Down, Keys.Enter, Keys.Enter);
        Assert.Equal("~g~Bargain upgraded to level 1.", LastFeed);
        Press(Keys.Back, Keys.Down, Keys.Enter, Keys.Enter);
        Assert.Equal("~g~Snatcher upgraded to level 2.", LastFeed);
        // 10 points less three upgrades leaves 2; Bargain level 1 costs 2 (see the refusal in the
        // next test), so the Dealer and Snatcher steps cost 6 together.
        Assert.Contains("Skill Points  2", ScreenText);

        // The levels below come back from the saved stats file after the restart.
        Restart();
        DealerCore(1);
        Assert.Contains("Dealer  Level 2/5", ScreenText);
        Assert.Contains("Bargain  Level 1/5", ScreenText);
        Assert.Contains("Snatcher  Level 2/5", ScreenText);
    }

    [Fact]
    public void AnUpgradeIsRefusedWithoutEnoughPointsAndAtLevelFive()
    {
        StartWithStats("skillPoints=1", "skillLevel_Dealer=5");
        DealerCore(1, 0, 0);
        Assert.Equal("Dealer is already at max level.", LastFeed);
        Press(Keys.Back, Keys.Down, Keys.Enter, Keys.Enter);
        Assert.Equal("Not enough Skill Points: Bargain level 1 needs 2, you have 1.", LastFeed);
        Assert.Equal(0, Dealership_Management.skillLevel_Bargain);
        // Both refusals leave the state unchanged: Bargain stays at 0 and the single point is not
        // spent.
        Assert.Equal(1, Field<int>(Main, "skillPoints"));
    }

    [Fact]
    public void SnatcherLowersTheWantedLevelOfAStolenCarOnce()
    {
        StartWithStats("skillLevel_Snatcher=3");
        Host.GiveVehicle("sultan");
        Host.RunFrame();
        Game.Player.Wanted.SetWantedLevel(3, false);
        Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
        // At Snatcher level 3 the three stars drop to one within two frames of the stolen sultan
        // being driven.
        Host.RunFrames(2);
        Assert.Equal(1, Game.Player.Wanted.WantedLevel);
        // Raising the level again in the same car is not reduced, so the drop happens once per
        // stolen car.
        Game.Player.Wanted.SetWantedLevel(3, false);
        Host.RunFrames(2);
        Assert.Equal(3, Game.Player.Wanted.WantedLevel);
    }

    [Fact]
    public void SnatcherLeavesTheWantedLevelAloneInTheirOwnCar()
    {
        // The saved_vehicles line makes the sultan the player's own, so Snatcher at level 5 does
        // not apply to it.
        StartWith("saved_vehicles.txt", "sultan|3|0|0|0|MINE1|0|0", "dealer_stats.txt", "skillLevel_Snatcher=5");
        Assert.NotNull(Host.EnterVehicle());
        Host.RunFrame();
        Game.Player.Wanted.SetWantedLevel(3, false);
        Host.RunFrames(2);
        Assert.Equal(3, Game.Player.Wanted.WantedLevel);
    }
}
