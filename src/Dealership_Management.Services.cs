using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

// What one dealership has bought and owes: the security services (CCTV, clock, guard), the daily
// bills, the thief counter, and the service ledger fields that the bills view of RefreshManageMenu reads.
public class ServiceProfile
{
    public bool HasCCTV, CCTV_On = true, CCTV_Notify_Customer = true, CCTV_Notify_Thief = true, CCTV_Notify_Guard = true;
    public bool HasClock;
    public bool HasGuard, Guard_Active, GuardPlaced;
    public uint GuardWeaponHash = (uint)WeaponHash.CombatPistol;
    public Vector3 GuardPos; // where the guard stands, set with Y
    public float GuardHeading;
    public bool Paid_Electricity, Paid_Rent, Paid_CCTV, Paid_Guard, BillsPaid;
    public int UnpaidStreak_CCTV, UnpaidStreak_Guard, PaymentFailures, DaysActive;
    public int ThiefThreshold, CustomersSinceLastThief;

    // Service ledger (Free/Paid services of SetupServicesMenu and the last payment's breakdown).
    public Dictionary<string, string> Services = new Dictionary<string, string>();
    public int Vehicles, VehicleCost, VehicleCostLiability, Cleaner, CleanerCount, CleanerCost, Guard, GarageLift, Landscaping,
        MonitorLot, CustomerLot, BetterCoffee, PendingExtraFees, PermanentCleanerRecords, VisitorCustomers, CurrentCustomerLiability;
    public bool GuardLot, LandscapingLot, ExtrasLot, IsBookkeepingService, InterestAssessed;
    public string ExtrasLotProvider = "None", State = "", Day = "";
    public int LastPaidVehicles, LastPaidGarage, LastPaidSecurity, LastPaidExtras, LastPaidLandscaping, LastPaidCleaner, LastPaidParking,
        TotalGenerated, VehiclesCostDiff, ParkingCostDiff, ServicesCostDiff, BillableSum;
}

// One bill of a dealership's service ledger.
public class DailyLedger
{
    public string CycleId, BusinessDay, FinalCutoffTime, GenerationTimestamp, ServiceState, BillType;
    public int PermanentCleanerRecords, VisitorCustomers, CurrentCustomerLiability, VehicleCostLiability, ServiceSettlement, FinalTotal;
    public bool IsPaid, IsCloseOut;
}

// A dealership's ledger file: the bills issued so far and the bill that opened the current era.
public class DailyLedgerState
{
    public string ServiceEra;
    public List<DailyLedger> HistoricalLedgerJournal = new List<DailyLedger>();
}

// Reads and writes a value as a JSON file with the framework's serializer.
public static class JsonLoader
{
    public static T Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        using (var s = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
    }

    public static void Save<T>(string path, T value)
    {
        using (var s = File.Create(path)) new DataContractJsonSerializer(typeof(T)).WriteObject(s, value);
    }
}

public partial class Dealership_Management : Script
{
    // Thieves killed by a guard or by the player; the Defense missions count them.
    public static int Stat_ThievesStopped;

    // The bills view's last payment of each dealership (set at Checkout).
    private Dictionary<string, ServiceProfile> lastPaidProfiles = new Dictionary<string, ServiceProfile>();
    // Daily cost of one parking slot in the expected bill; fee added to a closeout bill that has a leaving fee.
    private int parkingSlotCostPerLot = 100;
    private int eFeeInterest = 10;

    // The in-game day the bills belong to (-1 until the first tick).
    private int servicesLastDay = -1;

