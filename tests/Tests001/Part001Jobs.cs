// Part 001's own jobs: the break-imminent getters, the flat offset setting and its stat part.
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;
using static NoSlaveMentalBreaks.Tests.SharedJobs;

namespace NoSlaveMentalBreaks.Tests
{
    public class Part001Jobs
    {
        [Fact]
        public void BreakImminentGetters_FalseForSlaveOnly()
        {
            Load();
            // Mood 0.05 is under all three stub thresholds, so the free pawn shows each break
            // imminent and the slave's false results come from the patched getters.
            var slave = new MentalBreaker(MakePawn(true, 0.05f));
            Assert.False(slave.BreakMinorIsImminent);
            Assert.False(slave.BreakMajorIsImminent);
            Assert.False(slave.BreakExtremeIsImminent);
            var free = new MentalBreaker(MakePawn(false, 0.05f));
            Assert.True(free.BreakMinorIsImminent);
            Assert.True(free.BreakMajorIsImminent);
            Assert.True(free.BreakExtremeIsImminent);
        }

        [Fact]
        public void SettingsWindow_SliderStoresWholeOffsetAndLabelSignsIt()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            NoSlaveMentalBreaksMod mod = Load(folder);
            var rect = new Rect(0f, 0f, 600f, 400f);
            // The slider returns 25.6 on its next call only; the first draw prints the label
            // before the slider, so it still shows 0%, and the value is stored rounded to 26.
            Listing_Standard.SliderValue = 25.6f;
            Assert.Contains("Offset: 0%", Capture(() => mod.DoSettingsWindowContents(rect)));
            Assert.Equal(26, NoSlaveMentalBreaksMod.settings.flatSuppressionOffset);
            Assert.Contains("Offset: +26%", Capture(() => mod.DoSettingsWindowContents(rect)));
            mod.WriteSettings();
            // Reloading from the same folder reads 26 back from the written file.
            mod = Load(folder);
            Assert.Equal(26, NoSlaveMentalBreaksMod.settings.flatSuppressionOffset);

            NoSlaveMentalBreaksMod.settings.flatSuppressionOffset = -10;
            // A negative offset keeps its own minus sign; positive ones get a plus.
            Assert.Contains("Offset: -10%", Capture(() => mod.DoSettingsWindowContents(rect)));
        }

        [Fact]
        public void FlatOffsetStatPart_AddsOffsetForSlaveAfterMood()
        {
            Load();
            NoSlaveMentalBreaksMod.settings.flatSuppressionOffset = 25;
            // ExistingPart doubles the base 0.2 to 0.4, mood 0.2 then adds 0.15 and the offset of
            // 25 adds 0.25, for 0.8; the free pawn stays at 0.4.
            StatDef stat = Inject(new System.Collections.Generic.List<StatPart> { new ExistingPart() }).stat;
            Assert.IsType<StatPart_FlatSuppressionOffset>(stat.parts.Last());
            StatRequest slave = StatRequest.For(MakePawn(true, 0.2f));
            Assert.Equal(0.4f + 0.15f + 0.25f, stat.GetValue(slave), 4);
            Assert.Equal(new[] { "Mood effect (20% mood): +15%", "Flat offset: +25%" }, stat.Explanation(slave));
            Assert.Equal(0.4f, stat.GetValue(StatRequest.For(MakePawn(false, 0.2f))));

            NoSlaveMentalBreaksMod.settings.flatSuppressionOffset = -10;
            Assert.Equal("Flat offset: -10%", stat.Explanation(slave).Last());
            // A zero offset adds nothing and writes no line, leaving only the mood line.
            NoSlaveMentalBreaksMod.settings.flatSuppressionOffset = 0;
            Assert.Equal(0.4f + 0.15f, stat.GetValue(slave), 4);
            Assert.Single(stat.Explanation(slave));
        }
    }
}
