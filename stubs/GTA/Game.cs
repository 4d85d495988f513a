// Part of the stand-in for the game's scripting API: scripts, the game (time, input, player) and the world.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public enum Control
    {
        Jump, Context, PhoneUp, PhoneDown, PhoneLeft, PhoneRight, PhoneCancel, FrontendUp, FrontendDown,
        FrontendLeft, FrontendRight, FrontendAccept, FrontendCancel, FrontendPause, VehicleDuck,
        InteractionMenu, VehicleRadioWheel, FrontendX, FrontendY,
    }

    public enum WindowTitle { FMMC_KEY_TIP10 }

    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);

        // Lets one frame pass while the calling script waits (input and time go on).
        public static void Yield() => Host.WaitFrames(1, true);

        public static void Wait(int ms) => Host.WaitFrames(System.Math.Max(1, ms / Host.FrameMs));
    }

    public static class Game
    {
        public static InputMethod LastInputMethod => Host.LastInputWasGamepad ? InputMethod.GamePad : InputMethod.MouseAndKeyboard;
        public static Player Player => Host.ThePlayer;
        public static int GameTime => Host.GameTimeMs;

        public static bool IsControlJustPressed(Control control) => Host.JustPressed.Contains(control) && !Host.Disabled.Contains(control);
        public static bool IsControlPressed(Control control) => IsControlJustPressed(control);
        public static void DisableControlThisFrame(Control control) => Host.Disabled.Add(control);
        public static bool IsKeyPressed(Keys key) => Host.KeysDown.Contains(key);

        // The on-screen keyboard: the next typed line, cut to maxLength; empty when cancelled.
        public static string GetUserInput(WindowTitle title, string defaultText, int maxLength)
        {
            Host.TextWanted = true;
            try { for (int i = 0; !Host.HasTypedLine && Host.Idle != null && i < 10000; i++) Host.Idle(); }
            finally { Host.TextWanted = false; }
            string line = Host.TakeTypedLine() ?? "";
            return maxLength > 0 && line.Length > maxLength ? line.Substring(0, maxLength) : line;
        }
    }

    public enum InputMethod { MouseAndKeyboard, GamePad }

    public struct RaycastResult
    {
        public bool DidHit { get; internal set; }
        public Vector3 HitPosition { get; internal set; }
    }

    public static class GameplayCamera
    {
        // Behind the player's head, looking where the player (or its vehicle) faces.
        public static Vector3 Position => Host.PlayerPed.Position + new Vector3(0, 0, 1.5f) - Direction * 3f;
        public static Vector3 Direction => ((Entity)Host.PlayerPed.CurrentVehicle ?? Host.PlayerPed).Forward;
    }

    public static class World
    {
        public static Ped[] GetAllPeds() => Host.Entities.OfType<Ped>().ToArray();
        public static Vehicle[] GetAllVehicles() => Host.Entities.OfType<Vehicle>().ToArray();
        public static Blip[] GetAllBlips() => Host.Blips.ToArray();

        public static Blip CreateBlip(Vector3 position)
        {
            var b = new Blip(position);
            Host.Blips.Add(b);
            return b;
        }

        // As in the game, a model must be loaded before an entity of it can be made.
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            if (!model.IsLoaded) return null;
            var p = new Ped(model, position, heading);
            Host.Entities.Add(p);
            return p;
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            if (!model.IsLoaded) return null;
            var v = new Vehicle(model, position, heading);
            Host.Entities.Add(v);
            return v;
        }

        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color)
        {
            Host.Draw("[marker " + type + " at " + Host.Format(pos) + "]");
        }

        // The stand-in has no terrain: the ground under a point is at that point's own height (the
        // scripts' map points are on the ground), and a ray meets no map.
        public static float GetGroundHeight(Vector3 position) => position.Z;

        public static RaycastResult Raycast(Vector3 source, Vector3 direction, float maxDistance, IntersectFlags flags)
        {
            return new RaycastResult();
        }
    }
}
