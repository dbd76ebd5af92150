/*
 * The game's part for the tests, as the start plays it: the mod folder is loaded once through the
 * game stand-in, against the parcel server stand-in in this process on a free loopback port, with
 * a save data folder of its own. Each test starts a new game on an empty server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ManitoStubs;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manito.Tests
{
    /// <summary>
    /// Every test reaches these members through a static import. The static constructor runs once
    /// per test process, so the mod is loaded only once, and all tests share the server, the save
    /// folder and one settings object. That sharing is why the assembly attribute above runs the
    /// tests one at a time.
    /// </summary>
    public static class Harness
    {
        public static DatabaseServer Server = DatabaseServer.Start();
        /// <summary>
        /// A copy of the log taken right after loading. NewGame clears Log.Lines, so this snapshot
        /// is what keeps the load messages for J1.
        /// </summary>
        public static readonly List<string> LoadLog;
        public static readonly float CapAtLoad;
        private static readonly HttpClient Http = new HttpClient();

        static Harness()
        {
            // Set before LoadAllMods, so it is already in place for anything the mod reads while
            // it loads.
            Environment.SetEnvironmentVariable("MANITO_DB_URL", Server.Url);
            // Each run gets a new folder under the temp path. The "N" format gives 32 hex digits
            // with no dashes, so config and saves from earlier runs are never seen.
            GenFilePaths.SaveDataFolderPath = Path.Combine(Path.GetTempPath(), "manito_tests_" + Guid.NewGuid().ToString("N"));
            // Written before the mods load, so the settings read at load time find maxParcelValue
            // 4321. The path comes from SettingsFile, which J2 also reads back.
            File.WriteAllText(SettingsFile, "<SettingsBlock><ModSettings Class=\"Manito.ManitoSettings\"><maxParcelValue>4321</maxParcelValue></ModSettings></SettingsBlock>");
            string root = AppContext.BaseDirectory;
            // Walks up from the test binary folder until it finds a folder holding
            // About/About.xml, and loads that folder as the mod. If no ancestor has the file,
            // GetDirectoryName returns null at the root, Path.Combine throws, and the class fails
            // to initialize.
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root);
            }
            LoadedModManager.LoadAllMods(root);
            LoadLog = Log.Lines.ToList();
            CapAtLoad = Settings.maxParcelValue;
        }

        public static string SettingsFile => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_calrevo.manito_ManitoMod.xml");
        /// <summary>
        /// These properties look up their value again on every access, so after NewGame they point
        /// into the new game.
        /// </summary>
        public static ManitoSettings Settings => LoadedModManager.GetMod<ManitoMod>().GetSettings<ManitoSettings>();
        public static ManitoGameComponent Comp => ManitoGameComponent.Get();
        public static ManitoMapComponent MapComp => Find.AnyPlayerHomeMap.GetComponent<ManitoMapComponent>();
        /// <summary>
        /// NewGame spawns only one Human, so this is that pawn.
        /// </summary>
        public static Pawn Colonist => Find.AnyPlayerHomeMap.AllThings.OfType<Pawn>().First();
        public static Building_CommsConsole CommsConsole => Find.AnyPlayerHomeMap.AllThings.OfType<Building_CommsConsole>().First();
        /// <summary>
        /// Built fresh on each call from AllThings. A test that needs the same pods after they
        /// leave the map keeps the list first, as J6 does.
        /// </summary>
        public static List<ThingWithComps> Pods => Find.AnyPlayerHomeMap.AllThings.OfType<ThingWithComps>().Where(t => t.def.defName == "TransportPod").ToList();
        public static ThingWithComps Shuttle => Find.AnyPlayerHomeMap.AllThings.OfType<ThingWithComps>().First(t => t.def.defName == "Shuttle");
        public static List<Letter> Letters => Find.LetterStack.LettersListForReading;

        public static void NewGame(float cap = 5000f)
        {
            // Deleting the root ".json" path empties the whole database, so each test starts with
            // no parcels, logs or acks.
            Http.DeleteAsync(Server.Url + "/.json").Wait();
            Settings.maxParcelValue = cap;
            Prefs.DevMode = false;
            Find.WindowStack.Windows.Clear();
            Current.Game = new Game();
            Current.Game.AddMap(new Map());
            Spawn("Human", 10, 10);
            Spawn("CommsConsole", 20, 20);
            // Both pods get this group ID and the shuttle gets ID + 1. The two pods therefore
            // launch as one group and the shuttle stays apart.
            int groupID = Find.UniqueIDsManager.GetNextTransporterGroupID();
            foreach (ThingWithComps vehicle in new[] { Spawn("TransportPod", 30, 30), Spawn("TransportPod", 31, 30), Spawn("Shuttle", 35, 30) })
            {
                vehicle.GetComp<CompTransporter>().groupID = vehicle.def.defName == "Shuttle" ? groupID + 1 : groupID;
                vehicle.GetComp<CompRefuelable>().Refuel(float.MaxValue);
            }
            // Logged and Shown take the same locks, because background work of the mod may write
            // to these lists. The clearing comes last, so messages from the setup itself are not
            // seen by the test.
            lock (Log.Lines)
            {
                Log.Lines.Clear();
            }
            lock (Messages.Shown)
            {
                Messages.Shown.Clear();
            }
        }

        private static ThingWithComps Spawn(string defName, int x, int z)
            => (ThingWithComps)GenSpawn.Spawn(Make(defName, 1), new IntVec3(x, 0, z), Find.AnyPlayerHomeMap);

        public static Thing Make(string defName, int count)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            return thing;
        }

        /// <summary>Puts count units into a pod in stacks of at most the stack limit.</summary>
        public static void Load(int pod, string defName, int count)
        {
            // Splits count into stacks of at most limit. For example, a count of 100 with a limit
            // of 75 adds one stack of 75 and then one of 25. A count of 0 or less adds nothing.
            int limit = DefDatabase<ThingDef>.GetNamed(defName).stackLimit;
            for (int left = count; left > 0; left -= limit)
            {
                Pods[pod].GetComp<CompTransporter>().innerContainer.TryAdd(Make(defName, Math.Min(left, limit)));
            }
        }

        /// <summary>
        /// Each item is stored as ManitoScribe XML. The fixed message is what J10 looks for in the
        /// gift letter. The recipient defaults to empty.
        /// </summary>
        public static ManitoParcel Parcel(string sender, string recipient = "", params Thing[] things) => new ManitoParcel
        {
            Id = Guid.NewGuid().ToString("N"),
            SenderId = sender,
            RecipientId = recipient,
            TimestampTicks = DateTime.UtcNow.Ticks,
            Message = "hello there friend",
            Items = things.Select(t => new ItemEntry { Xml = ManitoScribe.Serialize(t) }).ToList(),
        };

        /// <summary>
        /// Blocks until the upload has finished, so the parcel is on the server before the test
        /// goes on.
        /// </summary>
        public static void Upload(ManitoParcel parcel) => ManitoBackend.AddParcelAsync(parcel).Wait();

        /// <summary>
        /// Reads a path through the ".json" REST form. Tests treat a token of type Null as a path
        /// that holds nothing.
        /// </summary>
        public static JToken Db(string path) => JToken.Parse(Http.GetStringAsync(Server.Url + "/" + path + ".json").Result);

        public static void PutDb(string path, string json)
            => Http.PutAsync(Server.Url + "/" + path + ".json", new StringContent(json)).Wait();

        public static void Tick(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        /// <summary>Waits up to five seconds for what the mod does in the background.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5000 ms. The condition is checked once more after the
            // loop, so a state reached right at the deadline still passes; otherwise Assert.True
            // fails the test. The condition may have side effects, as in J11, where it ticks the
            // game on each call.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public static void OpenSettings() => Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.GetMod<ManitoMod>()));

        /// <summary>
        /// Draws one frame and returns the text lines it drew, which tests search for labels and
        /// values.
        /// </summary>
        public static List<string> Draw() => Find.WindowStack.DrawFrame();

        public static void Press(string key)
        {
            // Sets the translated label, then draws a frame so the control with that label reacts
            // during the draw.
            Find.WindowStack.PressLabel = key.Translate();
            Draw();
        }

        /// <summary>
        /// Returns null when no command with that label is offered, which tests use to check that a
        /// command is hidden.
        /// </summary>
        public static Command_Action Command(ThingWithComps vehicle, string key)
            => vehicle.GetGizmos().OfType<Command_Action>().FirstOrDefault(c => c.defaultLabel == key.Translate());

        /// <summary>
        /// Matches a substring on any log line, while Shown below needs an exact match.
        /// </summary>
        public static bool Logged(string part)
        {
            lock (Log.Lines)
            {
                return Log.Lines.Any(l => l.Contains(part));
            }
        }

        public static bool Shown(string text)
        {
            lock (Messages.Shown)
            {
                return Messages.Shown.Contains(text);
            }
        }
    }
}
