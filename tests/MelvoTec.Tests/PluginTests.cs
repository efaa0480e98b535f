/*
 * Checks the mod's setup in a running game: the settings file it writes, its Harmony patches, a
 * single CombinationManager, the game mode's leaderboard flags, the cheat flag set by loading the
 * game scene, and that every perk and binding is registered with its tags. One test loads fresh
 * copies of the mod, the loader, the game and this test assembly into a separate
 * AssemblyLoadContext, runs a private static method there by reflection, and rethrows its failure
 * here. The last tests call the diagnostic loggers and read back the text files they write under
 * the plugin's AssetDumps folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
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
    public void AwakeBindsTheEditedSettingsPatchesAndKeepsOneCombinationManager()
    {
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.MelvoTec.cfg"));
        // Counts setting entries: a line holding " = " that doesn't start with "#". Comment lines
        // begin with "#", and section headers have no " = ", so neither is counted.
        Assert.Equal(11, cfg.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
        Assert.Contains("Dividends: Base Chance = 0.4", cfg);
        Assert.Equal(30, NefariousPlugin.TheBrinkCooldown.Value);
        Assert.True(NefariousPlugin.AbyssPerkPage.Value);
        Assert.False(NefariousPlugin.DedicatedPerkPage.Value);

        // Owners lists the Harmony ids that patched the method, so this checks the patch was made
        // under the mod's own id. The check below only requires that some patch exists on the
        // method.
        Assert.Contains("com.MelvoTec", Harmony.GetPatchInfo(AccessTools.Method(typeof(CL_AssetManager), "Initialize")).Owners);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(PerkModule_DoubleJump), "AttemptDoubleJump")));
        // FindObjectsOfTypeAll also finds inactive objects, so Single shows that no second manager
        // was made, even a disabled one.
        Assert.Single(Resources.FindObjectsOfTypeAll<CombinationManager>());
    }

    [Fact]
    public void GameModeLeavesLeaderboardsOff()
    {
        M_Gamemode mode = CL_GameManager.GetBaseGamemode();
        // The flags are read after Initialize, so anything Initialize sets is in effect.
        mode.Initialize();
        Assert.False(mode.allowLeaderboardScoring);
        Assert.False(mode.allowCheatedScores);
    }

    [Fact]
    public void OnlyGameMainSetsTheCheatFlag()
    {
        // Reset first, so a true value can only come from the loads below and not from an earlier
        // test.
        CommandConsole.hasCheated = false;
        SceneManager.LoadScene("Main-Menu");
        Assert.False(CommandConsole.hasCheated);
        SceneManager.LoadScene("Game-Main");
        Assert.True(CommandConsole.hasCheated);
    }

    /// <summary>
    /// Each binding is expected with the "melvotec" tag alone, so the loop below pairs each one
    /// with that tag.
    /// </summary>
    private static readonly string[] BindingIds = { "melvotec_fragility_binding", "melvotec_tagteam_binding", "melvotec_butterfingers_binding", "melvotec_fragilityawful_binding" };

    [Fact]
    public void EveryPerkIsRegisteredOnceWithItsTags()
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
        // Initialize is called again here, and each id must still appear exactly once, so a
        // repeated initialization must not add duplicates.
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
        // Both sides are sorted, so the check ignores dictionary order and requires exactly these
        // four keys.
        Assert.Equal(BindingIds.OrderBy(i => i), TrinketRegistry.Bindings.Keys.OrderBy(i => i));
        // Same compares references: the factory must yield the database's own asset instance, and
        // only one.
        Assert.Same(Asset("melvotec_fragility_binding"), TrinketRegistry.Bindings["melvotec_fragility_binding"].PerkFactory().Single());
    }

    /// <summary>
    /// A second copy of the mod, the loader, the game and these tests in their own load context:
    /// the trinket framework is not loaded there and the dedicated perk page is on.
    /// </summary>
    [Fact]
    public void WithoutTheTrinketFrameworkBindingsAreSkippedAndTheDedicatedPageKeepsPerksOffTheGamesPages()
    {
        string dir = Path.GetDirectoryName(typeof(NefariousPlugin).Assembly.Location);
        var context = new AssemblyLoadContext("without-framework");
        // An assembly the context can't resolve otherwise is loaded from the test folder when a
        // dll of that name is there; otherwise resolution fails with null.
        context.Resolving += (c, name) => File.Exists(Path.Combine(dir, name.Name + ".dll")) ? c.LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll")) : null;
        // Loading these explicitly gives the context its own copies, so their static state (config
        // values, registries) is separate from the default context's.
        foreach (string name in new[] { "UnityEngine", "BepInEx", "MelvoTec", "Assembly-CSharp", "TrinketAndBindingFramework" })
            context.LoadFromAssemblyPath(Path.Combine(dir, name + ".dll"));
        // The test assembly is loaded again too, so the method found by name runs against the
        // context's copies of the types.
        MethodInfo run = context.LoadFromAssemblyPath(typeof(PluginTests).Assembly.Location).GetType(typeof(PluginTests).FullName)
            .GetMethod(nameof(DedicatedPageOnWithoutTheFramework), BindingFlags.NonPublic | BindingFlags.Static);
        // The invoked method replaces Console.Out, which both contexts share. The saved writer is
        // restored in finally, so later tests log as before.
        TextWriter log = Console.Out;
        try
        {
            run.Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            // Unwraps the reflection wrapper and rethrows the assertion failure with its original
            // stack trace, so the runner reports the real cause.
            ExceptionDispatchInfo.Throw(e.InnerException);
        }
        finally
        {
            Console.SetOut(log);
        }
    }

    /// <summary>
    /// Runs in the second copy, so every type here is that copy's. Its log goes to the console
    /// only, apart from the first copy's.
    /// </summary>
    private static void DedicatedPageOnWithoutTheFramework()
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        string cfg = Path.Combine(Paths.ConfigPath, "com.MelvoTec.cfg");
        string kept = File.ReadAllText(cfg);
        // The setting is changed in the file before the plugin reads it. If the exact text "Use
        // Dedicated Perk Page = false" is absent, Replace changes nothing and the page stays off.
        File.WriteAllText(cfg, kept.Replace("Use Dedicated Perk Page = false", "Use Dedicated Perk Page = true"));
        try
        {
            Chainloader.LoadPlugins(typeof(NefariousPlugin));
            CL_GameManager.StartGame();
        }
        finally
        {
            // The file is restored even if loading throws, so other tests read the original
            // settings.
            File.WriteAllText(cfg, kept);
        }

        Assert.Empty(TrinketRegistry.Bindings);
        // The binding perk is still in the game's perk list, even though no binding was
        // registered.
        Assert.Contains(PerkDatabase.Perks, p => p.id == "melvotec_fragility_binding");

        // The game's own cards never deal a standard or experimental perk of the mod; the extra card does.
        foreach (var (type, tag) in new[] { (App_PerkPage.PerkPageType.stable, "standard"), (App_PerkPage.PerkPageType.unstable, "unstable") })
        {
            App_PerkPage page = PageTests.Page(type);
            for (int i = 0; i < 10; i++)
            {
                page.GenerateCards(false);
                Engine.Step();
                List<Perk> cards = PageTests.Cards(page);
                Assert.Equal(4, cards.Count);
                // The first three cards never carry the mod's tags; only the fourth, extra card
                // does, and it must carry the tag for this page type.
                Assert.DoesNotContain(cards.SkipLast(1), p => p.tags.Contains("standard") || p.tags.Contains("unstable"));
                Assert.Contains(tag, cards.Last().tags);
            }
        }

        // The game finds the mod's perks by id: a disk revival keeps Dividends, which refunds lost items.
        Take("melvotec_dividends_perk", 2);
        // Eight lost floppies, as in StandardPerkTests. There one stack of Dividends pays 8 for
        // the two floppies that can't return; here two stacks must pay 10.
        for (int i = 0; i < 8; i++) Inv.AddItemToInventoryScreen(Vector3.zero, NewItem("item_floppy_lost"));
        CL_SaveManager.SaveState save = CL_SaveManager.SaveState.Create(CL_SaveManager.SaveType.disk);
        Take("melvotec_dejavu_experimental");
        Player.Kill("test");
        CL_GameManager.gMan.Revive(save);
        Engine.Run(0.1f);
        Assert.Equal(2, Player.GetPerk("melvotec_dividends_perk").stackAmount);
        Assert.Equal(10, CL_GameManager.GetRoaches(false));
    }

    /// <summary>
    /// All loggers write their reports under PluginPath/AssetDumps.
    /// </summary>
    private static string Dump(string file) => File.ReadAllText(Path.Combine(Paths.PluginPath, "AssetDumps", file));

    [Fact]
    public void AudioLoggerSortsLoadedClipsBySearchTerm()
    {
        AudioLogger.Dump("perk", "eye", null);
        string dump = Dump("AudioDumps.txt");
        // Carriage returns are removed, so the heading and first clip line match whatever line
        // endings were written.
        Assert.Contains("========== PERK ==========\nperk_loss | 1.20s | 44100Hz | 1 channels", dump.Replace("\r", ""));
        Assert.Contains("========== EYE ==========", dump);
        Assert.Contains("eye_useTeleport", dump);
        Assert.Contains("UNSORTED CLIPS: 5", dump);
    }

    [Fact]
    public void ParticleInspectorReportsEachSystemWithItsPath()
    {
        ParticleInspector.Dump();
        string dump = Dump("ParticleInspector.txt");
        Assert.Contains("PATH: Item_Artifact_Timepiece/Reverse_Effect/BlinkTargetEffect", dump);
        Assert.Contains("MATERIAL: BlinkTarget", dump);
        Assert.Contains("SHADER: Particles/Additive", dump);
    }

    [Fact]
    public void ParticleLoggerDumpsSystemsByRoot()
    {
        ParticleLogger.Dump();
        string dump = Dump("ParticleDump.txt");
        Assert.Contains("ROOT: Item_Artifact_Timepiece", dump);
        Assert.Contains("  - BlinkTargetEffect | Loop: True | Duration: 5.00s | Active: False", dump);
    }

    [Fact]
    public void PerkLoggerReportsNullsInsteadOfThrowing()
    {
        // The null is appended last, so its index equals the database count.
        PerkLogger.RunAllChecks(PerkDatabase.Perks.Append(null).ToList());
        string dump = Dump("PerkDiagnostics.txt");
        Assert.Contains($"ERROR: NULL PERK AT INDEX {PerkDatabase.Perks.Count}", dump);
        Assert.Contains("SUCCESS: melvotec_dividends_perk", dump);
        Assert.DoesNotContain("DESCRIPTION FAILURE", dump);
        Assert.Contains("ID: melvotec_rambo_perk | Title: Augmented Armory | Pool: Debuff", dump);

        PerkLogger.RunAllChecks(null);
        // Split(...).Length - 1 counts the occurrences of the message; after the null call the
        // file must hold exactly three.
        Assert.Equal(3, Dump("PerkDiagnostics.txt").Split("ERROR: Perk database is NULL!").Length - 1);
    }
}
