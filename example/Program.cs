// Does the game's part for one part of the mod: loads its assembly, constructs its Mod, runs its
// startup classes once defs are loaded, opens its settings window and plays out two pawns.
// Usage: example <001_NoSlaveMentalBreaks|002_NoSlaveMentalBreaks> [--mood 0.2] [--suppression 0.75]
//        [--click "checkbox label"]... [--slider 25] [--no-stat]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

string part = args.Length > 0 ? args[0] : "001_NoSlaveMentalBreaks";
float mood = 0.2f, suppression = 0.75f;
bool addStat = true;
for (int i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--mood": mood = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--suppression": suppression = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--click": Listing_Standard.Clicks.Add(args[++i]); break;
        case "--slider": Listing_Standard.SliderValue = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--no-stat": addStat = false; break;
        default: throw new ArgumentException($"Unknown argument {args[i]}");
    }
}

// 1. Load the part's assembly and construct each Mod subclass.
string baseDir = AppContext.BaseDirectory;
string dll = Path.Combine(baseDir.Replace($"{Path.DirectorySeparatorChar}example{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", $"{Path.DirectorySeparatorChar}{part}{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"), "NoSlaveMentalBreaks.dll");
Assembly assembly = Assembly.LoadFrom(dll);
var content = new ModContentPack(part, Path.Combine(baseDir, "Config"));
Console.WriteLine($"Loaded {dll}; settings file {content.SettingsFile}");
Mod[] mods = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract)
    .Select(t => (Mod)Activator.CreateInstance(t, content)).ToArray();

// 2. Defs are loaded: add the stat, then run the startup classes.
if (addStat)
{
    DefDatabase<StatDef>.Add(new StatDef { defName = "SlaveSuppressionFallRate", defaultBaseValue = 0.2f });
}
foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
{
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
}

// 3. The settings window, closed with WriteSettings.
foreach (Mod mod in mods)
{
    Console.WriteLine($"\n== {mod.SettingsCategory()} ==");
    mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));
    mod.WriteSettings();
    Console.WriteLine(File.ReadAllText(content.SettingsFile));
}

// 4. One slave and one free pawn.
StatDef stat = DefDatabase<StatDef>.GetNamedSilentFail("SlaveSuppressionFallRate");
foreach (bool slave in new[] { true, false })
{
    var pawn = new Pawn { IsSlave = slave, needs = new Pawn_NeedsTracker() };
    pawn.needs.AllNeeds.Add(new Need_Mood { CurLevelPercentage = mood });
    pawn.needs.AllNeeds.Add(new Need_Suppression { CurLevelPercentage = suppression });
    var breaker = new MentalBreaker(pawn);
    Console.WriteLine($"\n{(slave ? "Slave" : "Free pawn")} (mood {mood}, suppression {suppression}):");
    Console.WriteLine($"  TryStartMentalState: {new MentalStateHandler(pawn).TryStartMentalState()}");
    Console.WriteLine($"  Break imminent: minor {breaker.BreakMinorIsImminent}, major {breaker.BreakMajorIsImminent}, extreme {breaker.BreakExtremeIsImminent}");
    Console.WriteLine($"  Rebellion MTB days: {SlaveRebellionUtility.InitiateSlaveRebellionMtbDays(pawn)}");
    if (stat != null)
    {
        StatRequest req = StatRequest.For(pawn);
        Console.WriteLine($"  {stat.defName}: {stat.GetValue(req)} (base {stat.defaultBaseValue})");
        stat.Explanation(req).ForEach(line => Console.WriteLine($"    {line}"));
    }
}
