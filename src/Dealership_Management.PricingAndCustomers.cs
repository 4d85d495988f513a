/*
 * Prices vehicles for sale and simulates the customers who come to buy them, along with small
 * helpers for on-screen drawing, the daily stats reset and the menu hotkeys. A suggested price
 * starts from a base value chosen by vehicle class or model name. A seeded variation and a shared
 * markup are applied, and the result is rounded to the nearest 100 with a floor of 100. Customer
 * offers are then drawn around that suggestion, banded by dealer skill level and by how far the
 * listing sits above it. TrySpawnCustomer adds customers to the shared customers list, and
 * UpdateCustomers then walks, stands, sends away or removes them; both read parkingSlots,
 * dealershipOpenStatus and rng.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using NativeUI;

public partial class Dealership_Management : Script
{
    // =========================================
    // DRAWING
    // =========================================
    #region Drawing
	private void DrawTextPF(string text, float x, float y, float scale, Color color, bool center)
	{
		// Natives for drawing text
		Function.Call(Hash.SET_TEXT_FONT, 4);
		// The same scale goes to both axes, so text is never stretched; these setup calls style
		// the next text drawn and have to come before the entry and draw calls below.
		Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
		Function.Call(Hash.SET_TEXT_COLOUR, color.R, color.G, color.B, color.A);
		Function.Call(Hash.SET_TEXT_CENTRE, center);
		Function.Call(Hash.SET_TEXT_DROP_SHADOW);
		Function.Call(Hash.SET_TEXT_OUTLINE);
		// The STRING entry takes the whole text from the single component added next, then
		// _DRAW_TEXT places it at x and y in screen-relative units.
		Function.Call(Hash._SET_TEXT_ENTRY, "STRING");
		Function.Call(Hash._ADD_TEXT_COMPONENT_STRING, text);
		Function.Call(Hash._DRAW_TEXT, x, y);
	}

	/// <summary>
	/// DRAW_RECT treats x and y as the rectangle's centre, not its corner, with width and height in
	/// the same screen-relative units as DrawTextPF.
	/// </summary>
	private void DrawRectPF(float x, float y, float w, float h, Color color)
	{
		Function.Call(Hash.DRAW_RECT, x, y, w, h, color.R, color.G, color.B, color.A);
	}

                         /// <summary>
                         /// Builds the price from the class base, then a variation seeded by model
                         /// name and plate, then the shared markup. Because the seed uses only
                         /// those two strings, the same vehicle gets the same suggestion on every
                         /// call, unlike the random fallbacks elsewhere.
                         /// </summary>
                         private int GetSuggestedPriceForVehicle(Vehicle v)
                         {
                                 // With no vehicle, the 25000 default gets only the markup. At a
                                 // markup of 0.1, 25000 * 1.1 / 100 = 275, which is rounded and
                                 // multiplied by 100 to give 27500. The result is never below 100.
                                 if (v == null) return (int)Math.Max(100, Math.Round(25000 * (1 + suggestedPriceIncreasePct) / 100.0) * 100);

                                 int baseByClass = GetBaseByVehicleClass(v);
                                 string plate = "";
                                 // A failed native call or null text leaves an empty plate, so the
                                 // seed still builds and only the model part varies it.
                                 try { plate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) ?? ""; } catch { plate = ""; }
                                 string modelName = "";
                                 try { modelName = v.Model.ToString() ?? ""; } catch { modelName = ""; }

                                 // use both model and plate to seed deterministic variation
                                 double varPct = GetDeterministicVariation((modelName + "|" + plate), -suggestionVariationPct, suggestionVariationPct);
                                 double suggested = baseByClass * (1.0 + varPct);
                                 suggested *= (1.0 + suggestedPriceIncreasePct);
                                 // Rounds to the nearest 100 using Math.Round's default to-even
                                 // rule. A 40000 base with +3% variation and a 10% markup gives
                                 // 45320, which becomes 45300.
                                 int s = (int)(Math.Round(suggested / 100.0) * 100);
                                 return Math.Max(100, s);
                         }
                         /// <summary>
                         /// Prices a saved slot in three steps: first the live vehicle whose plate
                         /// matches, then a keyword guess from the stored model name, then a random
                         /// 25000-based price. Only the last path can give a different answer on
                         /// each call.
                         /// </summary>
                         private int ResolveSuggestedPriceForSlot(ParkingSlot slot)
                         {
                                 if (slot == null) return (int)Math.Max(100, Math.Round(25000 * (1 + suggestedPriceIncreasePct) / 100.0) * 100);
                                 // Try match live vehicle by plate
                                 if (!string.IsNullOrEmpty(slot.Plate))
                                 {
                                         try
                                         {
                                                 // Scans every vehicle in the world and uses the
                                                 // first one whose plate is equal, ignoring case; any
                                                 // exception during the scan drops through to the
                                                 // name-based fallbacks.
                                                 foreach (var vv in World.GetAllVehicles())
                                                 {
                                                         if (vv == null || !vv.Exists()) continue;
                                                         string p = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, vv);
                                                         if (!string.IsNullOrEmpty(p) && p.Equals(slot.Plate, StringComparison.OrdinalIgnoreCase))
                                                         {
                                                                 return GetSuggestedPriceForVehicle(vv);
                                                         }
                                                 }
                                         }
                                         catch { }
                                 }
                                 // Fallback: deterministic by model name or plate
                                 if (!string.IsNullOrEmpty(slot.ModelName))
                                 {
                                         string low = slot.ModelName.ToLowerInvariant();
                                         // Keywords are checked in order, so a name matching both
                                         // a bike word and a super-car word is priced as a bike at
                                         // 12000; names with no match use 25000.
                                         if (low.Contains("bike") || low.Contains("bati") || low.Contains("pcj") || low.Contains("akuma") || low.Contains("bagger"))
                                                 return ApplyVariationToBase(12000, low + "|" + slot.Plate);
                                         if (low.Contains("adder") || low.Contains("zentorno") || low.Contains("t20") || low.Contains("turismo") || low.Contains("osiris"))
                                                 return ApplyVariationToBase(250000, low + "|" + slot.Plate);
                                         return ApplyVariationToBase(25000, low + "|" + slot.Plate);
                                 }
                                 // final fallback
                                 int baseDefault = 25000;
                                 // Without a model name the variation comes from rng rather than a
                                 // seed. At a variation of 0.2, this yields anything from 80% to
                                 // 120% of 25000 before the markup.
                                 double varPct = (rng.NextDouble() * 2.0 - 1.0) * suggestionVariationPct;
                                 double suggested = baseDefault * (1.0 + varPct);
                                 suggested *= (1.0 + suggestedPriceIncreasePct);
                                 int suggInt = (int)(Math.Round(suggested / 100.0) * 100);
                                 return Math.Max(100, suggInt);
                         }

                         /// <summary>
                         /// Runs the same pipeline as the class-based path but on a given base:
                         /// variation from the seed, markup, rounding to 100, floor of 100. A null
                         /// seed becomes empty, which sends GetDeterministicVariation to its random
                         /// branch.
                         /// </summary>
                         private int ApplyVariationToBase(int basePrice, string seed)
                         {
                                 double varPct = GetDeterministicVariation((seed ?? ""), -suggestionVariationPct, suggestionVariationPct);
                                 double val = basePrice * (1.0 + varPct) * (1.0 + suggestedPriceIncreasePct);
                                 int s = (int)(Math.Round(val / 100.0) * 100);
                                 return Math.Max(100, s);
                         }

                         /// <summary>
                         /// Maps the GET_VEHICLE_CLASS number to a base price; unlisted classes, a
                         /// null vehicle and a failed native call all get 25000.
                         /// </summary>
                         private int GetBaseByVehicleClass(Vehicle v)
                         {
                                 if (v == null) return 25000;
                                 try
                                 {
                                         int cls = Function.Call<int>(Hash.GET_VEHICLE_CLASS, v);
                                         switch (cls)
                                         {
                                                 case 7: return 250000; // super
                                                 case 4: return 60000;  // muscle
                                                 case 5: return 120000; // sports classic
                                                 case 6: return 120000; // sports
                                                 case 0: case 1: case 3: return 40000; // compacts/sedans/coupes
                                                 case 8: return 12000;  // motorcycle
                                                 case 9: return 45000;  // offroad
                                                 case 10: case 11: case 12: return 30000; // industrial, utility, vans
                                                 case 2: return 50000;  // SUV
                                                 default: return 25000;
                                         }
                                 }
                                 catch { return 25000; }
                         }

        // Deterministic variation using an FNV-1a style 64-bit hash over seed
        private double GetDeterministicVariation(string seed, double minPct, double maxPct)
        {
            // An empty seed has nothing to hash, so the value is drawn uniformly from rng in the
            // same min-to-max range and is not repeatable.
            if (string.IsNullOrEmpty(seed)) return rng.NextDouble() * (maxPct - minPct) + minPct; // fallback
            unchecked
            {
                ulong fnvOffset = 1469598103934665603UL;
                ulong fnvPrime = 1099511628211UL;
                ulong h = fnvOffset;
                foreach (char c in seed)
                {
                    // Each UTF-16 char is XORed in whole, then multiplied by the prime, and the
                    // unchecked block lets the product wrap modulo 2^64.
                    h ^= c;
                    h *= fnvPrime;
                }
                // map to [0,1]
                double frac = (h % 1000000UL) / 1000000.0;
                // The hash's last six decimal digits give a fraction from 0 to 0.999999 in steps
                // of one millionth, which is stretched over the range. For example, with -0.1 to
                // 0.1 and a fraction of 0.25, the result is -0.05.
                return minPct + frac * (maxPct - minPct);
            }
        }
                         /// <summary>
                         /// Draws one random offer from the listing and suggested prices. The skill
                         /// level picks two factors. The first widens how far above suggested a
                         /// listing may go before offers drop; the second centres the low band
                         /// offered on overpriced listings. The offer is never above the listing
                         /// price and, for a positive listing, is at least 1.
                         /// </summary>
                         private int CalculateCustomerOffer(int listingPrice, int suggested)
                         {
                                 // select negotiation band by player's skill: better skill => customers offer closer to listing
                                 double minPctBelow = 0.05;
                                 double maxPctBelow = 0.9;
                                 // Levels outside 1 to 5 keep the level-0 factors 0.05 and 0.9. At
                                 // level 5 the second factor is 1.05, so overpriced listings still
                                 // draw offers from 100% to 110% of suggested.
                                 switch (skillLevel_Dealer)
                                 {
                                         case 1: minPctBelow = 0.10; maxPctBelow = 0.92; break;
                                         case 2: minPctBelow = 0.20; maxPctBelow = 0.95; break;
                                         case 3: minPctBelow = 0.35; maxPctBelow = 0.98; break;
                                         case 4: minPctBelow = 0.50; maxPctBelow = 1.00; break;
                                         case 5: minPctBelow = 1.00; maxPctBelow = 1.05; break;
                                         default: break; // level0 default
                                 }
                                 // A missing or non-positive suggestion falls back to the same
                                 // marked-up 25000 default used by the pricing methods.
                                 if (suggested <= 0) suggested = (int)Math.Max(100, Math.Round(25000 * (1 + suggestedPriceIncreasePct) / 100.0) * 100);
                                 int offer = 0;
                                 try
                                 {
                                         // Both prices are floored at 1 for the arithmetic only;
                                         // the final cap still uses the raw listingPrice.
                                         double L = Math.Max(1, listingPrice);
                                         double mean = Math.Max(1, suggested);
                                         // Level 1 special: broadened variance so some customers will offer below suggested
                                         if (skillLevel_Dealer == 1)
                                         {
                                                 // if seller listed above market, give a downward nudge to adjusted offers
                                                 if (L > mean + 100)
                                                 {
                                                       // offer 95–100% of suggested
                                                    offer = Math.Max(1, (int)Math.Round(mean * (0.95 + rng.NextDouble() * 0.05)));
                                                        // At level 1, a listing more than 100 above
                                                        // suggested ends here with 95 to 100% of suggested
                                                        // and never reaches the three cases below.
                                                        return Math.Min(offer, listingPrice);
                                                 }
                                         }
                                         // Decide the upper candidate region weight: slightly wider because of custom margin
                                         double aboveCandidateRegionMax = mean * (1.0 + nearSuggestedAllowancePct);
                                         // Case 3 below can only be reached when this bound is
                                         // above the near-suggested bound, that is, when the skill
                                         // factor exceeds nearSuggestedAllowancePct; otherwise any
                                         // listing past the first bound lands in case 2.
                                         double skillAboveMax = mean * (1.0 + minPctBelow);

                                         // Case 1: listing priced around 4–5% higher than suggested → mostly accept (but sometimes ask 1–2% lower)
                                         if (L <= aboveCandidateRegionMax)
                                         {
                                                 // 35% of these will counter slightly below suggested so seller sees 1–2% lower options
                                                 if (rng.NextDouble() < 0.35)
                                                 {
                                                         double a = mean * (0.98 + rng.NextDouble() * 0.04); // 98–102% of suggested (upper half can be ~1%-2% below if listing ~5% above)
                                                         // The offer is capped at the listing, so a cheap
                                                         // listing is matched rather than beaten. With
                                                         // suggested 20000, a draw of 1.01 gives 20200, but a
                                                         // listing of 20100 makes the offer 20100.
                                                         offer = (int)Math.Round(Math.Min(a, L));
                                                         offer = Math.Max(1, offer);
                                                 }
                                                 else
                                                 {
                                                         double a = mean * (0.92 + rng.NextDouble() * 0.07); // 92–99% of suggested
                                                         offer = Math.Max(1, (int)Math.Round(a));
                                                 }
                                         }
                                         // Case 2: listing is clearly above suggested + skill allowance → low offers so negotiation/decline
                                         else if (L > skillAboveMax)
                                         {
                                                 // Worked case at level 0 with suggested 20000 and
                                                 // listing 25000: if nearSuggestedAllowancePct is
                                                 // 0.05, both bounds are 21000. The listing exceeds
                                                 // them, so the offer is drawn between 17000 and
                                                 // 19000.
                                                 double low = mean * (maxPctBelow - 0.05);   // e.g. 85% of suggested (for level 0)
                                                 double high = mean * (maxPctBelow + 0.05);  // e.g. 95% of suggested
                                                 double a = low + rng.NextDouble() * (high - low);
                                                 offer = Math.Max(1, (int)Math.Round(a));
                                         }
                                         // Case 3: other scenarios — distribute between mid (possible accept) and low (likely counter)
                                         else
                                         {
                                                 double low = mean * (0.8);
                                                 // The top of this range is the lower of the listing
                                                 // and 102% of suggested, so offers here run from 80%
                                                 // of suggested up to that value.
                                                 double high = Math.Min(L, mean * (1.02));
                                                 double a = low + rng.NextDouble() * (high - low);
                                                 offer = Math.Max(1, (int)Math.Round(a));
                                         }
                                 }
                                 catch
                                 {
                                         // Any exception falls back to 90% of suggested, still
                                         // subject to the listing cap below.
                                         offer = Math.Max(1, (int)Math.Round(suggested * 0.9));
                                 }
                                 // This is a plain minimum, so a listing of zero or less becomes
                                 // the offer itself.
                                 return Math.Min(offer, listingPrice);
                         }
    #endregion

    // =========================================
    // DATA & RESET
    // =========================================
    
    private void CheckDailyReset()
    {
        // Only the day of the month is compared, so any change in that number, including a wrap
        // into the next month, counts as a new day.
        int currentDay = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
        // The -1 marker means no day has been seen yet; the first call just records the day so
        // that it does not reset the stats.
        if (globalLastDayChecked == -1) globalLastDayChecked = currentDay;

        if (currentDay != globalLastDayChecked)
        {
            globalLastDayChecked = currentDay;
            Stat_DailyVehiclesSold = 0;
            Stat_DailyMoneyEarned = 0;
            Stat_DailyMarketVehiclesBought = 0; 
            Stat_DailyBargains = 0; 
            // Only the four daily counters are cleared, and they are saved in the same step as the
            // day change.
            SaveStats();
        }
    }

    // =========================================
    // INPUTS
    // =========================================
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // While a hotkey is being captured, every key goes to HandleHotkeyInput and none toggles a
        // menu, so the menu key can be chosen as a binding without opening the menu.
        if (isWaitingForKeyInput)
        {
             HandleHotkeyInput(e.KeyCode);
             return;
        }

        if (e.KeyCode == menuKey) 
		{ 
			if (Game.Player.Wanted.WantedLevel > 0) { Notification.PostTicker("Cannot access menu while Wanted.", true, false); return; }
			mainMenu.Visible = !mainMenu.Visible; 
			// Runs on every toggle, closing as well as opening, so the create menu is rebuilt
			// before it is next seen.
			RefreshCreateMenu();
		}
		else if (e.KeyCode == dealerCoreKey) 
		{ 
			if (Game.Player.Wanted.WantedLevel > 0) { Notification.PostTicker("Cannot access menu while Wanted.", true, false); return; }
			dealerCoreMenu.Visible = !dealerCoreMenu.Visible; 
		}
    }

    private bool IsPlayerLookingAt(Vector3 pos)
    {
        Vector3 camPos = GameplayCamera.Position;
        Vector3 camDir = GameplayCamera.Direction;
        Vector3 toPed = (pos - camPos).Normalized;
        // A dot product above 0.5 between the camera direction and the unit vector to the point
        // means the point lies within about 60 degrees of where the camera faces.
        return Vector3.Dot(camDir, toPed) > 0.5f;
    }

	// =========================================
    // AI BEHAVIOR
    // =========================================
    private void UpdateCustomers()
    {
        // Game.GameTime is read once so that every despawn check in this pass compares against the
        // same moment.
        int now = Game.GameTime;
        var toRemove = new List<CustomerInfo>();

        // The loop runs over a copy and gathers removals in toRemove, deleting them only after the
        // loop, so the shared list is not changed while it is being iterated.
        foreach (var c in customers.ToList())
        {
            // Null entries and peds that no longer exist are dropped without any penalty.
            if (c == null || c.Ped == null || !c.Ped.Exists()) { toRemove.Add(c); continue; }

            // The sting cop stays on scene, aiming, until the sting ends.
            if (copStingActive && c == copStingCustomer) continue;

            if (c.Ped.IsDead)
            {
                // r runs from 0 to 99. Below 5 costs 3 points (5%), 5 to 29 costs 2 (25%), and the
                // rest cost 1 (70%).
                int r = rng.Next(0, 100);
                int penalty = 1;
                if (r < 5) penalty = 3;
                else if (r < 30) penalty = 2;
                skillPoints -= penalty;
                SaveStats();
                Notification.PostTicker("Customer Died: -" + penalty + " Skill Point" + (penalty > 1 ? "s" : ""), true, false);
                // An active negotiation with this customer is cleared before removal so that it
                // does not keep pointing at a dead ped.
                if (c.InNegotiation && negotiationCustomer == c) ClearNegotiation();
                c.Ped.MarkAsNoLongerNeeded(); 
                toRemove.Add(c);
                continue;
            }

            // A despawn time of 0 means none is set; once one is set, the ped is deleted at that
            // time wherever it is, even if it is still walking out.
            if (c.DespawnAtMs > 0 && now >= c.DespawnAtMs)
            {
                try { c.Ped.Delete(); } catch { }
                toRemove.Add(c);
                continue;
            }

            if (c.HeadingBack)
            {
                float dist1 = c.Ped.Position.DistanceTo(c.EntrancePos);
                if (dist1 <= 2.0f)
                {
                    try { c.Ped.Delete(); } catch { }
                    toRemove.Add(c);
                    continue;
                }
                // Customers walking out stay in the list and do nothing else until they come
                // within 2 m of the entrance or reach their despawn time.
                continue;
            }

		    ParkingSlot assigned = null;
            if (parkingSlots.ContainsKey(c.DealershipName)) assigned = parkingSlots[c.DealershipName].FirstOrDefault(s => s.Name == c.AssignedSlotName);

            var dealerOpen = dealershipOpenStatus.ContainsKey(c.DealershipName) && dealershipOpenStatus[c.DealershipName];
            // A missing slot, a slot taken off sale or a closed dealership sends the customer back
            // to the entrance, and a despawn time is set only if none exists yet.
            if (assigned == null || !assigned.IsOnSale || !dealerOpen)
            {
                c.HeadingBack = true;
                if (c.DespawnAtMs == 0) c.DespawnAtMs = now + forcedDespawnDelayMs;
                try { c.Ped.Task.ClearAll(); c.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { c.EntrancePos }); } catch { }
                continue;
            }

            float dist = c.Ped.Position.DistanceTo(assigned.Position);
            if (dist > 2.5f)
            {
                // While the customer is farther than 2.5 m, the route is reissued on every pass.
                // It aims at a random point up to 0.3 m off the slot on each axis, and the stand
                // timer is reset.
                float ox = (float)((rng.NextDouble() - 0.5) * 0.6);
                float oy = (float)((rng.NextDouble() - 0.5) * 0.6);
                var retryTarget = assigned.Position + new Vector3(ox, oy, 0f);
                c.StandStartTime = 0; 
                try { c.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { retryTarget }); } catch { }
            }
            else
            {
                if (c.StandStartTime == 0) c.StandStartTime = Game.GameTime;
                // Standing at the slot for more than 100000 ms (100 s) without negotiating makes
                // the customer leave with a rude line.
                if (!c.InNegotiation && !c.HeadingBack && (Game.GameTime - c.StandStartTime) > 100000)
                {
                    c.HeadingBack = true;
                    c.DespawnAtMs = Game.GameTime + forcedDespawnDelayMs;
                    try { c.Ped.Task.ClearAll(); c.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { c.EntrancePos }); } catch { }
                    var quip = customerTimeoutRude[rng.Next(customerTimeoutRude.Length)];
                    Notification.PostTicker(c.DisplayName + ": " + quip, true, false);
                    continue;
                }
                // The standing task is renewed on every pass in which the customer is in range.
                try { c.Ped.Task.ClearAll(); c.Ped.Task.StandStill(-1); } catch { }
            }
        }

        foreach (var c in toRemove) customers.Remove(c);
    }

                 /// <summary>
                 /// Spawns at most one customer per call, for a uniformly chosen slot that is open,
                 /// on sale and below its customer limit. It does nothing when no slot qualifies.
                 /// </summary>
                 private void TrySpawnCustomer()
                 {
                         var candidates = new List<Tuple<string, ParkingSlot>>();
                         foreach (var kv in parkingSlots)
                         {
                                 string dName = kv.Key;
                                 if (!dealershipOpenStatus.ContainsKey(dName) || !dealershipOpenStatus[dName]) continue;
                                 foreach (var s in kv.Value)
                                 {
                                         if (!s.IsOnSale) continue;
                                         // Customers already walking out are not counted, so a
                                         // slot can be refilled while its last visitor is leaving.
                                         int count = customers.Count(c => c.DealershipName == dName && c.AssignedSlotName == s.Name && !c.HeadingBack);
                                         if (count < maxCustomersPerSlot)
                                         {
                                                 candidates.Add(Tuple.Create(dName, s));
                                         }
                                 }
                         }
                         if (candidates.Count == 0) return;
                         var pick = candidates[rng.Next(candidates.Count)];
                         string dealershipName = pick.Item1;
                         var slot = pick.Item2;
        
                         // The spawn point is the dealership's entrance, jittered by up to 0.75 m
                         // on each axis below.
                         Vector3 entranceBase = dealershipEntrances[dealershipName];

                         // Wanted Realism: a customer for a car the player did not buy may be an undercover cop.
                         bool isCop = WantedRealism && !IsPersonalVehicleListed(slot) && rng.NextDouble() < 0.2;
                         // A cop is chosen with a 20% chance, and only when Wanted Realism is on
                         // and the slot is not a listed personal vehicle. Non-cops are female with
                         // a 45% chance, and cops always get a male name and gender.
                         bool isFemale = !isCop && rng.NextDouble() < 0.45;
                         string modelName = isCop ? copModels[rng.Next(copModels.Length)] : isFemale ? femaleModels[rng.Next(femaleModels.Length)] : maleModels[rng.Next(maleModels.Length)];
                         string customerName = isFemale ? femaleNames[rng.Next(femaleNames.Length)] : maleNames[rng.Next(maleNames.Length)];
                         string gender = isFemale ? "female" : "male";

                         var spawnPos = entranceBase + new Vector3((float)(rng.NextDouble() * 1.5 - 0.75), (float)(rng.NextDouble() * 1.5 - 0.75), 0f);

                         Model model = new Model(modelName);
                         try
                         {
                                 if (!model.IsLoaded)
                                 {
                                         // Waits at most 1500 ms of game time for the model,
                                         // yielding each step; if it is still not loaded, no
                                         // customer is spawned.
                                         model.Request(500);
                                         int waitStart = Game.GameTime;
                                         while (!model.IsLoaded && Game.GameTime < waitStart + 1500) Script.Yield();
                                 }
                         if (!model.IsLoaded) return;
                                 Ped ped = World.CreatePed(model, spawnPos);
                                 if (ped == null || !ped.Exists()) return;
                                 // Blocking events and disabling ragdoll keep the ped on its task,
                                 // and persistence stops the game from cleaning it up on its own.
                                 ped.BlockPermanentEvents = true;
                                 ped.IsPersistent = true;
                                 ped.CanRagdoll = false;
        
                                 var info = new CustomerInfo
                                 {
                                         Ped = ped,
                                         ModelName = modelName,
                                         DisplayName = customerName,
                                         Gender = gender,
                                         DealershipName = dealershipName,
                                         AssignedSlotName = slot.Name,
                                         EntrancePos = entranceBase,
                                         SpawnTimeMs = Game.GameTime,
                                         HeadingBack = false,
                                         PromptShown = false,
                                         InNegotiation = false,
                                         DespawnAtMs = 0,
                     CustomerType = isCop ? "Cop" : "Normal"
                                 };
                                 // The customer joins the shared list before the later steps, each
                                 // wrapped on its own, so a failure in any of them still leaves it
                                 // tracked. It is finally sent to a random point within 0.5 m of
                                 // the slot.
                                 customers.Add(info);

                                // CCTV random theft (per-dealership counter)
                                try
                                {
                                    if (dealershipServices.ContainsKey(dealershipName))
                                    {
                                        var pr = dealershipServices[dealershipName];
                                        // A threshold of 0 means none has been drawn yet.
                                        // rng.Next(10, 21) gives 10 to 20 customers between
                                        // thieves, and the threshold is redrawn after each thief.
                                        if (pr.ThiefThreshold == 0) pr.ThiefThreshold = rng.Next(10, 21);
                                        pr.CustomersSinceLastThief++;
                                        if (pr.CustomersSinceLastThief >= pr.ThiefThreshold)
                                        {
                                            SpawnThief(dealershipName);
                                            pr.CustomersSinceLastThief = 0;
                                            pr.ThiefThreshold = rng.Next(10, 21);
                                        }
                                        // Services are saved on every spawn at a dealership with a
                                        // service profile, so the counter is stored each time it
                                        // changes.
                                        SaveServices();
                                    }
                                }
                                catch { }

                                // CCTV notification on customer arrival (if service enabled and notify toggle)
                                try
                                {
                                    if (dealershipServices.ContainsKey(dealershipName))
                                    {
                                        var prof = dealershipServices[dealershipName];
                                        if (prof.HasCCTV && prof.CCTV_On && prof.CCTV_Notify_Customer)
                                            Notification.PostTicker("CCTV: Customer has Arrived in " + dealershipName, true, false);
                                    }
                                }
                                catch { }
                                try { var targetPos = slot.Position + new Vector3((float)(rng.NextDouble() * 1.0 - 0.5), (float)(rng.NextDouble() * 1.0 - 0.5), 0f); ped.Task.FollowPointRoute(1.0f, new Vector3[] { targetPos }); } catch { }
                                // SET_PED_KEEP_TASK keeps the route task running in cases where
                                // the ped would otherwise drop it.
                                try { Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, 500); } catch { }
                         }
                         catch { }
                         finally
                         {
                                 // The model is released whether or not the spawn succeeded.
                                 try { model.MarkAsNoLongerNeeded(); } catch { }
                         }
                 }
}
