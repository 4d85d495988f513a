/*
 * Runs a car market and a beggar as a ScriptHookVDotNet script: every tick it checks the in-game
 * hour and treats hours 6 through 21 as open. On each switch to open it spawns a dealer ped and
 * fills seven fixed spots with frozen, locked, collision-less vehicles. Each vehicle is priced
 * from its class plus a variation seeded by its model and plate. The player selects a car with
 * Interact near it, then pays near the dealer; the car is unlocked and handed to
 * Dealership_Management.RegisterPersonalVehicle. A beggar accepts one $300 donation per in-game
 * day while the market is open, and OnAborted deletes the peds, unsold cars and blip this script
 * still holds.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Collections.Generic;

/// <summary>
/// The game drives this class through the three handlers wired in the constructor. All market state
/// lives in these fields, so each tick acts on the spawns, selections and purchases left by earlier
/// ticks.
/// </summary>
public class Dealership_Management_2 : Script
{
    // Car Market definition (Los Santos) — centered near (-367.6153, -159.2941, 38.2314)
    private readonly Vector3 carMarketCenter = new Vector3(-367.6153f, -159.2941f, 38.2314f);
    /// <summary>
    /// Held so OnTick can notice when the blip has disappeared and recreate it; OnAborted deletes
    /// it.
    /// </summary>
    private Blip carMarketBlip = null;
    // Lists for spots and tracking
    private List<MarketSpot> marketSpots = new List<MarketSpot>();
    // Dealer ped for the market
    private Ped marketDealer = null;
    /// <summary>
    /// Dealer spawn point; its Z is swapped for ground height at spawn. The startup cleanup (8 m)
    /// and the closed-area notice (5 m) measure from here, while the 3.5 m payment range uses the
    /// live ped's position.
    /// </summary>
    private readonly Vector3 marketDealerPos = new Vector3(-365.9596f, -150.8334f, 38.226f);
    private readonly float marketDealerHeading = 69.9452f;
    private readonly string marketDealerModel = "a_m_m_hasjew_01";
    private readonly string marketDealerAnimDict = "anim@heists@heist_corona@single_team";
    private readonly string marketDealerAnimName = "single_team_loop_boss";
    /// <summary>
    /// Set once the dealer's greeting has been shown for the current approach; cleared when the
    /// player is beyond 3.5 m of the dealer.
    /// </summary>
    private bool marketDealerNotified = false;
    // Beggar ped
    private Ped beggarPed = null;
    /// <summary>
    /// Beggar spawn point; at startup any ped of beggarModel within 4 m of it is deleted.
    /// </summary>
    private readonly Vector3 beggarPos = new Vector3(-360.5025f, -143.9322f, 38.2317f);
    private readonly float beggarHeading = 112.6615f;
    private readonly string beggarModel = "a_m_m_hillbilly_01";
    private readonly string beggarAnimDict = "amb@world_human_bum_standing@drunk@idle_a";
    private readonly string beggarAnimName = "idle_a";
    /// <summary>
    /// Set when the donation request has been shown for the current approach. Leaving range resets
    /// it only while no donation has been made today, so the request is not repeated after
    /// donating.
    /// </summary>
    private bool beggarNotified = false;
    /// <summary>
    /// True after a donation; OnTick clears it when the in-game day of month changes.
    /// </summary>
    private bool beggarDonated = false;
    /// <summary>
    /// Last day of month seen; -1 means not yet read, and OnTick then adopts the current day
    /// without resetting anything.
    /// </summary>
    private int lastDonationDay = -1;
    /// <summary>
    /// Checked against the player's money, deducted on donation and added to the shared donation
    /// statistic.
    /// </summary>
    private readonly int beggarDonateAmount = 300;
    // Beggar lines
    private readonly string[] beggarLines = new string[] {
        "Beggar: Please, can you spare some money?",
        "Beggar: I'm short on cash, anything helps.",
        "Beggar: Sir, I'm asking just this once — $300 please.",
        "Beggar: Just a little help, I have not eaten today.",
        "Beggar: I am hungry and cold, anything helps.",
        "Beggar: Please, even a small donation can help me survive."
    };
    // Thank lines (shown after the donation animation)
    private readonly string[] beggarThanks = new string[] {
        "Beggar: Bless you, thank you kindly!",
        "Beggar: Thank you! That helps a lot.",
        "Beggar: You're very generous. Many thanks."
    };
    // Pool of common/realistic vehicles
    private readonly List<string> marketModelPool = new List<string> {
        "adder","zentorno","t20","turismo","osiris","entityxf","infernus","banshee","cheetah","comet2","elegy2","sultanrs","sultan","massacro","feltzer2","rapidgt","nero","carbonizzare","surano","dominator","dukes","gauntlet","mesa","baller","baller2","mesa2","sadler","bati","bati2","pcj600","ruffian","akuma","bagger","nemesis","feltzer3","felon","schwarzer","alpha","vacca","jb700"
    };
    // Rare pool occasionally used to give a chance of "good" vehicles
    private readonly List<string> rareModelPool = new List<string> {
        "zentorno","turismor","ztype","bati2","buffalo"
    };
    // Currently selected market spot by the player (bought using dealer payment)
    private MarketSpot selectedMarketSpot = null;
    /// <summary>
    /// One generator shared by model choice, plate digits and the empty-seed fallback in
    /// GetDeterministicVariation.
    /// </summary>
    private Random rng = new Random();
    /// <summary>
    /// Starts false, so the first tick during opening hours counts as an opening and spawns the
    /// dealer and cars. If the script starts at night, nothing spawns until the clock reaches 6.
    /// </summary>
    private bool isMarketOpen = false;
    /// <summary>
    /// Cleared when the player leaves every closed-market radius, so the notice shows once per
    /// approach.
    /// </summary>
    private bool closedProximityNotified = false; // avoid spamming closed-market notifications
    /// <summary>
    /// Looped animation the beggar is held in while the market is closed; OnTick switches between
    /// this and the standing idle.
    /// </summary>
    private readonly string beggarSleepAnimDict = "timetable@tracy@sleep@";
    private readonly string beggarSleepAnimName = "base";

    /// <summary>
    /// Registers the handlers, builds the spots and blip, and deletes leftover peds of the same
    /// models near the dealer (8 m) and beggar (4 m) so no duplicates stand there. Only the beggar
    /// is spawned now; the dealer and cars wait for the first open transition in OnTick.
    /// </summary>
    public Dealership_Management_2()
    {
        Tick += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;

        InitializeCarMarket();
        // Ensure any leftover dealer ped nearby is removed before spawning a fresh one
        CleanupExistingDealerPedsNearPosition(marketDealerPos, marketDealerModel, 8.0f);
        CleanupExistingPedsNearPosition(beggarPos, beggarModel, 4.0f);
        SpawnBeggar();
        // Gives OnTick's day-change check a baseline; if the native call throws, -1 makes OnTick
        // adopt the first day it reads.
        try { lastDonationDay = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH); } catch { lastDonationDay = -1; }
    }

    // Identify common/legacy blip names that should be removed before creating our market blip
    private bool IsLegacyCarBlipName(string name)
    {
        // Matching runs on the trimmed, upper-cased name, so " car market (closed)" matches. The
        // last rule accepts any name containing both CAR and BLIP anywhere, e.g. "SCARY BLIP".
        // This script's own names "Car Market" and "Car Market (Closed)" match too, so such a blip
        // is removed before a new one is made.
        if (string.IsNullOrEmpty(name)) return false;
        string n = name.Trim().ToUpperInvariant();
        if (n == "CAR BLIP" || n == "CARBLIP" || n == "CAR_BLIP") return true;
        if (n.Contains("CAR MARKET")) return true;
        if (n.Contains("CAR") && n.Contains("BLIP")) return true;
        return false;
    }

    // Remove legacy car blips that might exist from original scripts or other mods
    private void RemoveLegacyCarBlips()
    {
        try
        {
            // Each blip is handled in its own try, and its name is read in another, so one blip
            // that throws does not stop the scan.
            foreach (var b in World.GetAllBlips())
            {
                try
                {
                    if (b == null || !b.Exists()) continue;
                    string nm = "";
                    try { nm = b.Name ?? ""; } catch { nm = ""; }
                    if (IsLegacyCarBlipName(nm)) { try { b.Delete(); } catch { } }
                }
                catch { }
            }
        }
        catch { }
    }
    /// <summary>
    /// Clears the list first, so a second call does not duplicate spots. It then rebuilds the seven
    /// fixed spots, removes blips with clashing names and creates the market blip.
    /// </summary>
    private void InitializeCarMarket()
    {
        // Define the spots with position + orientation (pitch, roll, yaw)
        marketSpots.Clear();
        marketSpots.Add(new MarketSpot(new Vector3(-377.1346f, -146.4687f, 38.0144f), -0.0042f, 0f, -55.9927f));
        marketSpots.Add(new MarketSpot(new Vector3(-378.7611f, -143.4988f, 38.0135f), -0.0035f, 0.0043f, -60.5831f));
        marketSpots.Add(new MarketSpot(new Vector3(-380.4612f, -140.3840f, 38.0136f), -0.0019f, 0.0035f, -60.3231f));
        marketSpots.Add(new MarketSpot(new Vector3(-382.4465f, -137.5320f, 38.0141f), 0.0036f, 0.0040f, -61.5356f));
        marketSpots.Add(new MarketSpot(new Vector3(-384.2425f, -134.2014f, 38.0157f), 0.0078f, 0.0002f, -57.3778f));
        marketSpots.Add(new MarketSpot(new Vector3(-385.8394f, -131.2943f, 38.0143f), 0.0147f, -0.0417f, -59.6296f));
        marketSpots.Add(new MarketSpot(new Vector3(-387.4084f, -128.1085f, 38.0101f), 0.0052f, -0.0287f, -61.5351f));

        // Ensure legacy blips from old car spawns or other scripts don't clash with our market blip
        RemoveLegacyCarBlips();

        // Place the Car Market blip ~ in the middle of spots so they fall inside the blip radius
        try
        {
            carMarketBlip = World.CreateBlip(carMarketCenter);
            // Use car-related sprite if available (try several known names)
            var sprite = GTA.BlipSprite.DollarSign;
            // The sprite is looked up by name at run time. If neither Garage nor Car is a
            // BlipSprite member, Parse throws and DollarSign stays.
            try { sprite = (GTA.BlipSprite)Enum.Parse(typeof(GTA.BlipSprite), "Garage"); }
            catch
            {
                try { sprite = (GTA.BlipSprite)Enum.Parse(typeof(GTA.BlipSprite), "Car"); }
                catch { /* keep default fallback */ }
            }
            carMarketBlip.Sprite = sprite;
            carMarketBlip.Name = "Car Market";
            // Not short-range, so the blip shows on the map at any distance.
            carMarketBlip.IsShortRange = false;
        }
        catch { }
    }

    /// <summary>
    /// Deletes every non-player ped within radius of pos whose model matches modelName. Each ped is
    /// checked in its own try, so one failure does not end the sweep.
    /// </summary>
    private void CleanupExistingPedsNearPosition(Vector3 pos, string modelName, float radius)
    {
        try
        {
            foreach (var p in World.GetAllPeds())
            {
                try
                {
                    if (p == null || !p.Exists() || p.IsPlayer) continue;
                    string m = p.Model.ToString();
                    if (string.IsNullOrEmpty(m)) continue;
                    // A ped is skipped only when both the name and the hash differ; the hash test
                    // catches peds whose Model string is not the plain model name.
                    if (!m.Equals(modelName, StringComparison.OrdinalIgnoreCase) && p.Model.Hash != new Model(modelName).Hash) continue;
                    if (p.Position.DistanceTo(pos) <= radius)
                    {
                        try { p.Delete(); } catch { }
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Passes straight through to the general cleanup with no dealer-specific filtering.
    /// </summary>
    private void CleanupExistingDealerPedsNearPosition(Vector3 pos, string modelName, float radius)
    {
        CleanupExistingPedsNearPosition(pos, modelName, radius);
    }

    /// <summary>
    /// Returns at once if a live dealer is held, so repeated openings never stack dealers. The ped
    /// is frozen, invincible, persistent and ignores events. Its animation uses duration -1 and
    /// flag 1, so it loops until replaced.
    /// </summary>
    private void SpawnMarketDealer()
    {
        try
        {
            if (marketDealer != null && marketDealer.Exists()) return;
            Vector3 groundPos = GetGroundPosition(marketDealerPos);
            Model m = new Model(marketDealerModel);
            if (!m.IsLoaded)
            {
                m.Request(1500);
                // Waits up to 4000 ms of game time, yielding each frame so the game keeps running;
                // if the model is still missing, no dealer is created.
                int timeout = Game.GameTime + 4000;
                while (!m.IsLoaded && Game.GameTime < timeout) Yield();
            }
            if (m.IsLoaded)
            {
                Ped ped = World.CreatePed(m, groundPos, 0.0f);
                if (ped != null && ped.Exists())
                {
                    marketDealer = ped;
                    // Heading is set after creation because the ped is created facing 0.
                    marketDealer.Heading = marketDealerHeading;
                    marketDealer.BlockPermanentEvents = true;
                    marketDealer.IsPersistent = true;
                    marketDealer.CanRagdoll = false;
                    marketDealer.IsInvincible = true;
                    try { Function.Call(Hash.FREEZE_ENTITY_POSITION, marketDealer.Handle, true); } catch { }
                    try
                    {
                        Function.Call(Hash.REQUEST_ANIM_DICT, marketDealerAnimDict);
                        int animTimeout = Game.GameTime + 3000;
                        while (!(Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, marketDealerAnimDict)) && Game.GameTime < animTimeout) Yield();
                        // Played even if the 3 s dictionary wait ran out; the stand-still task
                        // with -1 keeps the dealer in place indefinitely.
                        Function.Call(Hash.TASK_PLAY_ANIM, marketDealer.Handle, marketDealerAnimDict, marketDealerAnimName, 8.0f, -8.0f, -1, 1, 0, false, false, false);
                        Function.Call(Hash.TASK_STAND_STILL, marketDealer.Handle, -1);
                    }
                    catch { }
                }
            }
            // Releases the model request once the ped exists; the ped stays because it is
            // persistent.
            try { m.MarkAsNoLongerNeeded(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Same flow as the dealer spawn, but the beggar is neither frozen nor invincible. OnTick calls
    /// this whenever no live beggar is held, so a failed spawn is retried on later ticks.
    /// </summary>
    private void SpawnBeggar()
    {
        try
        {
            if (beggarPed != null && beggarPed.Exists()) return;
            Vector3 groundPos = GetGroundPosition(beggarPos);
            Model m = new Model(beggarModel);
            if (!m.IsLoaded)
            {
                m.Request(1500);
                int timeout = Game.GameTime + 4000;
                while (!m.IsLoaded && Game.GameTime < timeout) Yield();
            }
            if (m.IsLoaded)
            {
                Ped ped = World.CreatePed(m, groundPos, 0.0f);
                if (ped != null && ped.Exists())
                {
                    beggarPed = ped;
                    beggarPed.Heading = beggarHeading;
                    beggarPed.BlockPermanentEvents = true;
                    beggarPed.IsPersistent = true;
                    beggarPed.CanRagdoll = false;
                    try
                    {
                        Function.Call(Hash.REQUEST_ANIM_DICT, beggarAnimDict);
                        int animTimeout = Game.GameTime + 3000;
                        while (!(Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, beggarAnimDict)) && Game.GameTime < animTimeout) Yield();
                        Function.Call(Hash.TASK_PLAY_ANIM, beggarPed.Handle, beggarAnimDict, beggarAnimName, 8.0f, -8.0f, -1, 1, 0, false, false, false);
                        Function.Call(Hash.TASK_STAND_STILL, beggarPed.Handle, -1);
                    }
                    catch { }
                }
            }
            try { m.MarkAsNoLongerNeeded(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Called on each opening transition. The first pass deletes unsold cars and resets every spot;
    /// the second fills each spot. Sold cars had their reference cleared at purchase, so they are
    /// never reached here.
    /// </summary>
    private void SpawnMarketVehicles()
    {
        foreach (var spot in marketSpots)
        {
            // For spots that are unsold, re-seed them fresh (delete old unless it was sold)
            try
            {
                if (spot.SpawnedVehicle != null && spot.SpawnedVehicle.Exists())
                {
                    if (!spot.IsSold)
                    {
                        // Collision and freeze are undone before deletion, reversing the showroom
                        // settings applied at spawn.
                        try { Function.Call(Hash.SET_ENTITY_COLLISION, spot.SpawnedVehicle.Handle, true, true); } catch { }
                        try { Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.SpawnedVehicle.Handle, false); } catch { }
                        spot.SpawnedVehicle.Delete();
                    }
                    else
                    {
                        // spot was sold — leave it alone and forget the reference
                        spot.SpawnedVehicle = null;
                    }
                }
            }
            catch { }
            // The reset runs for every spot, even when the delete above threw, so the fill pass
            // starts from cleared state.
            spot.SpawnedVehicle = null;
            spot.IsSold = false;
            spot.IsSelected = false;
            spot.Price = 0;
            spot.PlayerNotified = false;
            spot.PaymentPromptShown = false;
        }
        // A selection made before the reseed is gone with its car.
        selectedMarketSpot = null;

        // Fill each spot with a random vehicle until every spot has one.
        // We do this per-spot: attempt creation (prefer rare chance), and retry models when a creation fails.
        foreach (var spot in marketSpots)
        {
            bool created = false;
            int attempt = 0;
            // Each failed load or failed create uses up one of the ten attempts. The finally below
            // still releases that model.
            while (!created && attempt < 10) // avoid infinite loops
            {
                attempt++;
                // Decide whether to try a rare vehicle for this spot (6% chance)
                string modelName;
                // Example: NextDouble 0.04 is below 0.06 and picks one of the five rare models;
                // 0.5 picks from the common pool. Some names appear in both pools, so they can
                // come from either branch.
                if (rng.NextDouble() < 0.06 && rareModelPool.Count > 0)
                {
                    modelName = rareModelPool[rng.Next(rareModelPool.Count)];
                }
                else
                {
                    modelName = marketModelPool[rng.Next(marketModelPool.Count)];
                }

                Model m = new Model(modelName);
                try
                {
                    if (!m.IsLoaded)
                    {
                        m.Request(2000);
                        int timeout = Game.GameTime + 4000;
                        while (!m.IsLoaded && Game.GameTime < timeout) Yield();
                    }
                    // The continue still runs the finally below, so the model that failed to load
                    // is released before the next attempt.
                    if (!m.IsLoaded) { /* model failed to load; try another model */ continue; }

                    // The spot's Z is replaced with the ground height at its X/Y.
                    var groundPos = GetGroundPosition(spot.Position);
                    var yaw = spot.Yaw; // use defined spot orientation

                    Vehicle veh = null;
                    try
                    {
                        // Created with the spot's yaw; if that throws, one more try uses heading
                        // 0, and the heading is set to yaw again below.
                        veh = World.CreateVehicle(m, groundPos, yaw);
                    }
                    catch
                    {
                        // retry with zero yaw if it throws
                        try { veh = World.CreateVehicle(m, groundPos, 0.0f); } catch { veh = null; }
                    }

                    if (veh != null && veh.Exists())
                    {
                        try
                        {
                            // Re-grounds the car and settles it with
                            // SET_VEHICLE_ON_GROUND_PROPERLY; a failure here leaves it where it
                            // was created.
                            veh.Position = GetGroundPosition(veh.Position);
                            veh.Heading = yaw;
                            Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh.Handle);
                        }
                        catch { }
                        veh.IsPersistent = true;
                        veh.IsInvincible = true;

                        // Showroom-like: freeze in place and disable collision
                        try { Function.Call(Hash.FREEZE_ENTITY_POSITION, veh.Handle, true); } catch { }
                        // With collision off, the player passes through the car and cannot shift
                        // it. OnTick re-freezes and re-locks it each tick while the player is
                        // near.
                        try { Function.Call(Hash.SET_ENTITY_COLLISION, veh.Handle, false, false); } catch { }
                        // Lock entry until purchase is completed
                        try { veh.LockStatus = VehicleLockStatus.Locked; } catch { }

                        // Assign a random market plate
                        int designatedPrice;
                        try
                        {
                            // The plate is set before pricing because GetSuggestedPriceForVehicle
                            // reads it into its seed. Next(1000, 9999) excludes 9999, so plates
                            // run from MRKT1000 to MRKT9998.
                            string plate = $"MRKT{rng.Next(1000, 9999)}";
                            Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, plate);
                        }
                        catch { }

                        // Compute designated random price for this spot and ensure it's at least $100
                        designatedPrice = GetSuggestedPriceForVehicle(veh);
                        // A failed class read gives -1 and takes the general branch. Example: a
                        // motorcycle priced at 10,200 stays 10,200, and one below 8,000 would be
                        // raised to 8,000; other classes are floored at 100.
                        int vclass = 0;
                        try { vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh); } catch { vclass = -1; }
                        int finalPrice;
                        if (vclass == 8) // motorcycle
                        {
                            finalPrice = Math.Max(designatedPrice, 8000);
                        }
                        else
                        {
                            finalPrice = Math.Max(100, designatedPrice);
                        }
                        // Spot state is written only on success, so a failed attempt leaves the
                        // values reset in the first pass.
                        spot.SpawnedVehicle = veh;
                        spot.Price = finalPrice;
                        spot.IsSold = false;
                        spot.IsSelected = false;
                        spot.PlayerNotified = false;
                        spot.PaymentPromptShown = false;
                        created = true; // success for this spot
                    }
                }
                catch { }

                // ensure dispose
                finally
                {
                    try { m.MarkAsNoLongerNeeded(); } catch { }
                }
            }

            // If we failed repeatedly, leave spot empty but clear state (should be rare)
            if (!created)
            {
                // After ten failures the spot stays empty and is flagged sold. OnTick skips it
                // because SpawnedVehicle is null, and the next closing or opening clears the flag.
                spot.SpawnedVehicle = null;
                spot.Price = 0;
                spot.IsSold = true; // prevents interactions when spawn failed
            }
        }

        // Announce the refresh so nearby players get a notification
        GTA.UI.Notification.PostTicker("Car Market: New vehicles available.", true, false);
    }

    /// <summary>
    /// Each tick runs in order: blip upkeep, open/close transitions, the closed-area notice, dealer
    /// proximity, beggar upkeep and donation. Then, only while open, come the spot prompts and the
    /// Interact handler for selecting and paying. Everything sits in one try, so an exception ends
    /// that tick's work silently and the next tick starts from the top.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            var player = Game.Player.Character;
            Vector3 playerPos = player.Position;

            // Ensure car market blip exists (recreate if removed)
            try
            {
                // Rebuilt the same way as in InitializeCarMarket; the name-based cleanup runs
                // first so no blip with a matching name lingers beside the new one.
                if (carMarketBlip == null || !carMarketBlip.Exists())
                {
                    // remove any other car blips first to avoid duplicates
                    RemoveLegacyCarBlips();
                    carMarketBlip = World.CreateBlip(carMarketCenter);
                    var sprite = GTA.BlipSprite.DollarSign;
                    try { sprite = (GTA.BlipSprite)Enum.Parse(typeof(GTA.BlipSprite), "Garage"); }
                    catch { try { sprite = (GTA.BlipSprite)Enum.Parse(typeof(GTA.BlipSprite), "Car"); } catch { } }
                    carMarketBlip.Sprite = sprite;
                    carMarketBlip.Name = "Car Market";
                    carMarketBlip.IsShortRange = false;
                }
            }
            catch { }

            // Check current in-game time (hours). Market is open from 06:00 (6) to 21:59 (21).
            int hour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
            // Example: hour 21 is open, hour 22 is closed, hour 5 is closed; the market reopens
            // when the clock reports 6.
            bool currentlyOpen = (hour >= 6 && hour < 22);

            // Handle open / close transitions
            if (currentlyOpen != isMarketOpen)
            {
                // These branches run only when the state flips, so the dealer and cars spawn once
                // per opening rather than every tick.
                isMarketOpen = currentlyOpen;
                if (isMarketOpen)
                {
                    // opening for the day: create dealer and regenerate market vehicles
                    SpawnMarketDealer();
                    SpawnMarketVehicles();
                    if (carMarketBlip != null && carMarketBlip.Exists()) carMarketBlip.Name = "Car Market";
                }
                else
                {
                    // closing for the day: remove dealer and market vehicles (to be regenerated next open)
                    if (marketDealer != null && marketDealer.Exists())
                    {
                        marketDealer.Delete();
                        marketDealer = null;
                    }
                    // Unsold cars are deleted here; a bought car's reference was already cleared,
                    // so it is not touched. IsSold is cleared on every spot, including spots
                    // flagged after a failed spawn.
                    foreach (var spot in marketSpots)
                    {
                        if (spot.SpawnedVehicle != null && spot.SpawnedVehicle.Exists())
                        {
                            // Only delete if NOT already sold to a player
                            if (!spot.IsSold)
                            {
                                spot.SpawnedVehicle.Delete();
                            }
                        }
                        // Always forget the spawn-time vehicle reference at close
                        spot.SpawnedVehicle = null;
                        spot.IsSold = false;
                    }
                    if (carMarketBlip != null && carMarketBlip.Exists()) carMarketBlip.Name = "Car Market (Closed)";
                }
            }

            // keep the blip updated if it exists
            if (carMarketBlip != null && carMarketBlip.Exists())
            {
                // Renamed only when the name differs; this also covers a blip recreated above
                // while the market is closed.
                string name = isMarketOpen ? "Car Market" : "Car Market (Closed)";
                if (carMarketBlip.Name != name) carMarketBlip.Name = name;
            }

            // Tell players if they approach closed market area
            if (!isMarketOpen)
            {
                // "Near" means within 10 m of the centre, 5 m of the dealer spawn point or 5 m of
                // any spot. The notice shows once until the player is outside all of these.
                bool nearArea = false;
                if (playerPos.DistanceTo(carMarketCenter) < 10.0f) nearArea = true;
                if (!nearArea && playerPos.DistanceTo(marketDealerPos) < 5.0f) nearArea = true;
                if (!nearArea)
                {
                    foreach (var spot in marketSpots)
                    {
                        if (playerPos.DistanceTo(spot.Position) < 5.0f) { nearArea = true; break; }
                    }
                }
                if (nearArea)
                {
                    if (!closedProximityNotified)
                    {
                        GTA.UI.Notification.PostTicker("The Car Market is currently closed. It will reopen at 6:00 AM.", true, false);
                        closedProximityNotified = true;
                    }
                }
                else
                {
                    closedProximityNotified = false;
                }
            }

            // If market is open, manage dealer proximity
            if (isMarketOpen && marketDealer != null && marketDealer.Exists())
            {
                // 3.5 m is the same range the Interact handler uses for payment.
                float d = marketDealer.Position.DistanceTo(playerPos);
                if (d <= 3.5f)
                {
                    if (!marketDealerNotified)
                    {
                        marketDealerNotified = true;
                        GTA.UI.Notification.PostTicker("Dealer: Go and Select Vehicle to buy", true, false);
                    }
                    // If player has selected a market spot, prompt to pay for it when near
                    if (selectedMarketSpot != null && !selectedMarketSpot.IsSold && !selectedMarketSpot.PaymentPromptShown)
                    {
                        // Shown once per approach for the selected spot; leaving range clears the
                        // flag on every spot.
                        selectedMarketSpot.PaymentPromptShown = true;
                        // Use dynamic prompt formatting
                        GTA.UI.Notification.PostTicker(Dealership_Management.GetPrompt("Interact") + " to pay for Selected Vehicle.", true, false);
                    }
                }
                else
                {
                    // Leaving range re-arms the greeting for the next approach.
                    marketDealerNotified = false;
                    // reset payment prompt flag for all spots so it can show again next approach
                    foreach (var s2 in marketSpots) s2.PaymentPromptShown = false;
                }
            }

            // Beggar ped management: donations only while market is open; one donation per in-game day
            if (beggarPed == null || !beggarPed.Exists())
            {
                // A missing or removed beggar is respawned here; the spawn may yield while the
                // model loads.
                SpawnBeggar();
            }
            else
            {
                // Keep beggar in appropriate idle animation depending on market state
                string desiredAnimDict = isMarketOpen ? beggarAnimDict : beggarSleepAnimDict;
                string desiredAnimName = isMarketOpen ? beggarAnimName : beggarSleepAnimName;
                try
                {
                    // When the wanted animation is not playing, the dictionary is requested and
                    // the animation started only once it reports loaded. On a cold dictionary it
                    // therefore starts some ticks later without blocking this tick.
                    bool isPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, beggarPed.Handle, desiredAnimDict, desiredAnimName, 3);
                    if (!isPlaying)
                    {
                        Function.Call(Hash.REQUEST_ANIM_DICT, desiredAnimDict);
                        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, desiredAnimDict))
                        {
                            Function.Call(Hash.TASK_PLAY_ANIM, beggarPed.Handle, desiredAnimDict, desiredAnimName, 8.0f, -8.0f, -1, 1, 0, false, false, false);
                            Function.Call(Hash.TASK_STAND_STILL, beggarPed.Handle, -1);
                        }
                    }
                }
                catch { }

                // Detect in-game day change to reset donation state
                try
                {
                    // Any change in day of month counts as a new day, e.g. 14 to 15 or 31 to 1,
                    // and allows a fresh donation.
                    int currentDay = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_DAY_OF_MONTH);
                    if (lastDonationDay < 0) lastDonationDay = currentDay;
                    if (currentDay != lastDonationDay)
                    {
                        lastDonationDay = currentDay;
                        if (beggarDonated)
                        {
                            // New day, allow donations again
                            beggarDonated = false;
                        }
                    }
                }
                catch { }

                float db = beggarPed.Position.DistanceTo(playerPos);
                // The beggar reacts only while the market is open. Within 6 m the look and turn
                // tasks are re-issued every tick; within 3.5 m donations are handled.
                if (isMarketOpen && db <= 6.0f)
                {
                    // Beggar should look at and face the player while in range
                    try
                    {
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, beggarPed.Handle, player.Handle, 2000, 2048, 3);
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, beggarPed.Handle, player.Handle, 1000);
                    }
                    catch { }

                    if (db <= 3.5f)
                    {
                        // First-time notify with randomized donation line
                        if (!beggarNotified && !beggarDonated)
                        {
                            beggarNotified = true;
                            string donateLine = beggarLines[rng.Next(beggarLines.Length)];
                            GTA.UI.Notification.PostTicker(donateLine, true, false);
                            // Shown once per approach; the N0 format prints the amount with group
                            // separators, e.g. 1,000.
                            GTA.UI.Notification.PostTicker($"{Dealership_Management.GetPrompt("Interact")} to donate ${beggarDonateAmount:N0}.", true, false);
                        }

                        // Handle Interact to donate (if not already donated prior)
                        if (Game.IsControlJustPressed(GTA.Control.Context))
                        {
                            // The press is read here through the Context control. The later
                            // Interact branch only suppresses the native action within 3.5 m of
                            // the beggar and does no donating itself.
                            if (beggarDonated)
                            {
                                GTA.UI.Notification.PostTicker("Beggar: I've already received your kindness, thank you.", true, false);
                            }
                            else
                            {
                                int currentMoney = 0;
                                try { currentMoney = Game.Player.Money; } catch { currentMoney = 0; }
                                // The exact amount is enough: $300 in hand with a $300 donation
                                // leaves 0. If reading money throws, 0 is used and the donation is
                                // refused.
                                if (currentMoney >= beggarDonateAmount)
                                {
                                    // Deduct donation and play gratitude
                                    try { Game.Player.Money -= beggarDonateAmount; } catch { }
                                    Dealership_Management.Stat_BeggarDonated += beggarDonateAmount;
                                    beggarDonated = true;
                                    // Play a short gratitude animation
                                    try
                                    {
                                        Function.Call(Hash.REQUEST_ANIM_DICT, beggarAnimDict);
                                        int animTimeout = Game.GameTime + 2000;
                                        while (!(Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, beggarAnimDict)) && Game.GameTime < animTimeout) Yield();
                                        // Replays the idle for 1200 ms instead of looping, waiting
                                        // up to 2 s for the dictionary inside this tick. Once it
                                        // ends, the animation check above restarts the looped idle
                                        // on a later tick.
                                        Function.Call(Hash.TASK_PLAY_ANIM, beggarPed.Handle, beggarAnimDict, beggarAnimName, 8.0f, -8.0f, 1200, 1, 0, false, false, false);
                                    }
                                    catch { }
                                    try { string thanks = beggarThanks[rng.Next(beggarThanks.Length)]; GTA.UI.Notification.PostTicker(thanks, true, false); } catch { }
                                }
                                else
                                {
                                    GTA.UI.Notification.PostTicker("You don't have enough money to donate.", true, false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // allow re-notification when stepping back into range only if not donated today
                        if (!beggarDonated) beggarNotified = false;
                    }
                }
                else
                {
                    // Out of range or market closed: the request is re-armed unless a donation was
                    // made today.
                    if (!beggarDonated) beggarNotified = false;
                }
            }

            // Monitor each spot for proximity and show a select prompt (only when market open)
            if (!isMarketOpen) return;
            // Only a live, unsold spot within 3.5 m gets the price prompt, once per approach; a
            // spot without a live vehicle has its flag cleared.
            foreach (var spot in marketSpots)
            {
                if (spot.SpawnedVehicle == null || !spot.SpawnedVehicle.Exists())
                {
                    spot.PlayerNotified = false;
                    continue;
                }

                Vehicle veh = spot.SpawnedVehicle;
                float dist = veh.Position.DistanceTo(playerPos);

                if (!spot.IsSold)
                {
                    if (dist <= 3.5f)
                    {
                        if (!spot.PlayerNotified)
                        {
                            spot.PlayerNotified = true;
                            // Example text: "$108,000 — <Interact prompt> to select this
                            // vehicle.", with the prompt wording supplied by
                            // Dealership_Management.GetPrompt.
                            GTA.UI.Notification.PostTicker($"${spot.Price:N0} — {Dealership_Management.GetPrompt("Interact")} to select this vehicle.", true, false);
                        }

                        // While player is near an available market spot, keep it invincible, locked and frozen
                        try
                        {
                            // Re-applied on every tick the player is within range of an unsold
                            // car.
                            veh.IsInvincible = true;
                            try { veh.LockStatus = VehicleLockStatus.Locked; } catch { }
                            try { Function.Call(Hash.FREEZE_ENTITY_POSITION, veh.Handle, true); } catch { }
                        }
                        catch { }
                    }
                    else
                    {
                        spot.PlayerNotified = false;
                    }
                }
                else
                {
                    // sold — reset notification once out of range
                    if (dist > 3.5f) spot.PlayerNotified = false;
                }
            }

            // Handle select via Interact key while near a market vehicle
            if (Dealership_Management.IsInputJustPressed("Interact"))
            {
                // First, handle donate only if near beggar (priority)
                bool consumed = false;
                // float.MaxValue when no live beggar is held, which keeps the range check false.
                float db = (beggarPed != null && beggarPed.Exists()) ? beggarPed.Position.DistanceTo(playerPos) : float.MaxValue;
                // The beggar takes priority: within 3.5 m of him the press is consumed, so
                // selection and payment are skipped that tick even if a car or the dealer is also
                // in range.
                if (db <= 3.5f)
                {
                    Dealership_Management.SuppressNativeActionFor("Interact");
                    consumed = true;
                    // beggar donate/thank logic handled in Tick (so we can do animations and conditions)
                }

                if (!consumed)
                {
                    // find the first nearby market vehicle and select it
                    foreach (var candidate in marketSpots)
                    {
                        // The scan follows marketSpots order, so with two cars within 3.5 m the
                        // earlier-listed spot is selected.
                        if (candidate.SpawnedVehicle == null || !candidate.SpawnedVehicle.Exists() || candidate.IsSold) continue;
                        float dist2 = candidate.SpawnedVehicle.Position.DistanceTo(playerPos);
                        if (dist2 <= 3.5f)
                        {
                            // deselect any previously selected
                            foreach (var other in marketSpots)
                            {
                                // Clears every spot's selection and payment flag, so only one spot
                                // is selected at a time and the dealer prompt shows again for the
                                // new choice.
                                other.IsSelected = false;
                                other.PaymentPromptShown = false;
                            }

                            candidate.IsSelected = true;
                            selectedMarketSpot = candidate;
                            GTA.UI.Notification.PostTicker("Selected vehicle. Go to Dealer for Payment.", true, false);
                            Dealership_Management.SuppressNativeActionFor("Interact");
                            consumed = true;
                            break;
                        }
                    }
                }

                // If not near a vehicle candidate, check dealer payment
                if (!consumed)
                {
                    if (marketDealer != null && marketDealer.Exists())
                    {
                        float dDealer = marketDealer.Position.DistanceTo(playerPos);
                        if (dDealer <= 3.5f)
                        {
                            // Payment needs a live selection, the dealer within 3.5 m and money at
                            // least the price. Example: a price of 108,000 with 108,000 in cash
                            // succeeds and leaves 0.
                            if (selectedMarketSpot != null && !selectedMarketSpot.IsSold)
                            {
                                Dealership_Management.SuppressNativeActionFor("Interact");
                                if (Game.Player.Money >= selectedMarketSpot.Price)
                                {
                                    try { Game.Player.Money -= selectedMarketSpot.Price; } catch { }
                                    Dealership_Management.Stat_MarketVehiclesBought++;
                                    Dealership_Management.Stat_DailyMarketVehiclesBought++;
                                    if (selectedMarketSpot.SpawnedVehicle != null) {
                                        // The class is read before the car is unlocked: 8 counts
                                        // as a bike, 6 as sports, 7 as super and 2 as an SUV.
                                        // Separately, any price under 100,000 counts as budget, so
                                        // a 60,000 muscle car adds only to the budget and total
                                        // counts.
                                        int vehicleClass = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_VEHICLE_CLASS, selectedMarketSpot.SpawnedVehicle);
                                        if (vehicleClass == 8) Dealership_Management.Stat_MarketBikesBought++;
                                        if (vehicleClass == 6) Dealership_Management.Stat_MarketSportsBought++;
                                        if (vehicleClass == 7) Dealership_Management.Stat_SuperCarsBought++;
                                        if (vehicleClass == 2) Dealership_Management.Stat_SUVsBought++;
                                        if (selectedMarketSpot.Price < 100000) Dealership_Management.Stat_BudgetCarsBought++;
                                    }
                                    Vehicle v = selectedMarketSpot.SpawnedVehicle;
                                    try
                                    {
                                        if (v != null && v.Exists())
                                        {
                                            // Restore collision, unfreeze and unlock the vehicle
                                            try { Function.Call(Hash.SET_ENTITY_COLLISION, v.Handle, true, true); } catch { }
                                            try { Function.Call(Hash.FREEZE_ENTITY_POSITION, v.Handle, false); } catch { }
                                            try { v.LockStatus = VehicleLockStatus.Unlocked; } catch { }
                                            v.IsInvincible = false;
                                            try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, v.Handle); } catch { }

                                            // Keep the now-owned vehicle around
                                            try { v.IsPersistent = true; } catch { }
                                            // Marked persistent and as a mission entity so the
                                            // game keeps the car after this script drops its
                                            // reference.
                                            try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, v.Handle, true, true); } catch { }
                                        }
                                    }
                                    catch { }
                                    // The bought car is passed to the shared personal-vehicle
                                    // registration.
                                    Dealership_Management.RegisterPersonalVehicle(v);
                                    // Clearing SpawnedVehicle after the sale keeps closing,
                                    // reseeding and OnAborted from deleting the owned car, since
                                    // they reach cars only through this field.
                                    selectedMarketSpot.IsSold = true;
                                    // Forget the spawn-time reference
                                    selectedMarketSpot.SpawnedVehicle = null;
                                    selectedMarketSpot.IsSelected = false;
                                    selectedMarketSpot.PaymentPromptShown = false;
                                    selectedMarketSpot.PlayerNotified = false;
                                    selectedMarketSpot = null;
                                    GTA.UI.Notification.PostTicker("Payment successful. Vehicle unlocked — you can now enter it.", true, false);
                                }
                                else
                                {
                                    GTA.UI.Notification.PostTicker("You don't have enough money to buy this vehicle.", true, false);
                                }
                            }
                            else
                            {
                                if (selectedMarketSpot == null) GTA.UI.Notification.PostTicker("No selected vehicle to pay for.", true, false);
                                else GTA.UI.Notification.PostTicker("Selected vehicle already sold or invalid.", true, false);
                            }
                        }
                    }
                }
            }
        }
        catch { }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // No debug keys required for this script's core functionality.
    }

    // Suggested price calculation using a vehicle's class, with its model and plate text as a variation seed
    private int GetSuggestedPriceForVehicle(Vehicle v)
    {
        // Price is the class base times (1 + variation in -0.20..0.20), rounded to the nearest 100
        // with a minimum of 100; a null vehicle gets a flat 25,000.
        if (v == null) return 25000;

        int basePrice = GetBaseByVehicleClass(v);

        // Build a variation seed from the vehicle model and plate text
        string plateText = "";
        try { plateText = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) ?? ""; } catch { plateText = ""; }
        string modelName = "";
        try { modelName = v.Model.ToString() ?? ""; } catch { modelName = ""; }

        // The same model and plate always give the same price; the random plate digits make prices
        // differ from spawn to spawn.
        double variation = GetDeterministicVariation(modelName + "|" + plateText, -0.20, 0.20);
        double rawPrice = basePrice * (1.0 + variation);

        // Round to nearest 100 and enforce a very small minimum (global min is $100 enforced by caller)
        int rounded = (int)Math.Round(rawPrice / 100.0) * 100;
        // Example: a sports base of 120,000 with variation -0.10 gives 108,000, and 47,260 rounds
        // to 47,300. Math.Round's default midpoint-to-even rule sends 47,250 (472.5) to 47,200.
        return Math.Max(100, rounded);
    }

    /// <summary>
    /// Maps GET_VEHICLE_CLASS to a base price; any class not listed, and any failed read, gives
    /// 25,000.
    /// </summary>
    private int GetBaseByVehicleClass(Vehicle v)
    {
        if (v == null) return 25000;
        try
        {
            int vehicleClass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, v);
            switch (vehicleClass)
            {
                case 7: // Super
                    return 250000;
                case 4: // Muscle
                    return 60000;
                case 5: // Sports Classics
                case 6: // Sports
                    return 120000;
                case 0: // Compacts
                case 1: // Sedans
                case 3: // Coupes
                    return 40000;
                case 8: // Motorcycles
                    return 12000;
                case 9: // Off-road
                    return 45000;
                case 10: // Industrial
                case 11: // Utility
                case 12: // Vans
                    return 30000;
                case 2: // SUVs
                    return 50000;
                default:
                    return 25000;
            }
        }
        catch { return 25000; }
    }

    /// <summary>
    /// FNV-1a over the UTF-16 chars: each char is XORed in, then the value is multiplied by the FNV
    /// prime, with unchecked allowing wrap-around. The bits are read as ulong, and mod 1,000,000
    /// gives a fraction from 0 to 0.999999. Example: a fraction of 0.25 over -0.20..0.20 yields
    /// -0.10. An empty seed instead draws a random value in the same range.
    /// </summary>
    private double GetDeterministicVariation(string seed, double minPct, double maxPct)
    {
        if (string.IsNullOrEmpty(seed)) return rng.NextDouble() * (maxPct - minPct) + minPct;
        unchecked
        {
            long h = 1469598103934665603L; // FNV offset
            foreach (char c in seed)
            {
                h = h ^ c;
                h = h * 1099511628211L;
            }
            // convert to [0,1)
            ulong u = (ulong)h;
            double frac = (u % 1000000UL) / 1000000.0;
            return minPct + frac * (maxPct - minPct);
        }
    }

    /// <summary>
    /// Keeps X and Y and takes Z from World.GetGroundHeight; if the call throws, the position is
    /// returned unchanged.
    /// </summary>
    private Vector3 GetGroundPosition(Vector3 pos)
    {
        try
        {
            float ground = World.GetGroundHeight(pos);
            return new Vector3(pos.X, pos.Y, ground);
        }
        catch { return pos; }
    }

    /// <summary>
    /// Each cleanup runs in its own try, so one failure does not skip the rest. Only cars still
    /// referenced are deleted, which are the unsold ones. If no live blip is held, any blip with a
    /// matching name is removed instead.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        // Cleanup dealer ped and spawned market vehicles on script stop
        try
        {
            if (marketDealer != null && marketDealer.Exists())
            {
                try { Function.Call(Hash.FREEZE_ENTITY_POSITION, marketDealer.Handle, false); } catch { }
                marketDealer.Delete();
            }
        }
        catch { }
        try
        {
            foreach (var spot in marketSpots)
            {
                try
                {
                    if (spot.SpawnedVehicle != null && spot.SpawnedVehicle.Exists())
                    {
                        try { Function.Call(Hash.SET_ENTITY_COLLISION, spot.SpawnedVehicle.Handle, true, true); } catch { }
                        try { Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.SpawnedVehicle.Handle, false); } catch { }
                        spot.SpawnedVehicle.Delete();
                    }
                }
                catch { }
            }
        }
        catch { }

        // Remove the market blip we created
        try
        {
            if (carMarketBlip != null && carMarketBlip.Exists())
            {
                carMarketBlip.Delete();
                carMarketBlip = null;
            }
            else
            {
                // fallback: remove legacy car blips in case ours wasn't tracked
                RemoveLegacyCarBlips();
            }
        }
        catch { }
        // Remove the beggar ped
        try
        {
            if (beggarPed != null && beggarPed.Exists())
            {
                try { beggarPed.Delete(); } catch { }
            }
        }
        catch { }
    }
    // Simple container for a market spot and its spawned vehicle/state
    private class MarketSpot
    {
        /// <summary>
        /// Spot location; its Z is swapped for ground height at spawn, and it is the centre of the
        /// 5 m closed-area check.
        /// </summary>
        public Vector3 Position;
        public float Pitch;
        public float Roll;
        /// <summary>
        /// Heading in degrees given to the spawned car.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Null when the spot is empty, after a purchase or after closing.
        /// </summary>
        public Vehicle SpawnedVehicle = null;
        /// <summary>
        /// Set at spawn; 0 when the spot is empty.
        /// </summary>
        public int Price = 0;
        /// <summary>
        /// True after a purchase or after ten failed spawn attempts; cleared at every opening and
        /// closing.
        /// </summary>
        public bool IsSold = false;
        /// <summary>
        /// Set only on the spot last chosen in the Interact handler; payment itself goes through
        /// selectedMarketSpot.
        /// </summary>
        public bool IsSelected = false;
        /// <summary>
        /// Gates the price prompt to once per approach.
        /// </summary>
        public bool PlayerNotified = false;
        /// <summary>
        /// Gates the dealer's pay prompt to once per approach for the selected spot.
        /// </summary>
        public bool PaymentPromptShown = false;

        /// <summary>
        /// Takes pitch, roll and yaw in that order; every state field starts cleared.
        /// </summary>
        public MarketSpot(Vector3 pos, float p, float r, float y)
        {
            Position = pos;
            Pitch = p;
            Roll = r;
            Yaw = y;
            SpawnedVehicle = null;
            Price = 0;
            IsSold = false;
            IsSelected = false;
            PlayerNotified = false;
            PaymentPromptShown = false;
        }
    }
}
