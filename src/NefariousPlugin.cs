/*
 * Plugin entry point: on load it binds every configuration entry the perks read, applies all
 * Harmony patches in the assembly plus the double-jump override patches, runs the primary loader,
 * and creates a persistent object that hosts the combination manager. After that it listens for
 * scene loads and marks the session as cheated whenever the main game scene loads, while a nested
 * patch turns off leaderboard scoring each time a gamemode initializes. The static config entries
 * are shared state that perk code reads, so Awake must run before any of it. Some perk classes,
 * such as Dividends, copy a value into a static field once, the first time they are used.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using MelvoTec.MonoBehaviours;
using System;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using TrinketAndBindingFramework;
using MelvoTec.Loaders;
using MelvoTec.Patches;
using System.Linq;

namespace MelvoTec
{
    [BepInPlugin(Id, Name, "1.3.0")]
    [BepInDependency("com.cicismods.trinketandbindingframework", BepInDependency.DependencyFlags.SoftDependency)]

    public partial class NefariousPlugin : BaseUnityPlugin
    {
        // Config Settings
        public static bool HasTrinketFramework => Chainloader.PluginInfos.ContainsKey("com.cicismods.trinketandbindingframework");
        /// <summary>
        /// Static so perk classes and patches can read settings without a plugin reference; each
        /// stays null until Awake binds it, so reading .Value earlier throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> AbyssPerkPage;
        public static ConfigEntry<bool> DedicatedPerkPage;
        public static ConfigEntry<float> BasePerkChance;
        public static ConfigEntry<bool> AugmentedArmoryAmmoAddition;
        public static ConfigEntry<bool> CatalyticMembraneTrinkets;
        public static ConfigEntry<bool> CatalyticMembraneBindings;
        /// <summary>
        /// Chance settings are fractions where 1 means 100%, so the 0.40 default is a 40% chance,
        /// or a 40% capacity increase when Ammo Addition is on.
        /// </summary>
        public static ConfigEntry<float> AugmentedArmoryBaseChance;
        public static ConfigEntry<float> ButterfingersDropChance;
        public static ConfigEntry<float> DejaVuBaseChance;
        public static ConfigEntry<float> DividendsBaseChance;
        public static ConfigEntry<int> TheBrinkCooldown;

        private void Awake()
        {
            // Config.Bind returns the value saved in the plugin's config file under this section
            // and key, or creates the entry with the default; renaming a key string leaves the old
            // saved value unused.
            DedicatedPerkPage = Config.Bind(
            "General",
            "Use Dedicated Perk Page",
            false,
            "Generate an additional Perk Page in Upgrade Consoles dedicated to these perks. Modded perks from this mod will ONLY appear in the additional Perk Page if enabled.");

            AbyssPerkPage = Config.Bind(
            "General",
            "Use Abyss Terminal Perk Page",
            false,
            "Adds a choice of standard perk to the Upgrade Console in Interlude: Evacuation. Respects Dedicated Perk Page.");

            // PerkDefinition copies this value into the spawnChance of every perk it builds
            // without its own spawn settings, so a change made after perks are constructed does
            // not reach them.
            BasePerkChance = Config.Bind(
            "General",
            "Base Perk Weight",
            3.0f,
            "Base weight for modded perks in the Upgrade Console. Vanilla perks use weight 1. " +
            "Has no effect if Use Dedicated Perk Page is enabled.");

            AugmentedArmoryAmmoAddition = Config.Bind(
            "Toggles",
            "Augmented Armory: Ammo Addition or Ammo Conservation?",
            true,
            "Set to TRUE to make Augmented Armory give weapons additional ammunition. " +
            "Set to FALSE to make Augmented Armory give a chance to conserve ammunition.");

            CatalyticMembraneTrinkets = Config.Bind(
            "Toggles",
            "Catalytic Membrane: Can Duplicate Trinkets",
            false,
            "Allow the Catalytic Membrane perk to target Trinkets. UNTESTED.");

            CatalyticMembraneBindings = Config.Bind(
            "Toggles",
            "Catalytic Membrane: Can Duplicate Bindings",
            false,
            "Allow the Catalytic Membrane perk to target Bindings.");

            AugmentedArmoryBaseChance = Config.Bind(
            "Chances",
            "Augmented Armory: Base Chance",
            0.40f,
            "Base percentage chance for the Augmented Armory perk to conserve ammunition. \r\n" +
            "If Ammo Addition is TRUE, the base increase to ammunition capacity.\r\n1 is a 100% chance/increase.");

            ButterfingersDropChance = Config.Bind(
            "Chances",
            "Butterfingers: Base Chance",
            0.40f,
            "Base chance for Butterfingers to force you to drop a held item.");

            DejaVuBaseChance = Config.Bind(
            "Chances",
            "Deja Vu: Base Chance",
            0.33f,
            "Base chance for the Deja Vu perk to duplicate consumables. 1 is a 100% chance."
            );

            DividendsBaseChance = Config.Bind(
            "Chances",
            "Dividends: Base Chance",
            0.40f,
            "Base percentage of roach value for the Dividends perk to refund. 1 is a 100% chance."
            );

            TheBrinkCooldown = Config.Bind(
            "Cooldowns",
            "The Brink: Cooldown",
            90,
            "Cooldown for each hand on The Brink.");

            // The Harmony instance is keyed by the plugin Id, and PatchAll applies every
            // [HarmonyPatch] class in this assembly, including the nested patch classes inside the
            // perk classes.
            var harmony = new Harmony(Id);
            harmony.PatchAll();
            DoubleJumpOverridePatch.PatchAll(harmony);
            // Diagnostic only: looks up OS_Filesystem.Initialize by reflection and logs whether it
            // exists and what patch info Harmony holds for it.
            var initInfo = AccessTools.Method(typeof(OS_Filesystem), "Initialize");
            Debug.Log($"[MelvoTec] Initialize method found: {initInfo != null}");
            Debug.Log($"[MelvoTec] Initialize patched: {Harmony.GetPatchInfo(initInfo)}");
            Logger.LogInfo("[MelvoTec] engaging dallavo deeds");
            PrimaryLoader.Initialize();
            // DontDestroyOnLoad keeps this object and its CombinationManager alive across scene
            // changes, so one instance lasts for the whole session.
            GameObject combinationManager = new GameObject("RamboCombinationManager");
            DontDestroyOnLoad(combinationManager);
            combinationManager.AddComponent<CombinationManager>();
            SceneManager.sceneLoaded += OnSceneLoad;
        }

        private void OnSceneLoad(Scene scene, LoadSceneMode mode)
        {
            // Only the main game scene is affected; every other scene returns here unchanged.
            if (scene.name != "Game-Main")
            {
                return;
            }

            // Set again on every load of the main game scene, so runs played with these perks are
            // flagged as cheated alongside NoCheatsPatch.
            CommandConsole.hasCheated = true;
        }
        private void Update() { }

        [HarmonyPatch(typeof(M_Gamemode), "Initialize")]
        public static class NoCheatsPatch
        {
            /// <summary>
            /// Runs after every M_Gamemode.Initialize, so whatever the gamemode set, leaderboard
            /// scoring and cheated-score submission both end up off.
            /// </summary>
            static void Postfix(M_Gamemode __instance)
            {
                __instance.allowLeaderboardScoring = false;
                __instance.allowCheatedScores = false;
                Debug.Log("[MelvoTec] Leaderboards disabled");
            }
        }
    }
}
