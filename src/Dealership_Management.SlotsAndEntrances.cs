using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

// A parking slot of a dealership, where one car can be listed for sale.
public class ParkingSlot
{
    public string Name;
    public Vector3 Position;
    public bool IsOnSale;
    public int Price;
    public string Plate;
    public string ModelName; // a model name, or a model hash written as a number
    public int RespawnAttempts;
}

// A customer ped walking to, standing at or leaving one slot of a dealership.
public class CustomerInfo
{
    public Ped Ped;
    public string DisplayName;
    public string DealershipName;
    public string AssignedSlotName;
    public string ModelName;
    public string Gender;
    public string CustomerType; // "Normal" or "Cop"
    public Vector3 EntrancePos;
    public int SpawnTimeMs;
    public int DespawnAtMs;
    public int StandStartTime;
    public bool HeadingBack;
    public bool PromptShown;
    public bool InNegotiation;
}

public class PremiumFeatureInfo
{
    public string Name;
    public string Desc;

    public PremiumFeatureInfo(string name, string desc)
    {
        Name = name;
        Desc = desc;
    }
}

public class PremiumLocationInfo
{
    public string FeatureName;
    public Vector3 Position;
    public BlipSprite Sprite;
    public BlipColor Color;
    public Blip BlipRef;

    public PremiumLocationInfo(string featureName, Vector3 position, BlipSprite sprite, BlipColor color)
    {
        FeatureName = featureName;
        Position = position;
        Sprite = sprite;
        Color = color;
    }
}

public partial class Dealership_Management
{
    /// <summary>
    /// Price of the next dealership from newDealershipCosts by how many exist; past the end of the
    /// table the last price stays.
    /// </summary>
    private int GetNextDealershipCost()
    {
        return newDealershipCosts[Math.Min(dealerships.Count, newDealershipCosts.Length - 1)];
    }

    private string FormatVector3(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:F1}, {1:F1}, {2:F1}", v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Wait before the next customer spawn window: 10 to 30 seconds of game time.
    /// </summary>
    private int GetRandomSpawnDelayMs()
    {
        return rng.Next(10000, 30001);
    }

    /// <summary>
    /// Adds "Parking Slots" to the dealership submenu. Its menu is rebuilt on each open: "Add Slot
    /// Here", then a move and a delete item for each slot. A slot that lists a car is neither moved
    /// nor deleted. No item text holds " : ", which the dealership submenu keeps for service buttons.
    /// </summary>
    private void SetupSlotMenu(UIMenu subMenu, string dName)
    {
        var slotsMenu = _menuPool.AddSubMenu(subMenu, "Parking Slots", "Add, move or delete the parking slots of this dealership.");
        slotsMenu.OnMenuOpen += (s) =>
        {
            slotsMenu.Clear();
            slotsMenu.AddItem(new UIMenuItem("Add Slot Here", "Add a parking slot at your current position."));
            foreach (var slot in parkingSlots[dName])
            {
                var moveItem = new UIMenuItem("Move " + slot.Name + " Here", "Move this slot to your current position.");
                moveItem.SetRightLabel(slot.IsOnSale ? string.Format("~g~${0:N0}", slot.Price) : "Empty");
                slotsMenu.AddItem(moveItem);
                slotsMenu.AddItem(new UIMenuItem("Delete " + slot.Name, "Delete this parking slot."));
            }
        };
        slotsMenu.OnItemSelect += (s, item, index) =>
        {
            var slots = parkingSlots[dName];
            Vector3 pos = Game.Player.Character.Position;
            if (index == 0)
            {
                int n = 1;
                while (slots.Any(x => x.Name == "Slot " + n)) n++;
                slots.Add(new ParkingSlot { Name = "Slot " + n, Position = pos, Plate = "", ModelName = "" });
                Notification.PostTicker("~g~Slot " + n + " added at (" + FormatVector3(pos) + ").", true, false);
            }
            else
            {
                var slot = slots[(index - 1) / 2];
                if (slot.IsOnSale)
                {
                    Notification.PostTicker(slot.Name + " is already listing a vehicle and cannot be moved or deleted.", true, false);
                    return;
                }
                if (index % 2 == 1)
                {
                    slot.Position = pos;
                    Notification.PostTicker("~g~" + slot.Name + " moved to (" + FormatVector3(pos) + ").", true, false);
                }
                else
                {
                    slots.Remove(slot);
                    Notification.PostTicker("~r~" + slot.Name + " deleted.", true, false);
                }
            }
            SaveSlots();
            // Reopening rebuilds the list.
            slotsMenu.Visible = false; slotsMenu.Visible = true;
        };
    }

    /// <summary>
    /// Runs after the Set Entrance item marked the change pending: waits frame by frame, like the
    /// delete confirmation, for Yes (the entrance becomes the player's position) or No.
    /// </summary>
    private void HandleSetEntrance(string dName)
    {
        if (!entranceChangePending.ContainsKey(dName) || !entranceChangePending[dName]) return;
        bool confirmed = false;
        bool cancelled = false;
        while (!confirmed && !cancelled)
        {
            Screen.ShowSubtitle("Press " + GetPrompt("Yes") + " to set the entrance here and Press " + GetPrompt("No") + " to Cancel", 1);
            if (IsInputJustPressed("Yes")) confirmed = true;
            else if (IsInputJustPressed("No")) cancelled = true;
            Script.Yield();
        }
        entranceChangePending[dName] = false;
        if (cancelled)
        {
            Notification.PostTicker("Entrance change cancelled.", true, false);
            return;
        }
        dealershipEntrances[dName] = Game.Player.Character.Position;
        SaveEntrances();
        Notification.PostTicker("~g~Entrance for '" + dName + "' set at (" + FormatVector3(dealershipEntrances[dName]) + ").", true, false);
    }

    /// <summary>
    /// True when the car listed at the slot is one of the player's bought vehicles.
    /// </summary>
    private bool IsPersonalVehicleListed(ParkingSlot slot)
    {
        return personalVehicles.Any(p => p.Entity != null && p.Entity.Exists()
            && string.Equals(Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, p.Entity), slot.Plate, StringComparison.OrdinalIgnoreCase));
    }
}
