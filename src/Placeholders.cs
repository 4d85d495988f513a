// TEMPORARY: minimal bodies so the build goes green while the issues are open.
// Each group is replaced by real code in its own file; delete a group's lines (keep the headers) when done.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using NativeUI;

public partial class Dealership_Management
{
    // --- issue 3: saving and loading (+ issue 8: personal vehicles) ---
    // --- issue 4: input and settings ---
    // --- issue 5: dealerships, slots, customers ---
    // --- issue 6: services ---
    private Dictionary<string, ServiceProfile> lastPaidProfiles = new Dictionary<string, ServiceProfile>();
    private int parkingSlotCostPerLot = 0;
    private int eFeeInterest = 0;
    private void LoadServices() { }
    private void SaveServices() { }
    private void ProcessServices() { }
    private void SpawnThief(string dName) { }
    private string GetServiceRootName(string key) { return key; }
    private string ColorizeTypeString(string type) { return type; }
    private void ApplyPendingPaymentForSelected(UIMenuCheckboxItem item, string dName, int payload) { }
    private int CalculateQuarterOfCurrentDate() { return 1; }
    private bool HasAnyService(ServiceProfile p) { return false; }
    private string GenerateCycleId(string dName, DateTime day) { return ""; }
    private string FormatBillingBusinessDay(DateTime day) { return ""; }
    private string FormatCutoffTime(DateTime time, string format) { return ""; }
    private string GetLedgerFilePath(string dName) { return ""; }
    // --- issue 7: dealer core ---
    // --- end ---
}

// --- issue 6: services (classes) ---
public class ServiceProfile
{
    public Dictionary<string, string> Services = new Dictionary<string, string>();
    public int Vehicles, VehicleCost, VehicleCostLiability, Cleaner, CleanerCount, CleanerCost, Guard, GarageLift, Landscaping,
        MonitorLot, CustomerLot, BetterCoffee, PendingExtraFees, PermanentCleanerRecords, VisitorCustomers, CurrentCustomerLiability,
        DaysActive, PaymentFailures, ThiefThreshold, CustomersSinceLastThief, UnpaidStreak_CCTV, UnpaidStreak_Guard;
    public bool GuardLot, LandscapingLot, ExtrasLot, IsBookkeepingService, HasCCTV, HasGuard, HasClock, Guard_Active, CCTV_On,
        CCTV_Notify_Customer, CCTV_Notify_Thief, CCTV_Notify_Guard, Paid_Electricity, Paid_Rent, Paid_CCTV, Paid_Guard, BillsPaid,
        InterestAssessed;
    public string ExtrasLotProvider = "None", State = "", Day = "";
    public uint GuardWeaponHash;
    public int LastPaidVehicles, LastPaidGarage, LastPaidSecurity, LastPaidExtras, LastPaidLandscaping, LastPaidCleaner, LastPaidParking,
        TotalGenerated, VehiclesCostDiff, ParkingCostDiff, ServicesCostDiff, BillableSum;
}
public class DailyLedger
{
    public string CycleId, BusinessDay, FinalCutoffTime, GenerationTimestamp, ServiceState, BillType;
    public int PermanentCleanerRecords, VisitorCustomers, CurrentCustomerLiability, VehicleCostLiability, ServiceSettlement, FinalTotal;
    public bool IsPaid, IsCloseOut;
}
public class DailyLedgerState
{
    public string ServiceEra;
    public List<DailyLedger> HistoricalLedgerJournal = new List<DailyLedger>();
}
public static class JsonLoader
{
    public static T Load<T>(string path) where T : class { return null; }
    public static void Save<T>(string path, T value) { }
}
// --- end ---
