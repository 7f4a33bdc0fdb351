/*
 * Keeps slaves from having mental breaks: Harmony prefixes skip the game's mental-state start and
 * its three "break imminent" getters for any slave and report false instead. One static settings
 * instance is loaded in the mod constructor before every patch in the assembly is applied, and the
 * settings window edits that same instance. When enabled, a postfix makes rebellion rarer above
 * half suppression. At startup, two stat parts are appended to the suppression fall-rate stat to
 * shift a slave's rate by mood and by a flat offset. The patches and stat parts read the settings
 * each time they run, so a change applies on the next evaluation.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using UnityEngine;

namespace NoSlaveMentalBreaks
{
    public class NoSlaveMentalBreaksSettings : ModSettings
    {
        public bool enableMoodSuppression = true;
        public bool absoluteSuppression = false;
        public int flatSuppressionOffset = 0;

        public override void ExposeData()
        {
            base.ExposeData();
            // The defaults passed here match the field initializers, so a save without a key keeps
            // the same value as a fresh install.
            Scribe_Values.Look(ref enableMoodSuppression, "enableMoodSuppression", true);
            Scribe_Values.Look(ref absoluteSuppression, "absoluteSuppression", false);
            Scribe_Values.Look(ref flatSuppressionOffset, "flatSuppressionOffset", 0);
        }
    }

    public class NoSlaveMentalBreaksMod : Mod
    {
        /// <summary>
        /// Assigned once in the constructor; every patch and stat part dereferences it without a
        /// null check.
        /// </summary>
        public static NoSlaveMentalBreaksSettings settings;

        public NoSlaveMentalBreaksMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<NoSlaveMentalBreaksSettings>();
            var harmony = new Harmony("com.SolneTia.NoSlaveMentalBreaks");
            harmony.PatchAll();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);
            listingStandard.CheckboxLabeled("Enable Mood-Based Suppression", ref settings.enableMoodSuppression, "If enabled, slave suppression fall rate will be affected by mood, falling 1% faster for every point below 35, and 1% slower for every point above.");
            listingStandard.CheckboxLabeled("No Rebellion at 100% Suppression", ref settings.absoluteSuppression, "If enabled, slaves at 100% suppression will have a 0% rebellion chance (vanilla is 25%). Scales smoothly down to 0 starting from 50% suppression.");
            listingStandard.Gap();
            // Negative values already carry their minus sign, so only positive ones get "+" and
            // zero shows none.
            string flatSign = settings.flatSuppressionOffset > 0 ? "+" : "";
            listingStandard.Label($"Flat Suppression Fall Rate Offset: {flatSign}{settings.flatSuppressionOffset}%", -1f, "Adds or subtracts a flat percentage to the daily suppression fall rate.");
            // The slider returns a float; rounding stores whole percentages from -100 to 100.
            settings.flatSuppressionOffset = Mathf.RoundToInt(listingStandard.Slider(settings.flatSuppressionOffset, -100, 100));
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
        /// Returning false skips the original method, and the false __result tells callers that no
        /// mental state started; ___pawn is the handler's pawn field, injected by Harmony.
        /// </summary>
        public static bool Prefix(ref bool __result, Pawn ___pawn)
        {
            if (___pawn != null && ___pawn.IsSlave)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SlaveRebellionUtility), "InitiateSlaveRebellionMtbDays")]
    public static class Patch_SlaveRebellionUtility_InitiateSlaveRebellionMtbDays
    {
        /// <summary>
        /// The result is a mean time in days between rebellion attempts, so a larger value makes
        /// rebellion rarer.
        /// </summary>
        public static void Postfix(ref float __result, Pawn pawn)
        {
            if (!NoSlaveMentalBreaksMod.settings.absoluteSuppression) return;
            if (__result < 0f) return; // -1 means they won't rebel regardless
            
            var suppressionNeed = pawn.needs?.TryGetNeed<Need_Suppression>();
            if (suppressionNeed != null)
            {
                float suppressionLevel = suppressionNeed.CurLevelPercentage;
                
                if (suppressionLevel > 0.5f)
                {
                    // Maps suppression 0.5–1.0 onto 0–1; for example, 0.75 gives 0.5.
                    float scale = (suppressionLevel - 0.5f) * 2f;
                    
                    // Baseline vanilla chance at this suppression level
                    float vanillaBaseChance = Mathf.Lerp(1f, 0.25f, scale);
                    
                    // Target chance at this suppression level
                    float targetChance = Mathf.Lerp(1f, 0f, scale);
                    
                    // The target chance is 1 − scale, so suppression of about 0.9995 or more lands
                    // here, and -1 disables rebellion instead of dividing by a near-zero chance.
                    if (targetChance <= 0.001f)
                    {
                        __result = -1f;
                    }
                    else
                    {
                        // Example at 0.75 suppression: vanilla 0.625, target 0.5, multiplier 1.25,
                        // so the mean time grows by 25% and the chance shrinks to 0.5/0.625 of the
                        // vanilla chance.
                        float multiplier = vanillaBaseChance / targetChance;
                        __result *= multiplier;
                    }
                }
            }
        }
    }

    /// <summary>
    /// All three getter patches follow the same skip-and-return-false pattern as the mental-state
    /// prefix, so a slave never reports a minor, major or extreme break as imminent.
    /// </summary>
    [HarmonyPatch(typeof(MentalBreaker), "BreakMinorIsImminent", MethodType.Getter)]
    public static class Patch_MentalBreaker_BreakMinorIsImminent
    {
        public static bool Prefix(Pawn ___pawn, ref bool __result)
        {
            if (___pawn != null && ___pawn.IsSlave)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MentalBreaker), "BreakMajorIsImminent", MethodType.Getter)]
    public static class Patch_MentalBreaker_BreakMajorIsImminent
    {
        public static bool Prefix(Pawn ___pawn, ref bool __result)
        {
            if (___pawn != null && ___pawn.IsSlave)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MentalBreaker), "BreakExtremeIsImminent", MethodType.Getter)]
    public static class Patch_MentalBreaker_BreakExtremeIsImminent
    {
        public static bool Prefix(Pawn ___pawn, ref bool __result)
        {
            if (___pawn != null && ___pawn.IsSlave)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    public class StatPart_MoodSuppression : StatPart
    {
        /// <summary>
        /// The mood shift is added to the stat's running value, not multiplied into it; because it
        /// runs after the stat's original parts, it adds whole percentage points to whatever they
        /// produced.
        /// </summary>
        public override void TransformValue(StatRequest req, ref float val)
        {
            if (!NoSlaveMentalBreaksMod.settings.enableMoodSuppression) return;
            
            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave && pawn.needs != null && pawn.needs.mood != null)
            {
                float moodPercentage = pawn.needs.mood.CurLevelPercentage;
                // Mood < 0.35: faster suppression fall rate (positive effect)
                // Mood > 0.35: slower suppression fall rate (negative effect)
                // This decreases the value at high mood, meaning fall rate goes down (slower).
                float moodEffect = (0.35f - moodPercentage);
                // Example: mood 0.15 adds 0.20, and mood 0.85 subtracts 0.50; at exactly 0.35
                // there is no change.
                val += moodEffect;
            }
        }

        public override string ExplanationPart(StatRequest req)
        {
            if (!NoSlaveMentalBreaksMod.settings.enableMoodSuppression) return null;
            
            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave && pawn.needs != null && pawn.needs.mood != null)
            {
                float moodPercentage = pawn.needs.mood.CurLevelPercentage * 100f;
                // Computes the same delta from percent units so the label matches TransformValue:
                // mood 20% gives 0.15, shown as "+15%".
                float moodEffect = (35f - moodPercentage) * 0.01f;
                // Differences under a tenth of a percentage point are left out of the stat
                // breakdown.
                if (Mathf.Abs(moodEffect) > 0.001f)
                {
                    string sign = moodEffect > 0 ? "+" : "";
                    return $"Mood effect ({moodPercentage:F0}% mood): {sign}{moodEffect.ToStringPercent()}";
                }
            }
            return null;
        }
    }

    public class StatPart_FlatSuppressionOffset : StatPart
    {
        public override void TransformValue(StatRequest req, ref float val)
        {
            // A zero offset changes nothing, so it returns before the pawn check.
            if (NoSlaveMentalBreaksMod.settings.flatSuppressionOffset == 0) return;

            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave)
            {
                // The setting is whole percent, so 25 adds 0.25 to the fall rate, and -100
                // subtracts 1.0.
                val += (NoSlaveMentalBreaksMod.settings.flatSuppressionOffset / 100f);
            }
        }

        public override string ExplanationPart(StatRequest req)
        {
            if (NoSlaveMentalBreaksMod.settings.flatSuppressionOffset == 0) return null;

            if (req.HasThing && req.Thing is Pawn pawn && pawn.IsSlave)
            {
                float offset = NoSlaveMentalBreaksMod.settings.flatSuppressionOffset / 100f;
                string sign = offset > 0 ? "+" : "";
                return "Flat offset: " + sign + offset.ToStringPercent();
            }
            return null;
        }
    }

    /// <summary>
    /// StaticConstructorOnStartup runs this once after defs are loaded. The lookup uses
    /// GetNamedSilentFail, which returns null rather than erroring, so a missing stat is logged
    /// below instead. The parts list is created if the stat has none, and the new parts are
    /// appended after any existing ones, mood before the flat offset, so both adjust the value the
    /// original parts produced.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class StatInjector
    {
        static StatInjector()
        {
            var statDef = DefDatabase<StatDef>.GetNamedSilentFail("SlaveSuppressionFallRate");
            if (statDef != null)
            {
                if (statDef.parts == null)
                {
                    statDef.parts = new System.Collections.Generic.List<StatPart>();
                }
                statDef.parts.Add(new StatPart_MoodSuppression());
                statDef.parts.Add(new StatPart_FlatSuppressionOffset());
            }
            else
            {
                Log.Error("[NoSlaveMentalBreaks] Could not find StatDef 'SlaveSuppressionFallRate'!");
            }
        }
    }
}
