/*
 * Runs a black car market that is only open at night. On each tick it reads the in-game hour. When
 * the market opens, it spawns a random locked vehicle and a frozen dealer ped at each of eight
 * fixed spots, plus a boss ped. When it closes, it deletes them. While open, the tick snaps these
 * entities to the ground, lets the player buy a Black Pass from the boss, and handles a price
 * negotiation with a spot dealer, with bargaining limited by a shared skill level. Money, progress
 * flags and saving go through static members of Dealership_Management, and each spot object
 * carries its own state from tick to tick.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class Dealership_Management_3 : Script
{
    /// <summary>
    /// Center of the market. The blip sits here, and the closed-notice radius (10 units),
    /// midnight-entry radius (15) and snapping radius (150) are all measured from this point.
    /// </summary>
    private readonly Vector3 marketBlipPos = new Vector3(795.4465f, -2123.702f, 29.5209f);
    /// <summary>
    /// Created once in the constructor and deleted only on abort, so it stays on the map whether
    /// the market is open or closed.
    /// </summary>
    private Blip marketBlip = null;
    /// <summary>
    /// Boss ped spawned in OpenMarket and deleted in CloseMarket. The reference is not cleared on
    /// close, so every use goes through an Exists() check.
    /// </summary>
    private Ped marketOwner = null;
    /// <summary>
    /// Makes the boss's opening ticker show once per approach. It is cleared when the player moves
    /// beyond 3 units.
    /// </summary>
    private bool ownerPromptShown = false;
    /// <summary>
    /// Second stage of the boss dialogue. It is set when a player without a pass talks to the boss,
    /// and while set, each Interact press is treated as a Black Pass purchase attempt.
    /// </summary>
    private bool ownerBuyPromptActive = false;
    /// <summary>
    /// Set once the boss has been placed on the ground, either at spawn or by the snapping pass, so
    /// that check is not repeated.
    /// </summary>
    private bool ownerSnapped = false;

    /// <summary>
    /// Eight fixed selling positions, filled in the constructor. Their order is the order in which
    /// every tick loop visits them.
    /// </summary>
    private List<BlackMarketSpot> spots = new List<BlackMarketSpot>();

    /// <summary>
    /// Starts false, so the first tick inside market hours triggers OpenMarket. A first tick
    /// outside hours changes nothing, because no state change is seen.
    /// </summary>
    private bool isMarketOpen = false;
    /// <summary>
    /// Set after the closed notice is shown within 10 units of the blip and cleared once the player
    /// leaves that radius, so the notice shows once per visit.
    /// </summary>
    private bool closedProximityNotified = false; // ✅ Track closed notifications
    /// <summary>
    /// Shared generator for vehicle and dealer models, plate numbers and the opening line of each
    /// negotiation.
    /// </summary>
    private Random rng = new Random();

    // 🔹 MODELS
    private readonly string[] dealerModels = new string[] {
        "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03",
        "g_m_y_salvagoon_01", "g_m_y_salvagoon_02", "g_m_y_salvagoon_03",
        "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01"
    };

    /// <summary>
    /// One model is drawn per spot on each opening, so the same model can appear at several spots
    /// at once.
    /// </summary>
    private readonly List<string> vehicleModels = new List<string> {
        "adder", "zentorno", "t20", "turismo", "osiris", "entityxf", "infernus",
        "banshee", "cheetah", "comet2", "elegy2", "sultanrs", "sultan", "massacro",
        "feltzer2", "rapidgt", "nero", "carbonizzare", "surano", "dominator",
        "dukes", "gauntlet", "mesa", "baller", "baller2", "mesa2", "sadler",
        "bati", "bati2", "pcj600", "ruffian", "akuma", "bagger", "nemesis",
        "feltzer3", "felon", "schwarzer", "alpha", "vacca", "jb700"
    };

    /// <summary>
    /// One line is picked at random each time a negotiation starts.
    /// </summary>
    private readonly string[] randomConversations = new string[]
    {
        "Seller: You looking for something fast?",
        "Seller: These are imported, no papers.",
        "Seller: Cash only, no questions.",
        "Seller: Best prices in the state.",
        "Seller: This one has a clean history... mostly.",
        "Seller: You won't find this deal anywhere else."
    };

    /// <summary>
    /// The spots list is filled before the tick handler is attached, so OnTick never sees a partial
    /// list.
    /// </summary>
    public Dealership_Management_3()
    {
        // INIT SPOTS
        spots.Add(new BlackMarketSpot(new Vector3(813.3508f, -2118.9983f, 28.9984f), -0.3701f, -0.1327f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(817.3428f, -2118.039f, 28.9969f), -0.5718f, -0.0029f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(821.5837f, -2118.447f, 28.9355f), -0.7869f, 0.0017f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(825.2985f, -2119.377f, 28.9871f), -0.3486f, -0.0859f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(829.3409f, -2119.357f, 29.0632f), -0.0632f, -0.0075f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(833.4053f, -2119.619f, 29.0816f), 0.0018f, 1.6428f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(837.0652f, -2120.134f, 29.2438f), 0.0205f, 3.3196f, 175.0215f));
        spots.Add(new BlackMarketSpot(new Vector3(840.8066f, -2120.456f, 29.5137f), -0.0402f, -0.174f, 175.0215f));

        Tick += OnTick;
        // Lets CloseMarket remove every spawned entity when the script stops.
        Aborted += OnAborted;

        marketBlip = World.CreateBlip(marketBlipPos);
        marketBlip.Sprite = BlipSprite.PersonalVehicleCar;
        marketBlip.Color = BlipColor.Red;
        marketBlip.Name = "Black Car Market";
        // Not short range, so the blip shows on the map from any distance.
        marketBlip.IsShortRange = false;
    }

    /// <summary>
    /// Runs every frame. It first handles open and close transitions. When closed, it only manages
    /// the closed notice and returns. When open, it runs in order: the midnight-entry stat, ground
    /// snapping, the boss dialogue, per-spot prompts and negotiation, and finally starting a
    /// negotiation on an Interact press.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
        // Open from 20:00 through 06:59. Hour 20, 23 or 6 gives true; hours 7 through 19 give
        // false.
        bool shouldBeOpen = (hour >= 20 || hour < 7);

        // OpenMarket or CloseMarket is called only when the state changes, so entities are spawned
        // or deleted once per transition rather than on every tick.
        if (shouldBeOpen != isMarketOpen)
        {
            isMarketOpen = shouldBeOpen;
            if (isMarketOpen) OpenMarket();
            else CloseMarket();
        }

        // --- CLOSED LOGIC ---
        if (!isMarketOpen)
        {
            // Check player proximity to blip
            bool nearBlip = false;
            if (Game.Player.Character.Position.DistanceTo(marketBlipPos) < 10f) nearBlip = true;

            if (nearBlip)
            {
                if (!closedProximityNotified)
                {
                    Notification.PostTicker("The Black Car Market is currently closed. It will reopen at 8:00 PM.", true, false);
                    closedProximityNotified = true;
                }
            }
            else
            {
                closedProximityNotified = false;
            }
            // While closed, nothing below runs, so no prompts, snapping or negotiation can happen.
            return;
        }

        // --- OPEN LOGIC ---

        // ✅ MISSION OBJECTIVE: Midnight Entry
        if (isMarketOpen && !Dealership_Management.Stat_EnteredBlackMarketAtNight)
        {
            if (Game.Player.Character.Position.DistanceTo(marketBlipPos) < 15f)
            {
                Dealership_Management.Stat_EnteredBlackMarketAtNight = true;
                Dealership_Management.TriggerSaveStats();
                Notification.PostTicker("Mission Completed: Midnight Entry", true, false);
            }
        }

        // Player position is read once and used by every later distance check this tick.
        var playerPos = Game.Player.Character.Position;

        // Snapping Logic
        if (isMarketOpen && playerPos.DistanceTo(marketBlipPos) < 150f)
        {
            foreach (var spot in spots)
            {
                if (spot.IsSold) continue;

                if (spot.Vehicle != null && spot.Vehicle.Exists() && !spot.IsVehicleSnapped)
                {
                    Vector3 ground = GetGround(spot.Position);
                    // Snaps when the raycast ground differs from the stored height by more than
                    // 0.1, or once the player is within 50 units. A raycast miss returns the input
                    // point unchanged, so a distant spot waits until the player comes within 50
                    // units.
                    if (Math.Abs(ground.Z - spot.Position.Z) > 0.1f || playerPos.DistanceTo(spot.Position) < 50f)
                    {
                        // After moving, the vehicle is leveled, given back its stored pitch, roll
                        // and yaw, and frozen again so it cannot drift.
                        spot.Vehicle.Position = ground;
                        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, spot.Vehicle.Handle);
                        spot.Vehicle.Rotation = spot.Rotation;
                        Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.Vehicle.Handle, true);
                        spot.IsVehicleSnapped = true;
                    }
                }

                if (spot.Dealer != null && spot.Dealer.Exists() && !spot.IsDealerSnapped)
                {
                    // Converts the heading from degrees to radians. (-sin, cos) is the direction
                    // the heading points, and the dealer target is 2.8 units along it. With
                    // heading 175.0215 the offset is about (-0.24, -2.79). OpenMarket uses the
                    // same math, so the spawn point and the snap target agree.
                    float rad = spot.Heading * (float)Math.PI / 180f;
                    Vector3 dir = new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0f);
                    Vector3 target = spot.Position + dir * 2.8f;
                    Vector3 ground = GetGround(target);
                    if (Math.Abs(ground.Z - target.Z) > 0.1f || playerPos.DistanceTo(target) < 50f)
                    {
                        spot.Dealer.Position = ground;
                        spot.IsDealerSnapped = true;
                    }
                }
            }

            // The boss gets the same ground test at its fixed spawn point, the same point
            // OpenMarket uses.
            if (marketOwner != null && marketOwner.Exists() && !ownerSnapped)
            {
                Vector3 target = new Vector3(806.0961f, -2132.749f, 29.3692f);
                Vector3 ground = GetGround(target);
                if (Math.Abs(ground.Z - target.Z) > 0.1f || playerPos.DistanceTo(target) < 50f)
                {
                    marketOwner.Position = ground;
                    ownerSnapped = true;
                }
            }
        }

        // Owner Interaction
        if (marketOwner != null && marketOwner.Exists())
        {
            // The boss dialogue runs whenever the boss exists, even outside the 150-unit snapping
            // radius.
            float dist = marketOwner.Position.DistanceTo(playerPos);
            if (dist < 3.0f)
            {
                marketOwner.Task.LookAt(Game.Player.Character);

                // An empty dealerships list blocks all business with the boss, and the refusal
                // shows once per approach.
                if (Dealership_Management.dealerships.Count == 0)
                {
                    if (!ownerPromptShown)
                    {
                        Notification.PostTicker("Owner: You don't own a dealership. I don't do business with amateurs.", true, false);
                        ownerPromptShown = true;
                    }
                }
                else
                {
                    if (!ownerBuyPromptActive)
                    {
                        if (!ownerPromptShown)
                        {
                            Notification.PostTicker(Dealership_Management.GetPrompt("Interact") + " to Talk with Black Boss.", true, false);
                            ownerPromptShown = true;
                        }

                        if (Dealership_Management.IsInputJustPressed("Interact"))
                        {
                            Dealership_Management.SuppressNativeActionFor("Interact");
                            // With a pass, Interact only repeats the welcome. Without one, it arms
                            // the buy stage, so the next Interact press becomes a purchase
                            // attempt.
                            if (Dealership_Management.Stat_HasBlackPass)
                            {
                                Notification.PostTicker("Boss: Feel Free to Buy Vehicles from Here!", true, false);
                            }
                            else
                            {
                                Notification.PostTicker("Boss: You have to buy Black Pass to buy vehicles.", true, false);
                                ownerBuyPromptActive = true;
                            }
                        }
                    }
                    else
                    {
                        // Shown on every tick with a duration of 1, so the subtitle disappears as
                        // soon as the buy stage ends.
                        GTA.UI.Screen.ShowSubtitle(Dealership_Management.GetPrompt("Interact") + " to buy Black Pass ($500,000).", 1);
                        if (Dealership_Management.IsInputJustPressed("Interact"))
                        {
                            Dealership_Management.SuppressNativeActionFor("Interact");
                            // Exactly 500000 is deducted only when the balance covers it. Either
                            // outcome disarms the buy stage. After a failure, the next Interact
                            // press goes through the greeting branch and arms it again.
                            if (Game.Player.Money >= 500000)
                            {
                                Game.Player.Money -= 500000;
                                Dealership_Management.Stat_HasBlackPass = true;
                                Dealership_Management.TriggerSaveStats();
                                Notification.PostTicker("Black Pass Purchased! You can now trade.", true, false);
                                ownerBuyPromptActive = false;
                            }
                            else
                            {
                                Notification.PostTicker("Boss: You don't have $500k. Come back when you're rich.", true, false);
                                ownerBuyPromptActive = false;
                            }
                        }
                    }
                }
            }
            else
            {
                // Moving beyond 3 units resets both dialogue flags, so a half-finished pass
                // purchase is abandoned.
                marketOwner.Task.ClearLookAt();
                ownerPromptShown = false;
                ownerBuyPromptActive = false;
            }
        }

        // Spot Logic
        foreach (var spot in spots)
        {
            // Sold spots are skipped; their Dealer reference was already cleared at purchase.
            if (spot.IsSold) continue;

            if (spot.Dealer != null && spot.Dealer.Exists())
            {
                float dist = spot.Dealer.Position.DistanceTo(playerPos);
                if (dist < 3.0f)
                {
                    spot.Dealer.Task.LookAt(Game.Player.Character);
                    // The trade prompt shows once per approach, and not at all while that spot is
                    // negotiating.
                    if (Dealership_Management.dealerships.Count == 0)
                    {
                        if (!spot.DealerPromptShown)
                        {
                            Notification.PostTicker("Seller: You need a dealership to store these rides.", true, false);
                            spot.DealerPromptShown = true;
                        }
                    }
                    else if (!spot.IsNegotiating && !spot.DealerPromptShown)
                    {
                        Notification.PostTicker(Dealership_Management.GetPrompt("Interact") + " to trade with Dealer.", true, false);
                        spot.DealerPromptShown = true;
                    }
                }
                else
                {
                    spot.Dealer.Task.ClearLookAt();
                    spot.DealerPromptShown = false;
                    // Between 3 and 5 units the negotiation continues; only past 5 units does
                    // walking away cancel it.
                    if (spot.IsNegotiating && dist > 5.0f)
                    {
                        EndNegotiation(spot, "Dealer: Where are you going? Deal is off.");
                    }
                }

                if (spot.IsNegotiating)
                {
                    // Ends the negotiation 60000 ms of game time after the last input. Each Yes
                    // press and each bargain entry refreshes the timer.
                    if (Game.GameTime - spot.LastInteractionTime > 60000)
                    {
                        EndNegotiation(spot, "Dealer: You're wasting my time. Get lost.");
                    }
                    else
                    {
                        // Rebuilt every tick. The Bargain option appears only with a nonzero skill
                        // level and before the attempts run out.
                        string msg = $"Price: ${spot.CurrentOffer:N0}. [{Dealership_Management.GetPrompt("Yes")}] Buy [{Dealership_Management.GetPrompt("No")}] Reject";
                        if (Dealership_Management.skillLevel_Bargain > 0 && !spot.BargainLocked)
                            msg += $" [{Dealership_Management.GetPrompt("Bargain")}] Bargain";
                        GTA.UI.Screen.ShowSubtitle(msg, 1);

                        if (Dealership_Management.IsInputJustPressed("Yes"))
                        {
                            Dealership_Management.SuppressNativeActionFor("Yes");
                            // On success, the vehicle's display restrictions are undone and it is
                            // passed to RegisterPersonalVehicle. The spot is marked sold, so every
                            // loop skips it until the next opening.
                            if (Game.Player.Money >= spot.CurrentOffer)
                            {
                                Game.Player.Money -= spot.CurrentOffer;
                                
                                Dealership_Management.Stat_BlackMarketVehiclesBought++;
                                Dealership_Management.TriggerSaveStats();
                                
                                Notification.PostTicker($"Vehicle purchased for ${spot.CurrentOffer:N0}.", true, false);
                                // A negotiation only starts at a spot whose vehicle exists.
                                if (spot.Vehicle != null && spot.Vehicle.Exists())
                                {
                                    spot.Vehicle.LockStatus = VehicleLockStatus.Unlocked;
                                    spot.Vehicle.IsInvincible = false;
                                    Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.Vehicle.Handle, false);
                                    Function.Call(Hash.SET_ENTITY_COLLISION, spot.Vehicle.Handle, true, true);
                                    Dealership_Management.RegisterPersonalVehicle(spot.Vehicle);
                                }
                                spot.IsSold = true;
                                // The dealer is released to wander and its reference dropped, so
                                // the next CloseMarket does not delete it.
                                Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.Dealer.Handle, false);
                                spot.Dealer.Task.Wander(40000f);
                                spot.Dealer.MarkAsNoLongerNeeded();
                                spot.Dealer = null;
                                spot.IsNegotiating = false;
                            }
                            else
                            {
                                // A failed purchase keeps the negotiation open, and the line below
                                // still refreshes the timer.
                                Notification.PostTicker("Dealer: You don't have the cash!", true, false);
                            }
                            spot.LastInteractionTime = Game.GameTime;
                        }
                        else if (Dealership_Management.IsInputJustPressed("No"))
                        {
                            Dealership_Management.SuppressNativeActionFor("No");
                            EndNegotiation(spot, "Dealer: Fine, beat it.");
                        }
                        else if (Dealership_Management.skillLevel_Bargain > 0 && Dealership_Management.IsInputJustPressed("Bargain"))
                        {
                            Dealership_Management.SuppressNativeActionFor("Bargain");
                            
                            if (!spot.BargainLocked && Dealership_Management.skillLevel_Bargain > 0)
                            {
                                // The input box is prefilled with the current offer and limited to
                                // 10 characters. Text that does not parse as an int uses no
                                // attempt but still refreshes the timer.
                                string input = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, spot.CurrentOffer.ToString(), 10);
                                if (int.TryParse(input, out int newOffer))
                                {
                                    int maxAttempts = Dealership_Management.skillLevel_Bargain;
                                    spot.BargainAttempts++;
                                    // The floor is 85% of the spot price, which is itself 85% of
                                    // the base. A base of 25000 gives a Price of 21250 and a floor
                                    // of 18062.5, so 18063 is accepted and 18062 is refused. Any
                                    // entry at or above the floor is taken, even one higher than
                                    // the current offer.
                                    if (newOffer >= spot.Price * 0.85)
                                    {
                                        spot.CurrentOffer = newOffer;
                                        Notification.PostTicker($"Dealer: Alright, ${newOffer:N0}. Deal?", true, false);
                                    }
                                    else
                                    {
                                        Notification.PostTicker("Dealer: Are you joking? No way.", true, false);
                                    }
                                    // Every parsed entry counts, whether accepted or refused. With
                                    // skill level 2, the second entry locks bargaining and hides
                                    // the option.
                                    if (spot.BargainAttempts >= maxAttempts)
                                    {
                                        spot.BargainLocked = true;
                                        Notification.PostTicker("Dealer: That's my final price. Take it or leave it.", true, false);
                                    }
                                }
                                spot.LastInteractionTime = Game.GameTime;
                            }
                        }
                    }
                }
            }
        }

        // Initiate
        if (Dealership_Management.IsInputJustPressed("Interact"))
        {
            // Visits every spot within 3 units that has a dealer and a live vehicle. Each such
            // spot silently ends negotiations at all other spots before starting its own. If two
            // dealers are in range, the later one in list order ends up negotiating. A press at a
            // spot that is already negotiating changes nothing there.
            foreach (var spot in spots)
            {
                if (spot.IsSold || spot.Dealer == null || spot.Vehicle == null || !spot.Vehicle.Exists()) continue;
                if (spot.Dealer.Position.DistanceTo(playerPos) < 3.0f)
                {
                    Dealership_Management.SuppressNativeActionFor("Interact");
                    foreach (var other in spots) if (other.IsNegotiating && other != spot) EndNegotiation(other, "");

                    // Without a dealership, the press is consumed but no negotiation starts.
                    if (Dealership_Management.dealerships.Count == 0) continue;
                    if (!Dealership_Management.Stat_HasBlackPass)
                    {
                        Notification.PostTicker("Seller: You have no Black Pass. Talk to the Boss.", true, false);
                    }
                    else if (!spot.IsNegotiating)
                    {
                        spot.IsNegotiating = true;
                        spot.LastInteractionTime = Game.GameTime;
                        spot.BargainAttempts = 0;
                        spot.BargainLocked = false;
                        // A new negotiation always starts at the listed price, with a fresh
                        // bargain count.
                        spot.CurrentOffer = spot.Price;
                        string conv = randomConversations[rng.Next(randomConversations.Length)];
                        Notification.PostTicker(conv, true, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears only the negotiating flag. Offer and bargain counters are reset when the next
    /// negotiation starts, and an empty message ends it without a ticker.
    /// </summary>
    private void EndNegotiation(BlackMarketSpot spot, string msg)
    {
        spot.IsNegotiating = false;
        if (!string.IsNullOrEmpty(msg)) Notification.PostTicker(msg, true, false);
    }

    /// <summary>
    /// Resets the per-spot flags, then spawns a vehicle, a dealer and finally the boss. Each model
    /// request waits up to 1000 ms; if a model is not loaded by then, that entity is missing for
    /// this opening, and the tick loops skip it.
    /// </summary>
    private void OpenMarket()
    {
        ownerSnapped = false;
        foreach (var spot in spots)
        {
            spot.IsSold = false;
            spot.IsNegotiating = false;
            spot.IsVehicleSnapped = false;
            spot.IsDealerSnapped = false;

            string veh = vehicleModels[rng.Next(vehicleModels.Count)];
            Model vmodel = new Model(veh);
            vmodel.Request(1000);
            if (vmodel.IsLoaded)
            {
                Vector3 ground = GetGround(spot.Position);
                spot.Vehicle = World.CreateVehicle(vmodel, ground, spot.Heading);
                if (spot.Vehicle != null)
                {
                    // A ground height more than 0.1 from the stored Z marks the vehicle as already
                    // snapped. Otherwise the tick's snapping pass may place it again later.
                    if (Math.Abs(ground.Z - spot.Position.Z) > 0.1f) spot.IsVehicleSnapped = true;
                    // The number part runs from 100 to 998, because the upper bound of Next is
                    // exclusive.
                    Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, spot.Vehicle, "BLK " + rng.Next(100, 999).ToString());
                    Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, spot.Vehicle.Handle);
                    spot.Vehicle.Rotation = spot.Rotation;
                    spot.Vehicle.IsPersistent = true;
                    // Locked, invincible, frozen and without collision while on display. A
                    // purchase undoes all four.
                    spot.Vehicle.LockStatus = VehicleLockStatus.Locked;
                    spot.Vehicle.IsInvincible = true;
                    Function.Call(Hash.FREEZE_ENTITY_POSITION, spot.Vehicle.Handle, true);
                    Function.Call(Hash.SET_ENTITY_COLLISION, spot.Vehicle.Handle, false, false);
                    // Price by vehicle class: class 7 gives a base of 250000, class 6 gives
                    // 120000, class 2 gives 50000, and any other class gives 25000. The listed
                    // price is 85% of the base, so class 7 lists at 212500.
                    int vclass = Function.Call<int>(Hash.GET_VEHICLE_CLASS, spot.Vehicle);
                    int basePrice = 25000;
                    if (vclass == 7) basePrice = 250000;
                    else if (vclass == 6) basePrice = 120000;
                    else if (vclass == 2) basePrice = 50000;
                    spot.Price = (int)(basePrice * 0.85);
                    spot.CurrentOffer = spot.Price;
                }
            }

            string p = dealerModels[rng.Next(dealerModels.Length)];
            Model pmodel = new Model(p);
            pmodel.Request(1000);
            if (pmodel.IsLoaded)
            {
                float rad = spot.Heading * (float)Math.PI / 180f;
                Vector3 dir = new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0f);
                Vector3 spawnPos = spot.Position + dir * 2.8f;
                Vector3 ground = GetGround(spawnPos);
                // A ground height of exactly zero falls back to the spot's stored height.
                if (ground.Z != 0f) spawnPos = ground;
                else spawnPos.Z = spot.Position.Z;

                spot.Dealer = World.CreatePed(pmodel, spawnPos, spot.Heading);
                if (spot.Dealer != null)
                {
                    // A dealer placed more than 0.5 from the spot height counts as already
                    // snapped.
                    if (Math.Abs(spawnPos.Z - spot.Position.Z) > 0.5f) spot.IsDealerSnapped = true;
                    MakeImmortal(spot.Dealer);
                    Function.Call(Hash.TASK_STAND_STILL, spot.Dealer.Handle, -1);
                }
            }
        }

        Model boss = new Model("g_m_m_armboss_01");
        boss.Request(1000);
        if (boss.IsLoaded)
        {
            Vector3 spawnPos = new Vector3(806.0961f, -2132.749f, 29.3692f);
            Vector3 ground = GetGround(spawnPos);
            if (ground.Z != 0f) spawnPos = ground;

            // The boss counts as snapped when its ground height is more than 0.1 from the stored
            // 29.3692.
            if (Math.Abs(spawnPos.Z - 29.3692f) > 0.1f) ownerSnapped = true;

            marketOwner = World.CreatePed(boss, spawnPos, -24.1694f);
            if (marketOwner != null)
            {
                MakeImmortal(marketOwner);
                Function.Call(Hash.TASK_STAND_STILL, marketOwner.Handle, -1);
            }
        }

        Notification.PostTicker("Black Market is Open.", true, false);
    }

    /// <summary>
    /// Pins a ped in place for display: frozen, invincible, persistent, ignoring world events,
    /// unable to ragdoll, and placed in the player's relationship group.
    /// </summary>
    private void MakeImmortal(Ped p)
    {
        p.BlockPermanentEvents = true;
        p.IsPersistent = true;
        p.IsInvincible = true;
        p.CanRagdoll = false;
        Function.Call(Hash.SET_PED_CAN_RAGDOLL_FROM_PLAYER_IMPACT, p.Handle, false);
        Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
        p.RelationshipGroup = Game.Player.Character.RelationshipGroup;
    }

    /// <summary>
    /// Unsold vehicles, remaining dealers and the boss are deleted, while sold vehicles are only
    /// forgotten. IsSold is cleared so the next opening restocks every spot. AbortedHandler also
    /// calls this method.
    /// </summary>
    private void CloseMarket()
    {
        foreach (var spot in spots)
        {
            if (spot.IsSold)
            {
                // Sold vehicle remains in world as player property
                spot.Vehicle = null;
            }
            else
            {
                if (spot.Vehicle != null && spot.Vehicle.Exists()) spot.Vehicle.Delete();
            }

            if (spot.Dealer != null && spot.Dealer.Exists()) spot.Dealer.Delete();
            
            spot.IsSold = false;
            spot.IsNegotiating = false;
        }
        if (marketOwner != null && marketOwner.Exists()) marketOwner.Delete();
        Notification.PostTicker("Black Market is Closed.", true, false);
    }

    /// <summary>
    /// Casts downward from 50 units above the point over 100 units, so a hit anywhere between 50
    /// above and 50 below is found. A miss returns the point unchanged, which callers detect by
    /// comparing heights.
    /// </summary>
    private Vector3 GetGround(Vector3 pos)
    {
        Vector3 start = pos + new Vector3(0, 0, 50f);
        RaycastResult ray = World.Raycast(start, new Vector3(0, 0, -1f), 100f, IntersectFlags.Map | IntersectFlags.Objects);
        if (ray.DidHit)
        {
            return ray.HitPosition;
        }
        return pos;
    }

    /// <summary>
    /// Cleans up the market entities and then removes the blip, which CloseMarket leaves in place.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        CloseMarket();
        if (marketBlip != null) marketBlip.Delete();
    }

    /// <summary>
    /// Mutable per-spot state shared by the tick loops, OpenMarket and CloseMarket. Its public
    /// fields are changed directly.
    /// </summary>
    private class BlackMarketSpot
    {
        public Vector3 Position;
        public Vector3 Rotation;
        public Vehicle Vehicle;
        public Ped Dealer;
        public int Price;
        public bool IsSold;
        public bool IsNegotiating;
        public int LastInteractionTime;
        public int BargainAttempts;
        public bool BargainLocked;
        public int CurrentOffer;
        public bool DealerPromptShown;
        public bool IsVehicleSnapped;
        public bool IsDealerSnapped;

        /// <summary>
        /// The yaw of the stored rotation, used as the spawn heading and for placing the dealer.
        /// </summary>
        public float Heading { get => Rotation.Z; }

        public BlackMarketSpot(Vector3 pos, float pitch, float roll, float yaw)
        {
            Position = pos;
            Rotation = new Vector3(pitch, roll, yaw);
            IsSold = false;
            IsNegotiating = false;
            IsVehicleSnapped = false;
            IsDealerSnapped = false;
        }
    }
}
