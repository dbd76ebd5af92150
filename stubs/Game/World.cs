/*
 * Stand-in for the game's world model: the game and its components, maps, ticks, things, stacks,
 * comps, transport pods, the comms console, spawning, drop pods and saved games. Plain, but each
 * part does for real what the mod relies on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public enum WipeMode
    {
        Vanish
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 FromString(string text)
        {
            int[] parts = text.Trim('(', ')', ' ').Split(',').Select(p => int.Parse(p.Trim())).ToArray();
            return new IntVec3(parts[0], parts[1], parts[2]);
        }

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);

        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);

        public override bool Equals(object obj) => obj is IntVec3 o && o.x == x && o.y == y && o.z == z;

        public override int GetHashCode() => (x * 397 + y) * 397 + z;

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static UniqueIDsManager UniqueIDsManager => Current.Game?.uniqueIDsManager;
        public static Map AnyPlayerHomeMap => Current.Game?.Maps.FirstOrDefault(m => m.IsPlayerHome);
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        public MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public UniqueIDsManager uniqueIDsManager = new UniqueIDsManager();
        public LetterStack letterStack = new LetterStack();
        private List<Map> maps = new List<Map>();
        public List<GameComponent> components = new List<GameComponent>();

        public Game()
        {
            FillComponents();
        }

        public List<Map> Maps => maps;

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void AddMap(Map map) => maps.Add(map);

        /// <summary>One instance of every GameComponent subclass in the loaded assemblies.</summary>
        private void FillComponents()
        {
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(GameComponent)))
            {
                if (!components.Any(c => c.GetType() == type))
                {
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref uniqueIDsManager, "uniqueIDsManager");
            Scribe_Deep.Look(ref letterStack, "letterStack");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                FillComponents();
            }
        }
    }

    public class TickManager : IExposable
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        /// <summary>
        /// Every spawned thing ticks on each game tick here, whatever its def's ticker type,
        /// whereas the game ticks things on normal, rare or long schedules or not at all.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            foreach (Map map in Current.Game.Maps)
            {
                map.MapTick();
            }
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGameInt, "ticksGame");
    }

    public class UniqueIDsManager : IExposable
    {
        private int nextTransporterGroupID;

        public int GetNextTransporterGroupID() => nextTransporterGroupID++;

        public void ExposeData() => Scribe_Values.Look(ref nextTransporterGroupID, "nextTransporterGroupID");
    }

    public class Map : IExposable, IIncidentTarget
    {
        public bool IsPlayerHome = true;
        public IntVec3 Size = new IntVec3(50, 1, 50);
        private List<Thing> things = new List<Thing>();
        private List<MapComponent> components = new List<MapComponent>();
        /// <summary>
        /// Reservations are kept in a plain dictionary that is never saved, so a loaded map starts
        /// with none; the game saves its reservations with the map.
        /// </summary>
        internal readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();

        public Map()
        {
            FillComponents();
        }

        /// <summary>The things spawned on this map.</summary>
        public List<Thing> AllThings => things;

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>One instance of every MapComponent subclass in the loaded assemblies.</summary>
        private void FillComponents()
        {
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(MapComponent)))
            {
                if (!components.Any(c => c.GetType() == type))
                {
                    components.Add((MapComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public void MapTick()
        {
            foreach (Thing thing in things.ToList())
            {
                if (thing.Spawned)
                {
                    thing.Tick();
                }
            }
            foreach (MapComponent component in components)
            {
                component.MapComponentTick();
            }
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                things.ForEach(t => t.mapInt = this);
                FillComponents();
            }
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }

        public virtual void PostExposeData()
        {
        }
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        public ThingDef stuff;
        public int stackCount = 1;
        public IntVec3 Position;
        /// <summary>Stands in for the player's forbid toggle.</summary>
        public bool Forbidden;
        public ThingOwner holdingOwner;
        internal Map mapInt;

        public Map Map => mapInt;

        public bool Spawned => mapInt != null;

        public bool Destroyed { get; private set; }

        public string Label => def.label + (stackCount > 1 ? " x" + stackCount : "");

        public float MarketValue => def.marketValue;

        /// <summary>
        /// A fixed cell one step south of Position, whatever the def or rotation; the game takes it
        /// from the def's interaction cell offset turned by the thing's rotation.
        /// </summary>
        public IntVec3 InteractionCell => Position + new IntVec3(0, 0, -1);

        public virtual void Tick()
        {
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned)
            {
                mapInt.AllThings.Remove(this);
                mapInt = null;
            }
            holdingOwner?.Remove(this);
            Destroyed = true;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Defs.Look(ref stuff, "stuff");
            Scribe_Values.Look(ref stackCount, "stackCount", 0, true);
            Scribe_Values.Look(ref Position, "pos");
            Scribe_Values.Look(ref Forbidden, "forbidden");
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            comps = def.comps.Select(p =>
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                return comp;
            }).ToList();
        }

        public IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmosExtra());

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars && def != null)
            {
                InitializeComps();
            }
            comps.ForEach(c => c.PostExposeData());
        }
    }

    public class Corpse : ThingWithComps
    {
    }

    public class Building : ThingWithComps
    {
    }

    public class Pawn : ThingWithComps
    {
        /// <summary>
        /// Pawn adds nothing to ExposeData, so its job is not saved and a loaded pawn has none; the
        /// game keeps a pawn's current job in the save.
        /// </summary>
        public Pawn_JobTracker jobs;

        public Pawn()
        {
            jobs = new Pawn_JobTracker(this);
        }

        public Job CurJob => jobs.curJob;

        public override void Tick() => jobs.JobTrackerTick();
    }

    public class Skyfaller : Thing
    {
        public int groupID = -1;
        public int destinationTile = -1;
        private int ticksToLeave = 60;

        /// <summary>
        /// After 60 ticks the pod just destroys itself; nothing is sent toward destinationTile, as
        /// the game's leaving pods are.
        /// </summary>
        public override void Tick()
        {
            if (--ticksToLeave > 0)
            {
                return;
            }
            if (destinationTile < 0)
            {
                Log.Error("Drop pod left the map, but its destination tile is " + destinationTile + ".");
            }
            Destroy();
        }
    }

    public class ThingOwner : IExposable, IEnumerable<Thing>
    {
        private List<Thing> innerList = new List<Thing>();

        public int Count => innerList.Count;

        /// <summary>Merges into stacks of the same def and stuff up to the stack limit.</summary>
        public bool TryAdd(Thing item)
        {
            // Always returns true, and a fully merged item is left with stackCount 0 rather than
            // destroyed as in the game. Example: with a stackLimit of 75, a stack of 70 takes 5
            // from an added 10 and the other 5 join as a new stack.
            foreach (Thing stack in innerList.Where(t => t.def == item.def && t.stuff == item.stuff))
            {
                int moved = Math.Min(stack.def.stackLimit - stack.stackCount, item.stackCount);
                if (moved > 0)
                {
                    stack.stackCount += moved;
                    item.stackCount -= moved;
                }
            }
            if (item.stackCount > 0)
            {
                item.holdingOwner = this;
                innerList.Add(item);
            }
            return true;
        }

        public bool Remove(Thing item) => innerList.Remove(item);

        public void ClearAndDestroyContents(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (Thing thing in innerList.ToList())
            {
                thing.Destroy(mode);
            }
            innerList.Clear();
        }

        public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                innerList = innerList ?? new List<Thing>();
                innerList.ForEach(t => t.holdingOwner = this);
            }
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.stuff = stuff;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class SkyfallerMaker
    {
        public static Skyfaller MakeSkyfaller(ThingDef skyfaller) => (Skyfaller)ThingMaker.MakeThing(skyfaller);
    }

    public static class GenSpawn
    {
        /// <summary>
        /// wipeMode is ignored and a thing already spawned is added to AllThings again; the game
        /// clears the cell by wipeMode and refuses a thing that is already spawned.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.Position = loc;
            newThing.mapInt = map;
            map.AllThings.Add(newThing);
            return newThing;
        }
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string fileName)
        {
            Game game = Current.Game;
            Scribe.saver.InitSaving(Path.Combine(GenFilePaths.SavedGamesFolderPath, fileName + ".rws"), "savegame");
            Scribe_Deep.Look(ref game, "game");
            Scribe.saver.FinalizeSaving();
        }

        public static void LoadGame(string fileName)
        {
            Game game = null;
            Scribe.loader.InitLoading(Path.Combine(GenFilePaths.SavedGamesFolderPath, fileName + ".rws"));
            Scribe_Deep.Look(ref game, "game");
            Current.Game = game;
            Scribe.loader.FinalizeLoading();
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class CompProperties_Refuelable : CompProperties
    {
        public float fuelCapacity;
    }

    public class CompRefuelable : ThingComp
    {
        private float fuel;

        public CompProperties_Refuelable Props => (CompProperties_Refuelable)props;

        public float Fuel => fuel;

        public void Refuel(float amount) => fuel = Math.Min(fuel + amount, Props.fuelCapacity);

        public void ConsumeFuel(float amount) => fuel = Math.Max(fuel - amount, 0f);

        public override void PostExposeData() => Scribe_Values.Look(ref fuel, "fuel");
    }

    public class CompTransporter : ThingComp
    {
        public ThingOwner innerContainer = new ThingOwner();
        public int groupID = -1;

        public List<CompTransporter> TransportersInGroup(Map map)
            => groupID < 0 ? null : map.AllThings.OfType<ThingWithComps>()
                .Select(t => t.GetComp<CompTransporter>())
                .Where(c => c != null && c.groupID == groupID)
                .ToList();

        public override void PostExposeData()
        {
            Scribe_Values.Look(ref groupID, "groupID", -1);
            Scribe_Deep.Look(ref innerContainer, "innerContainer");
        }
    }

    public class CompLaunchable : ThingComp
    {
        public CompRefuelable Refuelable => parent.GetComp<CompRefuelable>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            Command_Action launch = new Command_Action { defaultLabel = "Launch" };
            launch.Disable("Choosing a destination needs the world map, which this stand-in does not have.");
            yield return launch;
        }
    }

    public class CompShuttle : ThingComp
    {
    }

    public class Building_CommsConsole : Building
    {
        /// <summary>Stands in for the console's power connection.</summary>
        public bool powerOn = true;

        public bool CanUseCommsNow => Spawned && powerOn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn myPawn)
        {
            if (!CanUseCommsNow)
            {
                yield return new FloatMenuOption("Cannot use comms console: no power", null);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref powerOn, "powerOn", true);
        }
    }

    public static class DropCellFinder
    {
        public static IntVec3 TradeDropSpot(Map map) => map.Center;
    }

    public static class DropPodUtility
    {
        /// <summary>Places the things in a row of cells starting at the drop center.</summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true)
        {
            // Things appear at once with no pods, and every flag but forbid is ignored; the game
            // drops them in pods that open after openDelay.
            int offset = 0;
            foreach (Thing thing in things)
            {
                thing.Forbidden = forbid;
                GenSpawn.Spawn(thing, dropCenter + new IntVec3(offset++, 0, 0), map);
            }
        }
    }
}
