/*
 * Stand-in for the game's user interface and Unity types. Drawing is the renderer's job and is
 * not rebuilt: windows, listings, buttons and gizmos record what they draw as lines of text, and
 * the host can press a button by its label or type into the next text field drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Verse;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// Unlike Unity's Color, this stub has no alpha channel.
    /// </summary>
    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color red => new Color(1f, 0f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class GUI
    {
        public static Color color = Color.white;
    }

    public class Texture2D
    {
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }
}

namespace Verse
{
    using UnityEngine;

    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Textures are the renderer's; none are found here.</summary>
        public static T Get(string itemPath, bool reportFailure = true) => null;
    }

    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D();
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public Action action;
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;
    }

    public abstract class Window
    {
        public bool doCloseX;
        public bool forcePause;
        public bool absorbInputAroundWindow;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Find.WindowStack.Record("== " + mod.SettingsCategory() + " ==");
            mod.DoSettingsWindowContents(inRect);
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        /// <summary>What the last frame drew, one line per label, field or button.</summary>
        public readonly List<string> Drawn = new List<string>();
        /// <summary>The label of the button to press in the next frame, until it is pressed.</summary>
        public string PressLabel;
        /// <summary>Text typed into the next text field drawn, until one takes it.</summary>
        public string TypedText;

        public Window Top => Windows.Count == 0 ? null : Windows[Windows.Count - 1];

        public void Add(Window window) => Windows.Add(window);

        public bool TryRemove(Window window, bool doCloseSound = true) => Windows.Remove(window);

        /// <summary>Draws one frame of the top window and returns the lines it drew.</summary>
        public List<string> DrawFrame()
        {
            Drawn.Clear();
            Window top = Top;
            if (top != null)
            {
                Vector2 size = top.InitialSize;
                top.DoWindowContents(new Rect(0f, 0f, size.x - 36f, size.y - 36f));
            }
            return new List<string>(Drawn);
        }

        internal void Record(string line)
        {
            string color = GUI.color.Equals(Color.white) ? "" : GUI.color.Equals(Color.red) ? "[red] " : "[gray] ";
            Drawn.Add(color + line);
        }

        internal bool Button(string label)
        {
            Record("[button] " + label);
            if (PressLabel != label)
            {
                return false;
            }
            PressLabel = null;
            return true;
        }

        internal string TakeTyped()
        {
            string typed = TypedText;
            TypedText = null;
            return typed;
        }
    }

    public static class Widgets
    {
        /// <summary>
        /// rect and active are ignored: a button counts as pressed by its label alone, where the
        /// game needs a click inside rect.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
            => Find.WindowStack.Button(label);
    }

    public class Listing_Standard
    {
        private Rect rect;

        public void Begin(Rect rect) => this.rect = rect;

        public void End()
        {
        }

        public void Gap(float gapHeight = 12f)
        {
        }

        public void Label(string label) => Find.WindowStack.Record(label);

        /// <summary>
        /// Unlike the game's listing, Gap and GetRect never move the current row down, so every
        /// rect starts at the top of the listing.
        /// </summary>
        public Rect GetRect(float height) => new Rect(rect.x, rect.y, rect.width, height);

        public bool ButtonText(string label) => Widgets.ButtonText(GetRect(30f), label);

        public string TextEntry(string text, int maxLines = 1)
        {
            text = Find.WindowStack.TakeTyped() ?? text;
            Find.WindowStack.Record("[text field] " + text);
            return text;
        }

        /// <summary>A parsed entry is clamped to min..max, and the buffer shows the clamped value.</summary>
        public void TextFieldNumeric(ref float val, ref string buffer, float min = 0f, float max = 1E+09f)
        {
            if (buffer == null)
            {
                buffer = val.ToString(CultureInfo.InvariantCulture);
            }
            string typed = Find.WindowStack.TakeTyped();
            if (typed != null)
            {
                buffer = typed;
                if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    val = Math.Min(Math.Max(parsed, min), max);
                    if (val != parsed)
                    {
                        buffer = val.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            Find.WindowStack.Record("[number field] " + buffer);
        }
    }
}