    // name|HasCCTV|CCTV_On|notify customer|notify thief|notify guard|HasClock|HasGuard|Guard_Active|weapon|
    // GuardPlaced|guard x|y|z|heading|paid electricity|rent|CCTV|guard|BillsPaid|unpaid CCTV|unpaid guard|
    // PaymentFailures|DaysActive|ThiefThreshold|CustomersSinceLastThief
    private void LoadServices()
    {
        dealershipServices.Clear();
        foreach (string line in ReadSaveLines(servicesFile))
        {
            try
            {
                string[] f = line.Split('|');
                if (f.Length < 26) continue;
                var p = new ServiceProfile
                {
                    HasCCTV = bool.Parse(f[1]), CCTV_On = bool.Parse(f[2]), CCTV_Notify_Customer = bool.Parse(f[3]),
                    CCTV_Notify_Thief = bool.Parse(f[4]), CCTV_Notify_Guard = bool.Parse(f[5]), HasClock = bool.Parse(f[6]),
                    HasGuard = bool.Parse(f[7]), Guard_Active = bool.Parse(f[8]), GuardWeaponHash = uint.Parse(f[9], inv),
                    GuardPlaced = bool.Parse(f[10]), GuardPos = new Vector3(ParseF(f[11]), ParseF(f[12]), ParseF(f[13])), GuardHeading = ParseF(f[14]),
                    Paid_Electricity = bool.Parse(f[15]), Paid_Rent = bool.Parse(f[16]), Paid_CCTV = bool.Parse(f[17]),
                    Paid_Guard = bool.Parse(f[18]), BillsPaid = bool.Parse(f[19]),
                    UnpaidStreak_CCTV = int.Parse(f[20], inv), UnpaidStreak_Guard = int.Parse(f[21], inv),
                    PaymentFailures = int.Parse(f[22], inv), DaysActive = int.Parse(f[23], inv),
                    ThiefThreshold = int.Parse(f[24], inv), CustomersSinceLastThief = int.Parse(f[25], inv)
                };
                dealershipServices[f[0]] = p;
                // A guard on duty comes back to its post when the script starts.
                if (p.HasGuard && p.Guard_Active && p.GuardPlaced) pendingGuardSpawns[f[0]] = Game.GameTime;
            }
            catch { }
        }
    }

    private void SaveServices()
    {
        WriteSaveLines(servicesFile, dealershipServices.Select(kv =>
        {
            var p = kv.Value;
            return string.Join("|", kv.Key, p.HasCCTV, p.CCTV_On, p.CCTV_Notify_Customer, p.CCTV_Notify_Thief, p.CCTV_Notify_Guard, p.HasClock,
                p.HasGuard, p.Guard_Active, p.GuardWeaponHash.ToString(inv), p.GuardPlaced, F(p.GuardPos.X), F(p.GuardPos.Y), F(p.GuardPos.Z), F(p.GuardHeading),
                p.Paid_Electricity, p.Paid_Rent, p.Paid_CCTV, p.Paid_Guard, p.BillsPaid, p.UnpaidStreak_CCTV.ToString(inv), p.UnpaidStreak_Guard.ToString(inv),
                p.PaymentFailures.ToString(inv), p.DaysActive.ToString(inv), p.ThiefThreshold.ToString(inv), p.CustomersSinceLastThief.ToString(inv));
        }));
    }

