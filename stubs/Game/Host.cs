/*
 * Stand-in for the game host, not the game itself: logging, messages, translation, defs and mod
 * loading, done plainly the way the game does them for a mod. It holds only what the mod calls
 * and what the start needs to play the game's part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        /// <summary>Every line logged so far, for the host to show.</summary>
        public static readonly List<string> Lines = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text) => Write("Log", text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write("Warning", text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write("Error", text);

        private static void Write(string kind, string text)
        {
            lock (Lines)
            {
                Lines.Add(kind + ": " + text);
            }
            Console.WriteLine(kind + ": " + text);
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public static class Messages
    {
        /// <summary>Every message shown so far, for the host to show.</summary>
        public static readonly List<string> Shown = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            lock (Shown)
            {
                Shown.Add(text);
            }
            // The historical argument is ignored. The game also files historical messages in its
            // archive and shows messages on screen.
            Console.WriteLine("Message (" + def?.defName + "): " + text);
        }
    }

    public static class Prefs
    {
        /// <summary>
        /// Here DevMode is a plain field that is never saved. In the game it is a preference kept
        /// in its prefs file.
        /// </summary>
        public static bool DevMode;
    }

    public static class Rand
    {
        /// <summary>
        /// This is an unseeded System.Random, so results differ from run to run and cannot be
        /// replayed. The game's Rand is seeded and can push and pop its state.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class GenFilePaths
    {
        /// <summary>Settable, as the game's -savedatafolder argument, so runs keep their files apart.</summary>
        public static string SaveDataFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ManitoStandIn");

        public static string ConfigFolderPath => FolderUnderSaveData("Config");

        public static string SavedGamesFolderPath => FolderUnderSaveData("Saves");

        private static string FolderUnderSaveData(string name)
        {
            string path = Path.Combine(SaveDataFolderPath, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public struct NamedArgument
    {
        public object arg;

        public NamedArgument(object arg)
        {
            this.arg = arg;
        }

        public static implicit operator NamedArgument(int value) => new NamedArgument(value);

        public static implicit operator NamedArgument(string value) => new NamedArgument(value);
    }

    public struct TaggedString
    {
        private readonly string text;

        public TaggedString(string text)
        {
            this.text = text;
        }

        public static implicit operator string(TaggedString taggedString) => taggedString.text;

        public override string ToString() => text;
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static TaggedString Translate(this string key)
        {
            if (!Keyed.TryGetValue(key, out string text))
            {
                Log.Warning("Translation key not found: " + key);
                text = key;
            }
            return new TaggedString(text);
        }

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = Translate(key);
            // Only numbered placeholders such as {0} are filled. The game also fills placeholders
            // named by an argument's label, which this NamedArgument does not carry.
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", Convert.ToString(args[i].arg, CultureInfo.InvariantCulture));
            }
            return new TaggedString(text);
        }
    }

    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamedSilentFail(string defName)
            => defName != null && defs.TryGetValue(defName, out T def) ? def : null;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }
    }

    public static class GenDefDatabase
    {
        public static Def GetDefSilentFail(Type type, string targetDefName, bool specialCaseForSoundDefs = true)
            => (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { targetDefName });
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public float marketValue;
        public int stackLimit = 1;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class HediffDef : Def
    {
    }

    public class LetterDef : Def
    {
        public Type letterClass = typeof(ChoiceLetter);
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public static class GenTypes
    {
        internal static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(Log).Assembly };

        public static IEnumerable<Type> AllSubclassesNonAbstract(Type baseType)
            => Assemblies.SelectMany(a => a.GetTypes()).Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && t != baseType);

        /// <summary>
        /// Falls back to the first type with that short name in any listed assembly. The game
        /// instead retries the name with its own namespaces put in front.
        /// </summary>
        public static Type GetTypeInAnyAssembly(string typeName)
            => Assemblies.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
            ?? Assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == typeName);
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public List<Assembly> assemblies = new List<Assembly>();
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.PackageId, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData()
        {
        }

        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.PackageId, Mod.GetType().Name, this);
    }

    public static class LoadedModManager
    {
        private static readonly List<Mod> mods = new List<Mod>();

        public static IEnumerable<Mod> ModHandles => mods;

        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Loads the game's own data and then each mod folder: assemblies, defs, keyed
        /// translations, and last each mod's Mod subclass.
        /// </summary>
        public static void LoadAllMods(params string[] modFolders)
        {
            string core = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Data", "Core");
            List<ModContentPack> packs = new[] { core }.Concat(modFolders).Select(LoadPack).ToList();
            foreach (ModContentPack pack in packs)
            {
                LoadDefs(pack.RootDir);
                LoadKeyed(pack.RootDir);
            }
            // Mod subclasses are created here after all defs and keyed texts are loaded, so a Mod
            // constructor can already look them up. The game creates them before reading any def
            // XML.
            foreach (ModContentPack pack in packs)
            {
                foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    mods.Add((Mod)Activator.CreateInstance(type, pack));
                }
            }
        }

        private static ModContentPack LoadPack(string dir)
        {
            ModContentPack pack = new ModContentPack { RootDir = dir, PackageId = Path.GetFileName(dir), Name = Path.GetFileName(dir) };
            string about = Path.Combine(dir, "About", "About.xml");
            if (File.Exists(about))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(about);
                pack.PackageId = doc.DocumentElement["packageId"]?.InnerText ?? pack.PackageId;
                pack.Name = doc.DocumentElement["name"]?.InnerText ?? pack.Name;
            }
            string assemblies = Path.Combine(dir, "Assemblies");
            foreach (string file in Directory.Exists(assemblies) ? Directory.GetFiles(assemblies, "*.dll") : new string[0])
            {
                // An assembly the host already has is used as it is, as the game does.
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? TryLoad(name) ?? Assembly.LoadFrom(file);
                pack.assemblies.Add(assembly);
                if (!GenTypes.Assemblies.Contains(assembly) && name.Name != "0Harmony" && name.Name != "Newtonsoft.Json")
                {
                    GenTypes.Assemblies.Add(assembly);
                }
            }
            return pack;
        }

        private static Assembly TryLoad(AssemblyName name)
        {
            try
            {
                return Assembly.Load(name);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static void LoadDefs(string dir)
        {
            string defs = Path.Combine(dir, "Defs");
            foreach (string file in Directory.Exists(defs) ? Directory.GetFiles(defs, "*.xml", SearchOption.AllDirectories) : new string[0])
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Type type = GenTypes.GetTypeInAnyAssembly(node.Name);
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        Log.Error("Unknown def type " + node.Name + " in " + file);
                        continue;
                    }
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { FromXml(node, type) });
                }
            }
        }

        /// <summary>Builds an object from XML: public fields from child elements, lists from li.</summary>
        private static object FromXml(XmlNode node, Type type)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string))
            {
                return node.InnerText;
            }
            if (type == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            if (typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                {
                    list.Add(FromXml(li, type.GetGenericArguments()[0]));
                }
                return list;
            }
            // Abstract and ParentName attributes are ignored. A field whose type is a Def is built
            // as a new object instead of being resolved by defName, as the game does.
            string className = node.Attributes?["Class"]?.Value;
            Type concrete = className != null ? GenTypes.GetTypeInAnyAssembly(className) : type;
            object obj = Activator.CreateInstance(concrete);
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                // Fields the stand-in does not model are skipped.
                FieldInfo field = concrete.GetField(child.Name);
                // For an element that matches no field, the game logs an XML error.
                field?.SetValue(obj, FromXml(child, field.FieldType));
            }
            return obj;
        }

        private static void LoadKeyed(string dir)
        {
            string keyed = Path.Combine(dir, "Languages", "English", "Keyed");
            foreach (string file in Directory.Exists(keyed) ? Directory.GetFiles(keyed, "*.xml") : new string[0])
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Translator.Keyed[node.Name] = node.InnerText.Replace("\\n", "\n");
                }
            }
        }

        private static string SettingsPath(string modIdentifier, string modHandleName)
            => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + modIdentifier + "_" + modHandleName + ".xml");

        internal static T ReadModSettings<T>(string modIdentifier, string modHandleName) where T : ModSettings, new()
        {
            string path = SettingsPath(modIdentifier, modHandleName);
            T target = null;
            if (File.Exists(path))
            {
                Scribe.loader.InitLoading(path);
                Scribe_Deep.Look(ref target, "ModSettings");
                Scribe.loader.FinalizeLoading();
            }
            return target ?? new T();
        }

        internal static void WriteModSettings(string modIdentifier, string modHandleName, ModSettings settings)
        {
            Scribe.saver.InitSaving(SettingsPath(modIdentifier, modHandleName), "SettingsBlock");
            Scribe_Deep.Look(ref settings, "ModSettings");
            Scribe.saver.FinalizeSaving();
        }
    }
}

namespace Verse.Sound
{
    // The mod imports this namespace; the game's sound defs are the renderer's side and not used.
    public class SoundDef : Def
    {
    }
}

namespace RimWorld
{
    using Verse;

    public class TraitDef : Def
    {
    }

    public class InventoryStockGroupDef : Def
    {
    }

    /// <summary>
    /// Each access looks the def up by name, so a missing def logs an error every time and gives
    /// null. The game fills its DefOf fields once, after loading.
    /// </summary>
    public static class ThingDefOf
    {
        public static ThingDef DropPodLeaving => DefDatabase<ThingDef>.GetNamed("DropPodLeaving");
    }

    public static class LetterDefOf
    {
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamed("NeutralEvent");
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput => DefDatabase<MessageTypeDef>.GetNamed("RejectInput");
        public static MessageTypeDef NeutralEvent => DefDatabase<MessageTypeDef>.GetNamed("NeutralEvent");
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
        public static MessageTypeDef NegativeEvent => DefDatabase<MessageTypeDef>.GetNamed("NegativeEvent");
    }
}

namespace RimWorld.Planet
{
    // The mod imports this namespace; the world map is not part of this stand-in.
    public class WorldObject
    {
    }
}
