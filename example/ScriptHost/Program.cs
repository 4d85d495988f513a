// The example host: the game's part. It loads the scripts from the built DLL the way the game's
// script host does, runs frames, and takes keys, typed text and a few world commands from the console.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

/// <summary>
/// Reads console lines as commands and turns each into Host calls, so the scripts can be driven by
/// hand or from piped input; when the input ends, it stops as if quit were typed.
/// </summary>
static class Program
{
    /// <summary>
    /// Kept in step with the switch in Execute by hand; Execute also takes exit for quit, and any
    /// word it does not know is tried as a key name.
    /// </summary>
    const string Help =
@"Commands (one a line):
  <key>              press a key and run 5 frames: F5, F6, Up, Down, Left, Right, Enter, Backspace, Escape, E, Y, N, B...
  pad <control>      press a gamepad button (a game control name, e.g. InteractionMenu, VehicleRadioWheel, Context)
  frames <n>         run n frames (50 ms of game time each)
  wait <seconds>     run frames for that many seconds of game time
  goto <x> <y> <z>   put the player there
  car <model>        spawn a vehicle of that model at the player and put the player in it
  getin              get into the nearest unlocked vehicle (within 5 m)
  leave              leave the current vehicle
  clock <hh:mm>      set the game clock          day <n>      set the day of the month
  money <n>          set the player's money      wanted <n>   set the wanted level
  weapon <name>      give the player a weapon and hold it (e.g. Pistol, RPG)
  screen             print what is on screen (menus and drawn text)
  near [radius]      print the entities and blips near the player (default 30 m)
  status             print the player's position, money, wanted level, vehicle and the clock
  help               this text               quit         unload the scripts and exit
When a script asks for text (the on-screen keyboard), the next line is the typed text.";

    /// <summary>
    /// quit stops both the loop in Main and the reads made from Host.Idle; waiting is true only
    /// while a line is run from inside a script's wait, and there key and pad commands skip their
    /// own five frames.
    /// </summary>
    static bool quit, waiting;

    static int Main(string[] args)
    {
        // With no argument, the DLL is taken from the host's own folder, not from the working
        // directory.
        string dll = args.Length > 0 ? args[0]
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dealership_Management.dll");
        Host.LoadScripts(Assembly.LoadFrom(dll));
        Console.WriteLine("Loaded " + Host.Scripts.Count + " scripts from " + Path.GetFileName(dll) + ". Type 'help' for the commands.");
        // Called while a script waits (Script.Yield): a pressed key or button is only queued, so the
        // frame the waiting script lets pass is the one that sees it.
        Host.Idle = () => { if (!quit) { waiting = true; Execute(Console.ReadLine()); waiting = false; } };
        Host.RunFrame();
        while (!quit) Execute(Console.ReadLine());
        Host.Abort();
        return 0;
    }

    static void Execute(string line)
    {
        // Console.ReadLine gives null at end of input, for example when piped text runs out.
        if (line == null) { quit = true; return; }
        // While a script asks for text, the raw line goes to it untrimmed, so even help or quit is
        // taken as typed text there.
        if (Host.TextWanted) { Host.Type(line); return; }
        // Runs of spaces count as one, and the first word is matched without regard to case, so
        // GOTO and goto are the same command.
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        try
        {
            switch (w[0].ToLowerInvariant())
            {
                case "help": Console.WriteLine(Help); break;
                case "quit": case "exit": quit = true; break;
                case "frames": Host.RunFrames(int.Parse(w[1])); break;
                case "wait": Host.RunSeconds(Num(w[1])); break;
                case "goto": Host.Teleport(new Vector3(Num(w[1]), Num(w[2]), Num(w[3]))); Host.RunFrame(); break;
                case "car": Host.GiveVehicle(w[1]); Host.RunFrame(); break;
                case "getin": if (Host.EnterVehicle() == null) Console.WriteLine("No unlocked vehicle near."); Host.RunFrame(); break;
                case "leave": Host.LeaveVehicle(); Host.RunFrame(); break;
                case "clock":
                    var hm = w[1].Split(':');
                    // clock 14 sets 14:00 and clock 14:30 sets 14:30; anything after a second
                    // colon is ignored.
                    Host.SetClock(int.Parse(hm[0]), hm.Length > 1 ? int.Parse(hm[1]) : 0); Host.RunFrame(); break;
                case "day": Host.SetDay(int.Parse(w[1])); Host.RunFrame(); break;
                case "money": Game.Player.Money = int.Parse(w[1]); Host.RunFrame(); break;
                case "wanted":
                    Game.Player.Wanted.SetWantedLevel(int.Parse(w[1]), false);
                    Game.Player.Wanted.ApplyWantedLevelChangeNow(false); Host.RunFrame(); break;
                case "screen": Console.WriteLine(Host.ScreenText()); break;
                case "near": Console.WriteLine(Host.Nearby(w.Length > 1 ? Num(w[1]) : 30f)); break;
                case "status": Console.WriteLine(Host.Status()); break;
                // The weapon name is matched to WeaponHash ignoring case and comes with 100
                // rounds; the first true makes the player hold it, as the help text says.
                case "weapon": Game.Player.Character.Weapons.Give((WeaponHash)Enum.Parse(typeof(WeaponHash), w[1], true), 100, true, true); Host.RunFrame(); break;
                // Outside a wait, five frames let the scripts see the press; inside one, the
                // waiting script's own frame sees it.
                case "pad": Host.PressControl((GTA.Control)Enum.Parse(typeof(GTA.Control), w[1], true)); if (!waiting) Host.RunFrames(5); break;
                default:
                    Host.PressKey(ParseKey(w[0]));
                    if (!waiting) Host.RunFrames(5);
                    break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
        {
            // Only format, missing-argument and unknown-name errors land here, e.g. goto 1 2 fails
            // on the missing z; other exceptions, such as a number too large for int.Parse, go on
            // to the caller.
            Console.WriteLine("? " + line + " (type 'help')");
        }
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Enter and Backspace are aliases because Keys names them Return and Back; any other word must
    /// be a Keys name, in any case, or Enum.Parse throws ArgumentException.
    /// </summary>
    static Keys ParseKey(string name)
    {
        if (name.Equals("Enter", StringComparison.OrdinalIgnoreCase)) return Keys.Return;
        if (name.Equals("Backspace", StringComparison.OrdinalIgnoreCase)) return Keys.Back;
        return (Keys)Enum.Parse(typeof(Keys), name, true);
    }
}
