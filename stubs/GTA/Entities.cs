// Part of the stand-in for the game's scripting API: the entities of the world (peds, vehicles,
// blips), models, the player, weapons and ped tasks.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public enum VehicleLockStatus { Unlocked, Locked }
    [Flags] public enum AnimationFlags { None = 0, Loop = 1 }
    [Flags] public enum IntersectFlags { Map = 1, Objects = 16 }
    public enum BlipSprite { Standard = 1, Garage = 50, DollarSign = 108, PersonalVehicleCar = 225, RaceCar = 315 }
    public enum BlipColor { White = 0, Red = 1, Green = 2, Yellow = 5 }
    public enum MarkerType { VerticalCylinder = 1 }

    // Values are the one-at-a-time hashes of the game's "weapon_..." names.
    public enum WeaponHash : uint
    {
        Unarmed = 0xA2719263, Pistol = 0x1B06D571, CombatPistol = 0x5EF9FEC4, SMG = 0x2BE6766B, RPG = 0xB1CA77B1,
        Grenade = 0x93E220BD,
    }

    public enum WeaponGroup { Unarmed, Pistol, SMG, Heavy, Thrown, PetrolCan, FireExtinguisher }

    public struct RelationshipGroup { }

    public struct Model
    {
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static readonly HashSet<int> Loaded = new HashSet<int>();
        readonly string name;

        public Model(string name)
        {
            this.name = name;
            Hash = Joaat(name);
            Names[Hash] = name;
        }

        public Model(int hash)
        {
            Hash = hash;
            // A hash is the model: one the class table knows gets its name back.
            if (!Names.TryGetValue(hash, out name)) name = Vehicle.classes.Keys.FirstOrDefault(n => Joaat(n) == hash);
        }

        public int Hash { get; }
        public bool IsLoaded => Loaded.Contains(Hash);
        /// <summary>
        /// Any model counts as loaded at once in this stub, so a load never times out; the game
        /// streams the model in over several frames and may not have it within the timeout.
        /// </summary>
        public void Request(int timeout) { Loaded.Add(Hash); }
        public void MarkAsNoLongerNeeded() { Loaded.Remove(Hash); }
        public override string ToString() => name ?? Hash.ToString();

        // The game's one-at-a-time hash of the lower-case name.
        internal static int Joaat(string s)
        {
            uint h = 0;
            foreach (char c in (s ?? "").ToLowerInvariant())
            {
                h += c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return unchecked((int)h);
        }
    }

    public abstract class Entity
    {
        Vector3 position, rotation;
        internal bool Deleted;

        internal Entity(Model model, Vector3 pos, float heading)
        {
            Model = model; position = pos; rotation = new Vector3(0, 0, heading);
            Handle = Host.NextHandle();
        }

        public int Handle { get; }
        public Model Model { get; }
        public virtual Vector3 Position { get => position; set => position = value; }
        public Vector3 Rotation { get => rotation; set => rotation = value; }
        public float Heading { get => rotation.Z; set => rotation.Z = value; }
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        internal bool IsFrozen, IsMissionEntity, HasCollision = true;

        // Unit vector the entity faces (heading 0 = north, counter-clockwise like the game).
        internal Vector3 Forward
        {
            get { double r = Heading * System.Math.PI / 180.0; return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0f); }
        }

        internal void FaceTowards(Vector3 target)
        {
            Vector3 d = target - Position;
            if (d.X != 0 || d.Y != 0) Heading = (float)(System.Math.Atan2(-d.X, d.Y) * 180.0 / System.Math.PI);
        }

        public bool Exists() => !Deleted;
        public virtual void Delete() { Deleted = true; Host.Remove(this); }
        public void MarkAsNoLongerNeeded() { IsPersistent = false; }
    }

    public class Vehicle : Entity
    {
        static readonly Random plateRng = new Random();

        internal Vehicle(Model model, Vector3 pos, float heading) : base(model, pos, heading)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            PlateText = new string(Enumerable.Range(0, 8).Select(i => chars[plateRng.Next(chars.Length)]).ToArray());
            Mods = new VehicleModCollection { PrimaryColor = (VehicleColor)plateRng.Next(160), SecondaryColor = (VehicleColor)plateRng.Next(160) };
        }

        public VehicleLockStatus LockStatus { get; set; } = VehicleLockStatus.Unlocked;
        public VehicleModCollection Mods { get; }
        internal string PlateText;

        internal static string ClampPlate(string s) { s = s ?? ""; return s.Length > 8 ? s.Substring(0, 8) : s; }

        // The game's class ids for the models the scripts use (0 compact ... 12 van, 18 emergency, 19 military).
        internal static readonly Dictionary<string, int> classes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["adder"] = 7, ["zentorno"] = 7, ["t20"] = 7, ["turismo"] = 7, ["turismor"] = 7, ["osiris"] = 7, ["entityxf"] = 7,
            ["infernus"] = 7, ["cheetah"] = 7, ["nero"] = 7, ["vacca"] = 7, ["sultanrs"] = 7,
            ["banshee"] = 6, ["comet2"] = 6, ["elegy2"] = 6, ["sultan"] = 6, ["massacro"] = 6, ["feltzer2"] = 6, ["rapidgt"] = 6,
            ["carbonizzare"] = 6, ["surano"] = 6, ["schwarzer"] = 6, ["alpha"] = 6, ["buffalo"] = 6,
            ["feltzer3"] = 5, ["jb700"] = 5, ["ztype"] = 5,
            ["dominator"] = 4, ["dukes"] = 4, ["gauntlet"] = 4,
            ["felon"] = 3,
            ["mesa"] = 2, ["baller"] = 2, ["baller2"] = 2,
            ["mesa2"] = 9,
            ["sadler"] = 11,
            ["bati"] = 8, ["bati2"] = 8, ["pcj600"] = 8, ["ruffian"] = 8, ["akuma"] = 8, ["bagger"] = 8, ["nemesis"] = 8,
            ["ambulance"] = 18, ["firetruk"] = 18, ["police"] = 18, ["police2"] = 18, ["sheriff"] = 18, ["fbi"] = 18,
            ["rhino"] = 19, ["barracks"] = 19, ["apc"] = 19,
        };

        /// <summary>
        /// A model missing from the table is a sedan (class 1) in this stub, where the game returns
        /// the real class of every vehicle model.
        /// </summary>
        internal static int ClassOf(Model m) => classes.TryGetValue(m.ToString(), out int c) ? c : 1; // unknown: sedan

        public override void Delete()
        {
            var player = Host.PlayerPed;
            if (player != null && player.CurrentVehicle == this) player.CurrentVehicle = null;
            base.Delete();
        }
    }

    // A paint colour: the game's colour id (0-159); a new vehicle gets random ones, as in the game.
    public enum VehicleColor { }

    public class VehicleModCollection
    {
        internal VehicleModCollection() { }
        public VehicleColor PrimaryColor { get; set; }
        public VehicleColor SecondaryColor { get; set; }
    }

    public class Ped : Entity
    {
        internal Ped(Model model, Vector3 pos, float heading) : base(model, pos, heading)
        {
            Task = new TaskInvoker(this);
            Weapons = new WeaponCollection();
        }

        public TaskInvoker Task { get; }
        public WeaponCollection Weapons { get; }
        public bool IsDead { get; internal set; }
        public bool IsPlayer => this == Host.PlayerPed;
        public bool BlockPermanentEvents { get; set; }
        public bool CanRagdoll { get; set; } = true;
        internal bool CanRagdollFromPlayerImpact = true, KeepTask;
        public RelationshipGroup RelationshipGroup { get; set; }

        Vehicle vehicle;
        public Vehicle CurrentVehicle
        {
            get => vehicle != null && vehicle.Exists() ? vehicle : null;
            internal set { if (vehicle != null && value == null) base.Position = vehicle.Position; vehicle = value; }
        }

        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInVehicle(Vehicle v) => v != null && CurrentVehicle == v;

        // A ped in a vehicle is where the vehicle is; moving the ped takes it out of the vehicle.
        public override Vector3 Position
        {
            get => CurrentVehicle?.Position ?? base.Position;
            set { vehicle = null; base.Position = value; }
        }

        public override void Delete() { if (!IsPlayer) base.Delete(); } // the game keeps the player's ped
    }

    public class Blip
    {
        internal bool Deleted;
        internal Blip(Vector3 pos) { Position = pos; }

        public Vector3 Position { get; set; }
        public BlipSprite Sprite { get; set; } = BlipSprite.Standard;
        public BlipColor Color { get; set; } = BlipColor.White;
        public string Name { get; set; } = "";
        public bool IsShortRange { get; set; }
        public bool Exists() => !Deleted;
        public void Delete() { Deleted = true; Host.Remove(this); }
    }

    public class Wanted
    {
        int pending = -1;
        public int WantedLevel { get; internal set; }
        /// <summary>
        /// The permanent flag is ignored in this stub, and the level waits for
        /// ApplyWantedLevelChangeNow or the stub's own update, as the game's pending wanted level
        /// does.
        /// </summary>
        public void SetWantedLevel(int level, bool permanent) { pending = level; }
        public void ApplyWantedLevelChangeNow(bool delayLawResponse) { if (pending >= 0) WantedLevel = pending; pending = -1; }
        internal void Update() => ApplyWantedLevelChangeNow(false); // the game applies a pending change on its own soon
    }

    public class Player
    {
        public Ped Character => Host.PlayerPed;
        public int Money { get; set; }
        public Wanted Wanted { get; internal set; } = new Wanted();
    }

    public class Weapon
    {
        internal Weapon(WeaponHash hash) { Hash = hash; }
        public WeaponHash Hash { get; }

        public WeaponGroup Group
        {
            get
            {
                switch (Hash)
                {
                    case WeaponHash.Unarmed: return WeaponGroup.Unarmed;
                    case WeaponHash.Pistol: case WeaponHash.CombatPistol: return WeaponGroup.Pistol;
                    case WeaponHash.SMG: return WeaponGroup.SMG;
                    case WeaponHash.RPG: return WeaponGroup.Heavy;
                    case WeaponHash.Grenade: return WeaponGroup.Thrown;
                    // A weapon not listed above falls into the pistol group in this stub, where
                    // the game reads each weapon's group from its data.
                    default: return WeaponGroup.Pistol;
                }
            }
        }
    }

    public class WeaponCollection
    {
        readonly List<Weapon> owned = new List<Weapon>();
        readonly Weapon unarmed = new Weapon(WeaponHash.Unarmed);
        Weapon current;

        public Weapon Current => current ?? unarmed;

        /// <summary>
        /// Ammo and isAmmoLoaded are ignored in this stub, which keeps no ammo count; the game
        /// gives the ped the stated ammo along with the weapon.
        /// </summary>
        public Weapon Give(WeaponHash hash, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            if (hash == WeaponHash.Unarmed) return unarmed;
            var w = owned.FirstOrDefault(x => x.Hash == hash);
            if (w == null) owned.Add(w = new Weapon(hash));
            if (equipNow) current = w;
            return w;
        }

        public void Remove(Weapon weapon)
        {
            if (weapon == null) return;
            owned.RemoveAll(x => x.Hash == weapon.Hash);
            if (current != null && current.Hash == weapon.Hash) current = null;
        }
    }

    public class TaskInvoker
    {
        internal enum Kind { None, StandStill, Route, Combat, Aim, Wander, TurnTo }

        readonly Ped ped;
        internal Kind Current;
        internal Vector3 RoutePoint;
        internal float Speed;
        internal Entity Target;
        internal int Until = -1, FightMs;
        internal Entity LookTarget;
        internal string AnimDict, AnimName;
        internal int AnimUntil = -1;

        internal TaskInvoker(Ped ped) { this.ped = ped; }

        void Start(Kind kind, Entity target = null, int duration = -1)
        {
            Current = kind; Target = target; FightMs = 0;
            Until = duration < 0 ? -1 : Game.GameTime + duration;
        }

        public void ClearAll() { Start(Kind.None); LookTarget = null; AnimDict = AnimName = null; }

        public void FollowPointRoute(float speed, params Vector3[] points)
        {
            if (points == null || points.Length == 0) return;
            // Only the last point is kept, and Update walks the ped straight to it at Speed metres
            // per second, through walls; the game's task walks through every point in turn and
            // uses its navigation.
            Start(Kind.Route); Speed = speed; RoutePoint = points[points.Length - 1];
        }

        public void StandStill(int duration) => Start(Kind.StandStill, null, duration);
        public void AimGunAtEntity(Entity target, int duration) => Start(Kind.Aim, target, duration);
        public void Combat(Ped target) => Start(Kind.Combat, target);
        public void TurnTo(Entity target, int duration) { Start(Kind.TurnTo, target, duration); if (target != null) ped.FaceTowards(target.Position); }
        public void LookAt(Entity target) { LookTarget = target; }
        public void ClearLookAt() { LookTarget = null; }
        public void Wander(float radius) { Start(Kind.Wander); Speed = 1f; }

        public void PlayAnimation(string dict, string name, float blendIn, float blendOut, int duration, AnimationFlags flags, float playbackRate)
        {
            AnimDict = dict; AnimName = name;
            AnimUntil = duration < 0 ? -1 : Game.GameTime + duration;
        }

        internal bool IsPlayingAnim(string dict, string name) =>
            AnimDict == dict && AnimName == name && (AnimUntil < 0 || Game.GameTime < AnimUntil);

        internal string Describe()
        {
            string s = Current.ToString();
            if (Current == Kind.Route) s += " to " + Host.Format(RoutePoint);
            if (Target != null) s += " " + Host.Name(Target);
            if (AnimDict != null && IsPlayingAnim(AnimDict, AnimName)) s += ", anim " + AnimDict + "/" + AnimName;
            if (LookTarget != null) s += ", looking at " + Host.Name(LookTarget);
            return s;
        }

        // One frame of the task: walking, wandering, fighting.
        internal void Update(int ms)
        {
            if (ped.IsDead || Current == Kind.None) return;
            if (Until >= 0 && Game.GameTime >= Until) { Current = Kind.None; return; }
            float step = Speed * ms / 1000f;
            switch (Current)
            {
                case Kind.Route:
                    if (ped.IsFrozen || ped.IsInVehicle()) return;
                    Vector3 d = RoutePoint - ped.Position;
                    if (d.Length() <= step) { ped.Position = RoutePoint; Current = Kind.None; }
                    else { ped.FaceTowards(RoutePoint); ped.Position += d.Normalized * step; }
                    break;
                case Kind.Wander:
                    if (!ped.IsFrozen && !ped.IsInVehicle()) ped.Position += ped.Forward * step;
                    break;
                case Kind.Combat:
                case Kind.Aim:
                    var victim = Target as Ped;
                    if (victim == null || !victim.Exists() || victim.IsDead) return;
                    ped.FaceTowards(victim.Position);
                    // A ped that only aims holds its fire (the cop sting waits for the player's answer).
                    if (Current == Kind.Aim || ped.Weapons.Current.Hash == WeaponHash.Unarmed || ped.Position.DistanceTo(victim.Position) > 50f) { FightMs = 0; return; }
                    FightMs += ms;
                    if (FightMs >= 2000 && !victim.IsInvincible) victim.IsDead = true;
                    break;
            }
        }
    }
}
