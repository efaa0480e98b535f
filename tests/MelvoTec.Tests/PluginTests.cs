using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MelvoTec.Loggers;
using MelvoTec.MonoBehaviours;
using TrinketAndBindingFramework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelvoTec.Tests;

public class PluginTests : GameTest
{
    [Fact]
    public void Job01_AwakeBindsTheEditedSettingsPatchesAndKeepsOneCombinationManager()
    {
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.MelvoTec.cfg"));
        Assert.Equal(11, cfg.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        Assert.Contains("Dividends: Base Chance = 0.4", cfg);
        Assert.Equal(30, NefariousPlugin.TheBrinkCooldown.Value);
        Assert.True(NefariousPlugin.AbyssPerkPage.Value);
        Assert.False(NefariousPlugin.DedicatedPerkPage.Value);

        Assert.Contains("com.MelvoTec", Harmony.GetPatchInfo(AccessTools.Method(typeof(CL_AssetManager), "Initialize")).Owners);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(PerkModule_DoubleJump), "AttemptDoubleJump")));
        Assert.Single(Resources.FindObjectsOfTypeAll<CombinationManager>());
    }

    [Fact]
    public void Job02_GameModeLeavesLeaderboardsOff()
    {
        M_Gamemode mode = CL_GameManager.GetBaseGamemode();
        mode.Initialize();
        Assert.False(mode.allowLeaderboardScoring);
        Assert.False(mode.allowCheatedScores);
    }

    [Fact]
    public void Job03_OnlyGameMainSetsTheCheatFlag()
    {
        CommandConsole.hasCheated = false;
        SceneManager.LoadScene("Main-Menu");
        Assert.False(CommandConsole.hasCheated);
        SceneManager.LoadScene("Game-Main");
        Assert.True(CommandConsole.hasCheated);
    }

    private static readonly string[] BindingIds = { "melvotec_fragility_binding", "melvotec_tagteam_binding", "melvotec_butterfingers_binding", "melvotec_fragilityawful_binding" };

    [Fact]
    public void Job04_EveryPerkIsRegisteredOnceWithItsTags()
    {
        var expected = new (string id, string tag)[]
        {
            ("melvotec_dividends_perk", "standard"), ("melvotec_catalyticmembrane_perk", "standard"),
            ("melvotec_cachexicinstinct_perk", "standard"), ("melvotec_maladaptivechitin_perk", "standard"),
            ("melvotec_peripheraldosing_perk", "standard"), ("melvotec_streamlining_perk", "standard"),
            ("melvotec_bleedingedge_experimental", "unstable"), ("melvotec_dejavu_experimental", "unstable"),
            ("melvotec_polarityshift_experimental", "unstable"), ("melvotec_thebrink_experimental", "unstable"),
            ("melvotec_peripheralwhiplash_debuff", "debuff"), ("melvotec_rambo_perk", "combination"),
            ("melvotec_proprioceptivedrift_perk", "combination")
        };
        CL_AssetManager.Initialize();
        var database = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets;
        foreach (var (id, tag) in expected.Concat(BindingIds.Select(id => (id, "melvotec"))))
        {
            Perk perk = Assert.Single(database, p => p.id == id);
            Assert.Contains("melvotec", perk.tags);
            Assert.Contains(tag, perk.tags);
            Assert.Single(PerkDatabase.Perks, p => p.id == id);
        }
        Assert.Contains("unstable-item", Asset("melvotec_thebrink_experimental").tags);
        Assert.Equal(BindingIds.OrderBy(i => i), TrinketRegistry.Bindings.Keys.OrderBy(i => i));
        Assert.Same(Asset("melvotec_fragility_binding"), TrinketRegistry.Bindings["melvotec_fragility_binding"].PerkFactory().Single());
    }

    /// <summary>
    /// A second copy of the mod, the loader and the game in their own load context: the trinket
    /// framework is not loaded there and the dedicated perk page is on.
    /// </summary>
    [Fact]
    public void WithoutTheTrinketFrameworkBindingsAreSkippedAndTheDedicatedPageKeepsPerksOutOfTheGame()
    {
        string dir = Path.GetDirectoryName(typeof(NefariousPlugin).Assembly.Location);
        var context = new AssemblyLoadContext("without-framework");
        context.Resolving += (c, name) => File.Exists(Path.Combine(dir, name.Name + ".dll")) ? c.LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll")) : null;
        Assembly Load(string name) => context.LoadFromAssemblyPath(Path.Combine(dir, name + ".dll"));
        Load("UnityEngine");
        Assembly loader = Load("BepInEx"), mod = Load("MelvoTec"), game = Load("Assembly-CSharp"), framework = Load("TrinketAndBindingFramework");

        string cfg = Path.Combine(Paths.ConfigPath, "com.MelvoTec.cfg");
        string kept = File.ReadAllText(cfg);
        File.WriteAllText(cfg, kept.Replace("Use Dedicated Perk Page = false", "Use Dedicated Perk Page = true"));
        try
        {
            loader.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugins").Invoke(null, new object[] { new[] { mod.GetType("MelvoTec.NefariousPlugin") } });
            game.GetType("CL_GameManager").GetMethod("StartGame").Invoke(null, null);
        }
        finally
        {
            File.WriteAllText(cfg, kept);
        }

        Assert.Empty((IDictionary)framework.GetType("TrinketAndBindingFramework.TrinketRegistry").GetField("Bindings").GetValue(null));
        var registered = ((IList)mod.GetType("MelvoTec.PerkDatabase").GetField("Perks").GetValue(null)).Cast<object>()
            .Select(p => (string)p.GetType().GetField("id").GetValue(p)).ToList();
        object combined = game.GetType("CL_AssetManager").GetMethod("GetFullCombinedAssetDatabase").Invoke(null, null);
        var inGame = ((IList)combined.GetType().GetField("perkAssets").GetValue(combined)).Cast<object>()
            .Select(p => (string)p.GetType().GetField("id").GetValue(p)).ToList();
        Assert.Contains("melvotec_fragility_binding", registered);
        Assert.Contains("melvotec_dividends_perk", registered);
        Assert.Contains("melvotec_fragility_binding", inGame);
        Assert.DoesNotContain("melvotec_dividends_perk", inGame);
        Assert.DoesNotContain("melvotec_thebrink_experimental", inGame);
    }

    private static string Dump(string file) => File.ReadAllText(Path.Combine(Paths.PluginPath, "AssetDumps", file));

    [Fact]
    public void Job30_AudioLoggerSortsLoadedClipsBySearchTerm()
    {
        AudioLogger.Dump("perk", "eye", null);
        string dump = Dump("AudioDumps.txt");
        Assert.Contains("========== PERK ==========\nperk_loss | 1.20s | 44100Hz | 1 channels", dump.Replace("\r", ""));
        Assert.Contains("========== EYE ==========", dump);
        Assert.Contains("eye_useTeleport", dump);
        Assert.Contains("UNSORTED CLIPS: 5", dump);
    }

    [Fact]
    public void Job31_ParticleInspectorReportsEachSystemWithItsPath()
    {
        ParticleInspector.Dump();
        string dump = Dump("ParticleInspector.txt");
        Assert.Contains("PATH: Item_Artifact_Timepiece/Reverse_Effect/BlinkTargetEffect", dump);
        Assert.Contains("MATERIAL: BlinkTarget", dump);
        Assert.Contains("SHADER: Particles/Additive", dump);
    }

    [Fact]
    public void Job32_ParticleLoggerDumpsSystemsByRoot()
    {
        ParticleLogger.Dump();
        string dump = Dump("ParticleDump.txt");
        Assert.Contains("ROOT: Item_Artifact_Timepiece", dump);
        Assert.Contains("  - BlinkTargetEffect | Loop: True | Duration: 5.00s | Active: False", dump);
    }

    [Fact]
    public void Job33_PerkLoggerReportsNullsInsteadOfThrowing()
    {
        PerkLogger.RunAllChecks(PerkDatabase.Perks.Append(null).ToList());
        string dump = Dump("PerkDiagnostics.txt");
        Assert.Contains($"ERROR: NULL PERK AT INDEX {PerkDatabase.Perks.Count}", dump);
        Assert.Contains("SUCCESS: melvotec_dividends_perk", dump);
        Assert.DoesNotContain("DESCRIPTION FAILURE", dump);
        Assert.Contains("ID: melvotec_rambo_perk | Title: Augmented Armory | Pool: Debuff", dump);

        PerkLogger.RunAllChecks(null);
        Assert.Equal(3, Dump("PerkDiagnostics.txt").Split("ERROR: Perk database is NULL!").Length - 1);
    }
}
