/*
 * Keeps the mod's data in plain text files: counters and skills through reflection over fields,
 * plus money, dealership names, entrances, parking slots, open states and bought vehicles, each
 * handled by its own load and save pair. The file helpers swallow read and write errors, so a
 * missing or damaged file leaves the defaults and a failed save is silently lost. Slots and open
 * states keep only lines for dealerships already in the list, so LoadDealerships has to run before
 * LoadSlots and LoadStatus. On abort it saves what remains and deletes the peds, vehicles and
 * blips the script made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class Dealership_Management : Script
{
    // ---------------- Saving and loading ---------------- //
    // One record a line, fields split by '|', numbers in invariant culture. A missing file or a
    // damaged line leaves the defaults. Each Load first puts its data back to the defaults,
    // because the static fields outlive a script instance.

    public static List<string> dealerships = new List<string>();
    /// <summary>
    /// Bargain starts at 0, locked, because ResetStatsToDefaults sets only Dealer and Snatcher back
    /// to 1.
    /// </summary>
    public static int skillLevel_Bargain = 0;
    /// <summary>
    /// These are static, so their values carry over between script instances; StatFields still
    /// finds them, and reflection ignores the instance passed for a static field.
    /// </summary>
    public static int Stat_MarketVehiclesBought, Stat_DailyMarketVehiclesBought, Stat_MarketBikesBought, Stat_MarketSportsBought,
        Stat_SuperCarsBought, Stat_SUVsBought, Stat_BudgetCarsBought, Stat_BeggarDonated, Stat_BlackMarketVehiclesBought;
    public static bool Stat_EnteredBlackMarketAtNight, Stat_HasBlackPass;
    public static int Stat_DailyVehiclesSold, Stat_DailyMoneyEarned, Stat_DailyBargains, Stat_TotalMoneyEarned, Stat_ConsecutiveSales,
        Stat_HighValueSales, Stat_LastSaleHour, Stat_SalesInCurrentHour, Stat_OffRoadSold, Stat_SUVsSold, Stat_BlackMarketProfit,
        Stat_VehiclesSold, Stat_SalesSinceLastSP, Stat_NextSPTarget;
    public static bool Stat_DrivenMarketCar;

    // The instance that loaded the stats; the other scripts save them through it.
    private static Dealership_Management running;

    // Cars bought at either market, kept across restarts.
    private static List<SavedVehicle> personalVehicles = new List<SavedVehicle>();

    private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

    private void EnsureDocsFolder()
    {
        // Writes need the folder to exist; a failure here shows up only as a lost save.
        try { Directory.CreateDirectory(docBase); } catch { }
    }

    private string[] ReadSaveLines(string path)
    {
        // Missing or unreadable files give an empty array, so each loader keeps its defaults.
        try { return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; } catch { return new string[0]; }
    }

    private void WriteSaveLines(string path, IEnumerable<string> lines)
    {
        try { EnsureDocsFolder(); File.WriteAllLines(path, lines); } catch { }
    }

    private static float ParseF(string s) => float.Parse(s, inv);
    /// <summary>
    /// The round-trip format makes a saved float parse back to the same value.
    /// </summary>
    private static string F(float f) => f.ToString("R", inv);

    // Every Stat_ field, the skill levels and the skill points: all saved as key=value lines.
    private IEnumerable<FieldInfo> StatFields()
    {
        // Picks fields by type and name: any new int or bool field named Stat_ or skillLevel_ is
        // saved, loaded and reset with no other change, while a field of another type, such as
        // long, is not; renaming a field changes its save key and drops its stored value.
        return typeof(Dealership_Management).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            .Where(f => (f.FieldType == typeof(int) || f.FieldType == typeof(bool))
                && (f.Name.StartsWith("Stat_") || f.Name.StartsWith("skillLevel_") || f.Name == "skillPoints"));
    }

    private void ResetStatsToDefaults()
    {
        // The boxed default must match the field's type, hence false for bool and 0 for int; the
        // two overrides after it give Dealer and Snatcher a starting level of 1.
        foreach (var f in StatFields()) f.SetValue(this, f.FieldType == typeof(bool) ? (object)false : 0);
        skillLevel_Dealer = 1;
        skillLevel_Snatcher = 1;
        claimedMissions.Clear();
    }

    private void LoadStats()
    {
        // Set before loading, so TriggerSaveStats works even when the file is missing.
        running = this;
        ResetStatsToDefaults();
        // Keys in the file must match field names exactly, case included.
        var fields = StatFields().ToDictionary(f => f.Name);
        foreach (string line in ReadSaveLines(statsFile))
        {
            try
            {
                // A value that does not convert, such as abc for an int, throws and skips just
                // that line, keeping the default.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                // ClaimedMission may appear on many lines, one for each claim; any other unknown
                // key is ignored.
                if (key == "ClaimedMission") claimedMissions.Add(value);
                else if (fields.ContainsKey(key)) fields[key].SetValue(this, Convert.ChangeType(value, fields[key].FieldType, inv));
            }
            catch { }
        }
    }

    private void SaveStats()
    {
        // Bools are written as True or False, which Convert.ChangeType reads back on load.
        var lines = StatFields().Select(f => f.Name + "=" + Convert.ToString(f.GetValue(this), inv)).ToList();
        lines.AddRange(claimedMissions.Select(m => "ClaimedMission=" + m));
        WriteSaveLines(statsFile, lines);
    }

    public static void TriggerSaveStats()
    {
        // Before any LoadStats there is no instance, and the call does nothing.
        if (running != null) running.SaveStats();
    }

    private void ResetAllStats()
    {
        // Writes the defaults at once, so the cleared state survives a restart.
        ResetStatsToDefaults();
        SaveStats();
    }

    private void LoadMoney()
    {
        foreach (string line in ReadSaveLines(moneyFile))
        {
            // The first line that parses as a whole number wins; with none, the player's money is
            // left as it is.
            if (int.TryParse(line.Trim(), NumberStyles.Integer, inv, out int money)) { Game.Player.Money = money; break; }
        }
    }

    private void SaveMoney()
    {
        WriteSaveLines(moneyFile, new[] { Game.Player.Money.ToString(inv) });
    }

    private void LoadDealerships()
    {
        dealerships.Clear();
        foreach (string line in ReadSaveLines(dealersFile))
        {
            string name = line.Trim();
            // Blank lines are skipped; duplicate names are kept.
            if (name.Length > 0) dealerships.Add(name);
        }
    }

    private void SaveDealerships()
    {
        WriteSaveLines(dealersFile, dealerships);
    }

    // name|x|y|z
    private void LoadEntrances()
    {
        dealershipEntrances.Clear();
        foreach (string line in ReadSaveLines(entrancesFile))
        {
            try
            {
                string[] p = line.Split('|');
                // Lines with fewer than four fields are skipped, and a later line for the same
                // name replaces an earlier one.
                if (p.Length >= 4) dealershipEntrances[p[0]] = new Vector3(ParseF(p[1]), ParseF(p[2]), ParseF(p[3]));
            }
            catch { }
        }
    }

    private void SaveEntrances()
    {
        WriteSaveLines(entrancesFile, dealershipEntrances.Select(kv => string.Join("|", kv.Key, F(kv.Value.X), F(kv.Value.Y), F(kv.Value.Z))));
    }

    // dealership|slot|x|y|z|onSale|price|plate|model
    private void LoadSlots()
    {
        parkingSlots.Clear();
        // Each known dealership gets a list, even an empty one, and lines naming an unknown
        // dealership are dropped.
        foreach (string d in dealerships) parkingSlots[d] = new List<ParkingSlot>();
        foreach (string line in ReadSaveLines(slotsFile))
        {
            try
            {
                string[] p = line.Split('|');
                if (p.Length < 9 || !parkingSlots.ContainsKey(p[0])) continue;
                parkingSlots[p[0]].Add(new ParkingSlot
                {
                    Name = p[1],
                    Position = new Vector3(ParseF(p[2]), ParseF(p[3]), ParseF(p[4])),
                    IsOnSale = bool.Parse(p[5]),
                    Price = int.Parse(p[6], inv),
                    Plate = p[7],
                    ModelName = p[8]
                });
            }
            catch { }
        }
    }

    private void SaveSlots()
    {
        var lines = new List<string>();
        foreach (var kv in parkingSlots)
        {
            if (kv.Value == null) continue;
            foreach (var s in kv.Value)
                lines.Add(string.Join("|", kv.Key, s.Name, F(s.Position.X), F(s.Position.Y), F(s.Position.Z),
                    s.IsOnSale.ToString(), s.Price.ToString(inv), s.Plate ?? "", s.ModelName ?? ""));
        }
        WriteSaveLines(slotsFile, lines);
    }

    // name|open
    private void LoadStatus()
    {
        dealershipOpenStatus.Clear();
        // Each known dealership starts closed; lines for unknown names or with a bad flag change
        // nothing.
        foreach (string d in dealerships) dealershipOpenStatus[d] = false;
        foreach (string line in ReadSaveLines(statusFile))
        {
            string[] p = line.Split('|');
            if (p.Length >= 2 && dealershipOpenStatus.ContainsKey(p[0]) && bool.TryParse(p[1], out bool open)) dealershipOpenStatus[p[0]] = open;
        }
    }

    private void SaveStatus()
    {
        WriteSaveLines(statusFile, dealershipOpenStatus.Select(kv => kv.Key + "|" + kv.Value));
    }

    // ---------------- Personal vehicles ---------------- //

    public static void RegisterPersonalVehicle(Vehicle v)
    {
        // Null and already registered vehicles are ignored, so registering a car twice keeps one
        // entry.
        if (v == null || personalVehicles.Any(p => p.Entity == v)) return;
        personalVehicles.Add(new SavedVehicle { Entity = v });
    }

    // model|x|y|z|heading|plate|primary|secondary, for each bought car that still exists.
    private void UpdateAndSavePersonalVehicles()
    {
        // Deleted or despawned cars are dropped first, so they leave the save file too.
        personalVehicles.RemoveAll(p => p.Entity == null || !p.Entity.Exists());
        var lines = new List<string>();
        foreach (var p in personalVehicles)
        {
            try
            {
                p.Model = p.Entity.Model.ToString();
                p.Position = p.Entity.Position;
                p.Heading = p.Entity.Heading;
                p.Plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, p.Entity) ?? "";
                p.PrimaryColor = (int)p.Entity.Mods.PrimaryColor;
                p.SecondaryColor = (int)p.Entity.Mods.SecondaryColor;
                lines.Add(string.Join("|", p.Model, F(p.Position.X), F(p.Position.Y), F(p.Position.Z), F(p.Heading), p.Plate,
                    p.PrimaryColor.ToString(inv), p.SecondaryColor.ToString(inv)));
            }
            catch { }
        }
        WriteSaveLines(savedVehiclesFile, lines);
    }

    private void LoadPersonalVehicles()
    {
        personalVehicles.Clear();
        foreach (string line in ReadSaveLines(savedVehiclesFile))
        {
            try
            {
                string[] p = line.Split('|');
                if (p.Length < 8) continue;
                var sv = new SavedVehicle
                {
                    Model = p[0],
                    Position = new Vector3(ParseF(p[1]), ParseF(p[2]), ParseF(p[3])),
                    Heading = ParseF(p[4]),
                    Plate = p[5],
                    PrimaryColor = int.Parse(p[6], inv),
                    SecondaryColor = int.Parse(p[7], inv)
                };
                // A saved model that reads as an integer is taken as a hash; otherwise it is taken
                // as a name.
                Model m = int.TryParse(sv.Model, out int hash) ? new Model(hash) : new Model(sv.Model);
                // Waits up to 3 s of game time; its result is not checked, and if no vehicle comes
                // back the line is skipped below.
                LoadModel(m, 3000);
                var v = World.CreateVehicle(m, sv.Position, sv.Heading);
                try { m.MarkAsNoLongerNeeded(); } catch { }
                if (v == null || !v.Exists()) continue;
                Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, v, sv.Plate);
                v.Mods.PrimaryColor = (VehicleColor)sv.PrimaryColor;
                v.Mods.SecondaryColor = (VehicleColor)sv.SecondaryColor;
                v.IsPersistent = true;
                // Persistent and marked as a mission entity, so the game keeps the car until the
                // script deletes it.
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, v.Handle, true, true);
                sv.Entity = v;
                // Only cars that spawned are listed again, so a later save rewrites just those.
                personalVehicles.Add(sv);
            }
            catch { }
        }
    }

    // Requests the model and lets frames pass until it is loaded or the time is up.
    private static bool LoadModel(Model m, int timeoutMs)
    {
        // An already loaded model returns at once; otherwise Script.Yield lets frames pass, so the
        // game keeps running during the wait.
        if (!m.IsLoaded)
        {
            m.Request(timeoutMs);
            int waitUntil = Game.GameTime + timeoutMs;
            while (!m.IsLoaded && Game.GameTime < waitUntil) Script.Yield();
        }
        return m.IsLoaded;
    }

    // ---------------- Unload ---------------- //

    /// <summary>
    /// Saves what is not saved on each change, then removes the peds, vehicles and blips this
    /// script made: customers, guards, thieves, the personal vehicles it puts back at start, and
    /// its blips.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        // Vehicles are saved before they are deleted below, since the save reads each car's live
        // position, plate and colours.
        SaveMoney();
        UpdateAndSavePersonalVehicles();
        SaveStats();
        SaveServices();

        foreach (var c in customers) try { if (c.Ped != null && c.Ped.Exists()) c.Ped.Delete(); } catch { }
        foreach (var g in activeGuards) try { if (g.Ped != null && g.Ped.Exists()) g.Ped.Delete(); } catch { }
        foreach (var t in activeThieves) try { if (t.Ped != null && t.Ped.Exists()) t.Ped.Delete(); } catch { }
        customers.Clear();
        activeGuards.Clear();
        activeThieves.Clear();

        // The list is not cleared here; the next LoadPersonalVehicles clears it and spawns the
        // cars again from the file.
        foreach (var p in personalVehicles) try { if (p.Entity != null && p.Entity.Exists()) p.Entity.Delete(); } catch { }

        foreach (var b in dealershipBlips.Values) try { b.Delete(); } catch { }
        dealershipBlips.Clear();
        // Premium location blips are deleted, but their list is kept.
        foreach (var loc in premiumLocations) try { if (loc.BlipRef != null) loc.BlipRef.Delete(); } catch { }
    }
}
