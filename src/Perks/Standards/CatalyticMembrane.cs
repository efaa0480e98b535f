/*
 * Defines a stackable mutation perk that, each time it is first added, picks one eligible owned
 * perk at random and adds a stack of that perk's database asset. Create builds the definition once
 * and caches it in instance, which the helpers and patches use to recognise the membrane.
 * GetValidTargets is the shared filter: the CanSpawn postfix blocks the perk from spawning when
 * the filter finds nothing, and the module uses the same filter to pick its target. A second
 * postfix raises the spawn chance fivefold when the player's standard perks add up to exactly one
 * stack. Activation is deferred one frame through CatMembraneCoroutineRunner.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MelvoTec.MonoBehaviours;
using UnityEngine;

// ReSharper disable InconsistentNaming

// Catalytic Membrane
// Adds an additional stack of a random perk you own.
// Taking multiple stacks repeats the effect.

namespace MelvoTec.Perks.Standards;

public static class CatalyticMembrane
{
    private static PerkDefinition instance;

    public static PerkDefinition Create()
    {
        // Repeat calls return the same cached definition, so the id and spawn-settings comparisons
        // below stay valid.
        if (instance != null) return instance;

        var perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Catalytic Membrane";
        perk.id = "melvotec_catalyticmembrane_perk";
        perk.description = "(+) Adds an additional stack of a random perk you own.\r\n(+) Taking extra stacks of this perk will repeat the effect.";
        perk.flavorText = "WARNING: Use of synthetic P-Biology is still under experimental testing.";
        perk.perkType = Perk.PerkType.Mutation;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.useBuff = true;
        perk.buffMultiplier = 1f;
        perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0f);

        perk.modules = new List<PerkModule>
        {
            new CatalyticMembranePerkModule()
        };

        perk.buff = new BuffContainer
        {
            id = "melvotec_catalyticmembrane_stamina_buff",
            loseOverTime = false,
            loseRate = 0.00f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new List<BuffContainer.Buff>
            {
                new()
                {
                    // The negative amount makes this buff a cost rather than a bonus.
                    id = "addStamina",
                    maxAmount = -0.1f,
                    amount = -0.1f
                }
            }
        };

        perk.cost = 12;
        PerkDefinition.FetchVanillaPerkAssets("Perk_SystemReorganization", perk);
        instance = new PerkDefinition(perk, Perk.PerkPool.Passives);

        return instance;
    }

    // Helper Functions

    private static List<(Perk owned, Perk target)> GetValidTargets(ENT_Player player)
    {
        var dbase = CL_AssetManager.GetFullCombinedAssetDatabase();
        var list = new List<(Perk owned, Perk target)>();
        // An empty list makes the CanSpawn postfix block the perk and makes activation log and
        // stop.
        if (dbase?.perkAssets == null) return list;
        foreach (var owned in player.perks)
        {
            // Skips null entries and the membrane itself, so it never copies itself; before Create
            // has run, instance is null and this check excludes nothing by id.
            if (owned == null || owned.id == instance?.Perk.id) continue;
            var isTrinket = owned.perkType == Perk.PerkType.Equipment;
            var isBinding = owned.perkType == Perk.PerkType.binding;
            // Trinkets (Equipment) and bindings qualify only when their plugin config switches are
            // on.
            if (isTrinket && !NefariousPlugin.CatalyticMembraneTrinkets.Value) continue;
            if (isBinding && !NefariousPlugin.CatalyticMembraneBindings.Value) continue;
            // Perks tagged injury or debuff are never chosen.
            if (owned.tags.Intersect(new[] { "injury", "debuff" }).Any()) continue;
            
            // The database asset, not the owned instance, is what AddPerk receives, and its
            // stackMax is the cap: an owned perk at 3 stacks with stackMax 3 is skipped.
            var target = dbase.perkAssets.FirstOrDefault(asset => asset != null && asset.id == owned.id);
            if (target == null) continue;
            if (owned.stackAmount >= target.stackMax) continue;
                
            list.Add((owned, target));
        }
        return list;
    }

    private static int CountStandardPerks(ENT_Player player)
    {
        // Sums stacks rather than counting perks: two perks at one stack each give 2. Unlike
        // GetValidTargets, injury and debuff perks are counted here.
        return player.perks
            .Where(perk => perk != null && perk.id != instance?.Perk.id 
                                        && perk.perkType != Perk.PerkType.Equipment 
                                        && perk.perkType != Perk.PerkType.binding)
            .Sum(perk => perk.stackAmount);
    }
        
    // Harmony Patches
        
    [HarmonyPatch(typeof(Perk), "CanSpawn")]
    public static class CatalyticMembraneGenPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Perk __instance, ref bool __result)
        {
            // CanSpawn runs for every perk, so all other ids return at once.
            if (instance == null || __instance == null) return;
            if (__instance.id != instance.Perk.id) return;
            var player = CL_GameManager.gMan?.localPlayer;
            if (player == null)
            {
                Debug.Log("[MelvoTec] Can't find player");
                return;
            }
            var pool = GetValidTargets(player);
            // Only ever turns the result to false; a perk the game already refused stays refused.
            if (pool.Count != 0) return;
            Debug.Log("[MelvoTec] [Catalytic Membrane] No valid duplication targets. Preventing spawn.");
            __result = false;
        }
    }
    
    [HarmonyPatch(typeof(SpawnTable.SpawnSettings), "GetEffectiveSpawnChance")]
    public static class CatalyticMembraneSpawnChancePatch
    {
        [HarmonyPostfix]
        private static void Postfix(SpawnTable.SpawnSettings __instance, ref float __result)
        {
            if (instance == null) return;
            if (__instance == null) return;
            // Matching by reference to the membrane's own spawn settings singles it out among
            // every spawn table.
            if (__instance != instance.Perk.spawnSettings) return;
            var player = CL_GameManager.gMan?.localPlayer;
            if (player == null) return;
            var perkCount = CountStandardPerks(player);
            // With one perk at one stack, perkCount is 1 and a chance of 0.1 becomes 0.5; at two
            // stacks it is left alone.
            if (perkCount != 1) return;
            Debug.Log("[MelvoTec] [Catalytic Membrane] Spawn rate boosted");
            __result *= 5f;
        }
    }
        
    // Custom Perk Module (yuck)

    public class CatalyticMembranePerkModule : PerkModule
    {
        /// <summary>
        /// Set in Initialize and read later by DelayedActivation.
        /// </summary>
        private Perk membranePerk = null;

        private ENT_Player GetPlayer(Perk p)
        {
            // Reads Perk's non-public player field by reflection; gives null if the field is
            // missing or holds no ENT_Player.
            var field = typeof(Perk).GetField("player", BindingFlags.NonPublic | BindingFlags.Instance);
            return field?.GetValue(p) as ENT_Player;
        }

        public override void Initialize(Perk p, bool firstTime)
        {
            base.Initialize(p, firstTime);
            membranePerk = p;
            Debug.Log("[MelvoTec] [Catalytic Membrane] Initialize called: " + firstTime);
        }

        public override void AddModule(int amount = 1, bool firstTime = true)
        {
            base.AddModule(amount, firstTime);
            // Only first-time additions with a positive amount start an activation; if no runner
            // instance exists, nothing is duplicated, though the log line still runs.
            if (!firstTime || amount <= 0) return;
            if (CatMembraneCoroutineRunner.Instance != null)
                CatMembraneCoroutineRunner.Instance.Run(DelayedActivation());
            Debug.Log("[MelvoTec] [Catalytic Membrane] AddModule called: " + amount + ", " + firstTime);
        }
        
        private IEnumerator DelayedActivation()
        {
            // Yields one frame so the activation runs after AddModule has returned.
            yield return null;
            ActivateMembrane(membranePerk);
        }

        private void ActivateMembrane(Perk p)
        {
            var player = GetPlayer(p);
            if (player == null) return;
            var database = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (database?.perkAssets == null)
            {
                Debug.LogWarning("[MelvoTec] [Catalytic Membrane] Perk database unavailable!");
                return;
            }
            var validPerks = GetValidTargets(player);
            
            if (validPerks.Count == 0)
            {
                Debug.LogWarning("[MelvoTec] [Catalytic Membrane] No eligible perks found!");
                return;
            }

            // The int overload of Random.Range excludes its upper bound, so with 3 targets the
            // index is 0, 1 or 2, each equally likely.
            var chosen = validPerks[Random.Range(0, validPerks.Count)];
            // GetValidTargets has already kept only targets below their stack cap.
            player.AddPerk(chosen.target, 1, true);
            Debug.Log("[MelvoTec] [Catalytic Membrane] Reworked " + chosen.owned.id + ": " + chosen.owned.stackAmount + " stacks");
        }
    }

        
}
