/*
 * Runs the sale cycle for listed vehicles and the NativeUI menus that create, delete and manage
 * dealerships. A player lists the vehicle they sit in at a nearby parking slot, which writes
 * price, plate and model onto the slot and freezes the car there. CheckControlPresses then starts
 * a negotiation with a nearby customer and sends the Yes, No and Bargain presses to AcceptOffer,
 * RejectOffer and AttemptBargain. AcceptOffer and RejectOffer both end in ClearNegotiation, while
 * AttemptBargain either settles through them or adjusts the offer. The negotiation fields, the
 * customers list, the parking slots and the per-dealership dictionaries are shared state of the
 * partial class, and most changes to them are followed by the matching Save call and a menu
 * refresh. The manage menu is rebuilt from scratch on each refresh, and its bills view is
 * recomputed every time it opens.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using NativeUI;
using System.Windows.Forms;
using GTA.Math;


public partial class Dealership_Management : Script
{
    /// <summary>
    /// Completes a sale at negotiationOfferedPrice. It credits the player, updates sale statistics,
    /// deletes the listed car, clears the slot, dismisses the buyer and the other customers waiting
    /// on that slot, awards skill points after a random number of sales, saves, and finally clears
    /// the negotiation. It is reached from the Yes key and from AttemptBargain when a counter is at
    /// or below the offer. The slot's plate is read several times before it is wiped, so the
    /// plate-dependent steps must stay above the slot reset.
    /// </summary>
    private void AcceptOffer()
    {
        // Bails out and clears state unless a negotiation is active with both a customer and a
        // slot; the rest of the method dereferences negotiationSlot and negotiationCustomer
        // freely, so this guard must stay first.
        if (!(negotiationActive && negotiationCustomer != null) || negotiationSlot == null)
        {
            ClearNegotiation();
            return;
        }

        // Credit player
        try
        {
            // Adds the agreed price to the player's cash; if setting Money throws, a ticker
            // reports the amount instead and the sale still goes ahead.
            Game.Player.Money += negotiationOfferedPrice;
        }
        catch
        {
            GTA.UI.Notification.PostTicker(string.Format("Received ${0:N0}.", negotiationOfferedPrice), true, false);
        }

        // === Track stats ===
        Stat_DailyVehiclesSold++;
        // Earnings go into both the running total and the daily counter; Stat_DailyVehiclesSold
        // counts the sale for the day, and Stat_VehiclesSold further down counts it again beside
        // the skill point counter.
        Stat_TotalMoneyEarned += negotiationOfferedPrice;
        Stat_DailyMoneyEarned += negotiationOfferedPrice;

        // Stat_ConsecutiveSales grows with each accepted sale and is zeroed in RejectOffer; only
        // sales strictly above 300,000 count as high value, so exactly 300,000 does not.
        Stat_ConsecutiveSales++;
        if (negotiationOfferedPrice > 300000) Stat_HighValueSales++;

        // Counts sales within one in-game clock hour: a sale at hour 14 after a sale at hour 14
        // raises the counter, while a sale at hour 15 restarts it at 1. Only the hour value is
        // compared, so the day is not part of the check.
        int currentHour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
        if (currentHour == Stat_LastSaleHour)
        {
            Stat_SalesInCurrentHour++;
        }
        else
        {
            Stat_LastSaleHour = currentHour;
            Stat_SalesInCurrentHour = 1;
        }

        // Find the actual vehicle we're selling (default to slot-stored plate)
        GTA.Vehicle soldVehicle = null;
        // Finds the sold car by scanning every world vehicle for a case-insensitive plate match
        // with the slot; the first match wins and no distance check is applied here, unlike
        // RemoveVehicleFromSlot. This must run before the slot plate is cleared below.
        foreach (GTA.Vehicle v in GTA.World.GetAllVehicles())
        {
            if (v == null || !v.Exists()) continue;
            string plate = GTA.Native.Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
            if (!string.IsNullOrEmpty(plate) && plate.Equals(negotiationSlot.Plate, StringComparison.OrdinalIgnoreCase))
            {
                soldVehicle = v;
                break;
            }
        }
        // The class lookup needs the live vehicle, so it happens before RemoveVehicleFromSlot
        // deletes it. Class 9 feeds Stat_OffRoadSold, class 2 feeds Stat_SUVsSold, and when no
        // vehicle matched neither counter moves.
        if (soldVehicle != null)
        {
            int cls = Function.Call<int>(Hash.GET_VEHICLE_CLASS, soldVehicle);
            if (cls == 9) Stat_OffRoadSold++;
            if (cls == 2) Stat_SUVsSold++;
        }
        // A slot plate starting with BLK (a case-sensitive test, unlike the plate match above)
        // adds the full sale price to Stat_BlackMarketProfit.
        if (!string.IsNullOrEmpty(negotiationSlot.Plate) && negotiationSlot.Plate.StartsWith("BLK"))
        {
            Stat_BlackMarketProfit += negotiationOfferedPrice;
        }

        // Despawn vehicle (using existing logic)
        try
        {
            // Deletes the parked car through the plate-and-distance search; any exception is
            // swallowed so the bookkeeping below still runs even if the car cannot be removed.
            RemoveVehicleFromSlot(negotiationSlot);
        }
        catch { }

        // Handle other customers in the same dealership
        var sameDealershipCustomers = customers.Where(cc => cc.DealershipName == negotiationCustomer.DealershipName && cc.AssignedSlotName == negotiationSlot.Name).ToList();
        // The ToList copy matters because the loop removes the negotiating customer from
        // customers; only customers of the same dealership assigned to this same slot are touched.
        foreach (var cust in sameDealershipCustomers)
        {
            // The buyer's ped is deleted outright and dropped from the list, while the other
            // customers waiting on this slot are sent back to their entrance with a despawn
            // deadline and no slot assignment.
            if (cust == negotiationCustomer)
            {
                try { if (cust.Ped != null && cust.Ped.Exists()) cust.Ped.Delete(); } catch { }
                customers.Remove(cust);
            }
            else
            {
                cust.HeadingBack = true;
                cust.DespawnAtMs = Game.GameTime + forcedDespawnDelayMs;
                cust.AssignedSlotName = "";
                try
                {
                    cust.Ped.Task.ClearAll();
                    // Walks the ped at speed 1.0 to the entrance position stored on the customer;
                    // if the ped is gone the task calls throw, and the empty catch absorbs that
                    // after the flags above have already been set.
                    cust.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { cust.EntrancePos });
                }
                catch { }
            }
        }

        // Reset slot
        negotiationSlot.IsOnSale = false;
        // Empties the slot's listing so it can take a new vehicle; HandleListVehicleAtNearbySlot
        // refuses any slot whose IsOnSale is still true.
        negotiationSlot.Price = 0;
        negotiationSlot.Plate = "";
        negotiationSlot.ModelName = "";
        // Persists the freed slot and rebuilds the manage menu so its slot entries reflect the
        // sale.
        SaveSlots();
        RefreshManageMenu();

        // Count and SP Reward
        Stat_VehiclesSold++;
        Stat_SalesSinceLastSP++;

        // rng.Next(3, 11) returns 3 to 10 inclusive, so a skill point award comes after 3 to 10
        // sales; a target of zero or less is drawn fresh here before the comparison.
        if (Stat_NextSPTarget <= 0) Stat_NextSPTarget = rng.Next(3, 11);
        if (Stat_SalesSinceLastSP >= Stat_NextSPTarget)
        {
            Stat_SalesSinceLastSP = 0;
            Stat_NextSPTarget = rng.Next(3, 11);

            // 1 SP 40%, 2 SP 30%, 3 SP 20%, 4 SP 7%, 5 SP 3%
            int r = rng.Next(100);
            // Maps r in 0..99 to an award: 0-39 gives 1, 40-69 gives 2, 70-89 gives 3, 90-96 gives
            // 4 and 97-99 gives 5. For example r = 85 fails r < 70 but passes r < 90, so 3 points
            // are added.
            int spAward = (r < 40)      ? 1 :
                          (r < 70)      ? 2 :
                          (r < 90)      ? 3 :
                          (r < 97)      ? 4 : 5;

            skillPoints += spAward;
            GTA.UI.Notification.PostTicker(
                string.Format("~g~Reputation: +{0} Skill Point{1}", spAward, spAward > 1 ? "s" : ""),
                true, false
            );
        }

        // Stats are saved after every sale, whether or not skill points were awarded.
        SaveStats();

        // Notify
        try
        {
            // Game.Player.Money is read after the credit above, so the ticker shows the new
            // balance; if reading it throws, a shorter message without the balance is posted.
            GTA.UI.Notification.PostTicker(string.Format("Sold vehicle for ${0:N0}. Your cash: ${1:N0}.", negotiationOfferedPrice, Game.Player.Money), true, false);
        }
        catch
        {
            GTA.UI.Notification.PostTicker(string.Format("Sold vehicle for ${0:N0}.", negotiationOfferedPrice), true, false);
        }

        // Customer farewell
        try
        {
            // Picks a random line from customerFarewells; an empty array makes the indexing throw
            // and the catch skips the farewell. negotiationCustomer is still needed for the name,
            // so this runs before ClearNegotiation.
            string farewell = customerFarewells[rng.Next(customerFarewells.Length)];
            GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": " + farewell, true, false);
        }
        catch { }

        // Resets every negotiation and sting field, which also clears InNegotiation and
        // PromptShown on the customer object even though it has already left customers.
        ClearNegotiation();
    }

    // Helper to find vehicle near slot and remove it (safe)
    private void RemoveVehicleFromSlot(ParkingSlot slot)
    {
        // Looks up the listed car by the slot's plate as AcceptOffer does, but accepts it only
        // within 6 units of the slot position, so a car with the same plate elsewhere is left
        // alone. It returns quietly on a null slot or when nothing matches.
        if (slot == null) return;
        GTA.Vehicle found = null;
        foreach (GTA.Vehicle v in GTA.World.GetAllVehicles())
        {
            if (v == null || !v.Exists()) continue;
            string plate = GTA.Native.Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
            if (!string.IsNullOrEmpty(plate) && plate.Equals(slot.Plate, StringComparison.OrdinalIgnoreCase))
            {
                // also ensure it's near the slot
                float d = v.Position.DistanceTo(slot.Position);
                // A plate match that is too far away does not stop the loop, so a second car with
                // the same plate closer to the slot can still be found.
                if (d <= 6.0f)
                {
                    found = v;
                    break;
                }
            }
        }
        if (found != null && found.Exists())
        {
            // Undoes the listing setup in reverse: unfreeze, release the mission entity flag and
            // persistence, then delete. Each step has its own catch so one failing call does not
            // stop the deletion.
            try { GTA.Native.Function.Call(Hash.FREEZE_ENTITY_POSITION, found.Handle, false); } catch { }
            try { GTA.Native.Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, found.Handle, false, false); } catch { }
            try { found.IsPersistent = false; } catch { }
            try { found.Delete(); } catch { }
        }
    }


    // Negotiation system
    private void AttemptBargain()
    {
        // Asks for a counter price, prefilled with the current offer and capped at 12 characters;
        // empty input or text that does not parse as an int, including values beyond int range,
        // leaves the negotiation unchanged.
        string bargainInput = GTA.Game.GetUserInput(GTA.WindowTitle.FMMC_KEY_TIP10, negotiationOfferedPrice.ToString(), 12);
        int desiredPrice;
        if (string.IsNullOrWhiteSpace(bargainInput) || !int.TryParse(bargainInput, out desiredPrice)) return;

        // A counter at or below the customer's own offer is taken as is: the offer is lowered to
        // that value and the sale completes straight away through AcceptOffer.
        if (desiredPrice <= negotiationOfferedPrice)
        {
            negotiationOfferedPrice = desiredPrice;
            GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": Deal.", true, false);
            AcceptOffer();
            return;
        }

        // Asking more than the slot's listed price ends the negotiation at once, with no failed
        // attempt counted.
        if (desiredPrice > negotiationSlot.Price)
        {
            GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": You want more than the list price? Are you crazy?", true, false);
            RejectOffer();
            return;
        }

        // Tolerance above the suggested price depends on the bargain skill level
        double chance = 0.05;
        // The bargain skill level is both the number of failed counters allowed and, through the
        // switch, the margin over the suggested price the customer accepts: level 2 gives 15%, 3
        // gives 30%, 4 gives 50%, 5 gives 100%, and any other level 5%.
        int maxAttempts = skillLevel_Bargain;
        switch (skillLevel_Bargain)
        {
            case 2: chance = 0.15; break;
            case 3: chance = 0.30; break;
            case 4: chance = 0.50; break;
            case 5: chance = 1.00; break;
            default: chance = 0.05; break;
        }
        int ourSuggest = ResolveSuggestedPriceForSlot(negotiationSlot);
        // With a suggested price of 40,000 at level 3, agreeUpTo is 40,000 × 1.30 = 52,000: a
        // counter of 50,000 is accepted and 55,000 fails. The listed-price check above still caps
        // the counter first.
        double agreeUpTo = ourSuggest * (1.0 + chance);
        bool agree = false;
        if (desiredPrice <= agreeUpTo)
        {
            agree = true;
            // Only successful bargains feed Stat_DailyBargains.
            Stat_DailyBargains++;
        }
        else
        {
            agree = false;
        }

        if (agree)
        {
            // An agreed counter replaces the offer but does not sell; the player still confirms
            // with Yes, rejects with No, or bargains again from the new price.
            negotiationOfferedPrice = desiredPrice;
            GTA.UI.Notification.PostTicker(string.Format("{0}: Hmm... okay, I can do ${1:N0}.", negotiationCustomer.DisplayName, desiredPrice), true, false);
            string bargainHint = "New offer accepted. [" + GetPrompt("Yes") + "] Sell | [" + GetPrompt("No") + "] Reject";
            // The Bargain prompt is added only with skill above zero, the same condition
            // CheckControlPresses tests before calling this method.
            if (skillLevel_Bargain > 0) bargainHint += " | [" + GetPrompt("Bargain") + "] Bargain";
            bargainHint += ".";

            GTA.UI.Notification.PostTicker(bargainHint, true, false);
        }
        else
        {
            // negotiationFailedAttempts carries over between counters until ClearNegotiation
            // zeroes it. At level 1 the first failure gives 1 < 1 false and the customer leaves;
            // at level 3 the first two failures show 2 and then 1 tries left, and the third ends
            // it.
            negotiationFailedAttempts++;
            if (negotiationFailedAttempts < maxAttempts)
            {
                GTA.UI.Notification.PostTicker(string.Format("{0}: No, that's too high. ({1} tries left)", negotiationCustomer.DisplayName, maxAttempts - negotiationFailedAttempts), true, false);
            }
            else
            {
                GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": No way, that's too much.", true, false);
                RejectOffer();
            }
        }
    }

    /// <summary>
    /// Ends a negotiation with the customer walking off. It breaks the consecutive sales streak,
    /// marks the customer as heading back with a despawn deadline, sends the ped toward its
    /// entrance and posts a random angry line. With no active negotiation it only clears state.
    /// Unlike AcceptOffer, the customer stays in customers and the slot listing is kept.
    /// </summary>
    private void RejectOffer()
    {
        if (!negotiationActive || negotiationCustomer == null) { ClearNegotiation(); return; }
        Stat_ConsecutiveSales = 0;
        // HeadingBack and DespawnAtMs are set before the ped tasks, so the despawn deadline holds
        // even if the task calls throw.
        negotiationCustomer.HeadingBack = true;
        negotiationCustomer.DespawnAtMs = Game.GameTime + forcedDespawnDelayMs;
        try
        {
            negotiationCustomer.Ped.Task.ClearAll();
            negotiationCustomer.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { negotiationCustomer.EntrancePos });
        }
        catch { }
        GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + " walks away.", true, false);
        try
        {
            // Picks a random line from customerMadResponses; an empty array makes the indexing
            // throw and the catch skips the message.
            string madMsg = customerMadResponses[rng.Next(customerMadResponses.Length)];
            GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": " + madMsg, true, false);
        }
        catch { }
        ClearNegotiation();
    }

    /// <summary>
    /// Returns all negotiation and cop sting fields to their idle values and releases the
    /// customer's InNegotiation and PromptShown flags so the customer can be approached again.
    /// Calling it on an already cleared state only reassigns the same defaults.
    /// </summary>
    private void ClearNegotiation()
    {
        if (negotiationCustomer != null)
        {
            negotiationCustomer.InNegotiation = false;
            negotiationCustomer.PromptShown = false;
        }
        negotiationActive = false;
        negotiationCustomer = null;
        negotiationSlot = null;
        negotiationOfferedPrice = 0;
        negotiationOfferShown = false;
        negotiationOfferRevealTime = 0;
        negotiationDialogue = null;
        negotiationDialogueIndex = 0;
        negotiationNextDialogueTime = 0;
        negotiationFailedAttempts = 0;
        // Clearing also drops any cop sting state; CloseDealership skips its own ClearNegotiation
        // while a sting is active, leaving these fields for that flow.
        copStingActive = false;
        copStingStage = 0;
        copStingCustomer = null;
        copStingSlot = null;
    }

    // Parking slots and selling logic
    private void CheckControlPresses()
    {
        // An exception from the input lookup counts as not pressed rather than escaping this
        // method.
        bool interactJustPressed = false;
        try
        {
            interactJustPressed = IsInputJustPressed("Interact");
        }
        catch { interactJustPressed = false; }
        if (interactJustPressed)
        {
            // List if we're near a slot
            if (nearbySlot != null)
            {
                // Listing at a nearby slot takes priority over talking to customers; the native
                // action bound to the same input is suppressed so the game does not also act on
                // the press.
                SuppressNativeActionFor("Interact");
                HandleListVehicleAtNearbySlot();
            }
            else if (!negotiationActive)
            {
                // Interact looks for a customer only when no negotiation is running, within 2.5
                // units; a customer already flagged InNegotiation is ignored.
                CustomerInfo nearest = GetNearestCustomerForPlayer(2.5f);

                if (nearest != null && !nearest.InNegotiation)
                {
                    SuppressNativeActionFor("Interact");
                    // InNegotiation is set before StartNegotiation so the same customer cannot be
                    // picked twice; ClearNegotiation is what resets it.
                    nearest.InNegotiation = true;
                    StartNegotiation(nearest);
                }
            }
        }

        // Y / N keys for the negotiation confirmation
        if (negotiationActive && negotiationOfferShown)
        {
            // Yes counts only once the offer has been shown, while No below rejects at any point
            // of an active negotiation. Each handled key returns, so at most one of accept, reject
            // or bargain happens per call, with Yes checked first.
            if (IsInputJustPressed("Yes"))
            {
                SuppressNativeActionFor("Yes");
                AcceptOffer();
                return;
            }
        }
        if (negotiationActive && IsInputJustPressed("No"))
        {
            SuppressNativeActionFor("No");
            RejectOffer();
            return;
        }

        // Bargaining requires a shown offer and a bargain skill above zero.
        if (negotiationActive && negotiationOfferShown && skillLevel_Bargain > 0)
        {
            if (IsInputJustPressed("Bargain"))
            {
                SuppressNativeActionFor("Bargain");
                AttemptBargain();
                return;
            }
        }
    }

    /// <summary>
    /// Lists the vehicle the player is sitting in at nearbySlot. It checks the vehicle and slot,
    /// asks for a price prefilled with GetSuggestedPriceForVehicle, writes the listing onto the
    /// slot, then moves, freezes and persists the car there and saves the slots. Every refusal or
    /// cancel returns before the slot is modified.
    /// </summary>
    private void HandleListVehicleAtNearbySlot()
    {
        // Defensive: nothing to do without a nearby slot
        ParkingSlot slot = nearbySlot;
        string dealershipName = nearbySlotDealership;
        // nearbySlot and nearbySlotDealership are copied to locals first so the rest of the method
        // works on one consistent pair.
        if (slot == null || string.IsNullOrEmpty(dealershipName)) return;

        // Player must be inside the vehicle to list it
        Vehicle veh = Game.Player.Character.CurrentVehicle;
        if (veh == null || !veh.Exists())
        {
            GTA.UI.Notification.PostTicker("You must be in the vehicle to list it for sale.", true, false);
            return;
        }

        // Disallow listing of ambulances, fire trucks and models in the illegalModels list
        bool vehDisallowed = false;
        // Compares model hashes computed from the names, first ambulance and firetruk, then each
        // name in illegalModels; the loop stops at the first match.
        int vehModelHash = veh.Model.Hash;
        if (vehModelHash == new GTA.Model("ambulance").Hash) vehDisallowed = true;
        else if (vehModelHash == new GTA.Model("firetruk").Hash) vehDisallowed = true;
        else
        {
            foreach (string modelName in illegalModels)
            {
                if (new GTA.Model(modelName).Hash == vehModelHash) { vehDisallowed = true; break; }
            }
        }

        if (vehDisallowed)
        {
            GTA.UI.Notification.PostTicker("You cannot Sell it, This is Illegal Vehicle.", true, false);
            return;
        }

        // A slot already on sale is not overwritten; AcceptOffer frees it after a sale.
        if (slot.IsOnSale)
        {
            GTA.UI.Notification.PostTicker(slot.Name + " is already listing a vehicle and cannot be moved or deleted.", true, false);
            return;
        }

        // Current plate of the vehicle
        string defaultPlate = "";
        // The plate is read from the game and kept unchanged; a null result or exception leaves an
        // empty plate, which the plate matching in AcceptOffer and RemoveVehicleFromSlot then
        // never matches.
        try { defaultPlate = GTA.Native.Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, veh) ?? ""; } catch { defaultPlate = ""; }

        // Suggest a price based on the current vehicle
        int suggested = GetSuggestedPriceForVehicle(veh);
        string defaultPrice = suggested.ToString();

        // Prompt player to enter the price (default to the suggested value)
        string priceInput = GTA.Game.GetUserInput(GTA.WindowTitle.FMMC_KEY_TIP10, defaultPrice, 12);
        // Cancelling or blank input leaves the slot unchanged.
        if (string.IsNullOrWhiteSpace(priceInput)) return;
        int listingPrice;
        // Input is trimmed before parsing; zero, negative, non-numeric or out-of-range values
        // cancel with a message, so a price set here is always positive.
        if (!int.TryParse(priceInput.Trim(), out listingPrice) || listingPrice <= 0)
        {
            GTA.UI.Notification.PostTicker("Invalid price entered. Operation cancelled.", true, false);
            return;
        }

        // Keep plate as-is
        string enteredPlate = defaultPlate;

        // Capture model name BEFORE making persistent
        string capturedModelName = "";
        try
        {
            // ModelName stores the signed model hash formatted as decimal text, not a readable
            // name; a failure leaves it empty.
            capturedModelName = veh.Model.Hash.ToString();
        }
        catch
        {
            capturedModelName = "";
        }

        // Apply listing to slot
        slot.IsOnSale = true;
        slot.Price = listingPrice;
        slot.Plate = enteredPlate;
        slot.ModelName = capturedModelName;

        // Move vehicle to slot and lock it there until sold
        try
        {
            try
            {
                // Lifts the car 0.2 above the slot point and lets the native settle it on the
                // ground.
                veh.Position = slot.Position + new GTA.Math.Vector3(0, 0, 0.2f);
                GTA.Native.Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, veh.Handle);
            }
            catch { }

            // Keep the vehicle parked (display-only): mission entity, frozen in place
            try { veh.IsPersistent = true; } catch { }
            // Mission entity status, persistence and the freeze keep the display car in place, and
            // RemoveVehicleFromSlot reverses them before deleting it. The doors stay unlocked.
            try { GTA.Native.Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, veh.Handle, true, true); } catch { }
            try { GTA.Native.Function.Call(Hash.FREEZE_ENTITY_POSITION, veh.Handle, true); } catch { }
            try { veh.LockStatus = VehicleLockStatus.Unlocked; } catch { }
            // Writes slot.Plate back to the vehicle, the same text read earlier, so the plate
            // lookups during the sale see it.
            try { GTA.Native.Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh, slot.Plate ?? ""); } catch { }
        }
        catch { }

        SaveSlots();

        // Reset spawn timer and UI state so new customers appear promptly
        lastCustomerSpawnTime = Game.GameTime;
        // Restarting the spawn timer with a fresh random delay measures the next customer's
        // arrival from the moment of listing; nearbyNotified is cleared as well.
        nextCustomerSpawnDelay = GetRandomSpawnDelayMs();
        nearbyNotified = false;

        RefreshManageMenu();
        GTA.UI.Notification.PostTicker(
            string.Format("Vehicle listed for sale at {0} for ${1:N0}. The slot is now locked and the vehicle is secured.", slot.Name, listingPrice),
            true, false
        );

    }

    /// <summary>
    /// Marks a known dealership closed, saves that, updates its status menu item and sends its
    /// customers home, cancelling a negotiation there unless a cop sting is running. Unknown names
    /// return without any change. panic makes customers leave at speed 4.0 with a 15,000 ms despawn
    /// deadline, instead of walking at 1.0 with forcedDespawnDelayMs.
    /// </summary>
    private void CloseDealership(string dName, bool notify = true, bool panic = false)
    {
        if (!dealershipOpenStatus.ContainsKey(dName)) return;
        dealershipOpenStatus[dName] = false;
        SaveStatus();

        // Speed up customer departure
        float walkSpeed = panic ? 4.0f : 1.0f;

        // Update menu item text if present
        if (dealershipStatusItems.ContainsKey(dName))
        {
            var item = dealershipStatusItems[dName];
            // dealershipStatusItems is refilled by RefreshManageMenu, so the item text changes
            // here without rebuilding the menu.
            if (item != null) item.Text = "Status: Closed";
        }

        if (notify) GTA.UI.Notification.PostTicker("Dealership '" + dName + "' is now ~r~Closed~w~.", true, false);

        // Send all active customers of this dealership to leave
        int now = Game.GameTime;
        int despawnDelay = panic ? 15000 : forcedDespawnDelayMs;

        // Customers already heading back keep their existing deadline; the ToList copy lets the
        // loop run over a snapshot of customers.
        foreach (CustomerInfo c in customers.Where(c => c.DealershipName == dName && !c.HeadingBack).ToList())
        {
            c.HeadingBack = true;
            c.DespawnAtMs = now + despawnDelay;
            try
            {
                c.Ped.Task.ClearAll();
                c.Ped.Task.FollowPointRoute(walkSpeed, new Vector3[] { c.EntrancePos });
            }
            catch { }
        }

        // End any active negotiation for this dealership (a sting goes on: it closes the dealership itself)
        if (negotiationActive && negotiationCustomer != null && negotiationCustomer.DealershipName == dName && !copStingActive)
        {
            GTA.UI.Notification.PostTicker("Negotiation cancelled (Dealership Closed).", true, false);
            ClearNegotiation();
        }
    }


    // Menu Events (Standard NativeUI)
    private void OnMainMenuSelect(UIMenu sender, UIMenuItem item, int index)
    {
        // Selecting the premium features item closes every menu and arms the subtitle display by
        // setting showingPremiumFeatures, clearing premiumFeaturesSubtitleShown and recording the
        // start time.
        if (item == premiumFeaturesMenuItem)
        {
            _menuPool.CloseAllMenus();
            mainMenu.Visible = false;

            // Start showing subtitles for premium features
            showingPremiumFeatures = true;
            premiumFeaturesSubtitleShown = false;
            premiumFeaturesStartTime = Game.GameTime;
        }

        else if (item.Text == "Delete Dealership")
        {
            // The name is matched case-insensitively after trimming, and the stored spelling from
            // dealerships is used for all later removals and messages.
            string name = GTA.Game.GetUserInput(GTA.WindowTitle.FMMC_KEY_TIP10, "", 20); // Titled input
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim(); // Trim whitespace for better robustness

            // Ensure the name exists and can be deleted
            string existing = dealerships.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                GTA.UI.Notification.PostTicker("~o~No dealership found with that name!", true, false);
                return;
            }

            // Confirm wipe if sole
            if (dealerships.Count == 1)
            {
                // Deleting the last remaining dealership also resets stats, skills and missions,
                // so it needs an explicit confirmation; with more dealerships deletion goes ahead
                // directly.
                _menuPool.CloseAllMenus(); // Close menu to clearly show warning
                bool confirmed = false;
                bool cancelled = false;
                // Blocks inside this menu callback until Yes or No is pressed, yielding once per
                // frame with Script.Yield. The warning text and a 1 ms subtitle are redrawn on
                // each pass, and all control actions are disabled each frame so the keys do not
                // reach the game.
                while (!confirmed && !cancelled)
                {
                    new GTA.UI.TextElement("You have no more Dealership, If you Delete your Skills and Missions will be Reset", new System.Drawing.PointF(640, 100), 0.5f, System.Drawing.Color.Red, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center).Draw();
                    GTA.UI.Screen.ShowSubtitle("Press " + GetPrompt("Yes") + " to Delete and Press " + GetPrompt("No") + " to Cancel", 1);
                    GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
                    if (IsInputJustPressed("Yes")) confirmed = true;
                    else if (IsInputJustPressed("No")) cancelled = true;
                    Script.Yield();
                }
                // Cancelling reopens the main menu, since all menus were closed before the prompt.
                if (cancelled)
                {
                    GTA.UI.Notification.PostTicker("Deletion cancelled.", true, false);
                    mainMenu.Visible = true;
                    return;
                }
                ResetAllStats();
                GTA.UI.Notification.PostTicker("~r~Stats, Skills, and Missions have been reset.", true, false);
            }

            // Removes the dealership from the list and from every per-name dictionary; the
            // ContainsKey checks make missing entries harmless.
            dealerships.Remove(existing);
            if (dealershipEntrances.ContainsKey(existing)) dealershipEntrances.Remove(existing);
            if (entranceChangePending.ContainsKey(existing)) entranceChangePending.Remove(existing);
            if (parkingSlots.ContainsKey(existing)) parkingSlots.Remove(existing);

            // Clean up status and guards + services
            if (dealershipOpenStatus.ContainsKey(existing)) dealershipOpenStatus.Remove(existing);
            // A guard is looked up only when the dealership has a services entry, and only the
            // first guard with this dealership name is deleted and removed from activeGuards.
            if (dealershipServices.ContainsKey(existing))
            {
                Guard g = activeGuards.FirstOrDefault(x => x.DealershipName == existing);
                if (g != null) { try { g.Ped.Delete(); } catch { } activeGuards.Remove(g); }
                dealershipServices.Remove(existing);
            }
            SaveServices();

            // The blip is removed and each affected store is saved before the menus are rebuilt;
            // this path also refreshes the create menu so the next unlock cost follows the new
            // count.
            RemoveBlip(existing);
            SaveDealerships();
            SaveEntrances();
            SaveSlots();
            SaveStatus();

            GTA.UI.Notification.PostTicker("~r~Dealership '" + existing + "' deleted!", true, false);
            RefreshManageMenu();
            RefreshCreateMenu();
        }
    }
    private void OnCreateMenuSelect(UIMenu sender, UIMenuItem item, int index)
    {
        if (item.Text == "Unlock New Dealership")
        {
            // GetNextDealershipCost gives the unlock price; the first dealership skips the money
            // check whatever the cost.
            int cost = GetNextDealershipCost();
            bool isFirst = dealerships.Count == 0;

            // Check if player has enough money
            if (!isFirst && Game.Player.Money < cost)
            {
                GTA.UI.Notification.PostTicker(string.Format("~r~You don't have enough money. You need ${0:N0}.", cost), true, false);
                return;
            }

            // Names are limited to 20 characters, trimmed, and any pipe character becomes a dash
            // before the case-insensitive duplicate check, so "Lot|A" is stored as "Lot-A" and
            // clashes with an existing "lot-a".
            string name = GTA.Game.GetUserInput(GTA.WindowTitle.FMMC_KEY_TIP10, "", 20); // Titled bottom input (limit: 20)
            if (string.IsNullOrWhiteSpace(name)) return;

            name = name.Trim();
            name = name.Replace("|", "-");
            if (dealerships.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                GTA.UI.Notification.PostTicker("~o~Dealership already exists.", true, false);
                return;
            }

            // Deduct money and create dealership
            if (isFirst)
            {
                // Taking the first dealership sets the player's cash to zero instead of charging a
                // price; later ones subtract the cost checked above.
                Game.Player.Money = 0;
                GTA.UI.Screen.ShowSubtitle("New Journey as Dealership Manager Started", 5000);
            }
            else
            {
                Game.Player.Money -= cost;
                GTA.UI.Notification.PostTicker(string.Format("~g~Paid ${0:N0} for the new dealership.", cost), true, false);
            }
            
            dealerships.Add(name);
            SaveDealerships();

            // A new dealership starts closed, with no entrance change pending and an empty slot
            // list; the ContainsKey guards keep any existing entries.
            if (!dealershipOpenStatus.ContainsKey(name)) dealershipOpenStatus[name] = false;
            SaveStatus();

            GTA.UI.Notification.PostTicker("~g~Dealership '" + name + "' created!", true, false);

            if(!entranceChangePending.ContainsKey(name)) entranceChangePending[name] = false;
            if (!parkingSlots.ContainsKey(name)) parkingSlots[name] = new List<ParkingSlot>();

            RefreshManageMenu();
            RefreshCreateMenu();
        }
        else if (item.Text == "Delete Dealership")
        {
            // Follows the main menu's Delete Dealership flow, except that cancelling reopens
            // createDealershipMenu and only the manage menu is refreshed afterwards.
            string name = GTA.Game.GetUserInput(GTA.WindowTitle.FMMC_KEY_TIP10, "", 20); // Titled input
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim(); // Trim whitespace for better robustness

            // Ensure the name exists and can be deleted
            string existing = dealerships.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                GTA.UI.Notification.PostTicker("~o~No dealership found with that name!", true, false);
                return;
            }

            // Confirm wipe if sole
            if (dealerships.Count == 1)
            {
                _menuPool.CloseAllMenus();
                bool confirmed = false;
                bool cancelled = false;
                while (!confirmed && !cancelled)
                {
                    new GTA.UI.TextElement("You have no more Dealership, If you Delete your Skills and Missions will be Reset", new System.Drawing.PointF(640, 100), 0.5f, System.Drawing.Color.Red, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center).Draw();
                    GTA.UI.Screen.ShowSubtitle("Press " + GetPrompt("Yes") + " to Delete and Press " + GetPrompt("No") + " to Cancel", 1);
                    GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
                    if (IsInputJustPressed("Yes")) confirmed = true;
                    else if (IsInputJustPressed("No")) cancelled = true;
                    Script.Yield();
                }
                if (cancelled)
                {
                    GTA.UI.Notification.PostTicker("Deletion cancelled.", true, false);
                    createDealershipMenu.Visible = true;
                    return;
                }
                ResetAllStats();
                GTA.UI.Notification.PostTicker("~r~Stats, Skills, and Missions have been reset.", true, false);
            }

            dealerships.Remove(existing);
            if (dealershipEntrances.ContainsKey(existing)) dealershipEntrances.Remove(existing);
            if (entranceChangePending.ContainsKey(existing)) entranceChangePending.Remove(existing);
            if (parkingSlots.ContainsKey(existing)) parkingSlots.Remove(existing);

            // Also clean up dealership closed status and guards + services for the dealership
            if (dealershipOpenStatus.ContainsKey(existing)) dealershipOpenStatus.Remove(existing);
            if (dealershipServices.ContainsKey(existing))
            {
                 Guard g = activeGuards.FirstOrDefault(x => x.DealershipName == existing);
                if (g != null)
                {
                    try { g.Ped.Delete(); } catch { }
                    activeGuards.Remove(g);
                }
                dealershipServices.Remove(existing);
            }
            SaveServices();

            RemoveBlip(existing);

            SaveDealerships();
            SaveEntrances();
            SaveSlots();
            SaveStatus();

            GTA.UI.Notification.PostTicker("~r~Dealership '" + existing + "' deleted!", true, false);
            RefreshManageMenu();
        }
    }
    /// <summary>
    /// Routes settings items by their text: the two hotkey items set isWaitingForKeyInput and store
    /// Menu or Core in keyToChange to mark which binding the next key press is for.
    /// </summary>
    private void OnSettingsMenuSelect(UIMenu sender, UIMenuItem item, int index)
    {
        if (item.Text.StartsWith("Dealership Menu Key"))
        {
            GTA.UI.Notification.PostTicker("Press any key on your keyboard to set as Dealership Menu hotkey (ESC or [B] to cancel).", true, false);
            isWaitingForKeyInput = true;
            keyToChange = "Menu";
        }
        else if (item.Text.StartsWith("DealerCore Menu Key"))
        {
            GTA.UI.Notification.PostTicker("Press any key on your keyboard to set as Dealer Core hotkey (ESC or [B] to cancel).", true, false);
            isWaitingForKeyInput = true;
            keyToChange = "Core";
        }
        else if (item.Text == "~h~~p~ORDER YOUR MOD")
        {
            // The two link items open a web page through Process.Start with the shell's default
            // handler.
            System.Diagnostics.Process.Start("https://vendor.example/order.html");
        }
        else if (item.Text == "~h~~p~CONTACT DEVELOPER")
        {
            System.Diagnostics.Process.Start("https://vendor.example/contact.html");
        }
    }


    /// <summary>
    /// Only the Wanted Realism checkbox is handled; its new state goes into WantedRealism and is
    /// saved immediately.
    /// </summary>
    private void OnSettingsMenuCheckboxChange(UIMenu sender, UIMenuCheckboxItem item, bool checked_)
    {
        if (item.Text == "Wanted Realism")
        {
            WantedRealism = checked_;
            SaveSettings();
        }
    }
    
    /// <summary>
    /// Takes the submenus of a menu that is about to be rebuilt out of the pool, all but the shared
    /// CCTV and guard menus, unless one of them is on screen.
    /// </summary>
    private void RemoveSubMenusFromPool(UIMenu menu)
    {
        var old = SubMenusOf(menu).ToList();
        // Nothing is taken out while any collected submenu is visible, so a rebuild never pulls an
        // open menu from under the player. Removal calls RemoveAll with old.Contains on the list
        // returned by the pool's ToList.
        if (!old.Any(m => m.Visible)) _menuPool.ToList().RemoveAll(old.Contains);
    }

    private IEnumerable<UIMenu> SubMenusOf(UIMenu menu)
    {
        // Walks the child tree depth first and yields each submenu after its own descendants. The
        // cctvMenu and guardMenu filter runs before the recursion, so those menus and everything
        // below them are skipped.
        return menu.Children.Values.Where(m => m != cctvMenu && m != guardMenu).SelectMany(m => SubMenusOf(m).Concat(new[] { m }));
    }

    // Menu Refreshers
    private void RefreshManageMenu()
    {
        // Old submenus leave the pool before Clear so refreshes do not pile up stale copies;
        // dealershipStatusItems is emptied because the loop fills it again.
        RemoveSubMenusFromPool(manageMenu);
        manageMenu.Clear();
        dealershipStatusItems.Clear();

        if (dealerships.Count == 0)
        {
            manageMenu.AddItem(new UIMenuItem("No Dealerships Found"));
            return;
        }

        // Dealerships are shown in case-insensitive alphabetical order; one without a
        // ServiceProfile gets an empty profile here, so the bills and services code below can
        // index dealershipServices[dName] directly.
        foreach (string dName in dealerships.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!dealershipServices.ContainsKey(dName)) dealershipServices[dName] = new ServiceProfile();

            var subMenu = _menuPool.AddSubMenu(manageMenu, dName, "Manage this specific dealership.");

            // Status
            bool isOpen = dealershipOpenStatus.ContainsKey(dName) && dealershipOpenStatus[dName];
            var statusItem = new UIMenuItem("Status: " + (isOpen ? "Opened" : "Closed"), "Toggle dealership open/closed");
            // The status item is registered by name so CloseDealership can rewrite its text later.
            dealershipStatusItems[dName] = statusItem;
            subMenu.AddItem(statusItem);

            // Entrance
            string entLabel = dealershipEntrances.ContainsKey(dName) ? "Entrance: SET (" + FormatVector3(dealershipEntrances[dName]) + ")" : "Entrance: NOT SET";
            var entranceStatusItem = new UIMenuItem(entLabel, "The coordinates of the dealership entrance.");
            entranceStatusItem.Enabled = false;
            subMenu.AddItem(entranceStatusItem);

            var setEntranceItem = new UIMenuItem("Set Entrance", "Set your current location as the entrance for this dealership.");
            subMenu.AddItem(setEntranceItem);
            // Every listed dealership gets an entranceChangePending entry, false by default, which
            // the Set Entrance handler below sets to true.
            if (!entranceChangePending.ContainsKey(dName)) entranceChangePending[dName] = false;

            // Services Menu
            UIMenuItem servicesItem = new UIMenuItem("Services", "Buy or Manage Security Services.");
            subMenu.AddItem(servicesItem);
            var dealershipServicesMenu = new UIMenu("Services", "Manage Security Services.");
            // The services menu joins the pool before being bound to its item, and
            // SetupServicesSubmenu fills it for this dealership.
            _menuPool.Add(dealershipServicesMenu);
            SetupServicesSubmenu(dealershipServicesMenu, dName);
            subMenu.BindMenuToItem(dealershipServicesMenu, servicesItem);

            // Slots
            SetupSlotMenu(subMenu, dName);

            // Bills and Rents
            UIMenuItem billsItem = new UIMenuItem("Bills and Rents", "Pay daily bills for this dealership.");
            subMenu.AddItem(billsItem);
            // A disabled label showing DaysActive from the profile; its value is fixed when the
            // menu is refreshed.
            UIMenuItem daysActiveLabel = new UIMenuItem(string.Format("Day: {0}", dealershipServices[dName].DaysActive), "Days since dealership creation.") { Enabled = false };
            subMenu.AddItem(daysActiveLabel);

            var billsMenu = new UIMenu("Bills and Rents", "Manage Bills");
            _menuPool.Add(billsMenu);
            subMenu.BindMenuToItem(billsMenu, billsItem);

            // Refresh bills menu every time it opens
            billsMenu.OnMenuOpen += (sender) => 
            {
                 // The bills menu is cleared and rebuilt on every open, so each visit reads the
                 // current profile, slot count and lastPaidProfiles entry.
                 billsMenu.Clear();
                 
                 // A zero-sized white rectangle is set as the banner.
                 billsMenu.SetBannerType(new UIResRectangle(new System.Drawing.Point(0, 0), new System.Drawing.Size(0, 0), System.Drawing.Color.White));
                 
                 var profile = dealershipServices[dName];
                 
                 // Vehicles
                 billsMenu.AddItem(new UIMenuItem(string.Format("Vehicles: {0}", profile.Vehicles), "Daily cost per vehicle.") { Enabled = false });

                 // Slots (paid per parking slot)
                 int slotCount = parkingSlots.ContainsKey(dName) ? parkingSlots[dName].Count : 0;
                 // The slot row shows the number of parking slots for the dealership, or 0 when it
                 // has no slot list.
                 billsMenu.AddItem(new UIMenuItem(string.Format("Slots ({0})", slotCount), "Daily cost per parking slot.") { Enabled = false });

                 // Cleaners

                 billsMenu.AddItem(new UIMenuItem(string.Format("Cleaners: x{0} @ ${1:N0}", profile.CleanerCount, profile.Cleaner), "Managed by MedDealer/other companies. Not emergency services.") { Enabled = false });

                 // Try to capture last paid breakdown (if payment already occurred)
                 ServiceProfile lastPaid;
                 // A lastPaidProfiles entry means a payment has been recorded for this dealership;
                 // it switches the service rows, totals and colours below to the recorded figures.
                 bool hasLastPaid = lastPaidProfiles.TryGetValue(dName, out lastPaid);

                 // Single row with all current active services (hardcoded root labels)
                 string[] serviceKeys = new string[] { "Garage", "Security", "Landscaping", "L Assistance", "Extras" };
                 int totalPaidForDealership = 0;
                 billsMenu.AddItem(new UIMenuItem("Active Services", "Current active services"){ Enabled = false });

                 // For each active service display a row with type (Paid/Free) and cost
                 bool anyActive = false;
                 // Goes through the five fixed service keys in order. With a recorded payment the
                 // row type and cost come from that payment; otherwise they come from the current
                 // profile with $0 shown. Keys whose type is None are left out either way.
                 foreach (string key in serviceKeys)
                 {
                     string typeStr = profile.Services.ContainsKey(key) ? profile.Services[key] : "None";

                     // If a last-paid breakdown exists, prefer it for paid cost/type (shows paid amount, not 0)
                     if (hasLastPaid)
                     {
                         string lastType = lastPaid.Services.ContainsKey(key) ? lastPaid.Services[key] : "None";
                         if (string.Equals(lastType, "None", StringComparison.OrdinalIgnoreCase)) continue; // keep omitted if truly None
                         anyActive = true;

                         int cost = 0;
                         // Only a Paid type carries a cost, taken from the recorded profile:
                         // Extras sums MonitorLot, CustomerLot and BetterCoffee, so 20 + 30 + 10
                         // shows $60, while a Free row shows $0.
                         if (string.Equals(lastType, "Paid", StringComparison.OrdinalIgnoreCase))
                         {
                             if (key == "Garage") cost = lastPaid.GarageLift;
                             else if (key == "Security") cost = lastPaid.Guard;
                             else if (key == "Landscaping") cost = lastPaid.Landscaping;
                             else if (key == "L Assistance") cost = lastPaid.Cleaner;
                             else if (key == "Extras") cost = lastPaid.MonitorLot + lastPaid.CustomerLot + lastPaid.BetterCoffee;
                             totalPaidForDealership += cost;
                         }

                        string rootName = GetServiceRootName(key);
                        string displayServiceName = "~h~" + rootName;
                        string displayTypeStr = ColorizeTypeString(lastType);
                        string itemTextShown = displayServiceName + " : " + displayTypeStr;
                        string rightMoneyShown = "$" + cost;
                        UIMenuItem shownItem = new UIMenuItem(itemTextShown, "Service active");
                        shownItem.SetRightLabel(rightMoneyShown);
                        billsMenu.AddItem(shownItem);
                     }
                     else
                     {
                         // No last-paid breakdown (e.g., dealership just created) — show currently configured service without amount
                         if (string.Equals(typeStr, "None", StringComparison.OrdinalIgnoreCase)) continue;
                         anyActive = true;
                         string rootName = GetServiceRootName(key);
                         string displayServiceName = "~h~" + rootName;
                        string displayTypeStr = ColorizeTypeString(typeStr);
                        string itemTextShown = displayServiceName + " : " + displayTypeStr;
                        UIMenuItem shownItem = new UIMenuItem(itemTextShown, "Service active");
                        shownItem.SetRightLabel("$0");
                        // also paint the pending items black
                        shownItem.ForeColor = System.Drawing.Color.Black;
                        shownItem.HighlightedForeColor = System.Drawing.Color.Black;
                        billsMenu.AddItem(shownItem);
                     }
                 }
                 // If no active services and no last-paid breakdown, show a placeholder entry
                 if (!anyActive && !hasLastPaid)
                 {
                     // When nothing is active and no payment exists, an Active Services header and
                     // a disabled None row make the empty state visible.
                     billsMenu.AddItem(new UIMenuItem("Active Services", "Current active services"){ Enabled = false });
                     UIMenuItem noneItem = new UIMenuItem("None", "None") { Enabled = false };
                     noneItem.ForeColor = System.Drawing.Color.Black;
                     noneItem.HighlightedForeColor = System.Drawing.Color.Black;
                     billsMenu.AddItem(noneItem);
                 }

                 int billedTotal = 0;
                 int secondlyServicesTotal = 0;
                 int coolingServicesTotal = 0;
                 int vehiclesBill = 0;
                 if (hasLastPaid)
                 {
                     // Use recorded per-category ledger so we don't double-count combined services
                     vehiclesBill = lastPaid.LastPaidVehicles;
                     secondlyServicesTotal = Math.Max(0, lastPaid.LastPaidGarage + lastPaid.LastPaidSecurity + lastPaid.LastPaidExtras); // paid-only
                     coolingServicesTotal = Math.Max(0, lastPaid.LastPaidLandscaping + lastPaid.LastPaidCleaner); // paid-only
                     // Parking lots from last payment
                     int parkingBill = lastPaid.LastPaidParking;
                     // Billed backward: everything paid before midnight
                     billedTotal = Math.Max(0, vehiclesBill + parkingBill + secondlyServicesTotal);
                 }
                 // else billedTotal remains 0

                 // Interest: $0 unless the 3-day payment failed
                 int interestTotal = (dealershipServices.ContainsKey(dName) && dealershipServices[dName].PaymentFailures >= 3) ? 100 : 0;

                 // Residual Bill (today's projection) includes garage-lift, extras, cleaners, and vehicle costs
                 int residualBill = profile.Vehicles * profile.VehicleCost;
                 // Add parking lot costs (use project for current day)
                 int paidSlots = parkingSlots.ContainsKey(dName) ? parkingSlots[dName].Count : 0;
                 // Today's projection adds slots × parkingSlotCostPerLot to vehicles ×
                 // VehicleCost, then every service cost in the profile. With 2 vehicles at 500, 3
                 // slots at 100 a lot and services summing 250, residualBill is 1,000 + 300 + 250
                 // = 1,550.
                 residualBill += paidSlots * parkingSlotCostPerLot;
                 // Add secondly services (garage lift, guard, landscaping, extras, cleaners) for today
                 residualBill += profile.GarageLift + profile.Guard + profile.Cleaner + profile.Landscaping + profile.MonitorLot + profile.CustomerLot + profile.BetterCoffee;

                 // Show a compact Last Payment header in this submenu (if available)
                 if (hasLastPaid)
                 {
                     // The header shows the recorded payment's Day and TotalGenerated on a
                     // disabled row.
                     int lastPaidTotal = lastPaid.TotalGenerated;
                     var headerItem = new UIMenuItem(string.Format("Last Payment ({0})", lastPaid.Day), "~h~Last Payment");
                     headerItem.Enabled = false;
                     headerItem.ForeColor = System.Drawing.Color.Black;
                     headerItem.HighlightedForeColor = System.Drawing.Color.Black;
                     headerItem.SetLeftBadge(UIMenuItem.BadgeStyle.None);
                     headerItem.SetRightBadge(UIMenuItem.BadgeStyle.None);
                     headerItem.SetRightLabel("$" + lastPaidTotal);
                     billsMenu.AddItem(headerItem);
                 }

                 // Split residual: leftover parking lots go to bottom, rest stays with vehicles
                 int paidSlotsCount = parkingSlots.ContainsKey(dName) ? parkingSlots[dName].Count : 0;
                 int totalParkingCost = paidSlotsCount * parkingSlotCostPerLot;

                 // Create bills display item. We'll set colors after selecting which payload to display.
                // Expected Bill uses the original residual description (vehicles × cost + parking + services + cleaners)

                 // FIRST payment: There's no previous day — the First Payment is completely free
                 // Billed = 0, Interest = 0, Total = $0
                 // Second day onward: Payment Failed yesterday adds $100 interest
                 int rTotal;
                 int iTotal;
                 int bTotal;

                 if (hasLastPaid)
                 {
                     int changeOnPrevious = Math.Abs(lastPaid.VehiclesCostDiff) + Math.Abs(lastPaid.ParkingCostDiff) + Math.Abs(lastPaid.ServicesCostDiff);
                     // Billed = total actually charged (cost + change when price was increased)
                     if (lastPaid.TotalGenerated > 0)
                     {
                         bTotal = lastPaid.TotalGenerated;
                     }
                     else
                     {
                         bTotal = 0;
                     }
                     rTotal = residualBill;
                     iTotal = changeOnPrevious; // change that caused cost difference
                 }
                 else
                 {
                      // First day: completely free, no bills, no interest
                      rTotal = residualBill; // for reference only, not shown
                      iTotal = 0;
                      bTotal = 0; // total = $0 for first payment
                 }

                 // Payload selection: Distribute Quarters as Expected Bill, use actual today for Total
                 int cquart = CalculateQuarterOfCurrentDate();
                 // dispInterest starts from interestTotal, which is 100 once PaymentFailures
                 // reaches 3 and 0 otherwise.
                 int dispResidual = residualBill;
                 int dispInterest = interestTotal;
                 int dispBilled;

                 // Divides the displayed expected bill and interest by the quarter number
                 // CalculateQuarterOfCurrentDate returns, using integer division. Quarter 3 turns
                 // a 1,550 residual into 516 and interest of 100 into 33, while quarter 1 or any
                 // other value shows the full amounts. The Total row always shows bTotal, which is
                 // the recorded TotalGenerated when positive and 0 otherwise.
                 if (cquart == 4) { dispResidual /= 4; dispInterest /= 4; dispBilled = bTotal; }
                 else if (cquart == 3) { dispResidual /= 3; dispInterest /= 3; dispBilled = bTotal; }
                 else if (cquart == 2) { dispResidual /= 2; dispInterest /= 2; dispBilled = bTotal; }
                 else { dispResidual = residualBill; dispInterest = interestTotal; dispBilled = bTotal; }

                 // We'll create the three bill UIMenuItems now. After payload selection we'll set colors:
                 // Residual Bill = Pending Bill for the day (black)
                 // Interest = Interest is black
                 // Billed = previously charged amount if interest is black, otherwise green
                 var residualItem = new UIMenuItem("~h~Expected Bill", "Expected bill for today (if you pay today).");
                 residualItem.Enabled = true;
                 residualItem.SetLeftBadge(UIMenuItem.BadgeStyle.None);
                 residualItem.SetRightBadge(UIMenuItem.BadgeStyle.None);
                 residualItem.SetRightLabel("$" + dispResidual);
                 billsMenu.AddItem(residualItem);

                 var interestItem = new UIMenuItem("~h~Interest", "Interest due to failed payments");
                 interestItem.Enabled = true;
                 interestItem.SetLeftBadge(UIMenuItem.BadgeStyle.None);
                 interestItem.SetRightBadge(UIMenuItem.BadgeStyle.None);
                 interestItem.SetRightLabel("$" + dispInterest);
                 billsMenu.AddItem(interestItem);

                 var billedItem = new UIMenuItem("~h~Total", "Total Balance you have to Pay (Today Consumed Services + Interest)");
                 billedItem.Enabled = true;
                 billedItem.SetLeftBadge(UIMenuItem.BadgeStyle.None);
                 billedItem.SetRightBadge(UIMenuItem.BadgeStyle.None);
                 billedItem.SetRightLabel("$" + dispBilled);
                 billsMenu.AddItem(billedItem);

                 // Whether the last payment incurred an interest fee — used for colouring the bills
                 bool lastPaidHadInterest = hasLastPaid && lastPaid.InterestAssessed;

                 // Compute colors: default to black for residual, green for billed
                 System.Drawing.Color residualColorToUse = System.Drawing.Color.Black;
                 System.Drawing.Color interestColorToUse = System.Drawing.Color.Black;
                 System.Drawing.Color billedColorToUse = System.Drawing.Color.Green;

                 // Colours depend on the recorded payment: a zero BillableSum gives black rows
                 // with dark red interest, a DOWNTIME state (case-insensitive) gives green
                 // interest, and any other state gives a green expected bill. Without a payment
                 // all three rows are black.
                 if (hasLastPaid)
                 {
                     if (lastPaid.BillableSum == 0)
                     {
                         // Zero-charge last payment — black tones, interest in dark red
                         residualColorToUse = System.Drawing.Color.Black;
                         billedColorToUse  = System.Drawing.Color.Black;
                         interestColorToUse = System.Drawing.Color.DarkRed;
                     }
                     else if (string.Equals(lastPaid.State, "DOWNTIME", StringComparison.OrdinalIgnoreCase))
                     {
                         // Interest due (DOWNTIME): interest is green, the rest black
                         residualColorToUse = System.Drawing.Color.Black;
                         interestColorToUse = System.Drawing.Color.Green;
                         billedColorToUse  = System.Drawing.Color.Black;
                     }
                     else
                     {
                         // LIVING: Pending is green, total is black; interest is black
                         residualColorToUse = System.Drawing.Color.Green;
                         interestColorToUse = System.Drawing.Color.Black;
                         billedColorToUse   = System.Drawing.Color.Black;
                     }
                 }
                 else
                 {
                     // No previous payment: zero-charge flow — all black
                     residualColorToUse = System.Drawing.Color.Black;
                     interestColorToUse = System.Drawing.Color.Black;
                     billedColorToUse   = System.Drawing.Color.Black;
                 }

                 // Apply colors to created items
                 residualItem.ForeColor = residualColorToUse;
                 residualItem.HighlightedForeColor = residualColorToUse;
                 interestItem.ForeColor = interestColorToUse;
                 interestItem.HighlightedForeColor = interestColorToUse;
                 billedItem.ForeColor = billedColorToUse;
                 billedItem.HighlightedForeColor = billedColorToUse;

                 // Initialize checkbox text to reflect unselected state (payload = 0)
                 UIMenuCheckboxItem payCheckbox = new UIMenuCheckboxItem("Checkout", false, "~h~Payment");
                 // The Checkout checkbox starts unchecked and is created anew on each open, so its
                 // state does not carry over between visits.
                 billsMenu.AddItem(payCheckbox);
                 // Toggling rewrites the checkbox label and hands the checkbox, dealership and
                 // payload to ApplyPendingPaymentForSelected.
                 payCheckbox.CheckboxEvent += (selectedSender, ev) =>
                 {
                     int payload = ev ? 0 : 0;
                     // Immediately update Checkout to reflect selection: $0 when unchecked, $N when checked
                     if (ev)
                     {
                         payCheckbox.Text = "~h~Checkout : " + "$" + payload;
                     }
                     else
                     {
                         payCheckbox.Text = "~h~Checkout : 0";
                     }
                     ApplyPendingPaymentForSelected(payCheckbox, dName, payload);
                 };

                 // The menu is made visible at the end of the open handler, after all rows have
                 // been added.
                 billsMenu.Visible = true;
            };
            // SetupBillsMenu receives the bills menu together with the status, entrance and Set
            // Entrance items for this dealership.
            SetupBillsMenu(billsMenu, setEntranceItem, entranceStatusItem, statusItem, dName);

            // Submenu items are routed by index and text. Index 2 is Set Entrance because status,
            // entrance label and Set Entrance were added in that order; index 4 and above with " :
            // " in the text is treated as a service button.
            subMenu.OnItemSelect += (sender, item, index) =>
            {
                // ALWAYS check for null FIRST before accessing any properties
                if (item == null) return;

                if (sender == subMenu && index == 2) // Set Entrance
                {
                    // Set Entrance only arms entranceChangePending and hides the submenu; the
                    // ticker tells the player to confirm at the spot with Y or cancel with N.
                    entranceChangePending[dName] = true;
                    GTA.UI.Notification.PostTicker("~y~Go to the exact physical entrance location and press ~g~Y ~y~to confirm, or ~r~N ~y~to cancel.", true, false);
                    subMenu.Visible = false; // Close menu while they decide
                }
                else if (index >= 4 && item.Text.Contains(" : ")) // Service buttons ("Name : State")
                {
                    // Look up the submenu bound to this item
                    UIMenu serviceSubMenu = sender.Children.ContainsKey(item) ? sender.Children[item] : null;
                    // The bound submenu is found through sender.Children; an item without one
                    // posts a notice and stops.
                    if (serviceSubMenu == null)
                    {
                        GTA.UI.Notification.PostTicker("~o~Service menu not available.", true, false);
                        return;
                    }

                    // Also update the parent item's text so it reflects the service state immediately
                    UIMenuItem parentItem = item;

                    // One handler a service submenu, however often its item is selected.
                    if (!wiredServiceSubMenus.Add(serviceSubMenu)) return;
                    // wiredServiceSubMenus.Add returns false for a submenu already wired, so
                    // selecting the same service item again does not stack a second handler.
                    serviceSubMenu.OnItemSelect += (snd, it, idx) =>
                    {
                        // Indexes below 4 cover the option items Free, Paid and Remove; the chosen
                        // word is read from the item's text.
                        if (idx < 4) // Option: Free, Paid, or Remove
                        {
                            string word = it.Text;
                            bool alreadyActive = false;
                            // Check if we are trying to buy a service that is already active
                            if (dealershipServices.ContainsKey(dName))
                            {
                                var currentProfile = dealershipServices[dName];
                                // The service key is the part of the parent item's text before " :
                                // ", and a stored state such as "Paid (x)" is compared only up to
                                // " (", so choosing Paid while Paid is stored is refused.
                                string root = parentItem.Text.Split(new[] {" : "}, StringSplitOptions.None)[0];
                                if (currentProfile.Services.ContainsKey(root))
                                {
                                    // Compare only root, old flags stripped handled below
                                    var parts = currentProfile.Services[root].Split(new[] {" ("}, StringSplitOptions.None);
                                    if (parts.Length > 0 && parts[0] == word) alreadyActive = true;
                                }
                            }

                            // Re-selecting the active option closes all menus and reopens
                            // servicesMenu without changing anything; Remove is always let
                            // through.
                            if (alreadyActive && word != "Remove")
                            {
                                Notification.PostTicker("Service is already active", true, false);
                                _menuPool.CloseAllMenus();
                                servicesMenu.Visible = true;
                                return;
                            }

                            // Apply the service change
                            it.Text = "| " + word; // This menu is primarily a summary display
                            // The option's text becomes "| " plus the word; the Remove branch
                            // below looks for "| Remove" in this text, so the prefix must be
                            // written first.
                            serviceSubMenu.Visible = false;

                            if (dealershipServices.ContainsKey(dName))
                            {
                                var profile = dealershipServices[dName];
                                int refundCost = 0;

                                // needsRefund is true when the stored state before " (" is
                                // anything but None. For a change to Free or Paid the state is
                                // then set to None and the stored cost goes into refundCost, with
                                // the GuardLot, LandscapingLot or Extras fields cleared along the
                                // way.
                                string rootServiceName = parentItem.Text.Split(new[] {" : "}, StringSplitOptions.None)[0];
                                bool needsRefund = false;
                                if (profile.Services.ContainsKey(rootServiceName)) {
                                     string[] parts = profile.Services[rootServiceName].Split(new[] {" ("}, StringSplitOptions.None);
                                     if (parts.Length > 0 && parts[0] != "None") needsRefund = true;
                                }

                                // Handle removal refund properly: Clear state first, then refund outside check block
                                if (needsRefund)
                                {
                                    // Temporarily mark as None to accurately calculate refund amounts; a
                                    // removal keeps the state for its Free check and clears it below.
                                    if (word != "Remove") profile.Services[rootServiceName] = "None";

                                    if (rootServiceName == "Garage" && profile.GarageLift > 0) refundCost = profile.GarageLift;
                                    else if (rootServiceName == "Security" && profile.Guard > 0) { refundCost = profile.Guard; profile.GuardLot = false; }
                                    else if (rootServiceName == "Landscaping" && profile.Landscaping > 0) { refundCost = profile.Landscaping; profile.LandscapingLot = false; }
                                    else if (rootServiceName == "L Assistance" && profile.Cleaner > 0) refundCost = profile.Cleaner;
                                    else if (rootServiceName == "Extras") {
                                        refundCost = profile.MonitorLot + profile.CustomerLot + profile.BetterCoffee;
                                        profile.MonitorLot = 0;
                                        profile.CustomerLot = 0;
                                        profile.BetterCoffee = 0;
                                        profile.ExtrasLot = false;
                                        profile.ExtrasLotProvider = "None";
                                    }
                                }

                                // Compute refund from stored amounts before clearing
                                int leaveExtraFee = 0;
                                // Removing a service that was Free sets a leave fee of 10; the
                                // check reads the stored state, which is still intact here for
                                // Remove. Only the branch whose key equals rootServiceName is
                                // tested.
                                if (word == "Remove")
                                {
                                    // Garage
                                    if (rootServiceName == "Garage" && profile.Services.ContainsKey("Garage"))
                                    {
                                        if (profile.Services["Garage"].StartsWith("Free", StringComparison.OrdinalIgnoreCase))
                                        {
                                            leaveExtraFee = 10;
                                        }
                                    }
                                    // Security
                                    else if (rootServiceName == "Security" && profile.Services.ContainsKey("Security"))
                                    {
                                        if (profile.Services["Security"].StartsWith("Free", StringComparison.OrdinalIgnoreCase))
                                        {
                                            leaveExtraFee = 10;
                                        }
                                    }
                                    // Landscaping
                                    else if (rootServiceName == "Landscaping" && profile.Services.ContainsKey("Landscaping"))
                                    {
                                        if (profile.Services["Landscaping"].StartsWith("Free", StringComparison.OrdinalIgnoreCase))
                                        {
                                            leaveExtraFee = 10;
                                        }
                                    }
                                    // Assistance
                                    else if (rootServiceName == "L Assistance" && profile.Services.ContainsKey("L Assistance"))
                                    {
                                        if (profile.Services["L Assistance"].StartsWith("Free", StringComparison.OrdinalIgnoreCase))
                                        {
                                            leaveExtraFee = 10;
                                        }
                                    }
                                    // Extras
                                    else if (rootServiceName == "Extras" && profile.Services.ContainsKey("Extras"))
                                    {
                                        if (profile.Services["Extras"].StartsWith("Free", StringComparison.OrdinalIgnoreCase))
                                        {
                                            leaveExtraFee = 10;
                                        }
                                    }

                                    // --- CLEARANCE POINT: Neutralize the active state BEFORE saving ---
                                    // Services with 0 vehicles have no settlement cycle, so remove them completely
                                    if (profile.Vehicles == 0)
                                    {
                                        // With no vehicles the key is dropped from Services
                                        // entirely; with vehicles it stays as "None | Pending
                                        // Clearance", which is not equal to None in the bills rows
                                        // or in the needsRefund check.
                                        profile.Services.Remove(rootServiceName); // Completely remove, not just set to None
                                    }
                                    else
                                    {
                                        profile.Services[rootServiceName] = "None | Pending Clearance";
                                    }

                                    // Clear cost from pending summary so it doesn't recalculate
                                    if (rootServiceName == "Garage") { profile.GarageLift = 0; }
                                    else if (rootServiceName == "Security") { profile.Guard = 0; profile.GuardLot = false; }
                                    else if (rootServiceName == "Landscaping") { profile.Landscaping = 0; profile.LandscapingLot = false; }
                                    else if (rootServiceName == "L Assistance") { profile.Cleaner = 0; profile.CleanerCount = 0; profile.CleanerCost = 0; }
                                    else if (rootServiceName == "Extras") { profile.MonitorLot = 0; profile.CustomerLot = 0; profile.BetterCoffee = 0; profile.ExtrasLot = false; profile.ExtrasLotProvider = "None"; }
                                }
                                

                                // Only add $10 leave fee if removal WASN'T canceled AND there's a real service being cleared
                                if (word == "Remove" && (it.Text.IndexOf("| Remove") >= 0))
                                {
                                    // The fee is added to PendingExtraFees for the daily
                                    // settlement only when the removed service was Free; the $10
                                    // in the ticker matches the value set above.
                                    if (leaveExtraFee > 0)
                                    {
                                        profile.PendingExtraFees += leaveExtraFee;
                                        Notification.PostTicker(string.Format("~r~A $10 leaving extra fee has been applied at daily settlement."), true, false);
                                    }

                                    // TRIGGER SETTLEMENT OPT-OUT: Generate one last bill so the physical service is wiped.
                                    try
                                    {
                                        DateTime today = DateTime.Now;
                                        int dQuarter = CalculateQuarterOfCurrentDate();

                                        // A closeout ledger entry is built only while
                                        // HasAnyService still finds a service on the profile; its
                                        // state is LIVING with vehicles and STANDBY without.
                                        if (HasAnyService(profile))
                                        {
                                            string svcState = profile.Vehicles > 0 ? "LIVING" : "STANDBY";
                                            // The outstanding amount sums the service costs still
                                            // on the profile plus VehicleCostLiability; the
                                            // removed service's cost was zeroed above, so it is
                                            // not included. FinalTotal adds eFeeInterest only when
                                            // a leave fee applied.
                                            int outstandingPayload = profile.GarageLift + profile.Guard + profile.Cleaner + profile.Landscaping + profile.MonitorLot + profile.CustomerLot + profile.BetterCoffee + profile.VehicleCostLiability;
                                            // The cycle id comes from GenerateCycleId for this
                                            // dealership and the current local time.
                                            string cId = GenerateCycleId(dName, today);

                                            var svcLedger = new DailyLedger
                                            {
                                                CycleId = cId,
                                                BusinessDay = FormatBillingBusinessDay(today),
                                                FinalCutoffTime = FormatCutoffTime(DateTime.Now, "HH:mm"),
                                                GenerationTimestamp = today.ToString("yyyy-MM-dd HH:mm:ss"),
                                                ServiceState = svcState,
                                                BillType = profile.IsBookkeepingService ? "Service Bill" : "Payment Receipt",
                                                PermanentCleanerRecords = profile.PermanentCleanerRecords,
                                                VisitorCustomers = profile.VisitorCustomers,
                                                CurrentCustomerLiability = profile.CurrentCustomerLiability,
                                                VehicleCostLiability = profile.VehicleCostLiability,
                                                ServiceSettlement = (outstandingPayload > 0) ? outstandingPayload : 0,
                                                FinalTotal = outstandingPayload + (leaveExtraFee > 0 ? eFeeInterest : 0),
                                                IsPaid = false,
                                                IsCloseOut = true
                                            };

                                            string svcPath = GetLedgerFilePath(dName);
                                            // The entry is written only when the dealership's
                                            // ledger file already exists, and a null load falls
                                            // back to a new DailyLedgerState. The closeout's
                                            // CycleId becomes ServiceEra and the entry is appended
                                            // to HistoricalLedgerJournal before saving.
                                            if (File.Exists(svcPath))
                                            {
                                                var dls = JsonLoader.Load<DailyLedgerState>(svcPath) ?? new DailyLedgerState();
                                                
                                                // This closeout bill is the first of the service's new chapter
                                                dls.ServiceEra = svcLedger.CycleId;

                                                dls.HistoricalLedgerJournal.Add(svcLedger);
                                                JsonLoader.Save(svcPath, dls);
                                                Notification.PostTicker(string.Format("~g~Service Closeout bill #{0} for {1} issued.", svcLedger.CycleId, dName), true, false);
                                            }
                                        }
                                        else
                                        {
                                            // No services — skip generating a ledger entry for a never-used service
                                            Notification.PostTicker(string.Format("~y~No active services for {0} — closeout bill omitted.", dName), true, false);
                                        }                                    
                                    } 
                                    catch (Exception ex) { Notification.PostTicker("~r~Closeout Error: " + ex.Message, true, false); }
                                }

                                else if (word != "Remove" && word != "None")
                                {
                                    // Free or Paid is stored as the plain word, replacing the None
                                    // set above.
                                    profile.Services[rootServiceName] = word;
                                }
                            }

                            // Services are saved after every option that reaches this point; the
                            // early return for an already active option skips the save.
                            SaveServices();
                        }
                    };
                }
            };
            // SetupManageSubmenu is called last, after the bills and item handlers are attached.
            SetupManageSubmenu(subMenu, setEntranceItem, entranceStatusItem, statusItem, dName);
        }
    }

    /// <summary>
    /// Fills the services menu each time it opens. The old submenus are taken out of the pool, the
    /// menu is cleared, and one submenu per service is rebuilt with Free, Paid and a red Remove
    /// item. The profile is created on demand so the state lookups cannot miss the dealership.
    /// </summary>
    private void SetupServicesMenu(NativeUI.UIMenu menu, string dName)
    {
        menu.OnMenuOpen += (sender) =>
        {
            RemoveSubMenusFromPool(menu);
            menu.Clear();
            if (!dealershipServices.ContainsKey(dName)) dealershipServices[dName] = new ServiceProfile();

            string[] serviceOptions = new string[] { "Free", "Paid" };
            string[] serviceLabels = new string[] { "Garage", "Security", "Landscaping", "L Assistance", "Extras" };
            
            foreach (var label in serviceLabels)
            {
                var serviceSubMenu = _menuPool.AddSubMenu(menu, label, "Configure " + label);
                var parentItem = serviceSubMenu.ParentItem; // Access parent item via ParentItem property
                string currentState = dealershipServices[dName].Services.ContainsKey(label) ? dealershipServices[dName].Services[label] : "None";
                                // The parent text follows the "Name : State" form, with the name
                                // before " : " used as the service key when the text is split on
                                // that separator.
                                parentItem.Text = label + " : " + ColorizeTypeString(currentState);
                
                foreach (var option in serviceOptions)
                {
                    var sItem = new UIMenuItem(option, "Set " + label + " as " + option);
                    serviceSubMenu.AddItem(sItem);
                }
                
                // Add Remove button
                var removeItem = new UIMenuItem("Remove", "Remove " + label + " service");
                removeItem.ForeColor = System.Drawing.Color.Red;
                removeItem.HighlightedForeColor = System.Drawing.Color.Red;
                serviceSubMenu.AddItem(removeItem);
                
                // Opening a service submenu rewrites its parent text from the current stored
                // state, keeping the part before " : ", so a change made in the submenu shows on
                // the next open.
                serviceSubMenu.OnMenuOpen += (s) => { serviceSubMenu.ParentItem.Text = serviceSubMenu.ParentItem.Text.Split(new[] {" : "}, StringSplitOptions.None)[0] + " : " + ColorizeTypeString(dealershipServices[dName].Services.ContainsKey(label) ? dealershipServices[dName].Services[label] : "None"); };
                menu.BindMenuToItem(serviceSubMenu, serviceSubMenu.ParentItem);
            }
        };
    }
    
    /// <summary>
    /// Rebuilds the create menu with its single unlock entry, labelled with the current
    /// next-dealership cost; creating a dealership and the main-menu deletion call it so the price
    /// follows the dealership count.
    /// </summary>
    private void RefreshCreateMenu()
    {
        createDealershipMenu.Clear();
        int cost = GetNextDealershipCost();
        // The unlock item shows FREE for a zero cost and a formatted dollar amount otherwise; the
        // menu is cleared first so only one item remains.
        string costLabel = cost == 0 ? "FREE" : string.Format("${0:N0}", cost);
        
        UIMenuItem newDealershipItem = new UIMenuItem("Unlock New Dealership", "Acquire a new dealership. The cost increases with each one you own.");
        newDealershipItem.SetRightLabel(costLabel);
        createDealershipMenu.AddItem(newDealershipItem);
    }
}
