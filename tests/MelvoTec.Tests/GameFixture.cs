using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using MelvoTec;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

/// <summary>
/// Loads the plugin through the loader stand-in and boots the game stand-in once for all tests,
/// with a settings file that a user has edited, and keeps the console output.
/// </summary>
public class GameFixture
{
    /// <summary>
    /// Holds all console output for the whole run, and is locked on every write and read.
    /// </summary>
    public static readonly StringBuilder Log = new();

    public GameFixture()
    {
        Console.SetOut(new Tee(Console.Out, Log));
        // Deleting the loader root first means no settings from an earlier run are loaded.
        if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Turns on the Abyss terminal page and sets The Brink's cooldown to 30 seconds; the
        // cooldown waits in ExperimentalPerkTests rely on that value.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.MelvoTec.cfg"),
            "[General]\nUse Abyss Terminal Perk Page = true\n[Cooldowns]\nThe Brink: Cooldown = 30\n");
        // The framework plugin is passed before the mod plugin that uses it.
        Chainloader.LoadPlugins(typeof(TrinketAndBindingFrameworkPlugin), typeof(NefariousPlugin));
        CL_GameManager.StartGame();
        Engine.Step();
    }

    /// <summary>
    /// Copies console output into the log; TextWriter's other Write overloads fall back to
    /// Write(char), so only these two need overriding.
    /// </summary>
    private class Tee(TextWriter console, StringBuilder log) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value)
        {
            console.Write(value);
            // The lock matches the lock taken by tests that read the log.
            lock (log) log.Append(value);
        }
        public override void WriteLine(string value)
        {
            console.WriteLine(value);
            lock (log) log.AppendLine(value);
        }
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>
/// Each test starts from a fresh player on the ground: no perks, buffs, items or roaches.
/// </summary>
[Collection("Game")]
public abstract class GameTest
{
    /// <summary>
    /// xUnit makes a new test class instance per test, so this constructor runs before every test.
    /// </summary>
    protected static ENT_Player Player => ENT_Player.GetPlayer();
    protected static Inventory Inv => Inventory.instance;

    protected GameTest()
    {
        // Releasing the buttons stops a test that fails mid-hold from leaving a button pressed for
        // the next test.
        foreach (string button in new[] { "Jump", "Sprint", "Drop_Left", "Drop_Right" }) InputManager.SetButton(button, false);
        // Removes from a copy of the perk list, so removal does not alter the list being looped
        // over.
        foreach (Perk perk in Player.perks.ToList()) Player.RemovePerk(perk, true);
        Player.curBuffs.currentBuffs.Clear();
        Inv.bagItems.Clear();
        // Both hands are emptied without the drop options that the three false flags would enable.
        for (int i = 0; i < 2; i++) Inv.DropItemFromHand(Vector3.zero, i, false, false, false);
        Player.dead = false;
        Player.health = Player.maxHealth;
        Player.extraJumps = 0;
        // Resets the fall limit, which movement tests raise to 10000.
        Player.maxFallDistance = 8f;
        Player.transform.position = Vector3.zero;
        // The velocity field is private, so it is zeroed by reflection.
        SetPrivate(Player, "vel", Vector3.zero);
        foreach (ENT_Player.Hand hand in Player.hands) hand.gripStrength = Player.baseGripStrength;
        // Adding minus the current count brings roaches to zero.
        CL_GameManager.AddRoaches(-CL_GameManager.GetRoaches(false), false);
        AudioManager.played.Clear();
        // A fixed seed makes random drops, copies and grants repeat between runs.
        UnityEngine.Random.InitState(7);
        Engine.Step();
    }

    /// <summary>
    /// Reads a private instance field by name; a missing name makes GetField return null, and the
    /// call then throws.
    /// </summary>
    protected static T GetPrivate<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    protected static void SetPrivate(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Searches the base database and then the combined asset database, and throws if no perk has
    /// the id.
    /// </summary>
    protected static Perk Asset(string id) =>
        PerkDatabase.Perks.Concat(CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets).First(p => p.id == id);

    /// <summary>
    /// Adds one stack per call and returns the player's own perk instance rather than the asset, so
    /// tests can reach its modules.
    /// </summary>
    protected static Perk Take(string id, int stacks = 1)
    {
        for (int i = 0; i < stacks; i++) Player.AddPerk(Asset(id), 1, true);
        return Player.GetPerk(id);
    }

    /// <summary>
    /// Gives a fresh clone of the prefab's item data.
    /// </summary>
    protected static Item NewItem(string id) => CL_AssetManager.GetItemObjectPrefab(id).itemData.GetClone();

    /// <summary>
    /// Returns the hand item created in the given hand, 0 by default.
    /// </summary>
    protected static HandItem Hold(string id, int hand = 0)
    {
        Inv.AddItemToHand(NewItem(id), Player.hands[hand]);
        return Player.hands[hand].GetHandItem();
    }

    /// <summary>Presses a button for one frame and releases it.</summary>
    protected static void Tap(string button)
    {
        InputManager.SetButton(button, true);
        Engine.Step();
        InputManager.SetButton(button, false);
    }
}
