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
    public static List<string> dealerships = new List<string>();
    public static int skillLevel_Bargain = 0;
    public static int Stat_MarketVehiclesBought, Stat_DailyMarketVehiclesBought, Stat_MarketBikesBought, Stat_MarketSportsBought,
        Stat_SuperCarsBought, Stat_SUVsBought, Stat_BudgetCarsBought, Stat_BeggarDonated, Stat_BlackMarketVehiclesBought;
    public static bool Stat_EnteredBlackMarketAtNight, Stat_HasBlackPass;
    public static int Stat_DailyVehiclesSold, Stat_DailyMoneyEarned, Stat_DailyBargains, Stat_TotalMoneyEarned, Stat_ConsecutiveSales,
        Stat_HighValueSales, Stat_LastSaleHour, Stat_SalesInCurrentHour, Stat_OffRoadSold, Stat_SUVsSold, Stat_BlackMarketProfit,
        Stat_VehiclesSold, Stat_SalesSinceLastSP, Stat_NextSPTarget;
    public static bool Stat_DrivenMarketCar;
    private void EnsureDocsFolder() { }
    private void LoadStats() { }
    private void SaveStats() { }
    public static void TriggerSaveStats() { }
    private void ResetAllStats() { }
    private void LoadMoney() { }
    private void SaveMoney() { }
    private void LoadDealerships() { }
    private void SaveDealerships() { }
    private void LoadEntrances() { }
    private void SaveEntrances() { }
    private void LoadSlots() { }
    private void SaveSlots() { }
    private void LoadStatus() { }
    private void SaveStatus() { }
    private void OnAborted(object sender, EventArgs e) { }
    public static void RegisterPersonalVehicle(Vehicle v) { }
    private void LoadPersonalVehicles() { }
    private void UpdateAndSavePersonalVehicles() { }
    // --- issue 4: input and settings ---
    // --- issue 5: dealerships, slots, customers ---
    private int GetNextDealershipCost() { return 0; }
    private string FormatVector3(Vector3 v) { return ""; }
    private int GetRandomSpawnDelayMs() { return 30000; }
    private void SetupSlotMenu(UIMenu menu, string dName) { }
    private void HandleSetEntrance(string dName) { }
    // --- issue 6: services ---
    // --- issue 7: dealer core ---
    private void RefreshDealerCoreMenu() { }
    private void RefreshMissionsMenu() { }
    private void RefreshRideRevenueMenu() { }
    private void RefreshGarageGrowthMenu() { }
    private void RefreshRevenueRiseMenu() { }
    private void RefreshDefenseMenu() { }
    private void RefreshMiscMissionsMenu() { }
    private void RefreshSkillsMenu() { }
    private void RefreshDealerSkillMenu() { }
    private void RefreshBargainSkillMenu() { }
    private void RefreshSnatcherSkillMenu() { }
    private void ProcessTheftDetection() { }
    // --- end ---
}

// --- issue 6: services (classes) ---
// --- end ---
