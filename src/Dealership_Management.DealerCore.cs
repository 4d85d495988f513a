/*
 * Tracks missions and skills for the dealer: each mission reads a live counter through its
 * Progress delegate, and claiming a finished one adds skill points, which the skill menus then
 * spend on Dealer, Bargain and Snatcher levels. Claims and points live in claimedMissions and
 * skillPoints, and both the claim and the upgrade handlers call SaveStats right after changing
 * them, so each change reaches disk at once. The Refresh methods rebuild the menus from scratch,
 * reading the stats at build time. A separate theft check lowers a new wanted level by the
 * Snatcher level when the player takes a car that is not theirs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using NativeUI;

public partial class Dealership_Management : Script
{
    // A mission is done when Progress() reaches Target; claiming it once adds Reward skill points.
    private class Mission
    {
        /// <summary>
        /// Id is what claimedMissions stores and the save file keeps, so it must stay unique and
        /// unchanged: a renamed Id leaves an earlier claim unmatched and makes the mission
        /// claimable again.
        /// </summary>
        public string Id, Title;
        /// <summary>
        /// Called anew on each check and never cached, so progress follows the stat as it changes.
        /// </summary>
        public Func<int> Progress;
        public int Target, Reward;
        public Mission(string id, string title, Func<int> progress, int target, int reward)
        {
            Id = id; Title = title; Progress = progress; Target = target; Reward = reward;
        }
    }

    /// <summary>
    /// List order is menu order; Target is the counter value to reach and Reward the skill points a
    /// claim gives, e.g. ride_10 pays 3 once Stat_VehiclesSold reaches 10.
    /// </summary>
    private readonly List<Mission> rideRevenueMissions = new List<Mission>
    {
        new Mission("ride_first", "Sell your first vehicle", () => Stat_VehiclesSold, 1, 1),
        new Mission("ride_10", "Sell 10 vehicles", () => Stat_VehiclesSold, 10, 3),
        new Mission("ride_daily", "Sell 3 vehicles in one day", () => Stat_DailyVehiclesSold, 3, 2),
        new Mission("ride_streak", "Make 5 sales in a row", () => Stat_ConsecutiveSales, 5, 3),
        new Mission("ride_hour", "Make 3 sales in one hour", () => Stat_SalesInCurrentHour, 3, 3),
        new Mission("ride_high", "Sell a vehicle for over $300,000", () => Stat_HighValueSales, 1, 3),
        new Mission("ride_offroad", "Sell 3 off-road vehicles", () => Stat_OffRoadSold, 3, 2),
        new Mission("ride_suv", "Sell 3 SUVs", () => Stat_SUVsSold, 3, 2),
    };

    private readonly List<Mission> garageGrowthMissions = new List<Mission>
    {
        new Mission("garage_first", "Buy a vehicle at the car market", () => Stat_MarketVehiclesBought, 1, 1),
        new Mission("garage_10", "Buy 10 vehicles at the car market", () => Stat_MarketVehiclesBought, 10, 3),
        new Mission("garage_daily", "Buy 3 market vehicles in one day", () => Stat_DailyMarketVehiclesBought, 3, 2),
        new Mission("garage_bike", "Buy a motorcycle at the market", () => Stat_MarketBikesBought, 1, 1),
        new Mission("garage_sports", "Buy a sports car at the market", () => Stat_MarketSportsBought, 1, 1),
        new Mission("garage_super", "Buy a super car at the market", () => Stat_SuperCarsBought, 1, 2),
        new Mission("garage_suv", "Buy an SUV at the market", () => Stat_SUVsBought, 1, 1),
        new Mission("garage_budget", "Buy 3 cars under $100,000", () => Stat_BudgetCarsBought, 3, 2),
        new Mission("garage_black", "Buy a black market vehicle", () => Stat_BlackMarketVehiclesBought, 1, 2),
    };

    /// <summary>
    /// Targets here are dollar amounts compared with the money counters.
    /// </summary>
    private readonly List<Mission> revenueRiseMissions = new List<Mission>
    {
        new Mission("revenue_100k", "Earn $100,000 from sales", () => Stat_TotalMoneyEarned, 100000, 1),
        new Mission("revenue_1m", "Earn $1,000,000 from sales", () => Stat_TotalMoneyEarned, 1000000, 3),
        new Mission("revenue_daily", "Earn $50,000 in one day", () => Stat_DailyMoneyEarned, 50000, 2),
        new Mission("revenue_black", "Earn $100,000 selling black market cars", () => Stat_BlackMarketProfit, 100000, 3),
    };

    private readonly List<Mission> defenseMissions = new List<Mission>
    {
        new Mission("defense_first", "Stop a thief", () => Stat_ThievesStopped, 1, 1),
        new Mission("defense_5", "Stop 5 thieves", () => Stat_ThievesStopped, 5, 3),
        new Mission("defense_20", "Stop 20 thieves", () => Stat_ThievesStopped, 20, 5),
    };

    /// <summary>
    /// Yes/no stats map to 1 or 0 against a target of 1; the beggar mission compares
    /// Stat_BeggarDonated with 300.
    /// </summary>
    private readonly List<Mission> miscMissions = new List<Mission>
    {
        new Mission("misc_midnight", "Midnight Entry: enter the black market at night", () => Stat_EnteredBlackMarketAtNight ? 1 : 0, 1, 1),
        new Mission("misc_blackpass", "Get the Black Pass", () => Stat_HasBlackPass ? 1 : 0, 1, 2),
        new Mission("misc_beggar", "Donate to the beggar at the car market", () => Stat_BeggarDonated, 300, 1),
        new Mission("misc_drive", "Drive a market car", () => Stat_DrivenMarketCar ? 1 : 0, 1, 1),
        new Mission("misc_bargain", "Win 3 bargains in one day", () => Stat_DailyBargains, 3, 2),
    };

    /// <summary>
    /// Skill points needed to reach each level, indexed by the new level (index 1 unlocks Bargain).
    /// </summary>
    private readonly int[] skillUpgradeCosts = new[] { 0, 2, 3, 5, 8, 12 };

    private void RefreshDealerCoreMenu()
    {
        // Counts finished, unclaimed missions across all five lists, which calls each Progress
        // delegate on every refresh.
        int claimable = AllMissions().Count(m => !claimedMissions.Contains(m.Id) && m.Progress() >= m.Target);
        // The ?. skips the label while the submenu has no parent item; a count of zero shows an
        // empty label.
        missionsMenu.ParentItem?.SetRightLabel(claimable > 0 ? $"~g~{claimable} to claim" : "");
        skillsMenu.ParentItem?.SetRightLabel($"{skillPoints} SP");
    }

    private IEnumerable<Mission> AllMissions()
    {
        // Concat is lazy, so the lists are read only when the result is enumerated, in category
        // order.
        return rideRevenueMissions.Concat(garageGrowthMissions).Concat(revenueRiseMissions).Concat(defenseMissions).Concat(miscMissions);
    }

    private void RefreshMissionsMenu()
    {
        missionsMenu.Clear();
        // Each tuple holds the title, the description, the submenu opened from that item, and its
        // missions.
        var categories = new[] {
            Tuple.Create("Ride Revenue", "Vehicle selling missions.", rideRevenueMenu, rideRevenueMissions),
            Tuple.Create("Garage Growth", "Vehicle purchasing missions.", garageGrowthMenu, garageGrowthMissions),
            Tuple.Create("Revenue Rise", "Earning revenue missions.", revenueRiseMenu, revenueRiseMissions),
            Tuple.Create("Defense", "Security missions.", defenseMenu, defenseMissions),
            Tuple.Create("Miscellaneous", "Other missions.", miscMissionsMenu, miscMissions),
        };
        foreach (var c in categories)
        {
            var item = new UIMenuItem(c.Item1, c.Item2);
            // Counts claimed missions only, e.g. 2/8 claimed, not finished ones.
            item.SetRightLabel($"{c.Item4.Count(m => claimedMissions.Contains(m.Id))}/{c.Item4.Count} claimed");
            missionsMenu.AddItem(item);
            missionsMenu.BindMenuToItem(c.Item3, item);
        }
    }

    private void RefreshRideRevenueMenu() { BuildMissionMenu(rideRevenueMenu, rideRevenueMissions); }
    private void RefreshGarageGrowthMenu() { BuildMissionMenu(garageGrowthMenu, garageGrowthMissions); }
    private void RefreshRevenueRiseMenu() { BuildMissionMenu(revenueRiseMenu, revenueRiseMissions); }
    private void RefreshDefenseMenu() { BuildMissionMenu(defenseMenu, defenseMissions); }
    private void RefreshMiscMissionsMenu() { BuildMissionMenu(miscMissionsMenu, miscMissions); }

    /// <summary>
    /// Lists the missions with their progress. Selecting a done, unclaimed mission adds its reward
    /// to the skill points once and saves; anything else is refused with a ticker.
    /// </summary>
    private void BuildMissionMenu(UIMenu menu, List<Mission> missions)
    {
        menu.Clear();
        foreach (var m in missions)
        {
            // Clamped so overshoot shows as full: 15 sales against a target of 10 gives 10/10.
            int progress = Math.Min(m.Progress(), m.Target);
            bool claimed = claimedMissions.Contains(m.Id);
            var item = new UIMenuItem(m.Title, $"Progress: {progress:N0}/{m.Target:N0}. Reward: {m.Reward} Skill Point{(m.Reward > 1 ? "s" : "")}.");
            if (claimed) item.SetRightLabel("~c~Claimed");
            else if (progress >= m.Target) item.SetRightLabel($"~g~Claim +{m.Reward} SP");
            else item.SetRightLabel($"{progress:N0}/{m.Target:N0}");
            menu.AddItem(item);
            // The handler checks again instead of trusting the label, since the label was set when
            // the menu was built and the stats or claims may have changed since then.
            item.Activated += (sender, selected) => {
                if (claimedMissions.Contains(m.Id)) { Notification.PostTicker("Mission already claimed.", true, false); return; }
                if (m.Progress() < m.Target) { Notification.PostTicker($"Mission not complete yet: {Math.Min(m.Progress(), m.Target):N0}/{m.Target:N0}.", true, false); return; }
                // The mission is marked claimed before the points are added, and both are saved
                // together, so one mission can pay only once.
                claimedMissions.Add(m.Id);
                skillPoints += m.Reward;
                SaveStats();
                Notification.PostTicker($"~g~Mission complete: {m.Title}. +{m.Reward} Skill Point{(m.Reward > 1 ? "s" : "")}.", true, false);
                menu.Visible = false; menu.Visible = true;
            };
        }
    }

    private void RefreshSkillsMenu()
    {
        // Only level 0 shows Locked; after a stats reset Bargain is 0, while Dealer and Snatcher
        // start at 1.
        skillsMenu.Clear();
        var skills = new[] {
            Tuple.Create("Dealer", "Improve your selling prices.", dealerSkillMenu, skillLevel_Dealer),
            Tuple.Create("Bargain", "Unlock and upgrade negotiation skills.", bargainSkillMenu, skillLevel_Bargain),
            Tuple.Create("Snatcher", "Reduce wanted level when stealing cars.", snatcherSkillMenu, skillLevel_Snatcher),
        };
        foreach (var s in skills)
        {
            var item = new UIMenuItem(s.Item1, s.Item2);
            item.SetRightLabel(s.Item4 > 0 ? $"Level {s.Item4}/5" : "Locked");
            skillsMenu.AddItem(item);
            skillsMenu.BindMenuToItem(s.Item3, item);
        }
        AddSkillPointsItem(skillsMenu);
    }

    private void AddSkillPointsItem(UIMenu menu)
    {
        // Disabled, so it only shows the count and cannot be selected.
        var pointsItem = new UIMenuItem("Skill Points", "Earned from sales and missions.") { Enabled = false };
        pointsItem.SetRightLabel(skillPoints.ToString());
        menu.AddItem(pointsItem);
    }

    /// <summary>
    /// The getter and setter let one builder read and write whichever level field the menu is for.
    /// </summary>
    private void RefreshDealerSkillMenu() { BuildSkillMenu(dealerSkillMenu, "Dealer", () => skillLevel_Dealer, lvl => skillLevel_Dealer = lvl); }
    private void RefreshBargainSkillMenu() { BuildSkillMenu(bargainSkillMenu, "Bargain", () => skillLevel_Bargain, lvl => skillLevel_Bargain = lvl); }
    private void RefreshSnatcherSkillMenu() { BuildSkillMenu(snatcherSkillMenu, "Snatcher", () => skillLevel_Snatcher, lvl => skillLevel_Snatcher = lvl); }

    /// <summary>
    /// Shows the skill's level and the cost of the next one. Upgrading spends skill points and
    /// saves; too few points or level 5 are refused.
    /// </summary>
    private void BuildSkillMenu(UIMenu menu, string name, Func<int> getLevel, Action<int> setLevel)
    {
        menu.Clear();
        int level = getLevel();
        var upgradeItem = new UIMenuItem(level > 0 ? "Upgrade" : "Unlock", "Spend skill points on the next level.");
        // The cost shown is for the next level: at level 2 it reads skillUpgradeCosts[3], 5 SP;
        // unlocking from 0 costs 2, and going from 0 to 5 costs 30 in all.
        upgradeItem.SetRightLabel(level >= 5 ? "MAX" : $"{skillUpgradeCosts[level + 1]} SP");
        menu.AddItem(upgradeItem);
        var levelItem = new UIMenuItem("Level", "Current level of the " + name + " skill.") { Enabled = false };
        levelItem.SetRightLabel(level > 0 ? $"{level}/5" : "Locked");
        menu.AddItem(levelItem);
        AddSkillPointsItem(menu);
        upgradeItem.Activated += (sender, selected) => {
            // Reads the level again rather than using the level captured above, which is stale
            // once an upgrade has run from this menu.
            int current = getLevel();
            if (current >= 5) { Notification.PostTicker(name + " is already at max level.", true, false); return; }
            int cost = skillUpgradeCosts[current + 1];
            // Example: at level 1 with 4 SP the cost is 3, which leaves 1 SP and level 2; with 2
            // SP the upgrade is refused and nothing changes.
            if (skillPoints < cost) { Notification.PostTicker($"Not enough Skill Points: {name} level {current + 1} needs {cost}, you have {skillPoints}.", true, false); return; }
            skillPoints -= cost;
            setLevel(current + 1);
            SaveStats();
            Notification.PostTicker($"~g~{name} upgraded to level {current + 1}.", true, false);
            menu.Visible = false; menu.Visible = true;
        };
    }

    /// <summary>
    /// theftState 0: watching; 1: in a car that is not the player's, waiting up to 10 s (theftTimer)
    /// for the wanted level it brings; 2: handled, until the player leaves that car. The wanted
    /// level is lowered once by the Snatcher level above 1.
    /// </summary>
    private void ProcessTheftDetection()
    {
        var player = Game.Player.Character;
        // Leaving any vehicle resets the state, which is the only way out of state 2, so each
        // vehicle entered is judged afresh.
        if (!player.IsInVehicle()) { theftState = 0; return; }
        if (theftState == 0)
        {
            Vehicle v = player.CurrentVehicle;
            // The car counts as the player's if its plate matches a slot on sale in any
            // dealership, ignoring case, or if it is one of the registered personal vehicles.
            string plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
            // Null slot lists and empty plates never match.
            bool listed = parkingSlots.Values.Any(l => l != null && l.Any(s => s.IsOnSale && !string.IsNullOrEmpty(s.Plate) && s.Plate.Equals(plate, StringComparison.OrdinalIgnoreCase)));
            bool own = listed || personalVehicles.Any(p => p.Entity == v);
            // A car taken while already wanted is not watched: that wanted level is not the theft's.
            theftState = own || Game.Player.Wanted.WantedLevel > 0 ? 2 : 1;
            // The deadline is set in both cases but read only in state 1.
            theftTimer = Game.GameTime + 10000;
        }
        else if (theftState == 1)
        {
            // Ten seconds of game time with no wanted level ends the watch without any change.
            int wanted = Game.Player.Wanted.WantedLevel;
            if (wanted > 0)
            {
                theftState = 2;
                // Each Snatcher level above 1 removes one star, never going below 0: level 3 turns
                // 4 stars into 2, level 5 turns 2 into 0, and level 1 changes nothing and posts no
                // ticker.
                int reduced = Math.Max(0, wanted - (skillLevel_Snatcher - 1));
                if (reduced < wanted)
                {
                    Game.Player.Wanted.SetWantedLevel(reduced, false);
                    Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                    Notification.PostTicker($"Snatcher Lv {skillLevel_Snatcher}: wanted level lowered to {reduced}.", true, false);
                }
            }
            else if (Game.GameTime > theftTimer) theftState = 2;
        }
    }
}
