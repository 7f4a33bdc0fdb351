// The jobs that both parts share, compiled into each part's test project and run against that
// part's own assembly, joined as the game joins it.
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

// Settings and patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoSlaveMentalBreaks.Tests
{
    public class SharedJobs
    {
        /// <summary>
        /// Load and the rebellion test unpatch everything registered under this id, so patches made
        /// under any other id would not be removed between loads.
        /// </summary>
        const string HarmonyId = "com.SolneTia.NoSlaveMentalBreaks";

        /// <summary>
        /// Constructs the mod as the game does, after removing the patches of an earlier load; a
        /// new settings folder unless one is given.
        /// </summary>
        public static NoSlaveMentalBreaksMod Load(string folder = null)
        {
            // Constructing the mod patches again, as Load_FillsSettingsAndAppliesPatches shows, so
            // without this each load would add a second copy of every patch.
            new Harmony(HarmonyId).UnpatchAll(HarmonyId);
            // A fresh folder has no settings file, so GetSettings leaves every setting at the
            // value a new settings object starts with.
            folder ??= Directory.CreateTempSubdirectory().FullName;
            return new NoSlaveMentalBreaksMod(new ModContentPack("NoSlaveMentalBreaks", folder));
        }

        /// <summary>
        /// A suppression need is added even for free pawns, so tests on free pawns check the
        /// IsSlave test rather than a missing need.
        /// </summary>
        public static Pawn MakePawn(bool slave, float mood, float suppression = 0f)
        {
            var pawn = new Pawn { IsSlave = slave, needs = new Pawn_NeedsTracker() };
            pawn.needs.AllNeeds.Add(new Need_Mood { CurLevelPercentage = mood });
            pawn.needs.AllNeeds.Add(new Need_Suppression { CurLevelPercentage = suppression });
            return pawn;
        }

        /// <summary>Runs the action and returns what it wrote to the console.</summary>
        public static string Capture(Action action, bool error = false)
        {
            // The old writer is restored in finally, so an action that throws still leaves the
            // console as it was.
            TextWriter old = error ? Console.Error : Console.Out;
            var writer = new StringWriter();
            if (error) Console.SetError(writer); else Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                if (error) Console.SetError(old); else Console.SetOut(old);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Adds the stat with the given parts (or leaves it out) and runs StatInjector's startup
        /// again; returns the stat and the error log.
        /// </summary>
        public static (StatDef stat, string log) Inject(List<StatPart> parts, bool addStat = true)
        {
            // The database is static and outlives each test, so without clearing it a stat from an
            // earlier call would still be found when addStat is false.
            DefDatabase<StatDef>.Clear();
            var stat = new StatDef { defName = "SlaveSuppressionFallRate", defaultBaseValue = 0.2f, parts = parts };
            if (addStat) DefDatabase<StatDef>.Add(stat);
            // Reflection runs a type initializer only once, so its code is called directly.
            string log = Capture(() => { unsafe { ((delegate*<void>)typeof(StatInjector).TypeInitializer.MethodHandle.GetFunctionPointer())(); } }, error: true);
            return (stat, log);
        }

        /// <summary>
        /// Doubles the value and writes no line, so a test can see where injected parts land: the
        /// base 0.2 becomes 0.4 before any later part runs.
        /// </summary>
        public class ExistingPart : StatPart
        {
            public override void TransformValue(StatRequest req, ref float val) => val *= 2f;

            public override string ExplanationPart(StatRequest req) => null;
        }

        [Fact]
        public void Load_FillsSettingsAndAppliesPatches()
        {
            // Cleared first so that NotNull proves Load itself fills the static settings.
            NoSlaveMentalBreaksMod.settings = null;
            Load();
            Assert.NotNull(NoSlaveMentalBreaksMod.settings);
            Assert.True(NoSlaveMentalBreaksMod.settings.enableMoodSuppression);
            Assert.False(NoSlaveMentalBreaksMod.settings.absoluteSuppression);
            Assert.Contains(AccessTools.Method(typeof(MentalStateHandler), "TryStartMentalState"), Harmony.GetAllPatchedMethods());
            Assert.Contains(AccessTools.Method(typeof(SlaveRebellionUtility), "InitiateSlaveRebellionMtbDays"), Harmony.GetAllPatchedMethods());
        }

        [Fact]
        public void Settings_PersistAndMissingKeyGivesDefault()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            NoSlaveMentalBreaksMod mod = Load(folder);
            // Both settings are flipped from their defaults so that the reload can only pass if
            // the file was written and read back.
            NoSlaveMentalBreaksMod.settings.enableMoodSuppression = false;
            NoSlaveMentalBreaksMod.settings.absoluteSuppression = true;
            mod.WriteSettings();
            Load(folder);
            Assert.False(NoSlaveMentalBreaksMod.settings.enableMoodSuppression);
            Assert.True(NoSlaveMentalBreaksMod.settings.absoluteSuppression);

            // A hand-written file without the enableMoodSuppression key: Scribe_Values.Look gives
            // its default for a missing element, which the next assert expects to be true.
            File.WriteAllText(Path.Combine(folder, "Mod_NoSlaveMentalBreaks.xml"), "<ModSettings><absoluteSuppression>True</absoluteSuppression></ModSettings>");
            Load(folder);
            Assert.True(NoSlaveMentalBreaksMod.settings.enableMoodSuppression);
            Assert.True(NoSlaveMentalBreaksMod.settings.absoluteSuppression);
        }

        [Fact]
        public void SettingsWindow_ClickTogglesEachCheckbox()
        {
            NoSlaveMentalBreaksMod mod = Load();
            Assert.Equal("No Slave Mental Breaks", mod.SettingsCategory());
            // Each label is consumed by the first checkbox whose text matches it exactly, so each
            // box is toggled once.
            Listing_Standard.Clicks.Add("Enable Mood-Based Suppression");
            Listing_Standard.Clicks.Add("No Rebellion at 100% Suppression");
            Capture(() => mod.DoSettingsWindowContents(new UnityEngine.Rect(0f, 0f, 600f, 400f)));
            Assert.False(NoSlaveMentalBreaksMod.settings.enableMoodSuppression);
            Assert.True(NoSlaveMentalBreaksMod.settings.absoluteSuppression);
        }

        [Fact]
        public void TryStartMentalState_FalseForSlaveOnly()
        {
            Load();
            var slaveHandler = new MentalStateHandler(MakePawn(true, 0.1f));
            // The stub's own method would set InMentalState, so false here shows the original was
            // skipped for the slave, not merely its result changed.
            Assert.False(slaveHandler.TryStartMentalState());
            Assert.False(slaveHandler.InMentalState);
            var freeHandler = new MentalStateHandler(MakePawn(false, 0.1f));
            Assert.True(freeHandler.TryStartMentalState());
            Assert.True(freeHandler.InMentalState);
        }

        [Fact]
        public void RebellionMtb_LengthenedAboveHalfSuppressionWhenEnabled()
        {
            // Through the stub's formula of 10 plus 50 times suppression: low 0.4 gives 30, mid
            // 0.75 gives 47.5, full 1 gives 60 and the free pawn gives -1.
            Pawn low = MakePawn(true, 0.5f, 0.4f), mid = MakePawn(true, 0.5f, 0.75f), full = MakePawn(true, 0.5f, 1f), free = MakePawn(false, 0.5f, 0.75f);
            new Harmony(HarmonyId).UnpatchAll(HarmonyId);
            float rawLow = SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(low);
            float rawMid = SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(mid);
            Assert.Equal(-1f, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(free));

            Load();
            // With absoluteSuppression at its default of false, the mid slave keeps its unpatched
            // value.
            Assert.Equal(rawMid, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(mid));
            NoSlaveMentalBreaksMod.settings.absoluteSuppression = true;
            Assert.Equal(rawLow, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(low));
            // 47.5 times 1.25 is 59.375, compared to three decimal places; low at 0.4 suppression
            // stays at 30, being under half.
            Assert.Equal(rawMid * 1.25f, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(mid), 3);
            Assert.Equal(-1f, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(full));
            Assert.Equal(-1f, SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(free));
        }

        [Fact]
        public void MoodStatPart_AddsMoodShiftForSlaveOnly()
        {
            Load();
            StatDef stat = Inject(null).stat;
            StatRequest low = StatRequest.For(MakePawn(true, 0.2f));
            // From the base 0.2: mood 0.2 gives +0.15 and mood 0.5 gives -0.15, both matching a
            // shift of 0.35 minus the mood; at 0.35 the shift is zero and no line is written.
            Assert.Equal(0.35f, stat.GetValue(low), 4);
            Assert.Equal(new[] { "Mood effect (20% mood): +15%" }, stat.Explanation(low));
            StatRequest high = StatRequest.For(MakePawn(true, 0.5f));
            Assert.Equal(0.05f, stat.GetValue(high), 4);
            Assert.Equal(new[] { "Mood effect (50% mood): -15%" }, stat.Explanation(high));

            StatRequest neutral = StatRequest.For(MakePawn(true, 0.35f));
            Assert.Equal(0.2f, stat.GetValue(neutral), 4);
            Assert.Empty(stat.Explanation(neutral));
            StatRequest free = StatRequest.For(MakePawn(false, 0.2f));
            Assert.Equal(0.2f, stat.GetValue(free));
            Assert.Empty(stat.Explanation(free));
            // With the setting off the slave's value stays at the base and no explanation line is
            // written.
            NoSlaveMentalBreaksMod.settings.enableMoodSuppression = false;
            Assert.Equal(0.2f, stat.GetValue(low));
            Assert.Empty(stat.Explanation(low));
        }

        [Fact]
        public void StatInjector_AppendsAfterExistingPartsOrLogsMissingStat()
        {
            Load();
            var existing = new ExistingPart();
            (StatDef stat, string log) = Inject(new List<StatPart> { existing });
            // The earlier part keeps its place and the mood part is appended after it, with
            // nothing logged.
            Assert.Same(existing, stat.parts[0]);
            Assert.IsType<StatPart_MoodSuppression>(stat.parts[1]);
            Assert.Equal("", log);
            // A stat with no parts list still ends up with the mood part first.
            Assert.IsType<StatPart_MoodSuppression>(Inject(null).stat.parts[0]);

            // With the stat left out, the injector adds nothing and writes this error.
            Assert.Contains("[NoSlaveMentalBreaks] Could not find StatDef 'SlaveSuppressionFallRate'!", Inject(null, addStat: false).log);
        }
    }
}
