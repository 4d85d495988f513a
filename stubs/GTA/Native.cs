// Part of the stand-in for the game's scripting API: the natives (GTA.Native), called by Hash
// and carried out on the stand-in world.
using System;
using System.Globalization;
using GTA.Math;

namespace GTA.Native
{
    // Names the scripts call. The ones the scripts also cast from raw numbers carry the game's values.
    public enum Hash : ulong
    {
        DRAW_RECT = 1, GET_CLOCK_DAY_OF_MONTH, GET_CLOCK_MINUTES, HAS_ANIM_DICT_LOADED, IS_ENTITY_PLAYING_ANIM,
        REQUEST_ANIM_DICT, SET_ENTITY_COLLISION, SET_PED_CAN_RAGDOLL_FROM_PLAYER_IMPACT, SET_PED_KEEP_TASK,
        SET_TEXT_FONT, SET_TEXT_SCALE, SET_TEXT_COLOUR, SET_TEXT_CENTRE, SET_TEXT_DROP_SHADOW, SET_TEXT_OUTLINE,
        _SET_TEXT_ENTRY, _ADD_TEXT_COMPONENT_STRING, _DRAW_TEXT, TASK_LOOK_AT_ENTITY, TASK_PLAY_ANIM,
        TASK_STAND_STILL, TASK_TURN_PED_TO_FACE_ENTITY,
        GET_CLOCK_HOURS = 0x25223CA6B4D20B7F,
        GET_VEHICLE_NUMBER_PLATE_TEXT = 0x7CE1CCB9B293020E,
        GET_VEHICLE_CLASS = 0x29439776AAA00A62,
        FREEZE_ENTITY_POSITION = 0x428CA6DBD1094446,
        SET_ENTITY_AS_MISSION_ENTITY = 0xAD738C3085FE7E11,
        SET_VEHICLE_ON_GROUND_PROPERLY = 0x49733E92263139D1,
        SET_VEHICLE_NUMBER_PLATE_TEXT = 0x95A88F0B409CDA47,
        DISABLE_ALL_CONTROL_ACTIONS = 0x5F4B6931816E599B,
    }

    public class InputArgument
    {
        internal readonly object Value;
        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool v) => new InputArgument(v);
        public static implicit operator InputArgument(int v) => new InputArgument(v);
        public static implicit operator InputArgument(float v) => new InputArgument(v);
        public static implicit operator InputArgument(string v) => new InputArgument(v);
        public static implicit operator InputArgument(Entity v) => new InputArgument(v);

