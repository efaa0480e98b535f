using System.Collections.Generic;
using HarmonyLib;
using MelvoTec.Perks;
using MelvoTec.Perks.Bindings;
using MelvoTec.Perks.Experimentals;
using UnityEngine;

namespace MelvoTec;

/// <summary>
/// Builds one asset database holding every perk this mod adds and registers it with the game.
/// </summary>
public static class Loader
{
    private static bool registered;

    public static void Initialize()
    {
        Debug.Log("[MelvoTec] Initializing...");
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
                FalseMemory.Create(),
            };
            List<PerkDefinition> perks = new()
            {
                Dividends.Create()
            };

            foreach (BindingDefinition bindable in bindings)
            {
                Perk perk = bindable.Perk;
                // Replaces any existing tags with only the mod tag.
                perk.tags = new List<string> { NefariousPlugin.ModTag };
                perkDb.perkAssets.Add(perk);

                Debug.Log($"[MelvoTec] Registered Binding {perk.title}");
            }

            foreach (ExperimentalDefinition experimental in experimentals)
            {
                Perk perk = experimental.Perk;
                perk.tags = new List<string> { NefariousPlugin.ModTag };
                perkDb.perkAssets.Add(perk);

                Debug.Log($"[MelvoTec] Registered Experimental Perk {perk.title}");
            }

            foreach (PerkDefinition p in perks)
            {
                Perk perk = p.Perk;
                perk.tags = new List<string> { NefariousPlugin.ModTag };
                perkDb.perkAssets.Add(perk);

                Debug.Log($"[MelvoTec] Registered Perk {perk.title}");
            }

            // The database must be added before the bindings register, so the perk ids already
            // resolve.
            CL_AssetManager.AddNewDatabase(perkDb.id, perkDb);
            BindingLoader.RegisterBindings();

            // Set only after a full run, so an exception midway lets a later Initialize call
            // retry.
            registered = true;

            Debug.Log("[MelvoTec] Registration finished");
        }
    }
}
