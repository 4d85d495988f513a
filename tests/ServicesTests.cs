/*
 * Tests the per-dealership services (CCTV, clock, security guard), the daily bills and the thief
 * events, reading state from the screen and feed and from the main script's private fields. Pick
 * here asserts that the item was reached, so a menu that has changed fails the test at once
 * instead of selecting the wrong line. ListedLot builds the setup the thief tests share: a lot
 * with CCTV, an entrance, one slot and an adder listed for 50000, left opened. Profile and the
 * slot returned by ListedLot are the script's live objects, reached by reflection, so later
 * assertions see their current values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;
using static Harness;

public class ServicesTests
{
    /// <summary>
    /// The trimmed screen line that starts with the "&gt; " cursor marker, or empty when no menu
    /// shows one.
    /// </summary>
    static string Selected => ScreenText.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("> ")) ?? "";

    // Moves down the visible menu to the item with that text and selects it.
    static void Pick(string text)
    {
        for (int i = 0; i < 20 && !Selected.Contains(text); i++) Press(Keys.Down);
        Assert.Contains(text, Selected);
        Press(Keys.Enter);
    }

    static void OpenDealership(string name)
    {
        Press(Keys.F6);
        Pick("Manage Dealerships");
        Pick(name);
    }

    static void OpenServices(string name)
    {
        OpenDealership(name);
        Pick("Services");
    }

    static void StartWithDealership()
    {
        Start();
        CreateDealership("Lot");
    }

    /// <summary>
    /// The live ServiceProfile that the script keeps for the dealership named Lot in its
    /// dealershipServices dictionary.
    /// </summary>
    static ServiceProfile Profile => Field<Dictionary<string, ServiceProfile>>(Main, "dealershipServices")["Lot"];

    /// <summary>
    /// Polls one second at a time, then asserts, so running out of time fails the test.
    /// </summary>
    static void WaitFor(string text, int seconds = 120)
    {
        for (int i = 0; i < seconds && !Feed.Contains(text); i++) Seconds(1);
        Assert.Contains(text, Feed);
    }

    static void BuyCctv()
    {
        // Exactly the CCTV price, so the purchase leaves 0.
        Game.Player.Money = 100000;
        OpenServices("Lot");
        Pick("CCTV System");
        Pick("Buy CCTV System");
        CloseMenus();
    }

    // "Lot" with CCTV, its entrance 15 m south of its one slot, an adder listed there, opened.
    static ParkingSlot ListedLot()
    {
        StartWithDealership();
        BuyCctv();
        // The entrance is set here at 0,-15 and the slot further on at 0,5.
        Teleport(0, -15, 0);
        OpenDealership("Lot");
        for (int i = 0; i < 20 && !Selected.Contains("Set Entrance"); i++) Press(Keys.Down);
        Host.PressKey(Keys.Return);
        Host.PressKey(Keys.Y); // to the confirmation, which waits
        Seconds(1);
        Teleport(0, 5, 0);
        OpenDealership("Lot");
        Pick("Parking Slots");
        Pick("Add Slot Here");
        CloseMenus();
        OpenDealership("Lot");
        // Selecting Status: Closed opens the lot so that customers start to arrive.
        Pick("Status: Closed");
        CloseMenus();
        Host.GiveVehicle("adder");
        // 50000 answers the price prompt that E opens in the given adder.
        Type("50000");
        Press(Keys.E);
        Host.LeaveVehicle();
        // Returns the script's own slot object, so IsOnSale read later reflects the live state.
        return Field<Dictionary<string, List<ParkingSlot>>>(Main, "parkingSlots")["Lot"][0];
    }

    [Fact]
    public void CctvCostsOneHundredThousandAndItsSwitchesAreSaved()
    {
        StartWithDealership();
        OpenServices("Lot");
        Pick("CCTV System");
        Pick("Buy CCTV System");
        // With no money the purchase is refused; Enter then repeats the same item with 100000.
        Assert.Equal("Insufficient funds.", LastFeed);

        Game.Player.Money = 100000;
        Press(Keys.Enter);
        Assert.Contains("CCTV System Purchased.", Feed);
        Assert.Equal(0, Game.Player.Money);
        Pick("CCTV System");
        // Customer Notifications starts ticked, so one selection clears it.
        Pick("Customer Notifications");
        Assert.Contains("Customer Notifications  [ ]", ScreenText);

        CloseMenus();
        // The CCTV purchase spent everything, so money is set before the second dealership is
        // created.
        Game.Player.Money = 5000;
        Press(Keys.F6);
        Pick("Create New Dealership");
        Type("Two");
        Press(Keys.Enter);
        OpenServices("Two"); // each dealership has its own services
        Assert.Contains("CCTV System  ~r~NOT OWNED", ScreenText);
        Pick("CCTV System");
        Assert.Contains("Buy CCTV System", ScreenText);

        // After the reload Lot's CCTV is still owned, the camera on and notifications off.
        Restart();
        OpenServices("Lot");
        Assert.Contains("CCTV System  ~g~OWNED", ScreenText);
        Pick("CCTV System");
        Assert.Contains("Camera Status  [x]", ScreenText);
        Assert.Contains("Customer Notifications  [ ]", ScreenText);
    }

    [Fact]
    public void ClockIsBoughtDrawnToggledMovedResizedAndColoured()
    {
        StartWithDealership();
        OpenServices("Lot");
        Pick("Clock Service");
        Game.Player.Money = 5000;
        Pick("Buy Clock Service");
        Assert.Contains("Clock Service Purchased.", Feed);
        // Once bought, the clock draws at once in 12-hour form, showing PM at the start time.
        Assert.Contains(" PM", ScreenText);

        Pick("Clock Service");
        // In 24-hour form the noon hour draws as 12:0x without PM.
        Pick("24 Hour Format");
        Host.RunFrame();
        Assert.Contains("12:0", ScreenText);
        Assert.DoesNotContain(" PM", ScreenText);

        var before = Field<System.Drawing.Point>(Main, "clockPos");
        // Up and Left each move the clock by 2 pixels, and Escape ends the move mode.
        Pick("Customize Location");
        Assert.Contains("Use ARROW KEYS to move", ScreenText);
        Press(Keys.Up, Keys.Left);
        Press(Keys.Escape);
        Assert.Equal(new System.Drawing.Point(before.X - 2, before.Y - 2), Field<System.Drawing.Point>(Main, "clockPos"));
        Pick("Customize Size");
        // One Right press grows the scale to 0.61, and Escape ends the resize.
        Press(Keys.Right, Keys.Escape);
        Assert.Equal(0.61f, Field<float>(Main, "clockScale"), 3);
        Pick("Customize Colour");
        // Red is chosen, Back leaves the colour list, and Status turns the clock off so its time
        // no longer draws.
        Pick("Red");
        Press(Keys.Back);
        Pick("Status");
        Host.RunFrame();
        Assert.DoesNotContain("12:0", ScreenText);

        // After the reload the clock is owned, disabled, 24-hour, red and at 0.61, all read back
        // from the save.
        Restart();
        Assert.True(Profile.HasClock);
        Assert.False(Field<bool>(Main, "clockEnabled"));
        Assert.True(Field<bool>(Main, "clock24h"));
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), Field<System.Drawing.Color>(Main, "clockColor").ToArgb());
        Assert.Equal(0.61f, Field<float>(Main, "clockScale"), 3);
    }

    /// <summary>
    /// Finds the guard by its bouncer model; the result is null once the guard has left.
    /// </summary>
    static Ped GuardPed => World.GetAllPeds().FirstOrDefault(p => p.Model.ToString() == "s_m_m_bouncer_01");

    [Fact]
    public void GuardIsHiredPlacedWithYToggledAndGivenAWeapon()
    {
        StartWithDealership();
        OpenServices("Lot");
        Pick("Security Guard");
        // The guard costs 500000: 499999 is refused and 500000 is accepted.
        Game.Player.Money = 499999;
        Pick("Hire Security Guard");
        Assert.Equal("Insufficient funds.", LastFeed);
        Game.Player.Money = 500000;
        Press(Keys.Enter);
        // The hire waits for Y, which puts the guard exactly where the player stands.
        Assert.Equal("Press Y to set Guard Location.", LastFeed);

        Teleport(10, 20, 0);
        Press(Keys.Y);
        Assert.Contains("Guard Location Set.", Feed);
        Assert.Equal(new Vector3(10, 20, 0), GuardPed.Position);

        OpenServices("Lot");
        Pick("Security Guard");
        // Switching to inactive removes the guard within 11 seconds; switching back brings it to
        // the same spot within 6.
        Pick("Status: Active");
        Assert.Equal("Guard will leave shortly.", LastFeed);
        Seconds(11);
        Assert.Null(GuardPed);
        Pick("Status: Inactive");
        Assert.Equal("Guard is coming shortly.", LastFeed);
        Seconds(6);
        Assert.Equal(new Vector3(10, 20, 0), GuardPed.Position);

        // The player's current weapon is handed over: unarmed is refused, an RPG is refused as
        // heavy, and a pistol moves to the guard, leaving the player unarmed.
        Pick("Give your Weapon");
        Assert.Equal("You are unarmed.", LastFeed);
        Game.Player.Character.Weapons.Give(WeaponHash.RPG, 1, true, true);
        Press(Keys.Enter);
        Assert.Equal("Cannot give Heavy or Throwable weapons to guard.", LastFeed);
        Game.Player.Character.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        Press(Keys.Enter);
        Assert.Equal("Weapon given to guard. (Pistol)", LastFeed);
        Assert.Equal(WeaponHash.Pistol, GuardPed.Weapons.Current.Hash);
        Assert.Equal(WeaponHash.Unarmed, Game.Player.Character.Weapons.Current.Hash);
    }

    [Fact]
    public void BillsArePaidOnceADayAndDueAgainTheNextDay()
    {
        StartWithDealership();
        OpenDealership("Lot");
        Pick("Bills and Rents");
        // Refused with no money; the next day's list shows this bill at 500.
        Pick("Electricity Bill");
        Assert.Equal("Insufficient funds.", LastFeed);

        Game.Player.Money = 2500;
        Press(Keys.Enter);
        Assert.Equal("Electricity Bill Paid.", LastFeed);
        Assert.Contains("Electricity Bill  PAID  (disabled)", ScreenText);
        // Rent of 2000 takes the rest of the 2500, leaving 0.
        Pick("Dealership Rent");
        Assert.Equal("Rent Paid.", LastFeed);
        Assert.Equal(0, Game.Player.Money);

        // A new day makes both bills due again at their prices.
        Host.SetDay(2);
        Host.RunFrame();
        OpenDealership("Lot");
        Pick("Bills and Rents");
        Assert.Contains("Electricity Bill  $500", ScreenText);
        Assert.Contains("Dealership Rent  $2000", ScreenText);
    }

    [Fact]
    public void ANewDayCountsTheDayAndTheUnpaidCctvBill()
    {
        StartWithDealership();
        Game.Player.Money = 100000;
        OpenServices("Lot");
        Pick("CCTV System");
        Pick("Buy CCTV System");

        // Two day changes without paying raise the CCTV unpaid streak to 2, and the streak is
        // saved and read back.
        Host.SetDay(2);
        Host.RunFrame();
        Host.SetDay(3);
        Host.RunFrame();
        Assert.Equal(2, Profile.UnpaidStreak_CCTV);
        Restart();
        Assert.Equal(2, Profile.UnpaidStreak_CCTV);
        OpenDealership("Lot");
        // The dealership menu shows Day: 2 after the two new days.
        Assert.Contains("Day: 2", ScreenText);

        // The CCTV maintenance bill is paid with 500, and paying it sets the streak back to 0.
        Game.Player.Money = 500;
        Pick("Bills and Rents");
        Pick("CCTV Maintenance");
        Assert.Equal("CCTV Bill Paid.", LastFeed);
        Assert.Equal(0, Profile.UnpaidStreak_CCTV);
    }

    [Fact]
    public void WithoutAGuardTheThiefOfTheTenthToTwentiethCustomerStealsTheListedCar()
    {
        var slot = ListedLot();
        string plate = slot.Plate;
        Assert.True(slot.IsOnSale);

        WaitFor("CCTV: A thief has entered Lot!", 1500);
        // The thief comes with a customer, announced just after it.
        int customers = Host.Feed.TakeWhile(l => l != "CCTV: A thief has entered Lot!").Count(l => l == "CCTV: Customer has Arrived in Lot") + 1;
        Assert.InRange(customers, 10, 20);
        WaitFor("CCTV: A thief stole a vehicle from Lot!");
        // After the theft the slot is off sale, no car bears the plate, no money has come in and
        // no thief counts as stopped.
        Assert.False(slot.IsOnSale);
        Assert.DoesNotContain(World.GetAllVehicles(), v => Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) == plate);
        Assert.Equal(0, Game.Player.Money);
        Assert.Equal(0, Dealership_Management.Stat_ThievesStopped);
    }

    [Fact]
    public void AGuardStopsTheThief()
    {
        var slot = ListedLot();
        Game.Player.Money = 500000;
        OpenServices("Lot");
        Pick("Security Guard");
        // The guard is hired with 500000 and placed with Y at 5,0, near the slot.
        Pick("Hire Security Guard");
        Teleport(5, 0, 0);
        Press(Keys.Y);

        WaitFor("CCTV: Guard stopped a thief in Lot", 1500);
        // The stopped thief is written to the stats file as soon as the notice appears.
        Assert.Contains("Stat_ThievesStopped=1", System.IO.File.ReadAllText(SaveFile("dealer_stats.txt")));
        Assert.True(slot.IsOnSale);
        // Six seconds later nobody has died and the guard stands at its post.
        Seconds(6);
        Assert.DoesNotContain(World.GetAllPeds(), p => p.IsDead);
        Assert.Equal(new Vector3(5, 0, 0), GuardPed.Position);
    }
}
