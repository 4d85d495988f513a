/*
 * Runs the dealership feature's per-frame game loop. Each tick either shows the premium-features
 * screen and waits for a dismiss key, or runs the full pass: menus, autosave, closing dealerships
 * when the player is wanted or at night, clock placement, slot markers, matching listed cars to
 * world vehicles, customer spawning, the undercover-cop sting and negotiation dialogue.
 * StartNegotiation fills the shared negotiation fields and dialogue list, and OnTick later posts
 * those lines over time, then either reveals the offer or starts sting stage 1. Slot fields
 * (IsOnSale, Plate, ModelName, Price, RespawnAttempts) are read and reset here and persisted
 * through SaveSlots. DrawClock formats the game clock for the clock branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using NativeUI;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

public partial class Dealership_Management : Script
{
    /// <summary>
    /// Called once per frame by the script host. The premium-screen branch excludes the other:
    /// while that screen is up, no menus, saves, slot syncing or customer logic run.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // Runs before both branches, so controller detection keeps updating even while the premium
        // screen is shown.
        UpdateControllerAutoDetect();

        if (showingPremiumFeatures)
        {
            DrawPremiumFeaturesScreen();
            // Dismissal is accepted only once premiumFeaturesSubtitleShown is true. Until then the
            // screen keeps drawing whatever keys are pressed.
            if (premiumFeaturesSubtitleShown)
            {
                // Pad controls are tested with IsControlJustPressed, which fires on the first
                // frame of a press. Escape, Return and Space use IsKeyPressed, so simply holding
                // one of them dismisses the screen on the first frame it is eligible.
                bool dismissKey = Game.IsControlJustPressed(GTA.Control.Jump) || Game.IsControlJustPressed(GTA.Control.Context) || Game.IsControlJustPressed(GTA.Control.PhoneCancel) || Game.IsControlJustPressed(GTA.Control.FrontendPause) || Game.IsControlJustPressed(GTA.Control.VehicleDuck) || Game.IsKeyPressed(Keys.Escape) || Game.IsKeyPressed(Keys.Return) || Game.IsKeyPressed(Keys.Space);
                if (dismissKey)
                {
                    showingPremiumFeatures = false;
                    // Closing the screen returns the player to the main menu, not straight to
                    // gameplay.
                    mainMenu.Visible = true;
                }
            }
        }
        else
        {
            if (isWaitingForKeyInput)
            {
                // While a hotkey is being captured, the pad's FrontendCancel is forwarded as
                // Escape, so pad and keyboard cancel through the same HandleHotkeyInput path.
                if (UseController && Game.IsControlJustPressed(GTA.Control.FrontendCancel))
                {
                    HandleHotkeyInput(Keys.Escape);
                }
            }

            // The menu pool must be processed every tick for its NativeUI menus to draw and take
            // input.
            _menuPool.ProcessMenus();

            /* ------ Auto-save every 2 seconds ------ */
            if (Game.GameTime > nextAutoSave)
            {
                // Game.GameTime is in milliseconds, so money and personal vehicles are saved at
                // most about once every two seconds instead of every frame.
                SaveMoney();
                UpdateAndSavePersonalVehicles();
                // The deadline is measured from the current time, not added to the old deadline,
                // so a long frame delays the next save rather than causing catch-up saves.
                nextAutoSave = Game.GameTime + 2000;
            }

            // This check repeats every frame while any wanted star is active, so a dealership
            // marked open again is closed again on the next frame.
            if (Game.Player.Wanted.WantedLevel > 0)
            {
                // The ticker is posted only on frames where at least one dealership is still
                // marked open in dealershipOpenStatus.
                bool anyOpen = dealershipOpenStatus.Values.Any(x => x);
                if (anyOpen)
                {
                    // Close all
                    foreach (var key in dealershipOpenStatus.Keys.ToList())
                        CloseDealership(key, false, false);

                    // One ticker is posted for the whole batch, unlike the night closure below,
                    // which posts one per dealership.
                    GTA.UI.Notification.PostTicker("Dealerships closed due to Wanted Level.", true, false);
                }
            }

            /* -------- Clock Logic -------- */
            if (isMovingClock)
            {
                // In move mode the daily reset check and the plate poll also run here. They run
                // again after the clock branches, so they happen every frame whichever branch is
                // taken.
                CheckDailyReset();

                // Market Leader Validation Logic (Early Move Block)
                if (Game.Player.Character.IsInVehicle())
                {
                    Vehicle curVeh = Game.Player.Character.CurrentVehicle;
                    // The plate is read through the native. Any plate starting with "MRKT" sets
                    // Stat_DrivenMarketCar, and this code only ever sets that flag to true, never
                    // clears it.
                    string currentVehPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, curVeh);
                    if (!string.IsNullOrEmpty(currentVehPlate) && currentVehPlate.StartsWith("MRKT"))
                    {
                        Stat_DrivenMarketCar = true;
                    }
                }

                // Disable player controls so we can use arrow keys to move clock
                GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0); 
                
                // Handle Input for movement
                if (Game.IsControlPressed(GTA.Control.PhoneUp)) clockPos.Y -= 2;
                // Each held direction moves the clock 2 units per frame, so the speed depends on
                // frame rate. For example, holding Down for 30 frames moves it 60 units. The units
                // are the same TextElement coordinates the help text uses when centred at 640,360.
                if (Game.IsControlPressed(GTA.Control.PhoneDown)) clockPos.Y += 2;
                if (Game.IsControlPressed(GTA.Control.PhoneLeft)) clockPos.X -= 2;
                if (Game.IsControlPressed(GTA.Control.PhoneRight)) clockPos.X += 2;

                // Draw Help
                new TextElement("Use ARROW KEYS to move. ESC to Confirm.", new PointF(640, 360), 0.5f, Color.White, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center).Draw();

                // The clock is drawn here regardless of clockEnabled or any service's HasClock, so
                // the player can always see what they are positioning.
                DrawClock();

                // Check Exit
                if (Game.IsControlJustPressed(GTA.Control.FrontendPause) || Game.IsControlJustPressed(GTA.Control.PhoneCancel))
                {
                    isMovingClock = false;
                    // The menu that opened move mode is shown again. If clockConfigMenuSource is
                    // null, no menu reopens and the player returns to normal play. SaveSettings
                    // then persists the new position.
                    if (clockConfigMenuSource != null) clockConfigMenuSource.Visible = true; // Restore Menu
                    SaveSettings();
                }
            }
            else if (isResizingClock)
            {
                // Resize mode mirrors move mode: daily reset, plate poll, all controls disabled,
                // help text and live clock preview. Only the input handling differs.
                CheckDailyReset();

                // Market Leader Validation Logic (Early Resize Block)
                if (Game.Player.Character.IsInVehicle())
                {
                    Vehicle curVeh = Game.Player.Character.CurrentVehicle;
                    string currentVehPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, curVeh);
                    if (!string.IsNullOrEmpty(currentVehPlate) && currentVehPlate.StartsWith("MRKT"))
                    {
                        Stat_DrivenMarketCar = true;
                    }
                }

                GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);

                // Handle Input for resizing
                if (Game.IsControlPressed(GTA.Control.PhoneLeft)) clockScale = Math.Max(0.2f, clockScale - 0.01f);
                // Scale changes by 0.01 per frame held and is clamped to the range [0.2, 2.0]. For
                // example, at 0.205 pressing Left gives Math.Max(0.2, 0.195) = 0.2, and further
                // presses leave it at 0.2.
                if (Game.IsControlPressed(GTA.Control.PhoneRight)) clockScale = Math.Min(2.0f, clockScale + 0.01f);

                // Draw Help
                new TextElement("Use LEFT/RIGHT ARROW to resize. ESC to Confirm.", new PointF(640, 360), 0.5f, Color.White, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center).Draw();

                DrawClock();

                // Check Exit
                if (Game.IsControlJustPressed(GTA.Control.FrontendPause) || Game.IsControlJustPressed(GTA.Control.PhoneCancel))
                {
                    isResizingClock = false;
                    if (clockConfigMenuSource != null) clockConfigMenuSource.Visible = true; // Restore Menu
                    SaveSettings();
                }
            }
            else if (clockEnabled && dealershipServices.Values.Any(s => s.HasClock))
            {
                // Outside the edit modes, the clock is drawn only when it is enabled and at least
                // one dealership service reports HasClock.
                DrawClock();
            }

            // This runs every frame regardless of clock mode, so the daily reset never depends on
            // the clock being visible.
            CheckDailyReset();

            // Market Leader Validation Logic (General Polling)
            if (Game.Player.Character.IsInVehicle())
            {
                Vehicle curVeh = Game.Player.Character.CurrentVehicle;
                string currentVehPlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, curVeh);
                if (!string.IsNullOrEmpty(currentVehPlate) && currentVehPlate.StartsWith("MRKT"))
                {
                    Stat_DrivenMarketCar = true;
                }
            }

            /* -------- Close dealerships during 22:00–06:00 -------- */
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            // The night window wraps past midnight: hours 22, 23 and 0 to 5 count. For example,
            // 05:59 is night and 06:00 is not. Only dealerships currently marked open are closed
            // and announced, each with its own ticker.
            if (hour >= 22 || hour < 6)
            {
                foreach (var kvp in dealershipOpenStatus.Keys.ToList())
                {
                    if (dealershipOpenStatus[kvp])
                    {
                        CloseDealership(kvp, false, false);
                        GTA.UI.Notification.PostTicker($"Dealership '{kvp}' closed for the night.", true, false);
                    }
                }
            }
            /* -------- End night auto-close -------- */

            /* -------- Parking slot markers & detection -------- */
            nearbySlot = null;
            // Both nearby fields are cleared every frame, so a slot found on an earlier frame is
            // not kept after the player drives away.
            nearbySlotDealership = null;
            foreach (var kv in parkingSlots)
            {
                var dealer = kv.Key;
                var slots = kv.Value;
                if (slots == null) continue;

                foreach (var slot in slots)
                {
                    // A marker is drawn at every slot of every dealership, on sale or not, before
                    // any proximity test.
                    World.DrawMarker(GTA.MarkerType.VerticalCylinder, slot.Position, Vector3.Zero, Vector3.Zero, markerScale, Color.Yellow);

                    // Markers are drawn for every slot, but proximity is checked only while the
                    // player is in a vehicle, only against slots not yet on sale, until one is found.
                    GTA.Vehicle pv = Game.Player.Character.CurrentVehicle;
                    // The first free slot within 3 m of the player's vehicle wins. If two such
                    // slots are in range, the iteration order of parkingSlots and each slot list
                    // decides which one becomes nearbySlot.
                    if (nearbySlot == null && pv != null && pv.Exists() && !slot.IsOnSale)
                    {
                        float dist = pv.Position.DistanceTo(slot.Position);
                        if (dist <= 3.0f)
                        {
                            nearbySlot = slot;
                            nearbySlotDealership = dealer;
                            // nearbyNotified makes the listing hint one-shot. It is posted once,
                            // and only posted again after the player has left every free slot's
                            // range (see the reset below).
                            if (!nearbyNotified)
                            {
                                nearbyNotified = true;
                                int suggested = GetSuggestedPriceForVehicle(pv);
                                string modelName = "";
                                // If reading the model name throws, the hint says "vehicle".
                                // Underscores in the name are shown as spaces.
                                try { modelName = pv.Model.ToString(); } catch { modelName = "vehicle"; }
                                string niceName = modelName.Replace("_", " ");
                                GTA.UI.Notification.PostTicker($"{GetPrompt("Interact")} to list this {niceName} for sale. Suggested price: ${suggested:N0}.", true, false);
                            }
                        }
                    }
                }
            }
            // The hint flag resets only on a frame where no free slot was within range of the
            // player's vehicle.
            if (nearbySlot == null) nearbyNotified = false;

            // All world vehicles are fetched once per frame and this one snapshot is reused for
            // every on-sale slot.
            var allVehiclesForSync = GTA.World.GetAllVehicles();
            
            // The loops run over copies of the dictionary and of each slot list. The calls inside
            // can then change those collections without disturbing the iteration.
            foreach (var kv in parkingSlots.ToList())
            {
                var dealer = kv.Key;
                var slots = kv.Value;
                if (slots == null || slots.Count == 0) continue;

                foreach (var slot in slots.ToList())
                {
                    if (!slot.IsOnSale) continue;

                    // Each listed slot ends in one of three cases. A car with its plate within 4 m
                    // is kept. A car with its plate farther away cancels the sale. No car with its
                    // plate leads to a respawn attempt.
                    bool vehicleFound = false;
                    GTA.Vehicle foundVeh = null;
                    try
                    {
                        foreach (var v in allVehiclesForSync)
                        {
                            if (v == null || !v.Exists()) continue;
                            string plt = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
                            // Plates are compared case-insensitively. The first plate match ends
                            // the scan even if that car is beyond 4 m, so a duplicate plate nearer
                            // the slot is never considered.
                            if (!string.IsNullOrEmpty(plt) && plt.Equals(slot.Plate, StringComparison.OrdinalIgnoreCase))
                            {
                                foundVeh = v;
                                float dist = v.Position.DistanceTo(slot.Position);
                                if (dist <= 4.0f) vehicleFound = true;
                                break;
                            }
                        }
                    }
                    catch { }

                    // If the world scan found nothing, for example because it threw partway, the
                    // player's current vehicle is tested against the slot's plate as a fallback.
                    if (foundVeh == null)
                    {
                        var currentV = Game.Player.Character.CurrentVehicle;
                        if (currentV != null && currentV.Exists())
                        {
                            string plt = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, currentV);
                            if (!string.IsNullOrEmpty(plt) && plt.Equals(slot.Plate, StringComparison.OrdinalIgnoreCase))
                            {
                                foundVeh = currentV;
                                if (currentV.Position.DistanceTo(slot.Position) <= 4.0f) vehicleFound = true;
                            }
                        }
                    }

                    if (vehicleFound)
                    {
                        // A listed car is kept frozen so it stays put. It is unfrozen while the
                        // player sits in it, so it can be driven; driving it beyond 4 m then
                        // cancels the sale on a later frame.
                        if (Game.Player.Character.IsInVehicle(foundVeh))
                            Function.Call(Hash.FREEZE_ENTITY_POSITION, foundVeh.Handle, false);
                        else
                            Function.Call(Hash.FREEZE_ENTITY_POSITION, foundVeh.Handle, true);
                        continue;
                    }

                    // For example, a player drives the listed car 10 m away. The car is found but
                    // not within 4 m, so the slot is cleared, saved and the menu refreshed, and
                    // the car is unfrozen so it stays drivable.
                    if (foundVeh != null && foundVeh.Exists())
                    {
                        slot.IsOnSale = false;
                        slot.Price = 0;
                        slot.Plate = "";
                        slot.ModelName = "";
                        SaveSlots();
                        GTA.UI.Notification.PostTicker("Vehicle moved from " + slot.Name + ". Sale cancelled.", true, false);
                        RefreshManageMenu();
                        Function.Call(Hash.FREEZE_ENTITY_POSITION, foundVeh.Handle, false);
                        continue;
                    }

                    // Respawning stops after 5 failed attempts. The slot then remains on sale with
                    // no car, and this loop skips it on every later frame.
                    if (slot.RespawnAttempts >= 5) continue;

                    bool spawnedOrMoved = false;
                    if (!string.IsNullOrEmpty(slot.ModelName))
                    {
                        Model vehModel;
                        // ModelName may hold a numeric hash, which is used as a Model hash.
                        // Otherwise it is treated as a model name.
                        if (int.TryParse(slot.ModelName, out int hashVal)) vehModel = new Model(hashVal);
                        else vehModel = new Model(slot.ModelName);

                        try
                        {
                            if (!vehModel.IsLoaded)
                            {
                                // After the request, the script polls for up to 3000 ms of game
                                // time, yielding each iteration so the game keeps running. The
                                // rest of this tick resumes only when the model has loaded or the
                                // time runs out.
                                vehModel.Request(5000);
                                int waitUntil = Game.GameTime + 3000;
                                while (!vehModel.IsLoaded && Game.GameTime < waitUntil) GTA.Script.Yield();
                            }

                            if (vehModel.IsLoaded)
                            {
                                try
                                {
                                    // The car spawns 0.2 above the slot with heading 0, and
                                    // SET_VEHICLE_ON_GROUND_PROPERLY then settles it.
                                    var spawnPos = slot.Position + new Vector3(0f, 0f, 0.2f);
                                    var newVeh = GTA.World.CreateVehicle(vehModel, spawnPos, 0f);
                                    if (newVeh != null && newVeh.Exists())
                                    {
                                        // Each setup step has its own try, so one failure does not
                                        // skip the rest. Reapplying slot.Plate lets next frame's
                                        // scan match this car to the slot; persistence and
                                        // mission-entity status are set, and freezing matches the
                                        // within-4 m branch.
                                        try { Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, newVeh, slot.Plate ?? ""); } catch { }
                                        try { GTA.Native.Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, newVeh.Handle); } catch { }
                                        try { newVeh.IsPersistent = true; } catch { }
                                        try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, newVeh.Handle, true, true); } catch { }
                                        try { Function.Call(Hash.FREEZE_ENTITY_POSITION, newVeh.Handle, true); } catch { }
                                        try { newVeh.LockStatus = VehicleLockStatus.Unlocked; } catch { }
                                        spawnedOrMoved = true;
                                        GTA.UI.Notification.PostTicker("Vehicle for " + slot.Name + " was respawned to the slot and locked.", true, false);
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                        finally
                        {
                            // The model is released whether or not spawning worked.
                            try { vehModel.MarkAsNoLongerNeeded(); } catch { }
                        }
                    }

                    // A failed attempt counts even when ModelName is empty. Such a slot therefore
                    // reaches the limit of 5 within five frames. A success resets the counter and
                    // saves the slots.
                    if (!spawnedOrMoved) slot.RespawnAttempts++;
                    else
                    {
                        slot.RespawnAttempts = 0;
                        SaveSlots();
                    }
                }
            }
            /* -------- End sync -------- */

            int now = Game.GameTime;

            /* -------- Spawn customers -------- */
            bool canSpawn = dealershipEntrances.Count > 0;
            // Customers spawn only if at least one entrance exists and some dealership marked open
            // has an on-sale slot. A dealership missing from dealershipOpenStatus counts as
            // closed.
            bool anySlotOnSale = parkingSlots.Where(kv => dealershipOpenStatus.ContainsKey(kv.Key) && dealershipOpenStatus[kv.Key]).Any(kv => kv.Value != null && kv.Value.Any(s => s.IsOnSale));
            if (canSpawn && anySlotOnSale)
            {
                // The interval is measured from the last spawn batch, and the delay is rerolled by
                // GetRandomSpawnDelayMs after each batch.
                if (now - lastCustomerSpawnTime >= nextCustomerSpawnDelay)
                {
                    // rng.Next(1, 3) excludes its upper bound, so each batch makes one or two
                    // spawn attempts.
                    int attempts = rng.Next(1, 3);
                    for (int i = 0; i < attempts; i++)
                    {
                        TrySpawnCustomer();
                    }
                    lastCustomerSpawnTime = now;
                    nextCustomerSpawnDelay = GetRandomSpawnDelayMs();
                }
            }

            // Customers are updated every frame, whether or not a spawn batch ran.
            UpdateCustomers();
			
            /* -------- Cop Sting Logic -------- */
            if (copStingActive && copStingCustomer != null)
            {
                // Stage 1 is entered from the dialogue block below once the cop's last scripted
                // line has been posted.
                if (copStingStage == 1)
                {
                    // Stage 1: Confrontation
                    GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0); // Block player controls

                    // Capture controls
                    bool keyYes = IsInputJustPressed("Yes");
                    bool keyNo = IsInputJustPressed("No");

                    // A 1 ms subtitle is reissued every frame, so it vanishes as soon as the stage
                    // changes.
                    GTA.UI.Screen.ShowSubtitle("[" + GetPrompt("Yes") + "] Surrender | [" + GetPrompt("No") + "] Attack Back", 1);
                    
                    // Face player
                    Game.Player.Character.Task.TurnTo(copStingCustomer.Ped, 100);

                    // Surrender stamps copStingTimer for the 3-second wait in stage 2. The
                    // hands-up animation loops with duration -1 until Task.ClearAll at the
                    // respawn.
                    if (keyYes)
                    {
                        // Surrender
                        copStingStage = 2;
                        copStingTimer = Game.GameTime;
                        Game.Player.Character.Task.PlayAnimation("random@arrests", "idle_2_hands_up", 8.0f, -8.0f, -1, AnimationFlags.Loop, 0f);
                    }
                    else if (keyNo)
                    {
                        // Resist
                        Game.Player.Wanted.SetWantedLevel(3, false);
                        // The wanted level is applied immediately. The wanted check near the top
                        // of later frames then closes any dealership still open.
                        Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                        copStingCustomer.Ped.Task.Combat(Game.Player.Character);
                        // No longer a customer: not walked back to the car nor offered a deal.
                        copStingCustomer.HeadingBack = true;
                        
                        // Guards join the fight
                        foreach (var g in activeGuards)
                        {
                            if (g.Ped != null && g.Ped.Exists())
                            {
                                g.Ped.Task.Combat(copStingCustomer.Ped);
                            }
                        }

                        // Guards attack the cop, not the player, and the player's controls are
                        // freed by ClearNegotiation so the fight can play out.
                        ClearNegotiation(); // Release control so fight happens
                    }
                }
                else if (copStingStage == 2)
                {
                    // Stage 2: Surrender Sequence (3 seconds)
                    GTA.Native.Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0); // Block player controls

                    // After 3000 ms of surrender, Script.Wait(1000) pauses the script through the
                    // 1-second fade-out, so the teleport happens on a black screen.
                    if (Game.GameTime > copStingTimer + 3000)
                    {
                        // Complete: Fade to black, respawn player
                        GTA.UI.Screen.FadeOut(1000);
                        GTA.Script.Wait(1000);
                        
                        // Move player to the respawn point
                        Game.Player.Character.Position = new Vector3(432.4066f, -982.0754f, 30.7107f);
                        Game.Player.Character.Task.ClearAll();
                        // The fine is floored at zero. For example, $600 becomes $0 and $5,000
                        // becomes $4,000.
                        Game.Player.Money = Math.Max(0, Game.Player.Money - 1000);
                        
                        // Remove vehicle (Sold improperly)
                        RemoveVehicleFromSlot(copStingSlot);
                        
                        // Reset Slot
                        if (copStingSlot != null)
                        {
                            // The slot is cleared the same way as when a listed car is driven off,
                            // then saved, and the manage menu is refreshed.
                            copStingSlot.IsOnSale = false;
                            copStingSlot.Price = 0;
                            copStingSlot.Plate = "";
                            copStingSlot.ModelName = "";
                            SaveSlots();
                            RefreshManageMenu();
                        }
                        
                        GTA.UI.Screen.FadeIn(1000);
                        GTA.UI.Screen.ShowSubtitle("Illegal Vehical Selling Fine: -$1000", 5000);
                        
                        // Cleanup Cop
                        try { if (copStingCustomer.Ped != null && copStingCustomer.Ped.Exists()) copStingCustomer.Ped.Delete(); } catch {}
                        // The cop's ped is deleted and the cop is removed from customers, so later
                        // spawn, update and interaction passes no longer see it.
                        customers.Remove(copStingCustomer);
                        ClearNegotiation();
                    }
                }
            }
            /* -------- End Cop Sting Logic -------- */

            // Periodic negotiation activity check: give up after 50s of inactivity
            if (negotiationActive && negotiationCustomer != null)
            {
                // The 50,000 ms are counted from negotiationLastActivityTime. Each posted dialogue
                // line refreshes it, so the timeout runs from the most recent line.
                if (Game.GameTime - negotiationLastActivityTime > 50000)
                {
                    // A random rude line is posted under the customer's name before the offer is
                    // rejected.
                    string timeoutMsg = negotiationTimeoutRude[rng.Next(negotiationTimeoutRude.Length)];
                    GTA.UI.Notification.PostTicker(negotiationCustomer.DisplayName + ": " + timeoutMsg, true, false);
                    RejectOffer();
                }
            }

            // Non-blocking negotiation dialogue display (first, then offer alongside)
            if (negotiationActive && negotiationDialogue != null)
            {
                // First stage: post scripted dialogue lines
                if (negotiationDialogueIndex < negotiationDialogue.Count)
                {
                    // One scripted line is posted per due time, and posting a line also counts as
                    // activity for the timeout above.
                    if (Game.GameTime >= negotiationNextDialogueTime)
                    {
                        GTA.UI.Notification.PostTicker(negotiationDialogue[negotiationDialogueIndex], true, false);
                        negotiationLastActivityTime = Game.GameTime;
                        negotiationDialogueIndex++;

                        if (negotiationDialogueIndex < negotiationDialogue.Count)
                        {
                            // The delay index is clamped to the last entry, so a dialogue longer
                            // than negotiationDelays reuses the final delay. For example, with 3
                            // delays, index 5 uses negotiationDelays[2].
                            int delayIndex = Math.Min(negotiationDialogueIndex, negotiationDelays.Length - 1);
                            negotiationNextDialogueTime = Game.GameTime + negotiationDelays[delayIndex];
                        }
                        else
                        {
                            // Setup reveal timer for offer line, or start the sting.
                            if (!copStingActive)
                            {
                                // For a normal customer, the offer is revealed 700 ms after the
                                // last line. A reveal time of 0 means not scheduled, as
                                // StartNegotiation sets it.
                                negotiationOfferRevealTime = Game.GameTime + 700;
                            }
                            else
                            {
                                 // Trigger Sting Immediately
                                 copStingStage = 1;
                                 // Give weapon to customer
                                 copStingCustomer.Ped.Weapons.Give(WeaponHash.CombatPistol, 100, true, true);
                                 copStingCustomer.Ped.Task.AimGunAtEntity(Game.Player.Character, -1); // Aim at player

                                 // The cop's dealership is closed as soon as the sting starts.
                                 CloseDealership(copStingCustomer.DealershipName, false, true);
                                 
                                 // Keep the customer on scene
                                 copStingCustomer.HeadingBack = false;
                                 // With HeadingBack false and DespawnAtMs 0, the cop stays on
                                 // scene instead of walking back or timing out.
                                 copStingCustomer.DespawnAtMs = 0;
                                 
                                 // Blocking permanent events stops the cop from reacting to events
                                 // on its own. After Task.ClearAll, the pistol and aim task are
                                 // given again, so the cop ends up aiming at the player.
                                 copStingCustomer.Ped.BlockPermanentEvents = true;
                                 copStingCustomer.Ped.Task.ClearAll();
                                 copStingCustomer.Ped.Weapons.Give(WeaponHash.CombatPistol, 100, true, true);
                                 copStingCustomer.Ped.Task.AimGunAtEntity(Game.Player.Character, -1);
                            }
                        }
                    }
                }
            }

            // Show offer line alongside dialogue when ready
            if (negotiationActive && !negotiationOfferShown && negotiationOfferRevealTime > 0)
            {
                // The offer line is posted once per negotiation, guarded by negotiationOfferShown.
                if (Game.GameTime >= negotiationOfferRevealTime)
                {
                    negotiationOfferShown = true;
                    string offerPrompt = $"{negotiationCustomer.DisplayName} offers ${negotiationOfferedPrice:N0}. [{GetPrompt("Yes")}] Sell | [{GetPrompt("No")}] Reject";
                    // The Bargain option is listed only when skillLevel_Bargain is above zero.
                    if (skillLevel_Bargain > 0) offerPrompt += $" | [{GetPrompt("Bargain")}] Bargain";
                    offerPrompt += ".";
                    GTA.UI.Notification.PostTicker(offerPrompt, true, false);
                }
            }

            // Customer interaction
            const float interactDist = 2.5f;
            // Customers within 2.5 m of the player are candidates for interaction.
            var playerPos = Game.Player.Character.Position;

            // Find nearest eligible customer
            CustomerInfo closestCustomer = null;
            float closestDist = float.MaxValue;
            foreach (var c in customers)
            {
                if (c == null || c.Ped == null || !c.Ped.Exists()) continue;
                if (c.HeadingBack) continue;
                if (c.InNegotiation) continue;
                // While a sting is active, every customer is excluded, so no other deal prompt
                // appears.
                if (copStingActive) continue;
                float d = c.Ped.Position.DistanceTo(playerPos);
                // The strict < keeps the first customer found when two are at the same distance.
                if (d <= interactDist && d < closestDist)
                {
                    closestDist = d;
                    closestCustomer = c;
                }
            }

            // Show prompt once when in range
            if (closestCustomer != null && !negotiationActive)
            {
                // PromptShown limits the deal hint to once per approach.
                if (!closestCustomer.PromptShown)
                {
                    closestCustomer.PromptShown = true;
                    GTA.UI.Notification.PostTicker(GetPrompt("Interact") + " to make deal with " + closestCustomer.DisplayName + ".", true, false);
                }
            }

            // Reset prompt flag when walking away
            foreach (var c in customers)
            {
                if (c == null || c.Ped == null || !c.Ped.Exists()) continue;
                float d = c.Ped.Position.DistanceTo(playerPos);
                // The flag resets only beyond 3.5 m, one metre past the interaction range, so
                // hovering near 2.5 m does not repost the hint. For example, a customer at 3.0 m
                // keeps the flag and one at 3.6 m clears it.
                if (d > interactDist + 1.0f)
                {
                    c.PromptShown = false;
                }
            }

            // Input handling, services, theft detection and location subtitles run after the
            // customer logic every frame.
            CheckControlPresses();
            ProcessServices();
            ProcessTheftDetection();
            ProcessPremiumLocationSubtitles();

            if (UseController)
            {
                // Toggle main menu
                if (Game.IsControlJustPressed(GTA.Control.InteractionMenu))
                {
                    // The main menu cannot be toggled while wanted. RefreshCreateMenu runs on both
                    // opening and closing.
                    if (Game.Player.Wanted.WantedLevel > 0)
                    {
                        GTA.UI.Notification.PostTicker("Cannot access menu while Wanted.", true, false);
                    }
                    else
                    {
                        mainMenu.Visible = !mainMenu.Visible;
                        RefreshCreateMenu();
                    }
                }

                // Toggle dealership core menu
                if (Game.IsControlJustPressed(GTA.Control.VehicleRadioWheel))
                {
                    // The radio-wheel control is disabled for the frame once the press is seen,
                    // and the dealer core menu toggles in its place.
                    Game.DisableControlThisFrame(GTA.Control.VehicleRadioWheel);
                    dealerCoreMenu.Visible = !dealerCoreMenu.Visible;
                }
            }
        }
    }

    /// <summary>
    /// The in-game hour and minute are read through the clock natives each time the clock is drawn.
    /// </summary>
    private void DrawClock()
    {
        int hour = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_HOURS);
        int min = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_CLOCK_MINUTES);
        
        string text = $"{hour:00}:{min:00}";
        
        if (!clock24h)
        {
            string ampm = hour >= 12 ? "PM" : "AM";
            // 12-hour conversion: hour 0 shows as 12 AM, 12 as 12 PM, and 13 as 01 PM. The hour
            // stays zero-padded.
            int h12 = hour % 12;
            if (h12 == 0) h12 = 12;
            text = $"{h12:00}:{min:00} {ampm}";
        }

        // The text is right-aligned, so clockPos marks the right edge of the clock text.
        new TextElement(text, new PointF(clockPos.X, clockPos.Y), clockScale, clockColor, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Right).Draw();
    }

    // Helper: Get nearest customer within range
    private CustomerInfo GetNearestCustomerForPlayer(float maxDistance)
    {
        // Uses the same filters as OnTick's nearest-customer search, without the active-sting
        // exclusion. Returns null when no customer is within maxDistance.
        var pos = Game.Player.Character.Position;
        CustomerInfo nearest = null;
        float best = float.MaxValue;

        foreach (var c in customers)
        {
            if (c == null || c.Ped == null || !c.Ped.Exists()) continue;
            if (c.HeadingBack) continue;
            if (c.InNegotiation) continue;
            float d = c.Ped.Position.DistanceTo(pos);
            if (d <= maxDistance && d < best)
            {
                best = d;
                nearest = c;
            }
        }

        return nearest;
    }

    // Start negotiation
    private void StartNegotiation(CustomerInfo c)
    {
        // If the customer's dealership has no slot list, the method returns without changing any
        // negotiation state.
        if (c == null) return;
        if (!parkingSlots.ContainsKey(c.DealershipName)) return;

        // The slot is found by name. If it is missing or no longer on sale, the customer is sent
        // walking back to its entrance and marked HeadingBack.
        var slot = parkingSlots[c.DealershipName].FirstOrDefault(s => s.Name == c.AssignedSlotName);
        if (slot == null || !slot.IsOnSale)
        {
            GTA.UI.Notification.PostTicker("This customer is no longer interested (vehicle gone).", true, false);
            c.HeadingBack = true;
            try { c.Ped.Task.ClearAll(); c.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { c.EntrancePos }); } catch { }
            c.InNegotiation = false;
            return;
        }

        /* Begin negotiation state */
        negotiationActive = true;
        // These fields are the state OnTick reads on later frames to post dialogue, reveal the
        // offer or run the sting.
        negotiationCustomer = c;
        negotiationSlot = slot;
        negotiationOfferShown = false;
        // An undercover cop's talk ends in the sting instead of an offer.
        if (c.CustomerType == "Cop") { copStingActive = true; copStingCustomer = c; copStingSlot = slot; }

        negotiationDialogue = new System.Collections.Generic.List<string>();
        negotiationDialogueIndex = 0;
        // The dialogue built below always has at least four lines. So the first line is posted
        // right away and this due time is replaced at the end with negotiationDelays[1], or [0]
        // when the array has one entry.
        negotiationNextDialogueTime = Game.GameTime + negotiationDelays[0];
        negotiationOfferRevealTime = 0;

        negotiationLastActivityTime = Game.GameTime;
        negotiationFailedAttempts = 0;

        int listed;
        int suggested = ResolveSuggestedPriceForSlot(slot);
        // When the slot-based suggestion equals 25000 and the slot has a plate, it is recomputed
        // from the first world vehicle with that plate. If none matches or the scan throws, 25000
        // stays.
        if (suggested == 25000 && !string.IsNullOrEmpty(slot.Plate))
        {
            try
            {
                foreach (var v in GTA.World.GetAllVehicles())
                {
                    if (v == null || !v.Exists()) continue;
                    string plt = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v);
                    if (!string.IsNullOrEmpty(plt) && plt.Equals(slot.Plate, StringComparison.OrdinalIgnoreCase))
                    {
                        suggested = GetSuggestedPriceForVehicle(v);
                        break;
                    }
                }
            }
            catch { }
        }

        // A seller-set price above zero is used as the listing. Otherwise the suggestion is used;
        // for example, Price 0 with a suggestion of 40,000 lists at 40,000.
        if (slot.Price > 0) listed = slot.Price;
        else listed = suggested;

        // The customer's offer is derived from both the listing and the suggestion, and decides
        // which dialogue branch follows.
        negotiationOfferedPrice = CalculateCustomerOffer(listed, suggested);

        // Build banter dialogue lines
        string customerGreeting = customerGreetings[rng.Next(customerGreetings.Length)];
        string sellerGreeting = sellerGreetings[rng.Next(sellerGreetings.Length)];
        string customerOpening = customerOpenings[rng.Next(customerOpenings.Length)];
        string sellerReply = sellerReplies[rng.Next(sellerReplies.Length)];
        string customerCounter = customerBargains[rng.Next(customerBargains.Length)];

        negotiationDialogue.Add(negotiationCustomer.DisplayName + ": " + customerGreeting);
        negotiationDialogue.Add("Seller: " + sellerGreeting);

        // An offer at or above the listing builds six lines ending in acceptance and a farewell. A
        // lower offer builds four lines, plus a counter line with probability 0.9.
        if (negotiationOfferedPrice >= listed)
        {
            // Accepting offer
            negotiationDialogue.Add(negotiationCustomer.DisplayName + ": " + customerOpening);
            negotiationDialogue.Add($"Seller: {sellerReply} (Listed ${listed:N0})");
            negotiationDialogue.Add(negotiationCustomer.DisplayName + ": Alright — I'll take it at that price.");
            string farewell = customerFarewells[rng.Next(customerFarewells.Length)];
            negotiationDialogue.Add(negotiationCustomer.DisplayName + ": " + farewell);
        }
        else
        {
            // Lower offer
            negotiationDialogue.Add(negotiationCustomer.DisplayName + ": " + customerOpening);
            negotiationDialogue.Add($"Seller: {sellerReply} (Listed ${listed:N0})");
            if (rng.NextDouble() < 0.9)
            {
                negotiationDialogue.Add(negotiationCustomer.DisplayName + ": " + customerCounter);
            }
        }

        if (negotiationDialogue.Count > 0)
        {
            GTA.UI.Notification.PostTicker(negotiationDialogue[0], true, false);
            negotiationDialogueIndex = 1;
            negotiationNextDialogueTime = Game.GameTime + negotiationDelays[Math.Min(1, negotiationDelays.Length - 1)];
        }
    }
}