        internal int Int => Value is Entity e ? e.Handle : Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        internal float Float => Convert.ToSingle(Value, CultureInfo.InvariantCulture);
        internal bool Bool => Value is bool b ? b : Int != 0;
        internal string Str => Value as string ?? Convert.ToString(Value, CultureInfo.InvariantCulture);
        // An entity is passed as itself or as its handle.
        internal Entity Entity => Value is Entity e ? (e.Exists() ? e : null) : Host.FindEntity(Int);
        internal Ped Ped => Entity as Ped;
        internal Vehicle Vehicle => Entity as Vehicle;
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] args) => Invoke(hash, args);

        public static T Call<T>(Hash hash, params InputArgument[] args)
        {
            object r = Invoke(hash, args);
            if (r == null) return default(T);
            if (typeof(T) == typeof(string)) return (T)(object)Convert.ToString(r, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(r, typeof(T), CultureInfo.InvariantCulture);
        }

        // Text being composed by SET_TEXT_* / _SET_TEXT_ENTRY / _ADD_TEXT_COMPONENT_STRING until _DRAW_TEXT.
        static string pendingText = "";

        static object Invoke(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                case Hash.GET_CLOCK_HOURS: return Host.Clock.Hour;
                case Hash.GET_CLOCK_MINUTES: return Host.Clock.Minute;
                case Hash.GET_CLOCK_DAY_OF_MONTH: return Host.Clock.Day;
                case Hash.GET_VEHICLE_NUMBER_PLATE_TEXT: return a[0].Vehicle?.PlateText;
                case Hash.SET_VEHICLE_NUMBER_PLATE_TEXT:
                    { var v = a[0].Vehicle; if (v != null) v.PlateText = Vehicle.ClampPlate(a[1].Str); return null; }
                case Hash.GET_VEHICLE_CLASS: { var v = a[0].Vehicle; return v == null ? 0 : Vehicle.ClassOf(v.Model); }
                case Hash.FREEZE_ENTITY_POSITION: { var e = a[0].Entity; if (e != null) e.IsFrozen = a[1].Bool; return null; }
                case Hash.SET_ENTITY_COLLISION: { var e = a[0].Entity; if (e != null) e.HasCollision = a[1].Bool; return null; }
                case Hash.SET_ENTITY_AS_MISSION_ENTITY:
                    { var e = a[0].Entity; if (e != null) { e.IsMissionEntity = true; e.IsPersistent = true; } return null; }
                // Only pitch and roll are zeroed here and the position stays as it was, whereas
                // the game also sets the vehicle down on the ground.
                case Hash.SET_VEHICLE_ON_GROUND_PROPERLY:
                    { var v = a[0].Vehicle; if (v != null) v.Rotation = new Vector3(0f, 0f, v.Rotation.Z); return null; }
                case Hash.SET_PED_CAN_RAGDOLL_FROM_PLAYER_IMPACT:
                    { var p = a[0].Ped; if (p != null) p.CanRagdollFromPlayerImpact = a[1].Bool; return null; }
                case Hash.SET_PED_KEEP_TASK: { var p = a[0].Ped; if (p != null) p.KeepTask = a[1].Bool; return null; }
                // The dictionary counts as loaded at once, whereas in the game the request streams
                // in over later frames, so HAS_ANIM_DICT_LOADED can stay false for a while.
                case Hash.REQUEST_ANIM_DICT: Host.AnimDicts.Add(a[0].Str); return null;
                case Hash.HAS_ANIM_DICT_LOADED: return Host.AnimDicts.Contains(a[0].Str);
                case Hash.TASK_PLAY_ANIM:
                    {
                        var p = a[0].Ped;
                        if (p != null && Host.AnimDicts.Contains(a[1].Str))
                            p.Task.PlayAnimation(a[1].Str, a[2].Str, a[3].Float, a[4].Float, a[5].Int, (AnimationFlags)a[6].Int, a[7].Float);
                        return null;
                    }
                case Hash.IS_ENTITY_PLAYING_ANIM: { var p = a[0].Ped; return p != null && p.Task.IsPlayingAnim(a[1].Str, a[2].Str); }
                case Hash.TASK_STAND_STILL: a[0].Ped?.Task.StandStill(a[1].Int); return null;
                case Hash.TASK_LOOK_AT_ENTITY: { var p = a[0].Ped; var t = a[1].Entity; if (p != null && t != null) p.Task.LookAt(t); return null; }
                case Hash.TASK_TURN_PED_TO_FACE_ENTITY: { var p = a[0].Ped; var t = a[1].Entity; if (p != null && t != null) p.Task.TurnTo(t, a[2].Int); return null; }
                // Any control-group argument is ignored and only a flag for the screen report is
                // set; unlike in the game, controls stay readable through
                // Game.IsControlJustPressed.
                case Hash.DISABLE_ALL_CONTROL_ACTIONS: Host.PlayerControlsDisabled = true; return null;
                case Hash.DRAW_RECT:
                    Host.Draw(string.Format(CultureInfo.InvariantCulture, "[rect at {0:0.##},{1:0.##} size {2:0.##}x{3:0.##} rgba {4},{5},{6},{7}]",
                        a[0].Float, a[1].Float, a[2].Float, a[3].Float, a[4].Int, a[5].Int, a[6].Int, a[7].Int));
                    return null;
                case Hash.SET_TEXT_FONT: case Hash.SET_TEXT_SCALE: case Hash.SET_TEXT_COLOUR: case Hash.SET_TEXT_CENTRE:
                case Hash.SET_TEXT_DROP_SHADOW: case Hash.SET_TEXT_OUTLINE:
                    return null; // style only: the screen keeps the words
                case Hash._SET_TEXT_ENTRY: pendingText = ""; return null;
                case Hash._ADD_TEXT_COMPONENT_STRING: pendingText += a[0].Str; return null;
                case Hash._DRAW_TEXT: Host.Draw(pendingText); pendingText = ""; return null;
            }
            // The game runs any native by its hash, but this stub throws for each hash it does not
            // handle.
            throw new NotSupportedException("Native not known to the stand-in: 0x" + ((ulong)hash).ToString("X16"));
        }
    }
}
