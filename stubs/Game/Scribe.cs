/*
 * Stand-in for the game's Scribe save system: real XML saving and loading of values, defs (by
 * defName), deep objects (with a Class attribute) and deep lists, with a PostLoadInit pass after
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Deep
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static readonly ScribeSaver saver = new ScribeSaver();
        public static readonly ScribeLoader loader = new ScribeLoader();
    }

    public class ScribeSaver
    {
        private XmlDocument doc;
        private string path;
        internal XmlElement cur;

        public void InitSaving(string filePath, string documentElementName)
        {
            doc = new XmlDocument();
            cur = (XmlElement)doc.AppendChild(doc.CreateElement(documentElementName));
            path = filePath;
            Scribe.mode = LoadSaveMode.Saving;
        }

        public void FinalizeSaving()
        {
            doc.Save(path);
            ForceStop();
        }

        public void ForceStop()
        {
            doc = null;
            Scribe.mode = LoadSaveMode.Inactive;
        }

        internal XmlElement Add(string name, string value = null)
        {
            XmlElement element = doc.CreateElement(name);
            if (value != null)
            {
                element.InnerText = value;
            }
            return (XmlElement)cur.AppendChild(element);
        }
    }

    public class ScribeLoader
    {
        internal XmlNode cur;
        private readonly List<IExposable> initList = new List<IExposable>();

        public void InitLoading(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            cur = doc.DocumentElement;
            initList.Clear();
            Scribe.mode = LoadSaveMode.LoadingVars;
        }

        /// <summary>
        /// The game resolves cross-references between loading and PostLoadInit; this stub goes
        /// straight to PostLoadInit.
        /// </summary>
        public void FinalizeLoading()
        {
            Scribe.mode = LoadSaveMode.PostLoadInit;
            foreach (IExposable exposable in initList.ToList())
            {
                exposable.ExposeData();
            }
            ForceStop();
        }

        public void ForceStop()
        {
            initList.Clear();
            cur = null;
            Scribe.mode = LoadSaveMode.Inactive;
        }

        internal object LoadDeep(XmlNode node, Type type, object[] ctorArgs)
        {
            if (node == null || node.Attributes["IsNull"]?.Value == "True")
            {
                return null;
            }
            string className = node.Attributes["Class"]?.Value;
            Type concrete = className != null ? GenTypes.GetTypeInAnyAssembly(className) : type;
            if (concrete == null)
            {
                Log.Error("Could not find class " + className + " while loading " + node.Name);
                return null;
            }
            IExposable exposable = (IExposable)Activator.CreateInstance(concrete, ctorArgs);
            XmlNode parent = cur;
            cur = node;
            exposable.ExposeData();
            cur = parent;
            if (exposable is Thing thing && thing.def == null)
            {
                Log.Error("Thing " + node.Name + " had null def after loading. Removing it.");
                return null;
            }
            initList.Add(exposable);
            return exposable;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                {
                    Scribe.saver.Add(label, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.cur[label];
                value = node == null ? defaultValue : (T)FromText(node.InnerText, typeof(T));
            }
        }

        private static object FromText(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(IntVec3))
            {
                return IntVec3.FromString(text);
            }
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
            {
                Scribe.saver.Add(label, value.defName);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.cur[label];
                value = node == null ? null : DefDatabase<T>.GetNamedSilentFail(node.InnerText.Trim());
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.saver.Add(label);
                if (target == null)
                {
                    element.SetAttribute("IsNull", "True");
                    return;
                }
                element.SetAttribute("Class", target.GetType().FullName);
                XmlElement parent = Scribe.saver.cur;
                Scribe.saver.cur = element;
                ((IExposable)target).ExposeData();
                Scribe.saver.cur = parent;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = (T)Scribe.loader.LoadDeep(Scribe.loader.cur[label], typeof(T), ctorArgs);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// lookMode is ignored: every item is saved through Scribe_Deep as an IExposable, so a list
        /// of plain values can't be saved here, while the game saves such a list by value.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.saver.Add(label);
                if (list == null)
                {
                    element.SetAttribute("IsNull", "True");
                    return;
                }
                XmlElement parent = Scribe.saver.cur;
                Scribe.saver.cur = element;
                foreach (T item in list)
                {
                    T saved = item;
                    Scribe_Deep.Look(ref saved, "li");
                }
                Scribe.saver.cur = parent;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.cur[label];
                list = node == null || node.Attributes["IsNull"]?.Value == "True"
                    ? null
                    : node.ChildNodes.OfType<XmlElement>()
                        .Select(li => (T)Scribe.loader.LoadDeep(li, typeof(T), ctorArgs))
                        .Where(item => item != null)
                        .ToList();
            }
        }
    }
}
