/*
 * The start: plays the game's part for the mod and no more. It loads the mod folder (the current
 * directory) through the game stand-in, starts a game with one home map holding a colonist, a
 * powered comms console, two linked and fuelled transport pods and a shuttle, and then reads one
 * player action per line. The parcel server stand-in is started here unless MANITO_DB_URL is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ManitoStubs;
using RimWorld;
using Verse;

namespace ManitoExample
{
    /// <summary>
    /// Console driver: each input line is split into an action word and the rest, handed to Act,
    /// and after every line, whether it worked or not, each line that Find.WindowStack.DrawFrame
    /// returns is echoed with a "  | " prefix.
    /// </summary>
    public static class Program
    {
        private const string Help = "actions: dev on|off, settings, show, type TEXT, press LABEL, put N DEF POD, fuel POD N, "
            + "commands POD, incident [forced], console [N], tick N, letters, things, save NAME, load NAME, quit (POD: 1, 2 or shuttle)";

        public static void Main(string[] args)
        {
            // Only arguments of the form -savedatafolder=PATH count, and each one overwrites the
            // path, so with several of them the last wins.
            foreach (string arg in args.Where(a => a.StartsWith("-savedatafolder=")))
            {
                GenFilePaths.SaveDataFolderPath = arg.Substring("-savedatafolder=".Length);
            }
            // The server and its URL are set up before any mod is loaded, so anything the mod
            // reads from MANITO_DB_URL is this server. A second instance started with that URL
            // shares the same data.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MANITO_DB_URL")))
            {
                DatabaseServer server = DatabaseServer.Start();
                Environment.SetEnvironmentVariable("MANITO_DB_URL", server.Url);
                Console.WriteLine("Parcel server stand-in listening at " + server.Url + " (a second player: MANITO_DB_URL=" + server.Url + ")");
            }

            // Defs must be loaded before NewGame, which looks up Human, CommsConsole, TransportPod
            // and Shuttle by name.
            LoadedModManager.LoadAllMods(Directory.GetCurrentDirectory());
            NewGame();
            // The component is matched by type name and its UserId is read by reflection as a
            // public field. If no component has that name, First throws and the program stops
            // before the input loop.
            GameComponent manito = Current.Game.components.First(c => c.GetType().Name == "ManitoGameComponent");
            Console.WriteLine("Your user id: " + manito.GetType().GetField("UserId").GetValue(manito));
            Console.WriteLine(Help);

            string line;
            // The loop ends at end of input (ReadLine gives null) or on a line that is exactly
            // "quit" after trimming.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The line splits into at most two parts: "put 5 Steel 1" gives action "put" and
                // rest "5 Steel 1". A blank line gives action "", which falls to the default case
                // and prints the help.
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : "";
                // Bad numbers, unknown pods, missing things and indexes out of range all end up
                // here. The message is printed and the next line is read.
                try
                {
                    Act(words[0], rest);
                }
                catch (Exception e)
                {
                    Console.WriteLine("That did not work: " + e.Message);
                }
                foreach (string drawn in Find.WindowStack.DrawFrame())
                {
                    Console.WriteLine("  | " + drawn);
                }
            }
            Environment.Exit(0);
        }

        private static void NewGame()
        {
            Current.Game = new Game();
            Map map = new Map();
            Current.Game.AddMap(map);
            Spawn("Human", 10, 10);
            Spawn("CommsConsole", 20, 20);
            // Both transport pods get this one group ID, which links them. The shuttle asks for a
            // second, fresh ID, so it stays in a group of its own.
            int groupID = Find.UniqueIDsManager.GetNextTransporterGroupID();
            foreach (ThingWithComps vehicle in new[] { Spawn("TransportPod", 30, 30), Spawn("TransportPod", 31, 30), Spawn("Shuttle", 35, 30) })
            {
                vehicle.GetComp<CompTransporter>().groupID = vehicle.def.defName == "Shuttle" ? Find.UniqueIDsManager.GetNextTransporterGroupID() : groupID;
                vehicle.GetComp<CompRefuelable>().Refuel(float.MaxValue);
            }
        }

        /// <summary>
        /// An unknown def name makes GetNamed log an error and pass null on. The cast throws if the
        /// spawned thing is not a ThingWithComps.
        /// </summary>
        private static ThingWithComps Spawn(string defName, int x, int z)
            => (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName)), new IntVec3(x, 0, z), Find.AnyPlayerHomeMap);

        /// <summary>
        /// Gives null when the map has no such thing, so the "console" action then fails inside Act
        /// and Main reports it.
        /// </summary>
        private static T First<T>() where T : Thing => Find.AnyPlayerHomeMap.AllThings.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Pods are numbered from 1 in the order AllThings lists them, and only the exact word
        /// "shuttle" picks the shuttle. With two pods, "fuel 3 10" throws "there is no pod 3".
        /// </summary>
        private static ThingWithComps Vehicle(string name)
        {
            List<ThingWithComps> pods = Find.AnyPlayerHomeMap.AllThings.OfType<ThingWithComps>().Where(t => t.def.defName == "TransportPod").ToList();
            ThingWithComps vehicle = name == "shuttle"
                ? Find.AnyPlayerHomeMap.AllThings.OfType<ThingWithComps>().FirstOrDefault(t => t.def.defName == "Shuttle")
                : int.TryParse(name, out int n) && n >= 1 && n <= pods.Count ? pods[n - 1] : null;
            return vehicle ?? throw new ArgumentException("there is no pod " + name);
        }

        private static void Act(string action, string rest)
        {
            switch (action)
            {
                case "dev":
                    // Any word other than exactly "on" turns dev mode off, "dev yes" included.
                    Prefs.DevMode = rest == "on";
                    Console.WriteLine("Dev mode " + (Prefs.DevMode ? "on" : "off"));
                    break;
                case "settings":
                    // The base Mod returns "" from SettingsCategory, so only a mod that overrides
                    // it qualifies. If none does, First throws.
                    Mod mod = LoadedModManager.ModHandles.First(m => m.SettingsCategory() != "");
                    Find.WindowStack.Add(new Dialog_ModSettings(mod));
                    break;
                // Does nothing on purpose: the frame that Main draws after every action prints the
                // open windows.
                case "show":
                    break;
                case "type":
                    // TypedText is set before a frame is drawn here, so that frame sees it. Main
                    // draws one more frame afterwards.
                    Find.WindowStack.TypedText = rest;
                    Find.WindowStack.DrawFrame();
                    break;
                case "press":
                    Press(rest);
                    break;
                case "put":
                    // The syntax is "put N DEF POD". N is cut into stacks of at most stackLimit:
                    // "put 175 Steel 1" with a limit of 75 adds 75, 75 and 25. An N of zero or
                    // less adds nothing.
                    string[] put = rest.Split(' ');
                    ThingDef def = DefDatabase<ThingDef>.GetNamed(put[1]);
                    ThingOwner container = Vehicle(put[2]).GetComp<CompTransporter>().innerContainer;
                    for (int left = int.Parse(put[0]); left > 0; left -= def.stackLimit)
                    {
                        Thing thing = ThingMaker.MakeThing(def);
                        thing.stackCount = Math.Min(left, def.stackLimit);
                        container.TryAdd(thing);
                    }
                    break;
                case "fuel":
                    string[] fuel = rest.Split(' ');
                    CompRefuelable tank = Vehicle(fuel[0]).GetComp<CompRefuelable>();
                    // The tank is first emptied and then refuelled, so the number sets the level
                    // rather than adding to it: "fuel 2 50" leaves 50, within capacity.
                    tank.ConsumeFuel(tank.Fuel);
                    tank.Refuel(float.Parse(fuel[1]));
                    Console.WriteLine("Fuel " + tank.Fuel + " / " + tank.Props.fuelCapacity);
                    break;
                case "commands":
                    // Only Command_Action gizmos are listed. Other gizmo types are skipped.
                    foreach (Command_Action command in Vehicle(rest).GetGizmos().OfType<Command_Action>())
                    {
                        Console.WriteLine("  [" + command.defaultLabel + "]" + (command.disabled ? " disabled: " + command.disabledReason : ""));
                    }
                    break;
                case "incident":
                    // Only the forced form needs dev mode. Any other rest, such as "incident now",
                    // runs unforced.
                    if (rest == "forced" && !Prefs.DevMode)
                    {
                        Console.WriteLine("Forcing an incident needs dev mode.");
                        break;
                    }
                    IncidentDef incident = DefDatabase<IncidentDef>.GetNamed("Manito_GiftDelivery");
                    bool fired = incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap, forced = rest == "forced" });
                    Console.WriteLine("Incident " + incident.defName + (fired ? " fired." : " did not fire."));
                    break;
                case "console":
                    // The options come from the first comms console on the map, for the first
                    // pawn. With no number they are listed from 1; "console 2" runs the second
                    // option's action. An option with no action does nothing, and a number out of
                    // range throws.
                    List<FloatMenuOption> options = First<Building_CommsConsole>().GetFloatMenuOptions(First<Pawn>()).ToList();
                    if (rest == "")
                    {
                        for (int i = 0; i < options.Count; i++)
                        {
                            Console.WriteLine("  " + (i + 1) + ". " + options[i].Label + (options[i].Disabled ? " (disabled)" : ""));
                        }
                        if (options.Count == 0)
                        {
                            Console.WriteLine("  (no options)");
                        }
                    }
                    else
                    {
                        options[int.Parse(rest) - 1].action?.Invoke();
                    }
                    break;
                case "tick":
                    // Short pauses let the mod's background server calls answer between ticks.
                    for (int i = 1; i <= int.Parse(rest); i++)
                    {
                        Find.TickManager.DoSingleTick();
                        // Every 250th tick adds a 10 ms pause: "tick 1000" pauses four times, then
                        // 300 ms more at the end.
                        if (i % 250 == 0)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    Thread.Sleep(300);
                    Console.WriteLine("Tick " + Find.TickManager.TicksGame);
                    break;
                case "letters":
                    foreach (Letter letter in Find.LetterStack.LettersListForReading)
                    {
                        // Only public fields declared by the letter's own class are shown, not
                        // inherited ones, so a subclass's extra data appears in brackets.
                        string fields = string.Join(", ", letter.GetType().GetFields().Where(f => f.DeclaringType == letter.GetType()).Select(f => f.Name + "=" + f.GetValue(letter)));
                        Console.WriteLine("  " + letter.label + ": " + letter.text.Replace("\n", " ") + (fields == "" ? "" : " [" + fields + "]"));
                    }
                    break;
                case "things":
                    foreach (Thing thing in Find.AnyPlayerHomeMap.AllThings)
                    {
                        string contents = (thing as ThingWithComps)?.GetComp<CompTransporter>() is CompTransporter transporter
                            ? " holding [" + string.Join(", ", transporter.innerContainer.Select(t => t.Label)) + "]" : "";
                        Console.WriteLine("  " + thing.Label + " at " + thing.Position + contents);
                    }
                    break;
                case "save":
                    GameDataSaveLoader.SaveGame(rest);
                    Console.WriteLine("Saved " + rest);
                    break;
                case "load":
                    // Open windows are cleared first, so none from the current game stay on screen
                    // after loading.
                    Find.WindowStack.Windows.Clear();
                    GameDataSaveLoader.LoadGame(rest);
                    Console.WriteLine("Loaded " + rest);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>A button of the open window, or else a command of a pod or the shuttle.</summary>
        private static void Press(string label)
        {
            // With a window open, the label is offered to it first. If PressLabel is null after
            // the frame, the window took the press. Otherwise the label is cleared and the search
            // moves on to commands.
            if (Find.WindowStack.Top != null)
            {
                Find.WindowStack.PressLabel = label;
                Find.WindowStack.DrawFrame();
                if (Find.WindowStack.PressLabel == null)
                {
                    return;
                }
                Find.WindowStack.PressLabel = null;
            }
            // All things on the map are searched, and the first command with exactly this label
            // wins. If two pods show the same label, the one listed first in AllThings is used.
            Command_Action command = Find.AnyPlayerHomeMap.AllThings.OfType<ThingWithComps>()
                .SelectMany(t => t.GetGizmos()).OfType<Command_Action>().FirstOrDefault(c => c.defaultLabel == label);
            if (command == null)
            {
                Console.WriteLine("No button or command \"" + label + "\".");
            }
            else if (command.disabled)
            {
                Console.WriteLine(label + " is disabled: " + command.disabledReason);
            }
            else
            {
                command.action();
            }
        }
    }
}
