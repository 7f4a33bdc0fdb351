// Stand-in of the game, which can't be had here: a plain replacement of the members that the two
// parts call, and of what the host (example/) needs to drive them. Settings are saved as a small
// XML file, and the settings window is drawn as text lines on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string Name;
        public string SettingsFolder;

        public ModContentPack(string name, string settingsFolder)
        {
            Name = name;
            SettingsFolder = settingsFolder;
        }

        public string SettingsFile => Path.Combine(SettingsFolder, $"Mod_{Name}.xml");
    }

    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            this.content = content;
        }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(content.SettingsFile))
                {
                    Scribe.Run(content.SettingsFile, modSettings, false);
                }
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
            {
                Scribe.Run(content.SettingsFile, modSettings, true);
            }
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public static class Scribe
    {
        internal static XElement node;
        internal static bool saving;

        public static void Run(string path, ModSettings settings, bool save)
        {
            saving = save;
            node = save ? new XElement("ModSettings") : XElement.Load(path);
            settings.ExposeData();
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                node.Save(path);
            }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Every value is written here, even one equal to defaultValue; the game's
            // Scribe_Values.Look leaves such a value out of the file unless forceSave is set.
            if (Scribe.saving)
            {
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
            }
            XElement element = Scribe.node.Element(label);
            value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Draws each widget as a console line. The host's input stands in for the mouse: a label in
    /// Clicks is clicked once, and a SliderValue is what the next slider returns.
    /// </summary>
    public class Listing_Standard
    {
        public static HashSet<string> Clicks = new HashSet<string>();
        public static float? SliderValue;

        public void Begin(Rect rect) => Console.WriteLine($"+-- {rect.width}x{rect.height}");

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Clicks.Remove(label))
            {
                checkOn = !checkOn;
            }
            Console.WriteLine($"| [{(checkOn ? "x" : " ")}] {label}  ({tooltip})");
        }

        public void Gap(float gapHeight = 12f) => Console.WriteLine("|");

        public void Label(string label, float maxHeight = -1f, string tooltip = null) => Console.WriteLine($"| {label}  ({tooltip})");

        public float Slider(float val, float min, float max)
        {
            if (SliderValue.HasValue)
            {
                val = Math.Clamp(SliderValue.Value, min, max);
                SliderValue = null;
            }
            Console.WriteLine(FormattableString.Invariant($"| {min} <--- {val} ---> {max}"));
            return val;
        }

        public void End() => Console.WriteLine("+--");
    }

    public static class Log
    {
        public static void Error(string text) => Console.Error.WriteLine(text);
    }

    public class Def
    {
        public string defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static void Clear() => defs.Clear();

        public static T GetNamedSilentFail(string defName) => defs.TryGetValue(defName, out T def) ? def : null;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
        public List<StatPart> parts;

        public float GetValue(StatRequest req)
        {
            float val = defaultBaseValue;
            foreach (StatPart part in parts ?? new List<StatPart>())
            {
                part.TransformValue(req, ref val);
            }
            return val;
        }

        public List<string> Explanation(StatRequest req) => (parts ?? new List<StatPart>()).Select(part => part.ExplanationPart(req)).Where(line => line != null).ToList();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public class Thing
    {
    }

    public class Pawn : Thing
    {
        public bool IsSlave { get; set; }
        public Pawn_NeedsTracker needs;
    }

    public static class PercentText
    {
        public static string ToStringPercent(this float f) => (f * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%";
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        private Pawn pawn;

        public MentalStateHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool InMentalState { get; private set; }

        /// <summary>
        /// Ignores the pawn and takes no MentalStateDef, so it always starts a state and returns
        /// true; the game's TryStartMentalState takes the state's def and can refuse.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState()
        {
            InMentalState = true;
            return true;
        }
    }

    /// <summary>
    /// Each break is imminent when the pawn's mood is under its own threshold; a pawn without a
    /// mood need has none.
    /// </summary>
    public class MentalBreaker
    {
        private Pawn pawn;

        public MentalBreaker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        private float Mood => pawn.needs?.mood?.CurLevelPercentage ?? 1f;

        /// <summary>
        /// The thresholds are fixed here (0.35, 0.2, 0.1); in the game they are derived from the
        /// pawn's mental break threshold stat.
        /// </summary>
        public bool BreakMinorIsImminent { [MethodImpl(MethodImplOptions.NoInlining)] get => Mood < 0.35f; }

        public bool BreakMajorIsImminent { [MethodImpl(MethodImplOptions.NoInlining)] get => Mood < 0.2f; }

        public bool BreakExtremeIsImminent { [MethodImpl(MethodImplOptions.NoInlining)] get => Mood < 0.1f; }
    }
}

namespace Verse.AI.Group
{
    public class Lord
    {
    }
}

namespace RimWorld.Planet
{
    public class WorldObject
    {
    }
}

namespace RimWorld
{
    using Verse;

    public abstract class StatPart
    {
        public abstract void TransformValue(StatRequest req, ref float val);

        public abstract string ExplanationPart(StatRequest req);
    }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }

        public bool HasThing => Thing != null;

        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public static class SlaveRebellionUtility
    {
        /// <summary>
        /// -1 when the pawn is no slave or has no suppression; else 10 days, and 50 more at full
        /// suppression.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float InitiateSlaveRebellionMtbDays(Pawn pawn)
        {
            Need_Suppression need = pawn.needs?.TryGetNeed<Need_Suppression>();
            if (!pawn.IsSlave || need == null)
            {
                return -1f;
            }
            return 10f + 50f * need.CurLevelPercentage;
        }
    }

    public abstract class Need
    {
        public float CurLevelPercentage { get; set; }
    }

    public class Need_Mood : Need
    {
    }

    public class Need_Suppression : Need
    {
    }

    public class Pawn_NeedsTracker
    {
        public List<Need> AllNeeds = new List<Need>();

        public Need_Mood mood => TryGetNeed<Need_Mood>();

        public T TryGetNeed<T>() where T : Need => AllNeeds.OfType<T>().FirstOrDefault();
    }
}
