/*
 * Builds the per-dealership bills, management and services menus with NativeUI, and wires their
 * item events to the player's money, the shared service profiles and the open/closed state. Each
 * menu is keyed by a dealership name string, which looks up the matching entries in
 * dealershipServices, dealershipOpenStatus, dealershipEntrances and the customer and guard lists.
 * The bills and services menus rebuild their items inside OnMenuOpen, so labels always reflect the
 * profile as it stands when the menu is opened. Purchases and toggles write to the profile first
 * and then persist with SaveServices, SaveStatus or SaveSettings. Clock repositioning and guard
 * placement are not done in the menus; they set flags such as isMovingClock or
 * isSettingGuardLocation and close every menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

public partial class Dealership_Management : Script
{
    // Stores data for a vehicle that has been saved by the player.
    // Contains position, heading, plate number, and color information.
    public class SavedVehicle
    {
        public string Model;
        public Vector3 Position;
        public float Heading;
        public string Plate;
        public int PrimaryColor;
        public int SecondaryColor;
        public Vehicle Entity; // In-world entity reference
    }

    // Represents a thief NPC that attempts to steal vehicles from a dealership.
    // Tracks the thief's state and target.
    private class Thief
    {
        public Ped Ped;
        public string DealershipName;
        public ParkingSlot TargetSlot;
        public bool IsInCar;
        public bool HasStolen;
        public int DeathTime;
    }


    // Represents a security guard NPC that protects the dealership from thieves.
    // Tracks whether the guard is currently combat-engaged and when to return to position.
    private class Guard
    {
        public Ped Ped;
        public string DealershipName;
        public int ReturnTimer; // Timer to return guard to original position after combat
        public bool IsAttacking;
    }

    /// <summary>
    /// Rebuilds the bills list on every open: each bill shows "PAID" and is disabled when its flag
    /// is set, otherwise it shows its price, and paying subtracts the price, sets the flag and
    /// saves. Rent grows with the dealership's position in the dealerships list, so the first costs
    /// 2000 and the third costs 6000. A name missing from that list gives IndexOf -1 and a rent of
    /// 0. CCTV and guard bills only appear when the service is owned.
    /// </summary>
    private void SetupBillsMenu(UIMenu billsMenu, UIMenuItem setEntranceItem, UIMenuItem entranceStatusItem, UIMenuItem statusItem, string dName)
    {
        billsMenu.OnMenuOpen += (s) => {
            // Reset Menu Visuals so updated prices or status shows when re-opened
            billsMenu.Clear();

            // The profile object is read once per open, and every Activated handler below captures
            // this same instance, so a payment changes the live profile in the dictionary.
            var prof = dealershipServices[dName];
            
            int electricity = 500;
            // Worked example: for the dealership at index 1 that owns both CCTV and a guard, the
            // total is 500 + 4000 + 500 + 1000 = 6000.
            int rent = 2000 * (dealerships.IndexOf(dName) + 1);
            int cctvMaint = prof.HasCCTV ? 500 : 0;
            int guardSalary = prof.HasGuard ? 1000 : 0;
            int totalMandatory = electricity + rent + cctvMaint + guardSalary;

            // 1. ELECTRICITY
            var itemElec = new UIMenuItem("Electricity Bill", "Daily electricity cost.");
            if (prof.Paid_Electricity) { itemElec.SetRightLabel("PAID"); itemElec.Enabled = false; }
            else itemElec.SetRightLabel($"${electricity}");
            billsMenu.AddItem(itemElec);
            // The money check uses >=, so a player holding exactly the bill amount can pay it and
            // is left with 0.
            itemElec.Activated += (sender, item) => {
                if (Game.Player.Money >= electricity) {
                    Game.Player.Money -= electricity;
                    prof.Paid_Electricity = true;
                    SaveServices();
                    Notification.PostTicker("Electricity Bill Paid.", true, false);
                    // Refresh Menu
                    billsMenu.Visible = false; billsMenu.Visible = true; 
                } else Notification.PostTicker("Insufficient funds.", true, false);
            };

            // 2. RENT
            var itemRent = new UIMenuItem("Dealership Rent", "Daily rent cost.");
            if (prof.Paid_Rent) { itemRent.SetRightLabel("PAID"); itemRent.Enabled = false; }
            else itemRent.SetRightLabel($"${rent}");
            billsMenu.AddItem(itemRent);
            itemRent.Activated += (sender, item) => {
                if (Game.Player.Money >= rent) {
                    Game.Player.Money -= rent;
                    prof.Paid_Rent = true;
                    SaveServices();
                    Notification.PostTicker("Rent Paid.", true, false);
                    billsMenu.Visible = false; billsMenu.Visible = true;
                } else Notification.PostTicker("Insufficient funds.", true, false);
            };

            // 3. CCTV
            if (prof.HasCCTV) {
                var itemCCTV = new UIMenuItem("CCTV Maintenance", "Daily maintenance.");
                if (prof.Paid_CCTV) { itemCCTV.SetRightLabel("PAID"); itemCCTV.Enabled = false; }
                else itemCCTV.SetRightLabel($"${cctvMaint}");
                billsMenu.AddItem(itemCCTV);
                // Paying CCTV also resets UnpaidStreak_CCTV to 0, which the electricity and rent
                // bills have no counterpart for.
                itemCCTV.Activated += (sender, item) => {
                    if (Game.Player.Money >= cctvMaint) {
                        Game.Player.Money -= cctvMaint;
                        prof.Paid_CCTV = true;
                        prof.UnpaidStreak_CCTV = 0;
                        SaveServices();
                        Notification.PostTicker("CCTV Bill Paid.", true, false);
                        billsMenu.Visible = false; billsMenu.Visible = true;
                    } else Notification.PostTicker("Insufficient funds.", true, false);
                };
            }

            // 4. GUARD
            if (prof.HasGuard) {
                var itemGuard = new UIMenuItem("Guard Salary", "Daily salary.");
                if (prof.Paid_Guard) { itemGuard.SetRightLabel("PAID"); itemGuard.Enabled = false; }
                else itemGuard.SetRightLabel($"${guardSalary}");
                billsMenu.AddItem(itemGuard);
                // As with CCTV, paying the guard resets UnpaidStreak_Guard so the unpaid count
                // starts over.
                itemGuard.Activated += (sender, item) => {
                    if (Game.Player.Money >= guardSalary) {
                        Game.Player.Money -= guardSalary;
                        prof.Paid_Guard = true;
                        prof.UnpaidStreak_Guard = 0;
                        SaveServices();
                        Notification.PostTicker("Guard Salary Paid.", true, false);
                        billsMenu.Visible = false; billsMenu.Visible = true;
                    } else Notification.PostTicker("Insufficient funds.", true, false);
                };
            }
            
            // Auto-update BillsPaid status
            if (prof.Paid_Electricity && prof.Paid_Rent && (!prof.HasCCTV || prof.Paid_CCTV) && (!prof.HasGuard || prof.Paid_Guard)) {
                 prof.BillsPaid = true;
            }
        };
    }

    /// <summary>
    /// Handles the entrance and status items of a dealership's manage menu through one OnItemSelect
    /// handler, comparing the selected item by reference with the items passed in. setEntranceItem
    /// records the entrance and refreshes its status label and the map blips. statusItem toggles
    /// the dealership between open and closed.
    /// </summary>
    private void SetupManageSubmenu(UIMenu menu, UIMenuItem setEntranceItem, UIMenuItem entranceStatusItem, UIMenuItem statusItem, string dName)
    {
        menu.OnItemSelect += (s, item, idx) => {
            if (item == setEntranceItem)
            {
                HandleSetEntrance(dName);
                // Refresh local entrance status text
                entranceStatusItem.Text = dealershipEntrances.ContainsKey(dName) ? $"Entrance: SET ({FormatVector3(dealershipEntrances[dName])})" : "Entrance: NOT SET";
                RefreshEntranceBlips();
            }
            else if (item == statusItem)
            {
                // A dealership with no entry in dealershipOpenStatus counts as closed, so the
                // first press always goes down the opening path.
                bool isOpen = dealershipOpenStatus.ContainsKey(dName) && dealershipOpenStatus[dName];

                // Opening checks run in a fixed order, and the first failure posts its message and
                // returns before any state changes: wanted level first, then the night window,
                // then a missing entrance.
                if (!isOpen)
                {
                    // OPENING CHECKS
                    if (Game.Player.Wanted.WantedLevel > 0)
                    {
                        Notification.PostTicker("Cannot open dealership while Wanted.", true, false);
                        return;
                    }
                    else
                    {
                        // Check Night Time (22:00 - 05:59)
                        int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
                        // Hours 22 to 23 and 0 to 5 are refused, so at 23 the dealership cannot
                        // open, while at 6 it can, provided an entrance is set.
                        if (hour >= 22 || hour < 6)
                        {
                            Notification.PostTicker("It's night time. Go and sleep, you can open it again at 6 AM.", true, false);
                            return;
                        }
                        else if (!dealershipEntrances.ContainsKey(dName))
                        {
                            Notification.PostTicker("Please set an entrance for the dealership first before opening it.", true, false);
                            return;
                        }
                        else
                        {
                            // Passed checks, Open Dealership
                            dealershipOpenStatus[dName] = true;
                            // On this path SaveStatus runs here and again after the if/else; on
                            // the closing path it runs only after it.
                            Notification.PostTicker($"Dealership '{dName}' is now ~g~Opened~w~. Customers will spawn.", true, false);
                            SaveStatus();
                        }
                    }
                }
                else
                {
                    // CLOSING PROCESS
                    dealershipOpenStatus[dName] = false;
                    Notification.PostTicker($"Dealership '{dName}' is now ~r~Closed~w~. Customers will leave.", true, false);
                    
                    // Trigger return logic for all customers at this dealership
                    int now = Game.GameTime;
                    // ToList takes a snapshot before the loop changes HeadingBack, and customers
                    // already heading back are skipped so their existing DespawnAtMs is not pushed
                    // later.
                    var dealershipCustomers = customers.Where(c => c.DealershipName == dName && !c.HeadingBack).ToList();
                    foreach (var c in dealershipCustomers) {
                        c.HeadingBack = true;
                        // Despawn after the forced delay
                        c.DespawnAtMs = now + forcedDespawnDelayMs; 
                        // The try/catch around the ped tasks keeps one failing ped from stopping
                        // the loop, so the remaining customers are still sent back; HeadingBack
                        // and DespawnAtMs are set before it and stay set even if the tasks fail.
                        try {
                            c.Ped.Task.ClearAll();
                            // Customer heads to the entrance and leaves
                            c.Ped.Task.FollowPointRoute(1.0f, new Vector3[] { c.EntrancePos });
                        } catch {}
                    } 

                    // Close the dealership
                    CloseDealership(dName, false, false);
                }
                
                // Both branches that reach this point have written dealershipOpenStatus[dName], so
                // the indexer on the next line always finds the key.
                SaveStatus();
                statusItem.Text = $"Status: {(dealershipOpenStatus[dName] ? "Opened" : "Closed")}";
            }
        };
    }


    // -- SERVICES MENU SETUP --
    private void SetupServicesSubmenu(UIMenu menu, string dName)
    {
        // Rebuilds the services menu on every open. Submenus from the last open are taken out of
        // the pool, the items are cleared, and a ServiceProfile is created if this dealership has
        // none yet. CCTV and the guard use shared menus (cctvMenu, guardMenu), and the clock gets
        // a new submenu each time.
        menu.OnMenuOpen += (menuSender) => {
            RemoveSubMenusFromPool(menu);
            menu.Clear();
            if (!dealershipServices.ContainsKey(dName)) dealershipServices[dName] = new ServiceProfile();
            var prof = dealershipServices[dName];
            // A threshold of 0 counts as unset and is replaced by a random value from 10 to 20
            // inclusive, because Random.Next excludes its upper bound. Once set it stays fixed for
            // the profile.
            if (prof.ThiefThreshold == 0) prof.ThiefThreshold = rng.Next(10, 21);

            // 0. MAIN ITEMS
            var itemCCTV = new UIMenuItem("CCTV System", "Manage CCTV surveillance.");
            itemCCTV.SetRightLabel(prof.HasCCTV ? "~g~OWNED" : "~r~NOT OWNED");
            menu.AddItem(itemCCTV);
            
            // Bind CCTV Submenu
            cctvMenu.OnMenuOpen -= cctvMenuOpenHandler;
            cctvMenuOpenHandler = (sender) => {
                cctvMenu.Clear();
                if (!prof.HasCCTV) {
                    var itemBuy = new UIMenuItem("Buy CCTV System", "Cost: $100,000");
                    // Buying costs 100,000. Afterwards both the CCTV menu and the parent services
                    // menu are toggled so the OWNED label shows again.
                    itemBuy.SetRightLabel("$100,000");
                    cctvMenu.AddItem(itemBuy);
                    itemBuy.Activated += (a, b) => {
                        if (Game.Player.Money >= 100000) {
                            Game.Player.Money -= 100000;
                            prof.HasCCTV = true;
                            SaveServices();
                            Notification.PostTicker("CCTV System Purchased.", true, false);
                            // Refresh UI
                            cctvMenu.Visible = false; cctvMenu.Visible = true;
                            menu.Visible = false; menu.Visible = true;
                        } else {
                            Notification.PostTicker("Insufficient funds.", true, false);
                        }
                    };
                } else {
                    // OWNED OPTIONS
                    var cctvStatus = new UIMenuCheckboxItem("Camera Status", prof.CCTV_On, "Turn CCTV system on or off.");
                    cctvMenu.AddItem(cctvStatus);

                    var notifCust = new UIMenuCheckboxItem("Customer Notifications", prof.CCTV_Notify_Customer, "Notify when customers arrive.");
                    cctvMenu.AddItem(notifCust);

                    var notifThief = new UIMenuCheckboxItem("Thief Notifications", prof.CCTV_Notify_Thief, "Notify when thieves enter or steal.");
                    cctvMenu.AddItem(notifThief);

                    var notifGuard = new UIMenuCheckboxItem("Guard Notifications", prof.CCTV_Notify_Guard, "Notify when guard stops a thief.");
                    cctvMenu.AddItem(notifGuard);

                    // The same remove-then-replace pattern keeps a single checkbox handler bound
                    // to the current checkbox instances. Items are compared by reference, so a
                    // handler tied to cleared items would match nothing.
                    cctvMenu.OnCheckboxChange -= cctvCheckboxHandler;
                    // Each toggle writes straight to its profile flag and then saves all services,
                    // so every change persists at once.
                    cctvCheckboxHandler = (sender2, item, checked_) => {
                        if (item == cctvStatus) prof.CCTV_On = checked_;
                        if (item == notifCust) prof.CCTV_Notify_Customer = checked_;
                        if (item == notifThief) prof.CCTV_Notify_Thief = checked_;
                        if (item == notifGuard) prof.CCTV_Notify_Guard = checked_;
                        SaveServices();
                    };
                    cctvMenu.OnCheckboxChange += cctvCheckboxHandler;
                }
            };
            cctvMenu.OnMenuOpen += cctvMenuOpenHandler;
            menu.BindMenuToItem(cctvMenu, itemCCTV);

            // 2. CLOCK SERVICE
            var itemClock = new UIMenuItem("Clock Service", "Display in-game time on screen.");
            itemClock.SetRightLabel(prof.HasClock ? "~g~OWNED" : "~r~NOT OWNED");
            menu.AddItem(itemClock);
            
            // A new clock submenu is created and added to the pool on each open of the services
            // menu; the one before was taken out of the pool above.
            var clockSubMenu = new UIMenu("Clock Service", "Manage Clock");
            _menuPool.Add(clockSubMenu);
            menu.BindMenuToItem(clockSubMenu, itemClock);
            
            clockSubMenu.OnMenuOpen += (sender) => {
                 // The colour submenu added on an earlier open of the clock menu is removed from
                 // the pool before Clear, so the colour menus do not pile up.
                 RemoveSubMenusFromPool(clockSubMenu);
                 clockSubMenu.Clear();
                 if (!prof.HasClock) {
                     var itemBuy = new UIMenuItem("Buy Clock Service", "Cost: $5,000");
                     itemBuy.SetRightLabel("$5,000");
                     clockSubMenu.AddItem(itemBuy);
                     // The clock costs 5,000 and, like CCTV, is owned per dealership through
                     // prof.HasClock.
                     itemBuy.Activated += (a, b) => {
                         if (Game.Player.Money >= 5000) {
                             Game.Player.Money -= 5000;
                             prof.HasClock = true;
                             SaveServices();
                             Notification.PostTicker("Clock Service Purchased.", true, false);
                             // Refresh UI
                             clockSubMenu.Visible = false; clockSubMenu.Visible = true;
                             menu.Visible = false; menu.Visible = true;
                         } else {
                             Notification.PostTicker("Insufficient funds.", true, false);
                         }
                     };
                 }
                 else {
                     // OWNED OPTIONS
                     // 1. Status Checkbox
                     var enableItem = new UIMenuCheckboxItem("Status", clockEnabled, "Enable or disable the clock display.");
                     clockSubMenu.AddItem(enableItem);
                     
                     // 2. Format Checkbox
                     var formatItem = new UIMenuCheckboxItem("24 Hour Format", clock24h, "Toggle between 12h and 24h format.");
                     clockSubMenu.AddItem(formatItem);
                     
                     // 3. Customize Location
                     var moveItem = new UIMenuItem("Customize Location", "Move the clock on screen.");
                     clockSubMenu.AddItem(moveItem);
                     
                     // 4. Customize Size
                     var sizeItem = new UIMenuItem("Customize Size", "Resize the clock text.");
                     clockSubMenu.AddItem(sizeItem);
                     
                     // 5. Customize Colour
                     var colorMenu = _menuPool.AddSubMenu(clockSubMenu, "Customize Colour", "Select clock text color.");
                     // Populate colors
                     List<Color> colors = new List<Color> { 
                         Color.White, Color.Black, Color.Red, Color.Green, Color.Blue, 
                         Color.Yellow, Color.Orange, Color.Purple, Color.Cyan, Color.Pink, Color.Gray 
                     };
                     // The foreach variable is a new variable on each pass in C# 5 and later, so
                     // each colour item's handler keeps its own colour and does not pick up the
                     // last one in the list.
                     foreach(var c in colors) {
                         var item = new UIMenuItem(c.Name);
                         colorMenu.AddItem(item);
                         item.Activated += (s2, i2) => { 
                             clockColor = c; 
                             SaveSettings();
                         };
                     }
                     
                     // HANDLE EVENTS
                     clockSubMenu.OnCheckboxChange += (s, item, checked_) => {
                         if (item == enableItem) { clockEnabled = checked_; SaveSettings(); }
                         if (item == formatItem) { clock24h = checked_; SaveSettings(); }
                     };
                     
                     clockSubMenu.OnItemSelect += (s, item, idx) => {
                         // Moving and resizing are not done in the menu. All menus close, a mode
                         // flag is set, and clockSubMenu is kept in clockConfigMenuSource along
                         // with the flag.
                         if (item == moveItem) {
                             _menuPool.CloseAllMenus();
                             isMovingClock = true;
                             clockConfigMenuSource = clockSubMenu;
                         }
                         if (item == sizeItem) {
                             _menuPool.CloseAllMenus();
                             isResizingClock = true;
                             clockConfigMenuSource = clockSubMenu;
                         }
                     };
                 }
            };

            // 3. SECURITY GUARD
            var itemGuard = new UIMenuItem("Security Guard", "Manage Security Guard.");
            itemGuard.SetRightLabel(prof.HasGuard ? "~g~OWNED" : "~r~NOT OWNED");
            menu.AddItem(itemGuard);
            
            guardMenu.OnMenuOpen -= guardMenuOpenHandler;
            // guardMenu is shared like cctvMenu, so its open handler is swapped on each services
            // open to bind this dealership's profile and name.
            guardMenuOpenHandler = (sender) => {
                 guardMenu.Visible = false; // Close self current instance to ensure fresh open
                 guardMenu.Clear();
                 
                 if (!prof.HasGuard) {
                     // DEALERSHIP OWNER VIEW (Doesn't own guard yet)
                     var itemBuy = new UIMenuItem("Hire Security Guard", "Cost: $500,000");
                     itemBuy.SetRightLabel("$500,000");
                     guardMenu.AddItem(itemBuy);
                     // Hiring costs 500,000 and switches the guard on at once. All menus then
                     // close and placement mode is set for this dealership by name, with a prompt
                     // telling the player to press Y.
                     itemBuy.Activated += (a, b) => {
                         if (Game.Player.Money >= 500000) {
                             Game.Player.Money -= 500000;
                             prof.HasGuard = true;
                             prof.Guard_Active = true; // Auto activate
                             SaveServices();
                             
                             // Setup Placement
                             _menuPool.CloseAllMenus();
                             isSettingGuardLocation = true;
                             guardSetupDealership = dName;
                             Notification.PostTicker("Press Y to set Guard Location.", true, false);
                         } else {
                             Notification.PostTicker("Insufficient funds.", true, false);
                         }
                     };
                 }
                 else {
                     // OWNED OPTIONS (Dealership Owner View)
                     
                     // 1. Status Toggle
                     var statusItem = new UIMenuItem("Status: " + (prof.Guard_Active ? "Active" : "Inactive"), "Toggle guard presence.");
                     guardMenu.AddItem(statusItem);

                     // 2. Set Location
                     var setLoc = new UIMenuItem("Set Guard Location", "Update the guard's patrol station to your current location.");
                     guardMenu.AddItem(setLoc);

                     // 3. Guard Current Weapon (Display Only)
                     var currWeapon = new UIMenuItem("Guard Current Weapon", "Current: " + ((WeaponHash)prof.GuardWeaponHash).ToString());
                     currWeapon.Text = "Guard Weapon: " + ((WeaponHash)prof.GuardWeaponHash).ToString();
                     currWeapon.Enabled = false; 
                     guardMenu.AddItem(currWeapon);

                     // 4. Give Weapon
                     var giveWeapon = new UIMenuItem("Give your Weapon to Guard", "Give your currently equipped weapon to the guard.");
                     guardMenu.AddItem(giveWeapon);

                     // This OnItemSelect handler replaces the one of the last open.
                     guardMenu.OnItemSelect -= guardItemSelectHandler;
                     // The handler is compared against the items built in this open of the guard
                     // menu, so it is replaced along with them each time.
                     guardItemSelectHandler = (sender2, item, index) => {
                         if (item == statusItem) {
                             // Switching on schedules a spawn for 5000 ms of game time from now.
                             // It is skipped if a guard for this dealership is already active or a
                             // spawn is already pending, which prevents a second guard. Switching
                             // off only cancels a pending spawn and does not touch a guard already
                             // in the world.
                             prof.Guard_Active = !prof.Guard_Active;
                             SaveServices();
                             statusItem.Text = "Status: " + (prof.Guard_Active ? "Active" : "Inactive");
                             
                             if (prof.Guard_Active) {
                                 // Spawn logic
                                 if (!activeGuards.Any(g => g.DealershipName == dName) && !pendingGuardSpawns.ContainsKey(dName)) {
                                     Notification.PostTicker("Guard is coming shortly.", true, false);
                                     pendingGuardSpawns[dName] = Game.GameTime + 5000;
                                 }
                             } else {
                                 // Despawn logic
                                 Notification.PostTicker("Guard will leave shortly.", true, false);
                                 if (pendingGuardSpawns.ContainsKey(dName)) pendingGuardSpawns.Remove(dName);
                             }
                         }
                         else if (item == setLoc) {
                             _menuPool.CloseAllMenus();
                             isSettingGuardLocation = true;
                             guardSetupDealership = dName;
                             Notification.PostTicker("Press Y to set new Guard Location.", true, false);
                         }
                         else if (item == giveWeapon) {
                             // The player's current weapon is checked in order: unarmed is
                             // refused, then the heavy, thrown, petrol can and fire extinguisher
                             // groups are refused. Anything else is handed over.
                             var w = Game.Player.Character.Weapons.Current;
                             if (w.Hash == WeaponHash.Unarmed) {
                                 Notification.PostTicker("You are unarmed.", true, false);
                             } else if (w.Group == WeaponGroup.Heavy || w.Group == WeaponGroup.Thrown || w.Group == WeaponGroup.PetrolCan || w.Group == WeaponGroup.FireExtinguisher) {
                                 Notification.PostTicker("Cannot give Heavy or Throwable weapons to guard.", true, false);
                             } else {
                                 // Also ensure not armed with specific unarmed weapons if properly hashed
                                 if (w.Hash == WeaponHash.Unarmed) return;

                                 // The hash is stored as uint in the profile, then the weapon is
                                 // removed from the player, so the weapon moves to the guard
                                 // rather than being copied.
                                 prof.GuardWeaponHash = (uint)w.Hash;
                                 SaveServices();
                                 Game.Player.Character.Weapons.Remove(w); // Take weapon from self
                                 Notification.PostTicker($"Weapon given to guard. ({w.Hash})", true, false);
                                 
                                 // Update existing guard ped if exists
                                 var existing = activeGuards.FirstOrDefault(g => g.DealershipName == dName);
                                 if (existing != null && existing.Ped != null && existing.Ped.Exists()) {
                                     existing.Ped.Weapons.Give(w.Hash, 999, true, true);
                                 }
                                 
                                 // Refresh menu
                                 guardMenu.Visible = false; guardMenu.Visible = true;
                             }
                         }
                     };
                     guardMenu.OnItemSelect += guardItemSelectHandler;
                 }
            };
            guardMenu.OnMenuOpen += guardMenuOpenHandler;
            menu.BindMenuToItem(guardMenu, itemGuard);
        };
    }
}