    /// <summary>
    /// Runs every tick: the daily bills, the guard's placement, spawn and duty, and the thieves.
    /// </summary>
    private void ProcessServices()
    {
        int now = Game.GameTime;

        // A new in-game day makes every bill due again; a CCTV or guard bill left unpaid adds to
        // its unpaid streak.
        int day = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
        if (servicesLastDay == -1) servicesLastDay = day;
        if (day != servicesLastDay)
        {
            servicesLastDay = day;
            foreach (var prof in dealershipServices.Values)
            {
                if (prof.HasCCTV && !prof.Paid_CCTV) prof.UnpaidStreak_CCTV++;
                if (prof.HasGuard && !prof.Paid_Guard) prof.UnpaidStreak_Guard++;
                prof.PaymentFailures = prof.BillsPaid ? 0 : prof.PaymentFailures + 1;
                prof.Paid_Electricity = prof.Paid_Rent = prof.Paid_CCTV = prof.Paid_Guard = prof.BillsPaid = false;
                prof.DaysActive++;
            }
            SaveServices();
            RefreshManageMenu();
        }

        // Guard placement: Y takes the player's position and heading as the guard's post.
        if (isSettingGuardLocation && IsInputJustPressed("Yes") && dealershipServices.ContainsKey(guardSetupDealership))
        {
            SuppressNativeActionFor("Yes");
            isSettingGuardLocation = false;
            var prof = dealershipServices[guardSetupDealership];
            prof.GuardPos = Game.Player.Character.Position;
            prof.GuardHeading = Game.Player.Character.Heading;
            prof.GuardPlaced = true;
            SaveServices();
            Notification.PostTicker("Guard Location Set.", true, false);
            var g = activeGuards.FirstOrDefault(x => x.DealershipName == guardSetupDealership);
            if (g != null) { g.ReturnTimer = now; g.IsAttacking = false; }
            else if (prof.Guard_Active) pendingGuardSpawns[guardSetupDealership] = now;
        }

        foreach (var kv in pendingGuardSpawns.Where(kv => now >= kv.Value).ToList())
        {
            pendingGuardSpawns.Remove(kv.Key);
            ServiceProfile prof;
            if (dealershipServices.TryGetValue(kv.Key, out prof) && prof.HasGuard && prof.Guard_Active && prof.GuardPlaced) SpawnGuard(kv.Key, prof);
        }

        // Thieves (before the guards, which still show who was fighting): a dead one counts as
        // stopped and is removed after 5 seconds; one that reaches its car steals it.
        foreach (var t in activeThieves.ToList())
        {
            if (t.Ped == null || !t.Ped.Exists()) { activeThieves.Remove(t); continue; }
            ServiceProfile prof;
            dealershipServices.TryGetValue(t.DealershipName, out prof);
            if (t.Ped.IsDead)
            {
                if (t.DeathTime == 0)
                {
                    t.DeathTime = now;
                    Stat_ThievesStopped++;
                    SaveStats();
                    bool byGuard = activeGuards.Any(g => g.DealershipName == t.DealershipName && g.IsAttacking);
                    if (byGuard && prof != null && prof.HasCCTV && prof.CCTV_On && prof.CCTV_Notify_Guard)
                        Notification.PostTicker("CCTV: Guard stopped a thief in " + t.DealershipName, true, false);
                }
                else if (now - t.DeathTime >= 5000)
                {
                    try { t.Ped.Delete(); } catch { }
                    activeThieves.Remove(t);
                }
                continue;
            }
            // The car was sold or moved before the thief got to it: the thief gives up.
            if (!t.TargetSlot.IsOnSale)
            {
                try { t.Ped.Delete(); } catch { }
                activeThieves.Remove(t);
                continue;
            }
            if (t.Ped.Position.DistanceTo(t.TargetSlot.Position) > 2.0f) continue;

            // Stolen: the car drives off with the thief, the listing ends and no money comes in.
            t.HasStolen = true;
            RemoveVehicleFromSlot(t.TargetSlot);
            t.TargetSlot.IsOnSale = false;
            t.TargetSlot.Price = 0;
            t.TargetSlot.Plate = "";
            t.TargetSlot.ModelName = "";
            SaveSlots();
            try { t.Ped.Delete(); } catch { }
            activeThieves.Remove(t);
            if (prof != null && prof.HasCCTV && prof.CCTV_On && prof.CCTV_Notify_Thief)
                Notification.PostTicker("CCTV: A thief stole a vehicle from " + t.DealershipName + "!", true, false);
            RefreshManageMenu();
        }

        // Guards: an inactive guard leaves, an active one takes on the thieves near it and, when
        // ReturnTimer is due, walks back to its post (or, when leaving, is gone).
        foreach (var g in activeGuards.ToList())
        {
            ServiceProfile prof;
            dealershipServices.TryGetValue(g.DealershipName, out prof);
            if (g.Ped == null || !g.Ped.Exists() || g.Ped.IsDead || prof == null || !prof.HasGuard)
            {
                try { g.Ped.MarkAsNoLongerNeeded(); } catch { }
                activeGuards.Remove(g);
                continue;
            }
            if (!prof.Guard_Active)
            {
                if (g.ReturnTimer == 0 || g.IsAttacking)
                {
                    // The guard walks out through the entrance and is gone after 10 seconds.
                    g.IsAttacking = false;
                    g.ReturnTimer = now + 10000;
                    Vector3 exit = dealershipEntrances.ContainsKey(g.DealershipName) ? dealershipEntrances[g.DealershipName] : g.Ped.Position;
                    try { g.Ped.Task.ClearAll(); g.Ped.Task.FollowPointRoute(1.0f, exit); } catch { }
                }
                else if (now >= g.ReturnTimer)
                {
                    try { g.Ped.Delete(); } catch { }
                    activeGuards.Remove(g);
                }
                continue;
            }

            var thief = activeThieves.FirstOrDefault(t => t.DealershipName == g.DealershipName && t.Ped != null && t.Ped.Exists() && !t.Ped.IsDead && t.Ped.Position.DistanceTo(g.Ped.Position) <= 40f);
            if (thief != null)
            {
                if (!g.IsAttacking) { g.IsAttacking = true; g.ReturnTimer = 0; try { g.Ped.Task.Combat(thief.Ped); } catch { } }
            }
            else if (g.IsAttacking)
            {
                g.IsAttacking = false;
                g.ReturnTimer = now + 3000;
            }
            else if (g.ReturnTimer > 0 && now >= g.ReturnTimer)
            {
                g.ReturnTimer = 0;
                try { g.Ped.Task.ClearAll(); g.Ped.Task.FollowPointRoute(1.0f, prof.GuardPos); } catch { }
            }
        }
    }

