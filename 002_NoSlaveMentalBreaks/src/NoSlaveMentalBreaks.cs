/*
 * Stops slaves from entering mental states, and optionally changes how fast their suppression
 * falls and how often they rebel. A Harmony prefix makes every mental-state attempt on a slave
 * fail without running the game's method. A postfix lengthens the rebellion interval once
 * suppression passes half. A stat part added at startup shifts the suppression fall rate by mood.
 * Both optional effects read the static settings on every call, so a toggle applies at its next
 * evaluation.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld.Planet;
using Verse.AI.Group;
using System.Linq;

namespace NoSlaveMentalBreaks
{
    /// <summary>
    /// The defaults passed to Scribe_Values.Look match the field initialisers, so a missing saved
    /// value leaves the mood effect on and the full-suppression rule off.
    /// </summary>
    public class NoSlaveMentalBreaksSettings : ModSettings
    {
        public bool enableMoodSuppression = true;
        public bool absoluteSuppression = false;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref enableMoodSuppression, "enableMoodSuppression", true);
            Scribe_Values.Look(ref absoluteSuppression, "absoluteSuppression", false);
        }
    }

    public class NoSlaveMentalBreaksMod : Mod
    {
        public static NoSlaveMentalBreaksSettings settings;

        public NoSlaveMentalBreaksMod(ModContentPack content) : base(content)
        {
            // The patches and the stat part read this static field without a null check, so it is
            // filled before PatchAll activates them.
            settings = GetSettings<NoSlaveMentalBreaksSettings>();
            var harmony = new Harmony("com.SolneTia.NoSlaveMentalBreaks");
            // Applies every HarmonyPatch-attributed class in this assembly, here the mental-state
            // prefix and the rebellion postfix.
            harmony.PatchAll();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);
            listingStandard.CheckboxLabeled("Enable Mood-Based Suppression", ref settings.enableMoodSuppression, 
                "If enabled, slave suppression fall rate will be affected by mood, falling 1% faster for every point below 35, and 1% slower for every point above.");
            listingStandard.CheckboxLabeled("No Rebellion at 100% Suppression", ref settings.absoluteSuppression, 
                "If enabled, slaves at 100% suppression will have a 0% rebellion chance (vanilla is 25%). Scales smoothly down to 0 starting from 50% suppression.");
            listingStandard.End();
            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "No Slave Mental Breaks";
        }
    }

    [HarmonyPatch(typeof(MentalStateHandler), "TryStartMentalState")]
    public static class Patch_MentalStateHandler_TryStartMentalState
    {
        /// <summary>
        /// ___pawn receives the handler's private pawn field through Harmony's triple-underscore
        /// injection. When the prefix returns false, the caller receives the __result set here.
        /// </summary>
        public static bool Prefix(ref bool __result, Pawn ___pawn)
        {
            // If pawn is null or is NOT a slave, run original method
            if (___pawn != null && ___pawn.IsSlave)
            {
                // Return false so the original method is skipped entirely
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SlaveRebellionUtility), nameof(SlaveRebellionUtility.InitiateSlaveRebellionMtbDays))]
    public static class Patch_SlaveRebellionUtility_InitiateSlaveRebellionMtbDays
    {
        /// <summary>
        /// __result is a mean time in days between uprisings, so a larger value means rarer
        /// rebellions; this postfix only lengthens it or disables it.
        /// </summary>
        public static void Postfix(ref float __result, Pawn pawn)
        {
            if (!NoSlaveMentalBreaksMod.settings.absoluteSuppression)
                return;

            if (__result < 0f)
                return; // Vanilla says an uprising is impossible

            Need_Suppression need = pawn.needs?.TryGetNeed<Need_Suppression>();
            if (need == null)
                return;

            float curLevel = need.CurLevelPercentage;

            // Leave the vanilla value unchanged at or below 50% suppression
            if (curLevel <= 0.5f)
            {
                return;
            }

            // Smooth curve between 50% and 100%
            float t = (curLevel - 0.5f) * 2f; // Maps 0.5 -> 0.0, and 1.0 -> 1.0

            // Vanilla chance at 100% is 0.25 (25%). Target at 100% is 0.0 (0%)
            float baselineChanceAt100 = 0.25f;
            float targetChanceAt100 = 0.0f;
            
            // Lerp both values based on progress
            float currentBaselineChance = Mathf.Lerp(1f, baselineChanceAt100, t);
            // The net multiplier is (1 - 0.75t) / (1 - t). At 75% suppression t = 0.5, giving
            // 0.625 / 0.5 = 1.25, a quarter longer; it grows without bound as t nears 1.
            float currentTargetChance = Mathf.Lerp(1f, targetChanceAt100, t);

            // If the chance reaches 0, prevent division by zero and disable the uprising
            if (currentTargetChance <= 0.001f)
            {
                // The target reaches 0.001 once t hits 0.999, that is at about 99.95%
                // suppression; -1 is the same negative marker that the earlier check treats as no
                // uprising.
                __result = -1f;
                return;
            }

            // Adjust the result proportional to requested chance difference
            __result = __result * (currentBaselineChance / currentTargetChance);
        }
    }

    /// <summary>
    /// Adds 0.35 minus the slave's mood fraction to the suppression fall-rate stat, so low mood
    /// raises the rate and high mood lowers it.
    /// </summary>
    public class StatPart_MoodSuppression : StatPart
    {
        public override void TransformValue(StatRequest req, ref float val)
        {
            if (!NoSlaveMentalBreaksMod.settings.enableMoodSuppression)
                return;

            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave)
            {
                if (pawn.needs != null && pawn.needs.mood != null)
                {
                    // Mood value is 0 to 1
                    float mood = pawn.needs.mood.CurLevelPercentage;
                    // Mood 0.20 gives +0.15 and mood 0.80 gives -0.45; a pawn without a mood need
                    // is left unchanged.
                    float offset = 0.35f - mood;
                    val += offset;
                }
            }
        }

        public override string ExplanationPart(StatRequest req)
        {
            if (!NoSlaveMentalBreaksMod.settings.enableMoodSuppression)
                return null;

            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave)
            {
                if (pawn.needs != null && pawn.needs.mood != null)
                {
                    float mood = pawn.needs.mood.CurLevelPercentage * 100f;
                    float offset = (35f - mood) * 0.01f;
                    // This is the same offset as TransformValue, worked out from percent. Near 35%
                    // mood it returns null, so the stat breakdown shows no line.
                    if (Mathf.Abs(offset) > 0.001f)
                    {
                        string sign = offset > 0f ? "+" : "";
                        return $"Mood effect ({mood:F0}% mood): {sign}{offset.ToStringPercent()}";
                    }
                }
            }
            return null;
        }
    }

    [StaticConstructorOnStartup]
    public static class StatInjector
    {
        /// <summary>
        /// Runs once after defs load. The silent lookup lets a missing stat be reported by the log
        /// line below rather than by the game.
        /// </summary>
        static StatInjector()
        {
            var stat = DefDatabase<StatDef>.GetNamedSilentFail("SlaveSuppressionFallRate");
            if (stat != null)
            {
                // Creating the list first keeps the Add from failing on a stat without parts.
                if (stat.parts == null)
                    stat.parts = new List<StatPart>();
                
                stat.parts.Add(new StatPart_MoodSuppression());
            }
            else
            {
                Log.Error("[NoSlaveMentalBreaks] Could not find StatDef 'SlaveSuppressionFallRate'!");
            }
        }
    }
}
