using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

// The scripts share one stand-in world and their static fields: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the three scripts the way the game's host does (see example/ScriptHost), on a save folder
/// of their own: the test project runs with HOME set to its bin/home folder.
/// </summary>
public static class Harness
{
    public static readonly string SaveFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Rockstar Games", "GTA V", "Dealership Management");

    /// <summary>A fresh world and an empty save folder; the scripts loaded and one frame run.</summary>
    public static void Start()
    {
        if (!SaveFolder.Replace('\\', '/').Contains("/bin/home/"))
            throw new InvalidOperationException("Run the tests with 'dotnet test' (it gives them their own HOME).");
        Host.Abort();
        if (Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
        Load();
    }

    /// <summary>Starts on save files (name, text, name, text…) as a player's earlier game left them.</summary>
    public static void StartWith(params string[] nameAndText)
    {
        Start();
        Host.Abort();
        for (int i = 0; i < nameAndText.Length; i += 2) File.WriteAllText(SaveFile(nameAndText[i]), nameAndText[i + 1]);
        Load();
    }

    /// <summary>Quit and start again: the scripts are unloaded and loaded anew on the same saves.</summary>
    public static void Restart()
    {
        Host.Abort();
        Load();
    }

    static void Load()
    {
        Host.Reset();
        Host.LoadScripts(typeof(Dealership_Management).Assembly);
        Host.RunFrame();
    }

    /// <summary>Presses each key in turn, with a few frames after each, as the example host does.</summary>
    public static void Press(params Keys[] keys)
    {
        foreach (var k in keys)
        {
            Host.PressKey(k);
            Host.RunFrames(5);
        }
    }

    /// <summary>Queues the text the next on-screen keyboard returns.</summary>
    public static void Type(string text) => Host.Type(text);

    public static void Seconds(double s) => Host.RunSeconds(s);

    public static string ScreenText => Host.ScreenText();
    public static string Feed => string.Join("\n", Host.Feed);
    public static string LastFeed => Host.Feed.LastOrDefault() ?? "";

    public static T Script<T>() where T : Script => Host.Scripts.OfType<T>().Single();
    public static Dealership_Management Main => Script<Dealership_Management>();

    /// <summary>Reads a private field of a script (its state, as the game would show it).</summary>
    public static T Field<T>(object script, string name)
    {
        var f = script.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return (T)f.GetValue(script);
    }

    public static string SaveFile(string name) => Path.Combine(SaveFolder, name);

    /// <summary>Opens the main menu (F6) and selects the item at that index with Down and Enter.</summary>
    public static void MainMenuItem(int index)
    {
        Press(Keys.F6);
        for (int i = 0; i < index; i++) Press(Keys.Down);
        Press(Keys.Enter);
    }

    /// <summary>Creates a dealership through the main menu, with the money the player has.</summary>
    public static void CreateDealership(string name)
    {
        MainMenuItem(0);
        Type(name);
        Press(Keys.Enter);
        CloseMenus();
    }

    /// <summary>Closes every menu of the main script, as backing out of them would.</summary>
    public static void CloseMenus() => Field<NativeUI.MenuPool>(Main, "_menuPool").CloseAllMenus();

    public static void Teleport(float x, float y, float z) { Host.Teleport(new Vector3(x, y, z)); Host.RunFrame(); }
}
