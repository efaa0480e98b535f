/*
 * Builds a combination perk, cached after the first call, that gives the player a pistol and two
 * magazines. It also uses Harmony patches on HandItem_Shoot to make eligible guns fully automatic,
 * speed up their animation, reload an empty magazine from the inventory, and either enlarge
 * magazines or randomly refund spent rounds. Each weapon patch first checks that the weapon is
 * exactly HandItem_Shoot and that the player holds the perk; the animation patch checks the perk's
 * buff instead. One setting picks between the two ammo modes: when it is on, the capacity and
 * initial-fill patches act and the refund patch stands aside, and when it is off the reverse
 * holds. RamboWeightModule runs as a perk module and, while the player also holds the heavy-item
 * perk, keeps a buff of negative amounts scaled by that perk's stacks.
 */
using System;
using MelvoTec.Perks;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MelvoTec.Perks.Combinations
{
    public static class AugmentedArmory
    {
        /// <summary>
        /// Cached result of Create; once set, later calls return it without rebuilding the perk or
        /// repeating the asset lookups.
        /// </summary>
        private static ComboDefinition instance;
        /// <summary>
        /// Read from the plugin setting once, when the class is first used, so later changes to the
        /// setting do not reach this field. It serves as the extra magazine fraction in
        /// ammo-addition mode and as the refund chance otherwise.
        /// </summary>
        private static readonly float baseChance = NefariousPlugin.AugmentedArmoryBaseChance.Value;
        /// <summary>
        /// Also captured once, and only used to pick the description text in Create; the patches
        /// below read the setting's Value on every call.
        /// </summary>
        private static readonly bool UseAmmoAddition = NefariousPlugin.AugmentedArmoryAmmoAddition.Value;
        /// <summary>
        /// Fraction added to animation speed, also used as the buff multiplier and in the
        /// reload-speed text: 0.2 gives an animator speed of 1.2.
        /// </summary>
        private static readonly float animSpeedBonus = 0.2f;
        public static ComboDefinition Create()
        {
            if (instance != null)
                return instance;

            Perk newPerk = ScriptableObject.CreateInstance<Perk>();

            newPerk.title = "Augmented Armory";
            newPerk.id = $"{NefariousPlugin.ModTag}_rambo_perk";
            // The two descriptions differ only in the ammo line; the rambo_chance and
            // rambo_animspeed placeholders name the keys RamboDescriptionModule answers.
            if (UseAmmoAddition)
            {
                newPerk.description = $"(+) Gives you two magazines and a pistol.\r\n(+) Firearms are now fully automatic.  \r\n(+) {{rambo_animspeed%}}% faster reload speed.\r\n(+) Weapons have {{rambo_chance%}}% more rounds per magazine.\r\n(+) Reduces penalties from using heavy weaponry.";
            } else
            {
                newPerk.description = $"(+) Gives you two magazines and a pistol.\r\n(+) Firearms are now fully automatic.  \r\n(+) {{rambo_animspeed%}}% faster reload speed.\r\n(+) {{rambo_chance%}}% chance to conserve ammunition.\r\n(+) Reduces penalties from using heavy weaponry.";
            }

            newPerk.flavorText = "Stick some iron in your mouth 'n' pull the trigger!";

            newPerk.perkType = Perk.PerkType.Positive;
            newPerk.canStack = false;
            newPerk.stackMax = 1;
            newPerk.useBuff = true;
            // RamboSpeedPatch looks up this buff id on the player to decide whether to speed up
            // the weapon animation.
            newPerk.buff = new BuffContainer
            {
                id = $"{NefariousPlugin.ModTag}_rambo_animspeed_buff",
                loseOverTime = false,
                loseRate = 0f,
                buffTime = 1f,
                multiplier = animSpeedBonus,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff
                    {
                        id = "addThrow",
                        maxAmount = 1f,
                        amount = 1f
                    }
                }
            };
            newPerk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0f);
            newPerk.buffMultiplier = 1f;
            var itemGiver = new PerkModule_ItemAdder
            {
                itemsToAdd = new List<Item_Object>()
            };
            Debug.Log("[MelvoTec] [AugmentedArmory] Searching for item_handgun");
            // If the prefab cannot be found, the perk is built without it, and because Create
            // caches its result, a later call does not retry the lookup.
            Item_Object handgun = CL_AssetManager.GetItemObjectPrefab("item_handgun", "");
            Debug.Log("[MelvoTec] [AugmentedArmory] Result: " + (handgun == null ? "NULL" : handgun.name));
            if (handgun != null)
            {
                Debug.Log("[MelvoTec] [AugmentedArmory] Found Pistol!");
                itemGiver.itemsToAdd.Add(handgun);
            } else
            {
                Debug.LogError("[MelvoTec] [AugmentedArmory] Pistol not found! Asset manager may not be initialized.");
            }
            Debug.Log("[MelvoTec] [AugmentedArmory] Searching for item_10mm_ammo");
            Item_Object ammo = CL_AssetManager.GetItemObjectPrefab("item_10mm_ammo", "");
            Debug.Log("[MelvoTec] [AugmentedArmory] Result: " + (ammo == null ? "NULL" : ammo.name));
            if (ammo != null)
            {
                Debug.Log("[MelvoTec] [AugmentedArmory] Found Mags!");
                itemGiver.itemsToAdd.Add(ammo);
                // The same prefab is added twice so the item adder hands out two magazines.
                itemGiver.itemsToAdd.Add(ammo);
            } else
            {
                Debug.LogError("[MelvoTec] [AugmentedArmory] Mags not found! Asset manager may not be initialized.");
            }

            // Item adder, placeholder values for the description, and the heavy-perk counter buff,
            // as three modules on the perk.
            newPerk.modules = new List<PerkModule>
            {
                itemGiver,
                new RamboDescriptionModule(),
                new RamboWeightModule()
            };
            newPerk.cost = 0;

            // Asset Fetching
            PerkDefinition.FetchVanillaPerkAssets("Perk_U_T2_PhysicsGraduate", newPerk);

            // The first-slot list holds HeavyStrike and MartialPatch, the second-slot list holds
            // AmmoSpiracles, and AmmoSpiracles is also passed as the preserved list.
            instance = new ComboDefinition(newPerk, new string[] { "Perk_HeavyStrike", "Perk_U_T1_MartialPatch" }, new string[] { "Perk_AmmoSpiracles" }, new string[] { "Perk_AmmoSpiracles" });

            return instance;
        }

        [Serializable]
        public class RamboDescriptionModule : PerkModule
        {
            /// <summary>
            /// Answers only the two rambo keys and returns NaN for any other. The value is scaled
            /// by the player's stack multiplier for this perk: the current one when total is true,
            /// the projected one otherwise, or 1 when the player or the perk is missing. With a
            /// multiplier of 1, rambo_animspeed yields 0.2.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                switch (key)
                {
                    case "rambo_chance":
                    case "rambo_animspeed":
                        break;
                    default:
                        return float.NaN;
                }

                ENT_Player player = ENT_Player.GetPlayer();
                Perk perk = player?.GetPerk($"{NefariousPlugin.ModTag}_rambo_perk");

                float stackMultiplier = perk == null
                    ? 1f
                    : total
                        ? perk.GetStackEvaluationMultiplier() 
                        : PerkDefinition.GetProjectedStackMultiplier(perk);

                switch (key)
                {
                    case "rambo_chance": return baseChance * stackMultiplier;
                    case "rambo_animspeed": return animSpeedBonus * stackMultiplier;
                }

                return float.NaN;
            }
        }
        /// <summary>
        /// Every patch below calls this before changing a weapon; a null weapon is rejected.
        /// </summary>
        private static bool IsEligibleWeapon(HandItem_Shoot weapon)
        {
            // Only run logic for direct HandItem_Shoot instances, not derived types
            if (weapon == null)
                return false;

            return weapon.GetType() == typeof(HandItem_Shoot);
        }

        /// <summary>
        /// Runs after every HandItem_Shoot Update and, while the player carries the perk's buff
        /// container, sets the animator speed each frame; it checks the buff, not the perk.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "Update")]
        public static class RamboSpeedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(HandItem_Shoot __instance)
            {
                if (__instance == null)
                    return;

                if (__instance.anim == null || __instance.hand == null)
                    return;

                if (!IsEligibleWeapon(__instance))
                    return;

                ENT_Player player = ENT_Player.GetPlayer();

                if (player == null || player.curBuffs == null)
                    return;

                BuffContainer buff = player.curBuffs.GetBuffContainer($"{NefariousPlugin.ModTag}_rambo_animspeed_buff");

                if (buff == null)
                    return;

                // Set as an absolute value rather than multiplied, so repeating it every frame
                // does not compound: 1 + 0.2 = 1.2.
                __instance.anim.speed = 1f + animSpeedBonus;
            }

        }



        /// <summary>
        /// Forces an eligible weapon into automatic fire when it is used and puts back its own
        /// settings when use stops; the prefix runs before Use and the StopUse postfix runs after
        /// StopUse.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "Use")]
        public static class RamboAutoPatch
        {
            private const float MinimumFireInterval = 0.1f;
            /// <summary>
            /// Per-prefab fire intervals, each raised to at least MinimumFireInterval: the
            /// crossbow, ice gun and machine gun all end up at 0.1, the flash gun stays at 0.66,
            /// the flare gun at 1 and the handgun at 0.3.
            /// </summary>
            private static readonly Dictionary<string, float> WeaponFireIntervals = new Dictionary<string, float>
            {
                { "Item_Hands_Crossbow", 0f },
                { "Item_Hands_Icegun", 0f },
                { "Item_Hands_Machinegun", 0.05f },
                { "Item_Hands_Flashgun", 0.66f },
                { "Item_Hands_Flaregun", 1f},
                { "Item_Hands_Handgun", 0.3f }
            };

            /// <summary>
            /// Snapshot of the weapon's fire mode and fire rate taken before Prefix changes them,
            /// used by StopUsePostfix to restore them.
            /// </summary>
            private class OriginalSettings
            {
                public HandItem_Shoot.FireMode fireMode;
                public float fireRate;

                public OriginalSettings(HandItem_Shoot weapon)
                {
                    fireMode = weapon.fireMode;
                    fireRate = weapon.fireRate;
                }
            }

            /// <summary>
            /// Keyed weakly by weapon instance, so an entry does not keep a discarded weapon alive;
            /// each weapon has at most one snapshot at a time.
            /// </summary>
            private static readonly ConditionalWeakTable<HandItem_Shoot, OriginalSettings> originalSettings = new ConditionalWeakTable<HandItem_Shoot, OriginalSettings>();

            [HarmonyPrefix]
            private static void Prefix(HandItem_Shoot __instance)
            {
                Debug.Log("[AugmentedArmory] Use called: " + (__instance == null ? "NULL" : __instance.GetType().FullName));

                if (__instance == null || __instance.hand == null)
                    return;
                // Charge-shot weapons and weapons that fire when use stops are left alone.
                if (__instance.useChargeShot || __instance.shootOnStopUse)
                    return;

                if (!IsEligibleWeapon(__instance))
                    return;

                ENT_Player player = __instance.hand.GetPlayer();

                Debug.Log("Checking weapon " + __instance.item.prefabName);

                if (player == null || !player.HasPerk($"{NefariousPlugin.ModTag}_rambo_perk"))
                    return;

                // Only the first Use since the last StopUse records settings; a later Use would
                // otherwise capture the already forced Auto mode and fire rate as the originals.
                if (!originalSettings.TryGetValue(__instance, out _))
                {
                    originalSettings.Add(__instance, new OriginalSettings(__instance));
                }

                // Force this weapon into true full-auto behavior.
                __instance.fireMode = HandItem_Shoot.FireMode.Auto;

                string prefabName = __instance.item.prefabName;

                // Example: Item_Hands_Machinegun maps to 0.05, and Max(0.05, 0.1) = 0.1; a prefab
                // missing from the table also gets 0.1.
                __instance.fireRate = WeaponFireIntervals.TryGetValue(prefabName, out float interval)
                    ? Mathf.Max(interval, MinimumFireInterval)
                    : MinimumFireInterval;
            }

            /// <summary>
            /// Restores only weapons that have a snapshot and then removes it, so the next Use
            /// takes a fresh one; weapons Prefix never changed are untouched.
            /// </summary>
            [HarmonyPatch(typeof(HandItem_Shoot), "StopUse")]
            [HarmonyPostfix]
            private static void StopUsePostfix(HandItem_Shoot __instance)
            {
                if (__instance == null)
                    return;

                if (originalSettings.TryGetValue(__instance, out OriginalSettings settings))
                {
                    __instance.fireMode = settings.fireMode;
                    __instance.fireRate = settings.fireRate;
                    originalSettings.Remove(__instance);
                }
            }
        }

        /// <summary>
        /// Enlarges the value GetMaxAmmo returns when the ammo-addition setting is on and the
        /// player holds the perk. The reload and initial-fill patches in this class call
        /// GetMaxAmmo, so they see the enlarged value too.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "GetMaxAmmo")]
        public static class RamboAmmoCapacityPatch
        {
            [HarmonyPostfix]
            private static void Postfix(HandItem_Shoot __instance, ref int __result)
            {
                if (__instance == null || __instance.hand == null)
                    return;

                if (!IsEligibleWeapon(__instance))
                    return;

                if (!NefariousPlugin.AugmentedArmoryAmmoAddition.Value)
                    return;

                ENT_Player player = __instance.hand.GetPlayer();

                if (player == null || !player.HasPerk($"{NefariousPlugin.ModTag}_rambo_perk"))
                    return;

                // Rounded up and applied to the original result each call, so it does not
                // compound: with a base chance of 0.25, a 10-round magazine becomes
                // CeilToInt(12.5) = 13 and a 1-round one becomes 2.
                __result = Mathf.CeilToInt(__result * (1f + baseChance));
            }
        }

        /// <summary>
        /// When a perk holder tries to shoot with an empty magazine, this starts a reload at once
        /// and skips StartShoot; in every other case it returns true and the original runs.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "StartShoot")]
        public static class RamboReloadPatch
        {
            /// <summary>
            /// Private fields of HandItem_Shoot, reached through reflection and filled before
            /// StartReload is called.
            /// </summary>
            private static readonly FieldInfo reloadingAmmoField = AccessTools.Field(typeof(HandItem_Shoot), "reloadingAmmo");
            private static readonly FieldInfo reloadAmmoField = AccessTools.Field(typeof(HandItem_Shoot), "reloadAmmo");

            [HarmonyPrefix]
            private static bool Prefix(HandItem_Shoot __instance)
            {
                if (__instance == null || __instance.hand == null)
                    return true;

                if (!IsEligibleWeapon(__instance))
                    return true;

                ENT_Player player = __instance.hand.GetPlayer();
                if (player == null || !player.HasPerk($"{NefariousPlugin.ModTag}_rambo_perk"))
                    return true;

                if (!__instance.useAmmo || !__instance.canReload)
                    return true;

                if (__instance.GetAmmo() > 0)
                    return true;

                // Only the first item with the weapon's ammo tag is used; if there is none, the
                // original StartShoot runs.
                List<Item> ammoItems = Inventory.instance.GetItemsByTag(__instance.ammoTag, true, true, false);
                if (ammoItems == null || ammoItems.Count == 0)
                    return true;

                Item ammo = ammoItems[0];
                ammo.itemTags.Add("inuse");

                // The item is destroyed only for weapons that cannot pocket while reloading.
                if (!__instance.canPocketWhileReloading)
                    ammo.Destroy(true);

                // The target count comes from GetMaxAmmo, so in ammo-addition mode it already
                // includes the capacity bonus.
                reloadAmmoField.SetValue(__instance, __instance.GetMaxAmmo());
                reloadingAmmoField.SetValue(__instance, new List<Item> { ammo });

                __instance.StartReload();

                // skip original StartShoot
                return false;
            }
        }

        /// <summary>
        /// In refund mode, when the ammo-addition setting is off, compares the ammo count before
        /// and after StartShoot and sometimes gives back the rounds just fired. The prefix passes
        /// the earlier count to the postfix through Harmony's __state.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "StartShoot")]
        public static class RamboAmmoConPatch
        {
            private static readonly FieldInfo ammoField = AccessTools.Field(typeof(HandItem_Shoot), "ammo");

            [HarmonyPrefix]
            private static void Prefix(HandItem_Shoot __instance, out int __state)
            {
                __state = 0;

                if (__instance == null || ammoField == null)
                    return;

                __state = (int)ammoField.GetValue(__instance); // record ammo before the shot is fired
            }

            [HarmonyPostfix]
            private static void Postfix(HandItem_Shoot __instance, int __state)
            {
                // Ammo-addition mode uses larger magazines instead of refunds, so this patch does
                // nothing in that mode.
                if (NefariousPlugin.AugmentedArmoryAmmoAddition.Value)
                    return;

                if (__instance == null || ammoField == null)
                    return;

                if (!IsEligibleWeapon(__instance))
                    return;

                ENT_Player player = __instance.hand.GetPlayer();

                if (player == null || player.HasInfiniteAmmo())
                    return;

                int after = __instance.GetAmmo();

                // Only a drop in ammo counts as a shot; no change, or a rise from a reload, leaves
                // shotsFired at zero or below and nothing happens.
                int shotsFired = __state - after;

                if (shotsFired <= 0)
                    return;

                // A shot that empties the magazine is never refunded.
                if (after <= 0)
                    return;

                if (!player.HasPerk($"{NefariousPlugin.ModTag}_rambo_perk"))
                    return;

                float effectiveChance = baseChance;

                // Scaled by maxAmmo / (maxAmmo - 1). Over a full magazine only maxAmmo - 1 shots
                // can be refunded, so the expected refunds still equal maxAmmo * baseChance: with
                // 0.2 and 10 rounds, 0.2 * 10 / 9 ≈ 0.222. A 1-round magazine skips the scaling,
                // which also avoids dividing by zero.
                if (__instance.maxAmmo > 1)
                {
                    effectiveChance *= (float)__instance.maxAmmo / (__instance.maxAmmo - 1);
                }

                effectiveChance = Mathf.Clamp01(effectiveChance);

                bool refund = UnityEngine.Random.value < effectiveChance;

                if (refund)
                {
                    Debug.Log($"[MelvoTec] [AugmentedArmory] Refunding {shotsFired} ammo");

                    // All rounds of this shot come back and are written to both the private ammo
                    // field and the item's ammo data string, so the two agree.
                    int newAmmo = after + shotsFired;

                    ammoField.SetValue(__instance, newAmmo);
                    __instance.item.SetFirstDataStringsofType("ammo", newAmmo.ToString());
                }
            }
        }

        /// <summary>
        /// In ammo-addition mode, fills a perk holder's weapon to its enlarged capacity the first
        /// time it initializes.
        /// </summary>
        [HarmonyPatch(typeof(HandItem_Shoot), "Initialize")]
        public static class RamboInitPatch
        {
            private const string InitFlag = "rambo_initialized";

            [HarmonyPostfix]
            private static void Postfix(HandItem_Shoot __instance)
            {
                // Grab the Variables to check
                if (__instance == null || __instance.hand == null)
                    return;

                if (!IsEligibleWeapon(__instance))
                    return;

                if (!NefariousPlugin.AugmentedArmoryAmmoAddition.Value)
                    return;

                ENT_Player player = __instance.hand.GetPlayer();

                if (player == null || !player.HasPerk($"{NefariousPlugin.ModTag}_rambo_perk"))
                    return;

                Item item = __instance.item;

                // prevent repeat if they switch weapon and back
                if (item.GetFirstDataStringByType(InitFlag, false) == "true")
                    return;

                // Goes through GetMaxAmmo, so the capacity postfix's bonus is already included.
                int maxAmmo = __instance.GetMaxAmmo();

                // The field is looked up on each call here, unlike the cached FieldInfo used in
                // the other patches.
                AccessTools.Field(typeof(HandItem_Shoot), "ammo").SetValue(__instance, maxAmmo);

                item.SetFirstDataStringsofType("ammo", maxAmmo.ToString());
                item.SetFirstDataStringsofType(InitFlag, "true");
            }
        }

        /// <summary>
        /// While the player also holds Perk_Item_Heavy, keeps a counter buff with negative amounts
        /// for gravity, slow, sensitivity, look smoothing and limp, scaled by that perk's stack
        /// multiplier. Without that perk, it removes the buff.
        /// </summary>
        [System.Serializable]
        public class RamboWeightModule : PerkModule
        {
            private Perk perk;
            private ENT_Player player;
            /// <summary>
            /// Seconds since the cached player reference was last refreshed.
            /// </summary>
            private float playerCheckTimer;
            private const string CounterBuffID = $"{NefariousPlugin.ModTag}_rambo_counterbuff_buff";
            private const string HeavyPerkID = "Perk_Item_Heavy";

            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);
                this.perk = p;
                this.player = ENT_Player.GetPlayer();
                this.playerCheckTimer = 0f;
            }

            public override void Update()
            {
                if (perk == null)
                    return;

                playerCheckTimer += Time.deltaTime;

                // The player is fetched again when missing or once a second has passed, so a
                // replaced player object is picked up within about a second.
                if (player == null || playerCheckTimer >= 1f)
                {
                    player = ENT_Player.GetPlayer();
                    playerCheckTimer = 0f;
                }

                if (player == null || player.curBuffs == null)
                    return;

                Perk heavyPerk = player.GetPerk(HeavyPerkID);

                BuffContainer counterBuff = player.curBuffs.GetBuffContainer(CounterBuffID);

                // With no heavy perk, or zero stacks of it, the counter buff is removed if present
                // and nothing else happens.
                if (heavyPerk == null || heavyPerk.stackAmount <= 0)
                {
                    if (counterBuff != null)
                    {
                        player.RemoveBuff(CounterBuffID);
                    }

                    return;
                }

                // The container is created once and then updated in place on later frames; its
                // buffs start without amounts, and the calls below fill them.
                if (counterBuff == null)
                {
                    counterBuff = new BuffContainer
                    {
                        id = CounterBuffID,
                        loseOverTime = false,
                        loseRate = 0f,
                        buffTime = 1f,
                        buffs = new List<BuffContainer.Buff>
                        {
                            new BuffContainer.Buff { id = "addGravity" },
                            new BuffContainer.Buff { id = "addSlow" },
                            new BuffContainer.Buff { id = "divideSensitivity" },
                            new BuffContainer.Buff { id = "addLookSmooth" },
                            new BuffContainer.Buff { id = "addLimp" }
                        }
                    };

                    player.curBuffs.AddBuff(counterBuff);
                }

                // Example: a stack multiplier of 2 gives gravity -0.1, slow -4, sensitivity -2,
                // look smoothing -4 and limp -0.5.
                float stackMultiplier = heavyPerk.GetStackEvaluationMultiplier();

                float gravity = -0.05f * stackMultiplier;
                float slow = -2f * stackMultiplier;
                float sensDiv = -1f * stackMultiplier;
                float lookSmooth = -2f * stackMultiplier;
                float limp = -0.25f * stackMultiplier;

                SetBuffAmount(counterBuff, "addGravity", gravity);
                SetBuffAmount(counterBuff, "addSlow", slow);
                SetBuffAmount(counterBuff, "divideSensitivity", sensDiv);
                SetBuffAmount(counterBuff, "addLookSmooth", lookSmooth);
                SetBuffAmount(counterBuff, "addLimp", limp);
            }

            /// <summary>
            /// Sets amount and maxAmount on the first buff with this id; an id with no match leaves
            /// the container unchanged.
            /// </summary>
            private static void SetBuffAmount(BuffContainer container, string id, float amount)
            {
                foreach (BuffContainer.Buff buff in container.buffs)
                {
                    if (buff.id != id)
                        continue;

                    buff.amount = amount;
                    buff.maxAmount = amount;
                    return;
                }
            }

            /// <summary>
            /// Removes the counter buff when the module is destroyed, so its amounts do not stay on
            /// the player.
            /// </summary>
            public override void OnDestroy(Perk p)
            {
                if (player != null)
                    player.RemoveBuff(CounterBuffID);

                player = null;
            }
        }
    }
}
