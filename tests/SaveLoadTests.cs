/*
 * Checks that the dealership script, the car market and the black market write their state under
 * the save folder and read it back on Restart, and that a broken save line is skipped without
 * losing the lines around it. Tests either build their state through the menus or seed files with
 * StartWith, which writes the given text before the scripts load. Vehicles are found again by
 * their plate text, read through a native call, because a reloaded car is a new object and only
 * its plate ties it to the saved one. Pick and OpenLot move through menus by matching the "> "
 * cursor marker in the screen text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;
using static Harness;

// Saving and loading, the car market, the black market and the bought vehicles.
public class SaveLoadTests
{
    /// <summary>
    /// One saved slot in the pipe-separated format: dealership, slot name, x, y, z, on-sale flag,
    /// price, plate and model; here the slot is free, with no price, plate or model.
    /// </summary>
    const string Lot = "Lot|Slot 1|790|-2140|29|False|0||\n";

    static string Saved(string file) => File.ReadAllText(SaveFile(file));
    /// <summary>
    /// Returns the first vehicle whose plate matches, or null, which the tests use to show that a
    /// car was not spawned.
    /// </summary>
    static Vehicle Plated(string plate) => World.GetAllVehicles().FirstOrDefault(v => PlateOf(v) == plate);
    static string PlateOf(Vehicle v) => GTA.Native.Function.Call<string>(GTA.Native.Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
    /// <summary>
    /// Polls one game second at a time until the feed holds the text or the limit passes; it never
    /// fails by itself, so the assertion after it decides.
    /// </summary>
    static void WaitFor(string feed, int seconds = 120) { for (int i = 0; i < seconds && !Feed.Contains(feed); i++) Seconds(1); }

    /// <summary>Moves down the open menu to the item that starts with this text and selects it.</summary>
    static void Pick(string item)
    {
        // At most twelve Down presses; if the item never comes under the cursor, Enter still
        // selects whatever is there.
        for (int i = 0; i < 12 && !ScreenText.Contains("> " + item); i++) Press(Keys.Down);
        Press(Keys.Enter);
    }

    static void OpenLot(string item = null)
    {
        // Closing first means F6 opens the main menu instead of closing one that is already open.
        CloseMenus();
        Press(Keys.F6);
        Pick("Manage Dealerships");
        // Matches the dealership by the cursor text, so any item starting with "Lot" would be
        // taken.
        Pick("Lot");
        if (item != null) Pick(item);
    }

    [Fact]
    public void ADealershipItsEntranceSlotListingStatusServicesSettingsAndMoneyComeBackAfterARestart()
    {
        Start();
        CreateDealership("Lot");
        // 150000 covers the 100000 CCTV service and leaves the 50000 asserted after listing, which
        // shows that the listing itself costs nothing.
        Game.Player.Money = 150000;
        Teleport(100, 100, 0);
        OpenLot();
        for (int i = 0; i < 12 && !ScreenText.Contains("> Set Entrance"); i++) Press(Keys.Down);
        // The entrance takes the player's spot at 100,100, where the dealership blip must be found
        // after the reload.
        Host.PressKey(Keys.Return); // confirmed with Y
        Host.PressKey(Keys.Y);
        Seconds(1);
        // The slot is added 10 m away at 100,110, which is where the listed car must stand after
        // the reload.
        Teleport(100, 110, 0);
        OpenLot("Parking Slots");
        Pick("Add Slot Here");
        // Selecting Status switches the lot from closed to opened, as the reloaded menu later
        // shows.
        OpenLot("Status");
        OpenLot("Services");
        Pick("CCTV System");
        Pick("Buy CCTV System");
        CloseMenus();
        Press(Keys.F6);
        Pick("Settings");
        Pick("Wanted Realism");
        CloseMenus();
        Host.GiveVehicle("adder");
        Host.RunFrame();
        // The plate is read while the player is in the car, so that the same car can be found
        // after the reload.
        string plate = PlateOf(Game.Player.Character.CurrentVehicle);
        // The queued 20000 answers the price prompt that E opens in a vehicle at the slot.
        Type("20000");
        Press(Keys.E);
        Host.LeaveVehicle();
        Assert.Contains("Vehicle listed for sale at Slot 1", Feed);
        Assert.Equal(50000, Game.Player.Money);

        Restart();
        // One second of frames runs after the reload before the money, blip, car and menus are
        // checked.
        Seconds(1);
        Assert.Equal(50000, Game.Player.Money);
        Assert.Contains(World.GetAllBlips(), b => b.Name == "Dealership: Lot" && b.Position.DistanceTo(new Vector3(100, 100, 0)) < 0.1f);
        Assert.True(Plated(plate).Position.DistanceTo(new Vector3(100, 110, 0)) < 1f);
        Assert.Equal("adder", Plated(plate).Model.ToString()); // respawned from its saved hash
        OpenLot();
        Assert.Contains("Status: Opened", ScreenText);
        Pick("Services");
        Assert.Contains("~g~OWNED", ScreenText);
        CloseMenus();
        Press(Keys.F6);
        Pick("Settings");
        Assert.Contains("Wanted Realism  [x]", ScreenText);
    }

    [Fact]
    public void StatsOfTheThreeScriptsSurviveARestartAndANewDayZeroesTheDailyOnes()
    {
        // The seeded daily and total figures are both 900, so a reset daily value can be told
        // apart from a kept total; the skill points and claimed mission must also survive.
        StartWith("dealer_stats.txt", "Stat_DailyMoneyEarned=900\nStat_TotalMoneyEarned=900\nskillPoints=4\nClaimedMission=First Sale\n");
        Game.Player.Money = 1000;
        Teleport(-360.5f, -141.5f, 38.2f); // the beggar (car market script)
        Press(Keys.E);
        // At 23:00 the black-market visit records the night entry; SetDay(2) then starts a new
        // day, which rewrites the daily figure to 0 within a second.
        Host.SetClock(23, 0);
        Teleport(806.1f, -2131.5f, 29.4f); // the black market at night
        Host.SetDay(2);
        Seconds(1);
        Assert.Contains("Stat_DailyMoneyEarned=0", Saved("dealer_stats.txt"));

        // After the reload one stats file holds the beggar's 300, the night flag and every seeded
        // value, so each script's stats end up in the same file.
        Restart();
        string stats = Saved("dealer_stats.txt");
        Assert.Contains("Stat_BeggarDonated=300", stats);
        Assert.Contains("Stat_EnteredBlackMarketAtNight=True", stats);
        Assert.Contains("Stat_TotalMoneyEarned=900", stats);
        Assert.Contains("skillPoints=4", stats);
        Assert.Contains("ClaimedMission=First Sale", stats);
    }

    [Fact]
    public void DeletingTheOnlyDealershipWithYResetsStatsSkillsAndMissionsOnDisk()
    {
        StartWith("dealerships.txt", "Lot\n",
            "dealer_stats.txt", "Stat_VehiclesSold=7\nskillLevel_Dealer=4\nskillLevel_Bargain=3\nskillLevel_Snatcher=5\nskillPoints=9\nClaimedMission=First Sale\n");
        // The queued name answers the delete prompt; Return and Y are sent without frames between
        // them, and the second that follows lets the confirmation run.
        Type("Lot");
        Press(Keys.F6, Keys.Down, Keys.Down);
        Host.PressKey(Keys.Return); // Delete Dealership: the confirmation waits for Y
        Host.PressKey(Keys.Y);
        Seconds(1);
        Assert.Contains("Stats, Skills, and Missions have been reset.", Feed);

        // The reset values are not all zero: the dealer and snatcher skills go back to 1, while
        // bargain and the skill points go to 0.
        string stats = Saved("dealer_stats.txt");
        foreach (var line in new[] { "Stat_VehiclesSold=0", "skillLevel_Dealer=1", "skillLevel_Bargain=0", "skillLevel_Snatcher=1", "skillPoints=0" })
            Assert.Contains(line, stats);
        Assert.DoesNotContain("ClaimedMission", stats);
        // The dealership list file is left empty rather than deleted.
        Assert.Equal("", Saved("dealerships.txt").Trim());
    }

    [Fact]
    public void ADamagedLineInASaveFileIsSkippedAndTheOthersLoad()
    {
        // Slot 1 has a non-numeric x and the third slot line has only two fields; the stats hold a
        // non-numeric value and a line without '='.
        StartWith("dealerships.txt", "Lot\n",
            "dealership_slots.txt", "Lot|Slot 1|oops|-2140|0|True|5000|GOOD1|adder\nLot|Slot 2|20|30|0|True|5000|GOOD2|adder\nLot|broken\n",
            "dealer_stats.txt", "Stat_VehiclesSold=x\nskillPoints\nStat_TotalMoneyEarned=50\n");
        // GOOD2 spawns at 20,30, while GOOD1 from the broken line never appears.
        Seconds(1);
        var car = Plated("GOOD2");
        Assert.NotNull(car);
        Assert.True(car.Position.DistanceTo(new Vector3(20, 30, 0)) < 1f);
        Assert.Null(Plated("GOOD1"));
        // After two seconds and a reload, the bad VehiclesSold line is written back as 0 and the
        // valid total of 50 is kept.
        Seconds(2);
        Restart();
        Assert.Contains("Stat_TotalMoneyEarned=50", Saved("dealer_stats.txt"));
        Assert.Contains("Stat_VehiclesSold=0", Saved("dealer_stats.txt"));
    }

    [Fact]
    public void TheCarMarketSellsASelectedCarWhichStandsWhereItWasLeftAfterARestart()
    {
        Start();
        // The car market spawns seven cars whose plates start with MRKT and adds a Car Market
        // blip, without any setup.
        Assert.Equal(7, World.GetAllVehicles().Count(v => PlateOf(v).StartsWith("MRKT")));
        Assert.Contains(World.GetAllBlips(), b => b.Name == "Car Market");
        Teleport(-364.5f, -151.5f, 38.2f); // the dealer
        Press(Keys.E);
        // Paying before selecting a car is refused.
        Assert.Contains("No selected vehicle to pay for.", Feed);
        Teleport(-376f, -148f, 38f); // the first car
        // Near a car the prompt offers to select it; once selected, the dealer refuses payment
        // with no money and accepts it with 500000.
        Assert.Contains("to select this vehicle.", LastFeed);
        Press(Keys.E);
        Assert.Contains("Selected vehicle. Go to Dealer for Payment.", Feed);
        Teleport(-364.5f, -151.5f, 38.2f);
        Press(Keys.E);
        Assert.Contains("You don't have enough money to buy this vehicle.", Feed);
        Game.Player.Money = 500000;
        Press(Keys.E);
        Assert.Contains("Payment successful", Feed);
        Assert.True(Game.Player.Money < 500000);

        Teleport(-376f, -148f, 38f);
        // EnterVehicle seats the player in the bought car, which is moved to -340,-170 and left
        // there; three seconds pass before the reload.
        var car = Host.EnterVehicle();
        Assert.NotNull(car);
        Host.Teleport(new Vector3(-340, -170, 0));
        Host.LeaveVehicle();
        string plate = PlateOf(car);
        // Both colours are captured so the reloaded car can be compared with the one that was
        // left.
        var colours = (car.Mods.PrimaryColor, car.Mods.SecondaryColor);
        Seconds(3);

        Restart();
        var back = Plated(plate);
        // The car comes back within 0.1 m of where it was left, with the same two colours.
        Assert.True(back.Position.DistanceTo(new Vector3(-340, -170, 0)) < 0.1f);
        Assert.Equal(colours, (back.Mods.PrimaryColor, back.Mods.SecondaryColor));

        // A second car is selected but not paid for; at 23:00 the market posts that it is closed,
        // and at 7:00 the dealer finds no selection.
        Teleport(-376f, -148f, 38f);
        Press(Keys.E); // selected, not paid for
        Host.SetClock(23, 0);
        Teleport(-367.6f, -159.3f, 38.2f);
        Assert.Contains("The Car Market is currently closed.", Feed);
        Host.SetClock(7, 0);
        Teleport(-364.5f, -151.5f, 38.2f);
        Press(Keys.E); // the night took the selection with its car
        Assert.Equal("No selected vehicle to pay for.", LastFeed);
    }

    [Fact]
    public void TheBeggarTakes300OnceADayAndRefusesWithoutTheMoney()
    {
        Start();
        Teleport(-360.5f, -141.5f, 38.2f);
        Press(Keys.E);
        Assert.Contains("You don't have enough money to donate.", Feed);
        Game.Player.Money = 1000;
        // With 1000 the first press gives 300, leaving 700, and the second press is refused for
        // the rest of the day.
        Press(Keys.E, Keys.E);
        Assert.Equal(700, Game.Player.Money);
        Assert.Contains("already received your kindness", Feed);
    }

    [Fact]
    public void TheBlackMarketWantsADealershipAndSellsTheBlackPass()
    {
        Start();
        // At 21:00, with no dealership, the boss and the first seller answer as the player
        // arrives, with no key pressed.
        Host.SetClock(21, 0);
        Teleport(806.1f, -2131.5f, 29.4f); // the boss
        Teleport(813.1f, -2122.8f, 29f); // the first seller
        Teleport(806.1f, -2131.5f, 29.4f);
        Assert.Contains("Owner: You don't own a dealership.", Feed);
        Assert.Contains("Seller: You need a dealership to store these rides.", Feed);
        // The boss is visited twice, yet Midnight Entry is announced only once.
        Assert.Single(Host.Feed, l => l == "Mission Completed: Midnight Entry");

        CreateDealership("Lot");
        Teleport(813.1f, -2122.8f, 29f);
        Press(Keys.E);
        Assert.Contains("Seller: You have no Black Pass. Talk to the Boss.", Feed);
        Teleport(806.1f, -2131.5f, 29.4f);
        // Two E presses reach the purchase; with no money it is refused, and with 600000 the pass
        // takes 500000, leaving 100000.
        Press(Keys.E, Keys.E);
        Assert.Contains("Boss: You don't have $500k.", Feed);
        Game.Player.Money = 600000;
        Press(Keys.E, Keys.E);
        Assert.Contains("Black Pass Purchased!", Feed);
        Assert.Equal(100000, Game.Player.Money);
    }

    [Fact]
    public void ABlackMarketDealIsBoughtRejectedBargainedOrDroppedAfter60Seconds()
    {
        StartWith("dealerships.txt", "Lot\n", "dealer_stats.txt", "Stat_HasBlackPass=True\nskillLevel_Bargain=1\n");
        Host.SetClock(21, 0);
        Game.Player.Money = 1000000;
        Teleport(813.1f, -2122.8f, 29f);
        // E brings an offer and N rejects it.
        Press(Keys.E, Keys.N);
        Assert.Contains("Dealer: Fine, beat it.", Feed);
        Press(Keys.E);
        // The offered price is read from the last feed line, with its thousands commas removed.
        int price = int.Parse(Regex.Match(LastFeed, @"Price: \$([\d,]+)").Groups[1].Value.Replace(",", ""));
        // 85% of the price, rounded up: an offer of 40,000 gives 34,000. With Bargain at level 1
        // this counter is accepted as the dealer's final price, and Y then pays exactly that.
        int low = (int)System.Math.Ceiling(price * 0.85);
        Type(low.ToString());
        Press(Keys.B);
        Assert.Contains($"Dealer: Alright, ${low:N0}. Deal?", Feed);
        Assert.Contains("That's my final price.", Feed);
        Press(Keys.Y);
        Assert.Contains($"Vehicle purchased for ${low:N0}.", Feed);
        Assert.Equal(1000000 - low, Game.Player.Money);

        // At the second seller an offer left unanswered for 61 seconds is dropped.
        Teleport(817.1f, -2121.8f, 29f); // the second seller
        Press(Keys.E);
        Seconds(61);
        Assert.Contains("Dealer: You're wasting my time. Get lost.", Feed);
    }

    [Fact]
    public void ABlackMarketCarSoldAtThePlayersDealershipCountsAsBlackMarketProfit()
    {
        // Seeded with an entrance, the free slot, an opened status and the Black Pass, so a
        // black-market car can be listed straight away.
        StartWith("dealerships.txt", "Lot\n", "dealership_entrances.txt", "Lot|790|-2145|29\n",
            "dealership_slots.txt", Lot, "dealership_status.txt", "Lot|True\n", "dealer_stats.txt", "Stat_HasBlackPass=True\n");
        // At 20:00 the seller trades: E then Y buys a car, which is entered and taken to the slot
        // at 790,-2140.
        Host.SetClock(20, 0);
        Game.Player.Money = 1000000;
        Teleport(813.1f, -2122.8f, 29f);
        Press(Keys.E, Keys.Y);
        Assert.NotNull(Host.EnterVehicle());
        Teleport(790, -2140, 29);
        Type("30000");
        Press(Keys.E);
        Assert.Contains("Vehicle listed for sale at Slot 1", Feed);
        Host.LeaveVehicle();
        Teleport(790, -2142, 29); // where customers stop, on the entrance side
        // Waits up to 120 seconds for a customer's deal prompt, then up to 20 for the offer that Y
        // accepts.
        WaitFor("to make deal with");
        Press(Keys.E);
        WaitFor(" offers $", 20);
        Press(Keys.Y);
        Assert.Contains("Sold vehicle for", Feed);

        // The sale counts once as a vehicle sold and once as a black-market purchase, and a
        // leading digit of 1 to 9 shows that the profit is positive.
        string stats = Saved("dealer_stats.txt");
        Assert.Contains("Stat_VehiclesSold=1", stats);
        Assert.Contains("Stat_BlackMarketVehiclesBought=1", stats);
        Assert.Matches("Stat_BlackMarketProfit=[1-9]", stats);
    }
}