    private void SpawnGuard(string dName, ServiceProfile prof)
    {
        Ped ped = CreateServicePed(guardModel, prof.GuardPos, prof.GuardHeading);
        if (ped == null) return;
        ped.Weapons.Give((WeaponHash)prof.GuardWeaponHash, 999, true, true);
        activeGuards.Add(new Guard { Ped = ped, DealershipName = dName });
    }

    /// <summary>
    /// Sends a thief from the dealership's entrance to one of its listed cars.
    /// </summary>
    private void SpawnThief(string dName)
    {
        var listed = parkingSlots[dName].Where(s => s.IsOnSale).ToList();
        var slot = listed[rng.Next(listed.Count)];

        Ped ped = CreateServicePed(thiefModels[rng.Next(thiefModels.Length)], dealershipEntrances[dName], 0f);
        if (ped == null) return;
        try { ped.Task.FollowPointRoute(1.0f, slot.Position); } catch { }
        activeThieves.Add(new Thief { Ped = ped, DealershipName = dName, TargetSlot = slot });

        var prof = dealershipServices[dName];
        if (prof.HasCCTV && prof.CCTV_On && prof.CCTV_Notify_Thief)
            Notification.PostTicker("CCTV: A thief has entered " + dName + "!", true, false);
    }

    // A persistent ped that keeps to its scripted tasks, or null when the model did not load in
    // 1.5 seconds (the wait lets frames pass, as for customers).
    private Ped CreateServicePed(string modelName, Vector3 pos, float heading)
    {
        Model model = new Model(modelName);
        try
        {
            LoadModel(model, 1500);
            Ped ped = World.CreatePed(model, pos, heading);
            if (ped == null || !ped.Exists()) return null;
            ped.IsPersistent = true;
            ped.BlockPermanentEvents = true;
            return ped;
        }
        catch { return null; }
        finally
        {
            try { model.MarkAsNoLongerNeeded(); } catch { }
        }
    }

    // ---------------- Service ledger (bills view of RefreshManageMenu) ---------------- //

    // The service's name without any state suffix, e.g. "Garage (old)" or "Garage | Remove" gives "Garage".
    private string GetServiceRootName(string key)
    {
        return key.Split(new[] { " (", " |" }, StringSplitOptions.None)[0];
    }

    private string ColorizeTypeString(string type)
    {
        if (type.StartsWith("Paid", StringComparison.OrdinalIgnoreCase)) return "~g~" + type + "~s~";
        if (type.StartsWith("Free", StringComparison.OrdinalIgnoreCase)) return "~b~" + type + "~s~";
        return "~c~" + type + "~s~";
    }

    /// <summary>
    /// Pays the amount picked at Checkout and keeps the profile as it was then as the last payment
    /// the bills view shows. An amount of 0 pays nothing.
    /// </summary>
    private void ApplyPendingPaymentForSelected(UIMenuCheckboxItem item, string dName, int payload)
    {
        if (payload <= 0 || !dealershipServices.ContainsKey(dName)) return;
        if (Game.Player.Money < payload) { Notification.PostTicker("Insufficient funds.", true, false); return; }
        Game.Player.Money -= payload;
        var p = dealershipServices[dName];
        lastPaidProfiles[dName] = new ServiceProfile
        {
            Services = new Dictionary<string, string>(p.Services),
            Day = FormatBillingBusinessDay(DateTime.Now),
            State = p.Vehicles > 0 ? "LIVING" : "STANDBY",
            TotalGenerated = payload,
            BillableSum = payload
        };
        item.Text = "~h~Checkout : PAID";
        Notification.PostTicker(string.Format("Paid ${0:N0} for {1}.", payload, dName), true, false);
    }

    private int CalculateQuarterOfCurrentDate()
    {
        return (DateTime.Now.Month - 1) / 3 + 1;
    }

    private bool HasAnyService(ServiceProfile p)
    {
        return p != null && p.Services.Count > 0;
    }

    private string GenerateCycleId(string dName, DateTime day)
    {
        return dName.Replace(" ", "").ToUpperInvariant() + "-" + day.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
    }

    private string FormatBillingBusinessDay(DateTime day)
    {
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private string FormatCutoffTime(DateTime time, string format)
    {
        return time.ToString(format, CultureInfo.InvariantCulture);
    }

    private string GetLedgerFilePath(string dName)
    {
        return Path.Combine(docBase, "ledger_" + string.Concat(dName.Split(Path.GetInvalidFileNameChars())) + ".json");
    }
}
