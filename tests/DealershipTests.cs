/*
 * Checks the dealership cycle opened with F6: paying for new lots, deleting them, the rules for
 * opening, parking slots, listing a car, a customer's walk and talk, the sale, reject, silence and
 * bargain endings, cancelled or respawned listings, closing at night or when wanted, the
 * undercover cop sting, the premium preview and the suggested price. Most tests build the "Lot"
 * dealership through the same menus a player would use. They then act by key presses and check the
 * feed, the drawn screen text or private fields of the running script, read through Field. Menu
 * items are chosen by their visible text rather than by index, so a change in menu order does not
 * break the paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;
using static Harness;

public class DealershipTests
{
    // Every draw gives the lowest value: a customer who may be an undercover cop is one.
    class LowRandom : Random { protected override double Sample() => 0; }

    // Moves down the visible menu to the item that starts with text and uses it; a key pressed after
    // it reaches a script that waits in that item (the Y/N confirmations).
    static void Pick(string text, Keys? then = null)
    {
        // The "> " marker is what the menu puts before the selected item; the menus wrap, so 12
        // presses reach any item of a menu with up to 13 items from any start.
        for (int i = 0; i < 12 && !ScreenText.Contains("> " + text); i++) Press(Keys.Down);
        Host.PressKey(Keys.Return);
        if (then != null) Host.PressKey(then.Value);
        // Five frames let the chosen item and any confirmation run before the next check.
        Host.RunFrames(5);
    }

    static void Manage(string lot) { Press(Keys.F6); Pick("Manage Dealerships"); Pick(lot); }

    /// <summary>
    /// Reads the running script's private slot lists; the indexer throws if "Lot" has no entry.
    /// </summary>
    static List<ParkingSlot> Slots => Field<Dictionary<string, List<ParkingSlot>>>(Main, "parkingSlots")["Lot"];
    static List<CustomerInfo> Customers => Field<List<CustomerInfo>>(Main, "customers");
    // The line came among the last few of the feed (the markets post theirs at any time).
    static void Saw(string line) => Assert.Contains(line, Host.Feed.Skip(Math.Max(0, Host.Feed.Count - 4)));
    /// <summary>
    /// Last with a predicate throws when no offer line has been posted yet.
    /// </summary>
    static string OfferLine => Host.Feed.Last(l => l.Contains(" offers $"));
    /// <summary>
    /// Only the first match in the feed is read; for example "Suggested price: $262,300" gives
    /// 262300.
    /// </summary>
    static int Price(string pattern) => int.Parse(Regex.Match(Feed, pattern).Groups[1].Value.Replace(",", ""));

    // "Lot": entrance 5 m north of the player's start, one slot at the start, opened.
    static void Lot()
    {
        Start();
        CreateDealership("Lot");
        Teleport(0, 5, 0);
        // Y answers the confirmation the entrance item waits for.
        Manage("Lot"); Pick("Set Entrance", Keys.Y);
        Teleport(0, 0, 0);
        Manage("Lot"); Pick("Parking Slots"); Pick("Add Slot Here");
        CloseMenus();
        // Picking "Status: Closed" toggles the lot open, as the status test shows.
        Manage("Lot"); Pick("Status: Closed");
        CloseMenus();
    }

    // An adder at the player (at the slot): its suggested price comes in the feed.
    static void Car() { Host.GiveVehicle("adder"); Host.RunFrame(); }

    static void ListAt(int price) { Type(price.ToString()); Press(Keys.E); }

    // The player out of the listed car, a customer come near and the talk run (up to the offer).
    static void Talk()
    {
        Host.LeaveVehicle();
        // Waits at most 80 seconds for a customer who has stopped by the car and is not leaving,
        // then stands the player 1 m east of the first such customer.
        for (int i = 0; i < 80 && !Customers.Any(c => c.StandStartTime > 0 && !c.HeadingBack); i++) Seconds(1);
        Host.Teleport(Customers.First(c => c.StandStartTime > 0 && !c.HeadingBack).Ped.Position + new Vector3(1, 0, 0));
        Press(Keys.E);
        Seconds(6);
    }

    static int Offer(int price)
    {
        Car(); ListAt(price); Talk();
        return Price(@"offers \$([\d,]+)");
    }

    [Fact]
    public void CreateTheFirstFreeThenPayAndRefuseDuplicatesAndEmptyNames()
    {
        Start();
        Game.Player.Money = 700;
        CreateDealership("Lot");
        Assert.Equal(0, Game.Player.Money);
        Assert.Contains("~g~Dealership 'Lot' created!", Feed);
        // No money is left, so the next unlock below is refused.
        MainMenuItem(0);
        Assert.Contains("> Unlock New Dealership  $5,000", ScreenText);
        Press(Keys.Enter);
        Saw("~r~You don't have enough money. You need $5,000.");

        Game.Player.Money = 6000;
        // The duplicate check ignores case, and the empty name below is refused without charging.
        Type("LOT"); Press(Keys.Enter);
        Saw("~o~Dealership already exists.");
        Type(""); Press(Keys.Enter);
        Assert.Equal(6000, Game.Player.Money);
        Type("Lot-Two"); Press(Keys.Enter);
        // The second lot costs $5,000: 6000 - 5000 = 1000.
        Assert.Equal(1000, Game.Player.Money);
        Assert.Contains("> Unlock New Dealership  $20,000", ScreenText);
        Assert.Equal(new[] { "Lot", "Lot-Two" }, Dealership_Management.dealerships);
        Game.Player.Money = 70000;
        Type("Lot|Two"); Press(Keys.Enter); // saved as "Lot-Two"
        Saw("~o~Dealership already exists.");
        Type("Lot 3"); Press(Keys.Enter); Type("Lot 4"); Press(Keys.Enter);
        Assert.Contains("> Unlock New Dealership  $50,000", ScreenText); // past the end of the table the last price stays
        // The third and fourth lots cost $20,000 and $50,000, which uses up the 70,000 exactly.
        Assert.Equal(0, Game.Player.Money);
    }

    [Fact]
    public void DeleteRefusesAnUnknownNameAndAsksBeforeTheLastOne()
    {
        Start();
        CreateDealership("Lot");
        Type("Other"); MainMenuItem(2);
        Saw("~o~No dealership found with that name!");
        // The lower-case name still finds "Lot"; N at the confirmation keeps it.
        Type("lot"); Pick("Delete Dealership", Keys.N);
        Saw("Deletion cancelled.");
        Assert.Single(Dealership_Management.dealerships);
        Type("lot"); Pick("Delete Dealership", Keys.Y);
        Saw("~r~Dealership 'Lot' deleted!");
        Assert.Empty(Dealership_Management.dealerships);
    }

    [Fact]
    public void StatusOpensOnlyWithAnEntranceByDayAndNotWanted()
    {
        Start();
        CreateDealership("Lot");
        Manage("Lot"); Pick("Status: Closed");
        Saw("Please set an entrance for the dealership first before opening it.");
        Teleport(3, 4, 0);
        // The refusal leaves the manage menu open, so the entrance item is picked without
        // reopening it.
        Pick("Set Entrance", Keys.N);
        Saw("Entrance change cancelled.");
        Manage("Lot"); Pick("Set Entrance", Keys.Y);
        Saw("~g~Entrance for 'Lot' set at (3.0, 4.0, 0.0).");
        Assert.Contains(World.GetAllBlips(), b => b.Name == "Dealership: Lot" && b.Position.DistanceTo(new Vector3(3, 4, 0)) < 0.1f);

        Host.SetClock(22, 30);
        Manage("Lot"); Pick("Status: Closed");
        // At 22:30 opening is refused; 6:00 is accepted as day, so only the wanted level blocks it
        // next.
        Saw("It's night time. Go and sleep, you can open it again at 6 AM.");
        Host.SetClock(6, 0);
        Game.Player.Wanted.SetWantedLevel(1, false);
        Pick("Status: Closed");
        Saw("Cannot open dealership while Wanted.");
        Game.Player.Wanted.SetWantedLevel(0, false);
        Pick("Status: Closed");
        Assert.Contains("> Status: Opened", ScreenText);
        // Picking the item again closes the lot, so the status item is a toggle.
        Pick("Status: Opened");
        Assert.Contains("> Status: Closed", ScreenText);
    }

    [Fact]
    public void SlotsAreAddedMovedAndDeletedButNotWhileListing()
    {
        Lot();
        Teleport(10, 0, 0);
        Manage("Lot"); Pick("Parking Slots"); Pick("Add Slot Here");
        Assert.Contains("[marker VerticalCylinder at (10.0, 0.0, 0.0)]", ScreenText);
        Teleport(12, 0, 0);
        // The slot is moved to the player's new spot at (12, 0, 0).
        Pick("Move Slot 2 Here");
        Saw("~g~Slot 2 moved to (12.0, 0.0, 0.0).");
        Pick("Delete Slot 2");
        Saw("~r~Slot 2 deleted.");
        Assert.DoesNotContain("Slot 2", ScreenText);
        CloseMenus();

        Teleport(0, 0, 0);
        Car(); ListAt(30000);
        // A slot that is listing a car can be neither moved nor deleted, so one slot remains.
        Manage("Lot"); Pick("Parking Slots"); Pick("Delete Slot 1");
        Saw("Slot 1 is already listing a vehicle and cannot be moved or deleted.");
        Assert.Single(Slots);
    }

    [Fact]
    public void ListingRefusesIllegalCarsAndBadPricesThenParksTheCar()
    {
        Lot();
        Host.GiveVehicle("police"); Host.RunFrame();
        Press(Keys.E);
        Saw("You cannot Sell it, This is Illegal Vehicle.");
        // Driving the police car away before leaving it keeps it off the slot for the next car.
        Teleport(0, 30, 0);
        Host.LeaveVehicle(); Teleport(0, 0, 0);
        Car(); ListAt(0);
        Saw("Invalid price entered. Operation cancelled.");
        // Both zero and text that is not a number cancel the listing without parking anything.
        Type("cheap"); Press(Keys.E);
        Saw("Invalid price entered. Operation cancelled.");
        Type("40000"); Press(Keys.E);
        Assert.Contains("Vehicle listed for sale at Slot 1 for $40,000.", Feed);
        Assert.True(Slots[0].IsOnSale);
        Host.LeaveVehicle(); Host.RunFrame();
        // Once listed and left, the adder is frozen in place.
        Assert.Contains("[frozen]", Host.Nearby(3f).Split('\n').Single(l => l.Contains("adder")));
        Host.GiveVehicle("sultan"); Host.RunFrame();
        Press(Keys.E); // the slot already lists the adder
        // With the slot taken, the sultan gets no listing prompt and the listed price is
        // unchanged.
        Assert.DoesNotContain("list this sultan", Feed);
        Assert.Equal(40000, Slots[0].Price);
    }

    [Fact]
    public void ACustomerWalksToTheCarAndYesSellsIt()
    {
        Lot();
        Game.Player.Money = 5000;
        // The 5,000 pays for the second lot, Far, so the money is 0 before the sale and equals the
        // offer after it.
        Type("Far"); Press(Keys.F6); Pick("Create New Dealership"); Pick("Unlock New Dealership");
        Teleport(2800, 0, 0);
        Manage("Far"); Pick("Set Entrance", Keys.Y);
        CloseMenus();
        Teleport(0, 0, 0);
        Car(); ListAt(30000);
        // Waits at most 800 frames for the first customer to spawn.
        for (int i = 0; i < 800 && Customers.Count == 0; i++) Host.RunFrame();
        Assert.InRange(Customers[0].Ped.Position.DistanceTo(new Vector3(0, 5, 0)), 0f, 1.2f); // came in at the entrance
        Talk();
        // Far's entrance 2,800 m away is not used, so customers come from the lot that lists the
        // car.
        Assert.All(Customers, c => Assert.Equal(new Vector3(0, 5, 0), c.EntrancePos)); // their own lot's, not Far's
        int offer = Price(@"offers \$([\d,]+)");
        Assert.Contains("Press E to make deal with", Feed);
        Assert.EndsWith("[Y] Sell | [N] Reject.", OfferLine);
        Press(Keys.Y);
        // The sale pays the offer, counts one vehicle sold, clears the listing and removes the car
        // from the slot.
        Assert.Equal(offer, Game.Player.Money);
        Assert.Equal(1, Dealership_Management.Stat_VehiclesSold);
        Assert.False(Slots[0].IsOnSale);
        Assert.DoesNotContain(World.GetAllVehicles(), v => v.Position.DistanceTo(Vector3.Zero) < 6f);
    }

    [Fact]
    public void NoRejectsAndFiftySecondsOfSilenceEndTheTalk()
    {
        Lot();
        Offer(30000);
        Press(Keys.N);
        Assert.Contains(" walks away.", Feed);
        // Rejecting ends the talk but keeps the car listed, so a second customer can be talked to.
        Assert.True(Slots[0].IsOnSale);
        Assert.False(Field<bool>(Main, "negotiationActive"));

        Talk();
        // Fifty seconds without an answer end the talk with one of several lines, and nothing is
        // paid.
        Seconds(50);
        Assert.Matches("(Are you there|wasting my time|all day|Silence isn't)", Feed);
        Assert.Equal(0, Game.Player.Money);
    }

    [Fact]
    public void BargainNeedsTheSkillAndKeepsToItsLimits()
    {
        Lot();
        // The skill is a static field set directly; it is reset at the end because statics outlive
        // the test.
        Dealership_Management.skillLevel_Bargain = 1;
        Car();
        int suggested = Price(@"Suggested price: \$([\d,]+)");
        ListAt(suggested * 2); Talk();
        Assert.EndsWith("| [B] Bargain.", OfferLine);
        // Integer math: with a suggestion of 250,000 the list price is 500,000, an ask of 260,000
        // is taken, and 750,000 is refused for exceeding the list price.
        int ask = suggested * 104 / 100;
        Type(ask.ToString()); Press(Keys.B);
        Assert.Contains($"Hmm... okay, I can do ${ask:N0}.", Feed);
        Type((suggested * 3).ToString()); Press(Keys.B);
        Assert.Contains("You want more than the list price? Are you crazy?", Feed);
        Assert.False(Field<bool>(Main, "negotiationActive"));
        Dealership_Management.skillLevel_Bargain = 0;
    }

    [Fact]
    public void DrivingTheListedCarAwayCancelsItAndADeletedOneComesBack()
    {
        Lot();
        Car(); ListAt(30000);
        // Driving 20 m from the slot cancels the listing.
        Teleport(0, 20, 0);
        Saw("Vehicle moved from Slot 1. Sale cancelled.");
        Assert.False(Slots[0].IsOnSale);

        Teleport(0, 0, 0);
        // The player is still in the adder, so it can be listed again.
        ListAt(30000);
        var car = Game.Player.Character.CurrentVehicle;
        Host.LeaveVehicle();
        car.Delete();
        // Within a second the deleted car is spawned again at the slot.
        Seconds(1);
        Assert.Contains("Vehicle for Slot 1 was respawned to the slot and locked.", Feed);
        Assert.Contains(World.GetAllVehicles(), v => v.Model.ToString() == "adder" && v.Position.DistanceTo(Vector3.Zero) < 1f);
    }

    [Fact]
    public void DealershipsCloseAtTenAndWhenThePlayerIsWanted()
    {
        Lot();
        Offer(30000);
        Host.SetClock(22, 0); Host.RunFrame();
        Assert.Contains("Dealership 'Lot' closed for the night.", Feed);
        // At 22:00 every customer turns back and the lot closes.
        Assert.All(Customers, c => Assert.True(c.HeadingBack));
        Host.SetClock(12, 0);
        Manage("Lot"); Pick("Status: Closed");
        CloseMenus();
        // After the lot is reopened at noon, one star closes the dealerships.
        Game.Player.Wanted.SetWantedLevel(1, false); Host.RunFrame();
        Assert.Contains("Dealerships closed due to Wanted Level.", Feed);
    }

    // A cop comes for a car the player did not buy once Wanted Realism is on.
    static void Sting()
    {
        Lot();
        // Wanted Realism is switched on from Settings before the sting.
        Press(Keys.F6); Pick("Settings"); Pick("Wanted Realism");
        CloseMenus();
        // The private rng field of the running script is replaced through reflection, so the
        // customer drawn is the cop.
        typeof(Dealership_Management).GetField("rng", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Main, new LowRandom());
        Game.Player.Money = 5000;
        Car(); ListAt(30000); Talk();
        Assert.Equal("Cop", Field<CustomerInfo>(Main, "copStingCustomer").CustomerType);
        Assert.Contains("[Y] Surrender | [N] Attack Back", ScreenText);
    }

    [Fact]
    public void SurrenderingToTheStingCostsTheFineAndTheCar()
    {
        Sting();
        Press(Keys.Y);
        Seconds(5);
        // The $1,000 fine comes out of the 5,000, and the car and its listing are taken.
        Assert.Equal(4000, Game.Player.Money);
        Assert.Contains("Illegal Vehical Selling Fine: -$1000", Feed);
        Assert.False(Slots[0].IsOnSale);
        Assert.DoesNotContain(World.GetAllVehicles(), v => v.Position.DistanceTo(Vector3.Zero) < 6f);
    }

    [Fact]
    public void ResistingTheStingGivesThreeStars()
    {
        Sting();
        var cop = Field<CustomerInfo>(Main, "copStingCustomer").Ped;
        Press(Keys.N);
        Assert.Equal(3, Game.Player.Wanted.WantedLevel);
        // The "#handle " match, with its trailing space, keeps a handle such as 12 from matching a
        // line for 123.
        Assert.Contains("task Combat player", Host.Nearby(5f).Split('\n').Single(l => l.Contains("#" + cop.Handle + " ")));
    }

    [Fact]
    public void PremiumPreviewStaysASecondAndTheLocationsShow()
    {
        Start();
        // Three premium location blips exist from the start.
        Assert.Equal(3, World.GetAllBlips().Count(b => b.Name.StartsWith("~h~~y~PREMIUM: ")));
        Press(Keys.F6); Pick("~h~~b~Premium Features");
        Press(Keys.Space);
        Assert.Contains("~y~PREMIUM FEATURES", ScreenText);
        Seconds(1);
        // The exit prompt appears only after a second, and Space then returns to the main menu.
        Assert.Contains("Press Any Button to Exit", ScreenText);
        Press(Keys.Space);
        Assert.Contains("Select an Option", ScreenText);
        CloseMenus();
        Teleport(-1260f, -1611f, 4f);
        // Standing at the auction location shows the premium lock message.
        Assert.Contains("~r~Upgrade to Premium to access Car Auction", ScreenText);
    }

    [Fact]
    public void TheSuggestedPriceFollowsTheClassAndStaysForOneCar()
    {
        Start();
        CreateDealership("Lot");
        Manage("Lot"); Pick("Parking Slots"); Pick("Add Slot Here");
        CloseMenus();
        Host.GiveVehicle("adder"); Host.RunFrame();
        int first = Price(@"Suggested price: \$([\d,]+)");
        // The adder's class gives a price between 210,000 and 315,000, rounded to a multiple of
        // 100.
        Assert.InRange(first, 210000, 315000);
        Assert.Equal(0, first % 100);
        // Leaving and coming back posts the same amount again, so the price is fixed for that car.
        Teleport(0, 20, 0); Teleport(0, 0, 0);
        Assert.Equal(2, Host.Feed.Count(l => l.EndsWith("Suggested price: $" + first.ToString("N0") + ".")));
    }
}
