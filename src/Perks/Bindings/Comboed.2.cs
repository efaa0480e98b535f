/*
 * Defines a stackable binding that slows the player after a heavy hit. Create builds the Perk once
 * and caches its definition. A Harmony prefix on ENT_Player.Damage decides, before the hit is
 * applied, whether to slow. The matching postfix runs after Damage returns and adds a
 * speed-reducing buff. The decision passes from prefix to postfix through Harmony's __state, so
 * each Damage call is judged on its own.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Bindings;

public static class Comboed
{
    private static BindingDefinition instance;

    public static BindingDefinition Create()
    {
        // Returns the cached definition, so repeated calls share one Perk object.
        if(instance != null) return instance;
        
        Perk perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Comboed";
        perk.id = $"{NefariousPlugin.ModTag}_tagteam_binding";
        perk.description = $"Taking heavy damage drastically slows you.";
        perk.flavorText = "Why'd you waste evasive on THAT?";
        perk.perkType = Perk.PerkType.Binding;
        perk.cost = 1;
        perk.canStack = true;
        perk.stackMax = 10;
        perk.useBuff = true;
        perk.buffMultiplier = 1;
        perk.multiplierCurve = new AnimationCurve(
            new Keyframe(0.00f, 0.2235f),
            new Keyframe(0.10f, 0.1490f),
            new Keyframe(0.20f, 0.0894f),
            new Keyframe(0.30f, 0.0447f),
            new Keyframe(0.40f, 0.0298f),
            new Keyframe(1.00f, 0.0149f)
        );

        WKAssetDatabase fullCombinedAssetDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
        // The icon is copied from an existing perk when both the asset database and that perk are
        // found; otherwise the perk is left with no icon.
        if (fullCombinedAssetDatabase != null && fullCombinedAssetDatabase.perkAssets != null)
        {
            Perk sourcePerk = fullCombinedAssetDatabase.perkAssets.FirstOrDefault(p => p != null && p.id == "Perk_U_T2_PulseBladder");
            if (sourcePerk != null)
            {
                perk.icon = sourcePerk.icon;
            }
        }
        
        // The binding grants a 0.5 score multiplier bonus and no flat score bonus.
        instance = new BindingDefinition(perk, 0.5f, 0);
        return instance;
    }
    
    /// <summary>
    /// The slowdown is applied only to a player who holds the binding.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Damage))]
    public static class ComboDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(ENT_Player __instance, out bool __state, Damageable.DamageInfo info)
        {
            // Decided before Damage runs, using the incoming amount and whether the binding is
            // held; 0.25 or less never slows.
            __state = info != null && info.amount > .25 && __instance.HasPerk($"{NefariousPlugin.ModTag}_tagteam_binding");
        }

        [HarmonyPostfix]
        public static void Postfix(ENT_Player __instance, bool __state)
        {
            // Adds nothing when the prefix saw a null info, a hit of 0.25 or less, or no binding.
            if (!__state) return;

            __instance.AddNewBuff(new BuffContainer
            {
                id = $"{NefariousPlugin.ModTag}_tagteam_binding_buff",
                loseOverTime = true,
                loseRate = 0.25f,
                buffTime = 1f,
                multiplier = 1,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff>{
                    new BuffContainer.Buff
                    {
                        // The single buff changes speed by -0.9 and is set to wear off over time;
                        // every heavy hit calls AddNewBuff again with a fresh container.
                        id = "addSpeed",
                        maxAmount = -0.9f,
                        amount = -0.9f
                    }
                }
            });
        }
    }
}
