using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using NativeUI;

public partial class Dealership_Management : Script
{
    /// <summary>
    /// Set every tick from the last input device, so prompts and checks follow what the player
    /// is holding.
    /// </summary>
    public static bool UseController = false;

    private bool WantedRealism = false;

    /// <summary>
    /// Per action: the keyboard key (None means the action is the keyboard's control, E for
    /// Context), the controller control, and the names GetPrompt shows for keyboard and controller.
    /// Interact's names carry "Press" because callers put them at the start of a sentence. The
    /// controller's Yes is Y, not the menus' accept button, so the press that picks a menu item
    /// never also confirms the question it asks.
    /// </summary>
    private static readonly Dictionary<string, Tuple<Keys, GTA.Control, string, string>> inputBindings =
        new Dictionary<string, Tuple<Keys, GTA.Control, string, string>>
    {
        { "Interact", Tuple.Create(Keys.None, GTA.Control.Context, "Press E", "Press D-Pad Right") },
        { "Yes", Tuple.Create(Keys.Y, GTA.Control.FrontendY, "Y", "Y") },
        { "No", Tuple.Create(Keys.N, GTA.Control.FrontendCancel, "N", "B") },
        { "Bargain", Tuple.Create(Keys.B, GTA.Control.FrontendX, "B", "X") },
    };

    public static string GetPrompt(string action)
    {
        if (!inputBindings.TryGetValue(action, out var b)) return action;
        return UseController ? b.Item4 : b.Item3;
    }

    public static bool IsInputJustPressed(string action)
    {
        if (!inputBindings.TryGetValue(action, out var b)) return false;
        if (UseController || b.Item1 == Keys.None) return Game.IsControlJustPressed(b.Item2);
        return Game.IsKeyPressed(b.Item1);
    }

    /// <summary>
    /// Keeps the game from also acting on the control this frame; keyboard Y, N and B are plain
    /// keys with no control to disable.
    /// </summary>
    public static void SuppressNativeActionFor(string action)
    {
        if (!inputBindings.TryGetValue(action, out var b)) return;
        if (UseController || b.Item1 == Keys.None) Game.DisableControlThisFrame(b.Item2);
    }

    private void UpdateControllerAutoDetect()
    {
        UseController = Game.LastInputMethod == InputMethod.GamePad;
    }

    private void RefreshSettingsMenu()
    {
        settingsMenu.Clear();
        settingsMenu.AddItem(new UIMenuItem("Dealership Menu Key: " + menuKey, "Choose the key that opens the Dealerships menu."));
        settingsMenu.AddItem(new UIMenuItem("DealerCore Menu Key: " + dealerCoreKey, "Choose the key that opens the Dealer Core menu."));
        settingsMenu.AddItem(new UIMenuCheckboxItem("Wanted Realism", WantedRealism, "Customers may be undercover cops when you sell cars you did not buy."));
        settingsMenu.AddItem(new UIMenuItem("~h~~p~ORDER YOUR MOD", "Open the website to order your own mod."));
        settingsMenu.AddItem(new UIMenuItem("~h~~p~CONTACT DEVELOPER", "Open the developer's contact page."));
    }

    private void HandleHotkeyInput(Keys key)
    {
        isWaitingForKeyInput = false;
        if (key == Keys.Escape)
        {
            GTA.UI.Notification.PostTicker("Hotkey change cancelled.", true, false);
        }
        else
        {
            if (keyToChange == "Menu") menuKey = key;
            else if (keyToChange == "Core") dealerCoreKey = key;
            SaveSettings();
            GTA.UI.Notification.PostTicker((keyToChange == "Menu" ? "Dealership Menu" : "Dealer Core") + " hotkey set to ~g~" + key + "~w~.", true, false);
        }
        keyToChange = "";
        RefreshSettingsMenu();
    }

    /// <summary>
    /// key=value lines; a missing file or a damaged line leaves the field's default.
    /// </summary>
    private void LoadSettings()
    {
        foreach (var line in ReadSaveLines(settingsFile))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string v = line.Substring(eq + 1).Trim();
            try
            {
                switch (line.Substring(0, eq).Trim())
                {
                    case "MenuKey": menuKey = (Keys)Enum.Parse(typeof(Keys), v); break;
                    case "DealerCoreKey": dealerCoreKey = (Keys)Enum.Parse(typeof(Keys), v); break;
                    case "WantedRealism": WantedRealism = bool.Parse(v); break;
                    case "ClockEnabled": clockEnabled = bool.Parse(v); break;
                    case "Clock24h": clock24h = bool.Parse(v); break;
                    case "ClockPos":
                        var p = v.Split(',');
                        clockPos = new Point(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture));
                        break;
                    case "ClockScale": clockScale = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "ClockColor": clockColor = Color.FromArgb(int.Parse(v, CultureInfo.InvariantCulture)); break;
                }
            }
            catch { }
        }
    }

    private void SaveSettings()
    {
        try
        {
            File.WriteAllLines(settingsFile, new[]
            {
                "MenuKey=" + menuKey,
                "DealerCoreKey=" + dealerCoreKey,
                "WantedRealism=" + WantedRealism,
                "ClockEnabled=" + clockEnabled,
                "Clock24h=" + clock24h,
                "ClockPos=" + clockPos.X.ToString(CultureInfo.InvariantCulture) + "," + clockPos.Y.ToString(CultureInfo.InvariantCulture),
                "ClockScale=" + clockScale.ToString(CultureInfo.InvariantCulture),
                "ClockColor=" + clockColor.ToArgb().ToString(CultureInfo.InvariantCulture),
            });
        }
        catch (Exception ex)
        {
            GTA.UI.Notification.PostTicker("~r~Failed to save settings: " + ex.Message, true, false);
        }
    }
}
