using System.Collections.Generic;
using HarmonyLib;
using MelvoTec.Perks;
using MelvoTec.Perks.Bindings;
using MelvoTec.Perks.Combinations;
using MelvoTec.Perks.Debuffs;
using MelvoTec.Perks.Experimentals;
using MelvoTec.Perks.Standards;
using MelvoTec.Functions;
using MelvoTec.MonoBehaviours;
using UnityEngine;

namespace MelvoTec.Loaders;

/// <summary>
/// Builds one asset database holding every perk this mod adds and registers it with the game.
/// </summary>
public static class PrimaryLoader
{
    private static bool registered;

    public static void Initialize()
    {
        Debug.Log("[MelvoTec] Initializing...");
        // Kept across scenes; Catalytic Membrane runs its delayed activation on it.
        GameObject runner = new GameObject("CatMembraneCoroutineRunner");
        Object.DontDestroyOnLoad(runner);
        runner.AddComponent<CatMembraneCoroutineRunner>();
    }

    /// <summary>
    /// Registers the Perks. The Perk List showing in current demo version of the game is only shown when you register it using AssetRegistration, which seems to come after the rest of the game has loaded Perk_asset_databases already.
    /// </summary>
    [HarmonyPatch(typeof(CL_AssetManager), nameof(CL_AssetManager.Initialize))]
    public static class AssetRegistration
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Initialize may run more than once; without this guard the perks would be added
            // twice.
            if (registered) return;

            var perkDb = ScriptableObject.CreateInstance<WKAssetDatabase>();
            perkDb.id = "melvoTecPerks";

            List<BindingDefinition> bindings = BindingLoader.Bindings;
            List<ExperimentalDefinition> experimentals = new()
            {
                BleedingEdge.Create(),
                DejaVu.Create(),
                PolarityShift.Create(),
                TheBrink.Create(),
            };
            List<PerkDefinition> perks = new()
            {
                Dividends.Create(),
                CatalyticMembrane.Create(),
                CachexicInstinct.Create(),
                MaladaptiveChitin.Create(),
                PeripheralDosing.Create(),
                Streamlining.Create()
            };
            // With the dedicated perk page, standard and experimental perks are offered only on
            // that page: they stay in the game's database, so saves and lookups by id find them,
            // but out of the game's own perk pools.
            bool inGamePool = !NefariousPlugin.DedicatedPerkPage.Value;

            foreach (BindingDefinition bindable in bindings)
            {
                Perk perk = bindable.Perk;
                // Keeps the tags set by Create and adds the mod tag.
                Register(perkDb, perk, true);

                Debug.Log($"[MelvoTec] Registered Binding {perk.title}");
            }

            foreach (ExperimentalDefinition experimental in experimentals)
            {
                Perk perk = experimental.Perk;
                Register(perkDb, perk, inGamePool, "unstable");

                Debug.Log($"[MelvoTec] Registered Experimental Perk {perk.title}");
            }

            foreach (PerkDefinition p in perks)
            {
                Perk perk = p.Perk;
                Register(perkDb, perk, inGamePool, "standard");

                Debug.Log($"[MelvoTec] Registered Perk {perk.title}");
            }

            Perk debuff = PeripheralWhiplash.Create().Perk;
            Register(perkDb, debuff, true, "debuff");
            Debug.Log($"[MelvoTec] Registered Debuff {debuff.title}");

            foreach (ComboDefinition combination in ComboPerkLoader.comboPerks)
            {
                Perk perk = combination.Perk;
                Register(perkDb, perk, true, "combination");

                Debug.Log($"[MelvoTec] Registered Combination {perk.title}");
            }

            // The database must be added before the bindings register, so the perk ids already
            // resolve.
            CL_AssetManager.AddNewDatabase(perkDb.id, perkDb);
            // The trinket framework is a soft dependency: without it the bindings are not
            // registered and the mod still loads.
            if (NefariousPlugin.HasTrinketFramework)
                BindingLoader.RegisterBindings();
            else
                Debug.Log("[MelvoTec] Trinket framework not loaded, bindings not registered");
            EventRegistry.RunAll();

            // Set only after a full run, so an exception midway lets a later Initialize call
            // retry.
            registered = true;

            Debug.Log("[MelvoTec] Registration finished");
        }

        /// <summary>
        /// Adds the mod tag and the given tags to the perk, puts it in PerkDatabase and in the
        /// mod's asset database and, when it is kept out of the game's pools, sets its pool to Null.
        /// </summary>
        private static void Register(WKAssetDatabase perkDb, Perk perk, bool inGamePool, params string[] tags)
        {
            perk.tags.Add(NefariousPlugin.ModTag);
            perk.tags.AddRange(tags);
            PerkDatabase.Add(perk);
            perkDb.perkAssets.Add(perk);
            if (!inGamePool)
                perk.spawnPool = Perk.PerkPool.Null;
        }
    }
}
