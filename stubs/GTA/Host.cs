// Part of the stand-in for the game's scripting API: the Host, the game's own part. It drives the
// stand-in world from outside (the example host and the tests): loads scripts, runs frames, takes
// input, and shows the feed, the screen and what is near the player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class Host
    {
        /// <summary>
        /// Every frame advances game time by exactly this many milliseconds, whereas the game's
        /// frame time varies with its frame rate.
        /// </summary>
        public const int FrameMs = 50;
        const int MsPerGameMinute = 2000;

        public static TextWriter Out { get; set; } = Console.Out;
        public static List<string> Feed { get; } = new List<string>();
        public static Action Idle { get; set; }
        public static bool LastInputWasGamepad { get; set; }
        public static IReadOnlyList<Script> Scripts => scripts;
        // True while the on-screen keyboard (Game.GetUserInput) waits for a typed line.
        public static bool TextWanted { get; internal set; }

        // World state read by the stand-in's API.
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly HashSet<string> AnimDicts = new HashSet<string>();
        internal static readonly HashSet<Control> JustPressed = new HashSet<Control>(), Disabled = new HashSet<Control>();
        internal static readonly HashSet<Keys> KeysDown = new HashSet<Keys>();
        internal static Player ThePlayer;
        internal static Ped PlayerPed;
        internal static int GameTimeMs;
        internal static DateTime Clock;
        internal static bool PlayerControlsDisabled, FadedOut;

        static readonly List<Script> scripts = new List<Script>();
        static readonly HashSet<Script> waiting = new HashSet<Script>();
        static readonly Queue<object> inputs = new Queue<object>(); // Keys or Control
        static readonly Queue<string> typed = new Queue<string>();
        static readonly List<string> screen = new List<string>();
        static Script current;
        static int nextHandle = 1, clockMs, frameNo, depth, framesWaited;
        static bool inputApplied; // the last frame applied an input event
        static string subtitle;
        static int subtitleUntil;

        // The keyboard bindings of the game controls the scripts read.
        static readonly Dictionary<Keys, Control[]> keyControls = new Dictionary<Keys, Control[]>
        {
            [Keys.E] = new[] { Control.Context },
            [Keys.Up] = new[] { Control.FrontendUp, Control.PhoneUp },
            [Keys.Down] = new[] { Control.FrontendDown, Control.PhoneDown },
            [Keys.Left] = new[] { Control.FrontendLeft, Control.PhoneLeft },
            [Keys.Right] = new[] { Control.FrontendRight, Control.PhoneRight },
            [Keys.Return] = new[] { Control.FrontendAccept },
            [Keys.Back] = new[] { Control.FrontendCancel, Control.PhoneCancel },
            [Keys.Escape] = new[] { Control.FrontendPause, Control.FrontendCancel, Control.PhoneCancel },
            [Keys.Space] = new[] { Control.Jump },
            [Keys.M] = new[] { Control.InteractionMenu },
        };

        static Host() { Reset(); }

        public static void Reset()
        {
            foreach (var e in Entities) e.Deleted = true;
            foreach (var b in Blips) b.Deleted = true;
            Entities.Clear(); Blips.Clear(); AnimDicts.Clear(); Model.Loaded.Clear(); Model.Names.Clear();
            scripts.Clear(); waiting.Clear(); inputs.Clear(); typed.Clear(); Feed.Clear(); screen.Clear();
            JustPressed.Clear(); Disabled.Clear(); KeysDown.Clear();
            current = null; GameTimeMs = 0; clockMs = 0; framesWaited = 0;
            Clock = new DateTime(2013, 1, 1, 12, 0, 0);
            PlayerControlsDisabled = FadedOut = LastInputWasGamepad = TextWanted = false;
            subtitle = null;
            ThePlayer = new Player();
            PlayerPed = new Ped(new Model("player_zero"), Vector3.Zero, 0f);
            Entities.Add(PlayerPed);
        }

        public static void LoadScripts(Assembly asm)
        {
            foreach (var t in asm.GetTypes().Where(t => typeof(Script).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try { scripts.Add((Script)Activator.CreateInstance(t)); }
                catch (Exception ex) { Out.WriteLine("Script " + t.Name + " failed to start: " + ((ex as TargetInvocationException)?.InnerException ?? ex)); }
            }
        }

        public static void RunFrame()
        {
            if (depth == 0) framesWaited = 0;
            Frame();
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }
        public static void RunSeconds(double s) => RunFrames((int)System.Math.Ceiling(s * 1000 / FrameMs));

        public static void PressKey(Keys key) => inputs.Enqueue(key);
        public static void PressControl(Control c) => inputs.Enqueue(c);
        public static void Type(string line) => typed.Enqueue(line ?? "");

        public static void Abort()
        {
            foreach (var s in scripts.ToArray())
            {
                Run(s, s.RaiseAborted, "Aborted");
                Out.WriteLine("Aborted " + s.GetType().Name);
            }
        }

        public static string ScreenText()
        {
            var lines = new List<string>(screen);
            if (subtitle != null && GameTimeMs <= subtitleUntil) lines.Add("[subtitle] " + subtitle);
            if (FadedOut) lines.Add("[screen faded out]");
            if (PlayerControlsDisabled) lines.Add("[player controls disabled]");
            return string.Join(Environment.NewLine, lines);
        }

        public static string Nearby(float radius)
        {
            Vector3 me = PlayerPed.Position;
            var lines = new List<(float, string)>();
            foreach (var e in Entities)
            {
                float d = e.Position.DistanceTo(me);
                if (e == PlayerPed || d > radius) continue;
                string s = Name(e) + " at " + Format(e.Position) + " (" + d.ToString("0.0", CultureInfo.InvariantCulture) + " m)";
                if (e is Vehicle v)
                {
                    s += " plate " + v.PlateText + " colours " + (int)v.Mods.PrimaryColor + "/" + (int)v.Mods.SecondaryColor + (v.LockStatus == VehicleLockStatus.Locked ? " locked" : "");
                    if (PlayerPed.CurrentVehicle == v) s += " [player inside]";
                }
                if (e is Ped p) s += (p.IsDead ? " [dead]" : "") + " task " + p.Task.Describe();
                if (e.IsFrozen) s += " [frozen]";
                lines.Add((d, s));
            }
            foreach (var b in Blips)
            {
                float d = b.Position.DistanceTo(me);
                if (d <= radius) lines.Add((d, "blip \"" + b.Name + "\" " + b.Sprite + " " + b.Color + " at " + Format(b.Position)
                    + " (" + d.ToString("0.0", CultureInfo.InvariantCulture) + " m)"));
            }
            return string.Join(Environment.NewLine, lines.OrderBy(l => l.Item1).Select(l => l.Item2));
        }

        public static string Status()
        {
            var p = PlayerPed; var v = p.CurrentVehicle;
            return "player at " + Format(p.Position) + (p.IsDead ? " [dead]" : "") + ", money $" + ThePlayer.Money
                + ", wanted " + ThePlayer.Wanted.WantedLevel + ", " + (v == null ? "on foot" : "in " + v.Model + " plate " + v.PlateText)
                + ", clock " + Clock.ToString("HH:mm", CultureInfo.InvariantCulture) + " day " + Clock.Day;
        }

        public static void SetClock(int h, int m) { Clock = Clock.Date.AddHours(h).AddMinutes(m); clockMs = 0; }
        public static void SetDay(int day) { Clock = new DateTime(Clock.Year, Clock.Month, day).Add(Clock.TimeOfDay); }

        public static Vehicle GiveVehicle(string model)
        {
            var m = new Model(model);
            m.Request(0);
            var v = World.CreateVehicle(m, PlayerPed.Position, PlayerPed.Heading);
            PlayerPed.CurrentVehicle = v;
            return v;
        }

        /// <summary>The player gets into the nearest vehicle within 5 m, unless it is locked; null when none.</summary>
        public static Vehicle EnterVehicle()
        {
            var v = Entities.OfType<Vehicle>().Where(x => x.Position.DistanceTo(PlayerPed.Position) <= 5f)
                .OrderBy(x => x.Position.DistanceTo(PlayerPed.Position)).FirstOrDefault();
            if (v == null || v.LockStatus == VehicleLockStatus.Locked) return null;
            PlayerPed.CurrentVehicle = v;
            return v;
        }

        public static void LeaveVehicle()
        {
            var v = PlayerPed.CurrentVehicle;
            if (v == null) return;
            PlayerPed.Position = v.Position + new Vector3(-v.Forward.Y, v.Forward.X, 0f) * 1.5f; // out of the driver's door
        }

        public static void Teleport(Vector3 pos)
        {
            if (PlayerPed.CurrentVehicle != null) PlayerPed.CurrentVehicle.Position = pos;
            else PlayerPed.Position = pos;
        }

        // ---- used by the stand-in's API ----

        internal static int NextHandle() => nextHandle++;
        internal static Entity FindEntity(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);
        internal static void Remove(Entity e) => Entities.Remove(e);
        internal static void Remove(Blip b) => Blips.Remove(b);
        internal static bool HasInput => inputs.Count > 0;
        internal static bool HasTypedLine => typed.Count > 0;
        internal static string TakeTypedLine() => typed.Count > 0 ? typed.Dequeue() : null;
        internal static void Draw(string text) => screen.Add(text);

        internal static void Print(string line)
        {
            Out.WriteLine(line);
            Feed.Add(line);
        }

        // A subtitle shown again every frame is one subtitle on screen: it is printed once.
        internal static void ShowSubtitle(string text, int duration)
        {
            bool stillShown = text == subtitle && GameTimeMs <= subtitleUntil + FrameMs;
            subtitle = text;
            subtitleUntil = GameTimeMs + System.Math.Max(duration, 0);
            if (!stillShown) Print(text);
        }

        internal static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.X, v.Y, v.Z);

        internal static string Name(Entity e) =>
            e == PlayerPed ? "player" : (e is Vehicle ? "vehicle " : "ped ") + e.Model + " #" + e.Handle;

        // Script.Yield / Script.Wait: frames pass while the calling script waits. Yield first lets
        // the host read its next command (Idle) when no input is queued, the script already waiting.
        internal static void WaitFrames(int n, bool idle = false)
        {
            var s = current;
            bool added = s != null && waiting.Add(s);
            try
            {
                // The frame after an input is the script's to act on it: the host is asked for more only after that.
                if (idle && !HasInput && !inputApplied && Idle != null) Idle();
                for (int i = 0; i < n; i++)
                {
                    if (++framesWaited > 20000) throw new InvalidOperationException("A script waited more than 20000 frames without input.");
                    // Frames that pass during a script's Wait or Yield run here, nested inside
                    // that script's own call, so a handler that waits returns only after those
                    // frames are done; meanwhile the waiting script gets no Tick or KeyDown while
                    // the other scripts do.
                    Frame();
                }
            }
            finally
            {
                if (added) waiting.Remove(s);
                current = s;
            }
        }

        static void Frame()
        {
            int me = ++frameNo;
            depth++;
            try
            {
                screen.Clear(); JustPressed.Clear(); Disabled.Clear(); KeysDown.Clear();
                PlayerControlsDisabled = false;
                GameTimeMs += FrameMs;
                for (clockMs += FrameMs; clockMs >= MsPerGameMinute; clockMs -= MsPerGameMinute) Clock = Clock.AddMinutes(1);
                ThePlayer.Wanted.Update();

                Keys? key = null;
                // At most one queued key or control is applied per frame, and it counts as pressed
                // for that frame only, so a held key is not kept down across frames as it is in
                // the game.
                inputApplied = inputs.Count > 0;
                if (inputApplied)
                {
                    framesWaited = 0;
                    object ev = inputs.Dequeue();
                    if (ev is Keys k)
                    {
                        key = k; KeysDown.Add(k); LastInputWasGamepad = false;
                        if (keyControls.TryGetValue(k, out var bound)) JustPressed.UnionWith(bound);
                    }
                    else { JustPressed.Add((Control)ev); LastInputWasGamepad = true; }
                }
                if (key != null)
                    foreach (var s in scripts.ToArray())
                        if (!waiting.Contains(s)) Run(s, () => s.RaiseKeyDown(new KeyEventArgs(key.Value)), "KeyDown");

                foreach (var p in Entities.OfType<Ped>().ToArray()) p.Task.Update(FrameMs);

                // If a script waited inside this frame, the frames it let pass already ticked the others.
                foreach (var s in scripts.ToArray())
                {
                    if (frameNo != me) break;
                    if (!waiting.Contains(s)) Run(s, s.RaiseTick, "Tick");
                }
            }
            finally { depth--; }
        }

        static void Run(Script s, Action handler, string what)
        {
            var prev = current;
            current = s;
            try { handler(); }
            catch (Exception ex) { Out.WriteLine("Exception in " + s.GetType().Name + "." + what + ": " + ex); }
            finally { current = prev; }
        }
    }
}
