/*
 * Builds one shared binding perk that lowers stamina through a buff, plus Harmony patches that act
 * on players who hold it. Create fills the static perk on its first call and returns it
 * afterwards, borrowing a vanilla perk's icon when the combined asset database provides it. Both
 * patches find the perk by the id string set in Create: jumping deals damage, and grip gain is
 * scaled before the original method runs.
 */
using UnityEngine;
using TrinketAndBindingFramework;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace MelvoTec.Perks{
    public static class Fragility
    {
        public static Perk perk;
        
        public static Perk Create()
        {
            // Returning early prevents a second ScriptableObject from being created on repeat
            // calls.
            if (perk != null) return perk;

            perk = ScriptableObject.CreateInstance<Perk>();
            
            perk.title = "Osteoporosis";
            // The patches below match players by this exact string, so changing it here requires
            // changing them too.
            perk.id = "melvotec_fragility_binding";
            perk.description = "Maximum stamina reduced. All sources of stamina gain, including regeneration, are heavily reduced. Jumping hurts.";
            perk.flavorText = "Sticks and stones WILL break my bones. Ow.";
            perk.perkType = Perk.PerkType.Binding;
            
            perk.cost = 1;
            perk.canStack = true;
            perk.stackMax = 10;
            
            perk.useBuff = true;
            perk.buffMultiplier = 1f;
            // Values fall steadily across time 0 to 1, with a long interpolated stretch between
            // the keys at 0.4 and 1.0.
            perk.multiplierCurve = new AnimationCurve(new Keyframe[] {
                new Keyframe(0.0f, 0.2235f), //1
                new Keyframe(0.1f, 0.149f), //0.67
                new Keyframe(0.2f, 0.0894f), //0.4
                new Keyframe(0.3f, 0.0447f), //0.2
                new Keyframe(0.4f, 0.0298f), //0.13
                new Keyframe(1.0f, 0.0149f) //0.067
            });
            
            perk.modules = new List<PerkModule>();

            // If the database or its perk list is null, the icon step is skipped and the icon
            // keeps whatever value it had.
            var database = CL_AssetManager.GetFullCombinedAssetDatabase();
            
            Debug.Log($"[MelvoTec] Combined database: {database != null}");
            Debug.Log($"[MelvoTec] Vanilla perk count: {database?.perkAssets?.Count ?? -1}");
            
            foreach (var p in database?.perkAssets ?? Enumerable.Empty<Perk>()) 
            {
                if (p != null) 
                {
                    Debug.Log($"[MelvoTec] Vanilla perk: {p.title} | {p.id}");
                }
            }
            
            if (database != null && database.perkAssets != null) 
            {
                foreach (var p in database.perkAssets) 
                {
                    if (p != null) 
                    {
                        Debug.Log($"[MelvoTec] Vanilla perk: {p.title} | {p.id}");
                    }
                }

                // The icon is taken from the vanilla perk with this id; a missing match only logs
                // a warning.
                var skeletonPerk = database.perkAssets.FirstOrDefault(p => 
                    p != null && p.id == "Perk_U_T3_Bulletproof");
                
                if (skeletonPerk != null) 
                {
                    perk.icon = skeletonPerk.icon;
                    Debug.Log($"[MelvoTec] Borrowed skeleton icon!");
                }
                else
                {
                    Debug.LogWarning($"[MelvoTec] Skeleton perk not found!");
                }
            }
            
            // With loseOverTime off and a zero lose rate, the buff is set not to decay; its two
            // entries carry negative amounts for stamina and stamina regen.
            perk.buff = new BuffContainer
            {
                id = "melvotec_fragility_binding_buff",
                loseOverTime = false,
                loseRate = 0f,
                buffTime = 1f,
                multiplier = 1.0f,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff> {
                    new BuffContainer.Buff {
                        id = "addStamina",
                        maxAmount = -0.25f,
                        amount = -0.25f
                    },
                    new BuffContainer.Buff {
                        id = "addStaminaRegen",
                        maxAmount = -0.75f,
                        amount = -0.75f
                    },
                }
            };
            
            return perk;
        }

        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        public static class FragilityJumpPatch 
        {
            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance) 
            {
                if (__instance.HasPerk("melvotec_fragility_binding")) 
                {
                    // Damage scales with stacking: an evaluation multiplier of 2 gives 0.5 × 2 = 1
                    // damage per jump.
                    __instance.Damage(new Damageable.DamageInfo 
                    {
                        amount = (0.5f) * (__instance.GetPerk("melvotec_fragility_binding").GetStackEvaluationMultiplier()),
                        type = "fragility_binding",
                        tags = new List<string> { "dontkill" }
                    });
                }
            }
        }
        
        [HarmonyPatch(typeof(ENT_Player), "AddGripStrength")]
        public static class FragilityGripPatch 
        {
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, ref float amount) 
            {
                if (__instance == null) return;
                if (__instance.HasPerk("melvotec_fragility_binding")) 
                {
                    // Because amount is passed by ref, scaling it here changes what the original
                    // method receives; a multiplier of 1 halves the gain, and 0.5 leaves it
                    // unchanged (0.5 × 1/0.5 = 1).
                    amount *= 0.5f * ((1f) / (__instance.GetPerk("melvotec_fragility_binding").GetStackEvaluationMultiplier()));
                }
            }
        }
    }
}
