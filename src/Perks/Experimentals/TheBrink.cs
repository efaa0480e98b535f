/*
 * Builds the "The Brink" perk once and registers Harmony patches around it. Two CanSpawn postfixes
 * keep this perk and four other drop-key perks from being offered together. The perk's module
 * tracks a per-hand hold of the drop key. When a hold completes and that hand is off cooldown, it
 * grants a weighted random item, or a transmutation that consumes matching inventory items. Items
 * it grants carry a tag, and an InitializeInHand postfix uses that tag to double loseRate on
 * cloned buff containers once per item. The module's Initialize must run before Update and
 * UpdateHand, because it sets the player, pool, sounds and charge buff they use.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using static ENT_Player;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;
using MelvoTec.Functions;
using MelvoTec.Perks.Debuffs;

namespace MelvoTec.Perks.Experimentals
{
    public static class TheBrink
    {
        /// <summary>
        /// Cached result of Create. The CanSpawn patches below do nothing until Create has filled
        /// it.
        /// </summary>
        private static ExperimentalDefinition instance;
        /// <summary>
        /// GenerateItem adds this tag to every item the perk gives out, and the InitializeInHand
        /// patch only acts on items that carry it.
        /// </summary>
        private const string BRINK_TAG = "melvotec_thebrink_itemtag";
        /// <summary>
        /// Marks an item whose buffs were already altered, so a later InitializeInHand call on the
        /// same item does not double loseRate again.
        /// </summary>
        private const string BRINK_MODIFIED_TAG = "melvotec_thebrink_modified_itemtag";
        /// <summary>
        /// Text color passed to every notice this perk shows.
        /// </summary>
        private static string EntityColor = "#54FFBD";

        /// <summary>
        /// Returns the cached definition after the first call, so all callers share one Perk and
        /// one module instance.
        /// </summary>
        public static ExperimentalDefinition Create()
        {
            if (instance != null) return instance;
		    
            Perk perk = ScriptableObject.CreateInstance<Perk>();

            perk.title = "The Brink";
            perk.id = "melvotec_thebrink_experimental";
            perk.description = "(+) Holding the drop key for each hand will slip into the Delta Periphery.\r\n(+) Exposure to peripheral energy may transfigure an existing item or grant a new item.\r\n<color=#ED4040>(-) Unprotected exposure will temporarily lower all your stats.</color>\r\n<color=#ED4040>(-) Overexposure may be <i>lethal.</i></color>";
            perk.flavorText = "Traversal between worlds is always painful the first time round. And the second, the third...";
            perk.perkType = Perk.PerkType.Limited;
            perk.canStack = true;
            perk.stackMax = 1;
            perk.useBuff = false;
            perk.spawnInEndless = false;
            
            PerkDefinition.FetchVanillaPerkAssets(perkID: "Perk_U_TX_TeleporterMalfunction", perk: perk);

	        // The module starts with an empty list, so the count logged below is 0; Initialize
	        // replaces it with BuildItemPool's resolved entries. The hold needs 2 seconds, and the
	        // per-hand cooldown comes from the plugin's config entry.
	        PerkModule_HoldDrop_TheBrink module = new()
            {
                possibleItems = new List<WeightedItem>(),
                holdTimeRequirement = 2f,
                recoveryWait = NefariousPlugin.TheBrinkCooldown.Value
            };

            perk.modules = new() { module };
            
            Debug.Log("[MelvoTec] [Brink] Create(): Module list count: " + $"{module.possibleItems.Count}");
            Debug.Log($"[MelvoTec] [Brink] Created module instance: {module.GetHashCode()}");
            
            perk.tags.Add("unstable-item");
            
            instance = new(perk);
            
            return instance;
	    }
        /// <summary>
        /// Plain rewards as item ID and weight, resolved into prefabs by BuildItemPool. When all
        /// three resolve and this pool is used, a roll gives the injector 40 times out of 85.
        /// </summary>
        private static readonly WeightedItem[] ItemPool = new WeightedItem[]
        {
            new("item_blinkeye", 15f),
            new("item_injector", 40f),
            new("item_pillbottle", 30f)
        };
        
        /// <summary>
        /// Each entry lists the result ID, then its weight, then the items it consumes. A repeated
        /// ID, as in the cleaver entry, requires that many separate copies in the inventory.
        /// </summary>
        private static readonly WeightedItem[] transmutationPool = new WeightedItem[]
        {
            new("item_beans_periphery", 10f, "item_beans", "item_blinkeye", "item_injector"),
            new("item_floppy_lost", 20f, "item_floppy_t2", "item_blinkeye", "item_pillbottle"),
            new("item_trinket_moonrock", 5f, "item_rhostone", "item_beans", "item_blinkeye"),
            new("item_cleaver", 5f, "item_blinkeye", "item_blinkeye", "item_hammer", "item_pillbottle"),
        };

        /// <summary>
        /// One pool entry. The static tables fill only the string fields, while BuildItemPool makes
        /// runtime entries that also hold resolved prefabs. Only entries with a non-null item and
        /// itemData can be picked.
        /// </summary>
        public class WeightedItem
        {
            public string itemID;
            public Item_Object item;
            public float weight;

            /// <summary>
            /// Any entry with at least one prerequisite ID counts as a transmutation.
            /// </summary>
            public List<string> prerequisiteItemIDs = new();
            /// <summary>
            /// Filled only by BuildItemPool, with one prefab per ID in the same order, duplicates
            /// included. GenerateItem and GetAvailableTransmutations match inventory items against
            /// this list, not against the IDs.
            /// </summary>
            public List<Item_Object> prerequisiteItems = new();

            public WeightedItem(string id, float itemWeight)
            {
                itemID = id;
                weight = itemWeight;
            }

            public WeightedItem(string id, float itemWeight, params string[] prerequisiteIDs)
            {
                itemID = id;
                weight = itemWeight;
                prerequisiteItemIDs = prerequisiteIDs.ToList();
            }

            public WeightedItem(Item_Object itemObject, float itemWeight)
            {
                item = itemObject;
                // The prefab's object name becomes the ID, so itemID on runtime entries follows
                // the loaded asset rather than the table string.
                itemID = itemObject.name;
                weight = itemWeight;
            }

            public WeightedItem(Item_Object itemObject, float itemWeight, List<string> prerequisiteIDs)
            {
                item = itemObject;
                itemID = itemObject.name;
                weight = itemWeight;
                // Copies the list, so the runtime entry does not share it with the static table
                // entry.
                prerequisiteItemIDs = new List<string>(prerequisiteIDs);
            }

            public bool IsTransmutation => prerequisiteItemIDs.Count > 0;
        }
        
        [HarmonyPatch(typeof(Perk), nameof(Perk.CanSpawn))]
        public static class TheBrinkGenPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Perk __instance, ref bool __result)
            {
                if (instance == null || __instance == null) return;
                if (__instance.id != instance.Perk.id) return;
                ENT_Player player = CL_GameManager.gMan?.localPlayer;
                if (player == null)
                {
                    Debug.Log("[MelvoTec] [Brink] Can't find player");
                    return;
                }
                
                if (player.HasPerk("Perk_AutotomousSkeleton") || player.HasPerk("Perk_AutotomousSkeleton_Piton") || player.HasPerk("Perk_AutotomousAwakening") || player.HasPerk("Perk_PartialAwakening"))
                {
                    Debug.Log("[MelvoTec] [Brink] Conflicting drop perk detected. Preventing spawn.");
                    __result = false;
                }
            }
        }
        
        [HarmonyPatch(typeof(Perk), nameof(Perk.CanSpawn))]
        public static class TheBrinkAntiConflictPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Perk __instance, ref bool __result)
            {
                if (instance == null || __instance == null) return;
                if (__instance.id != "Perk_AutotomousSkeleton" && __instance.id != "Perk_PartialAwakening" && __instance.id != "Perk_AutotomousSkeleton_Piton" && __instance.id != "Perk_AutotomousAwakening") return;
                ENT_Player player = CL_GameManager.gMan?.localPlayer;
                if (player == null)
                {
                    Debug.Log("[MelvoTec] [Brink] Can't find player");
                    return;
                }
                if (player.HasPerk("melvotec_thebrink_experimental"))
                {
                    Debug.Log("[MelvoTec] [Brink] The Brink detected. Preventing spawn of Autotomous Skeleton");
                    __result = false;
                }
            }
        }
        
        [HarmonyPatch(typeof(Item), nameof(Item.InitializeInHand))]
        public static class Item_InitializeInHand_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Item __instance)
            {
                if (!__instance.HasTag(BRINK_TAG)) return;
                
                if (__instance.HasTag(BRINK_MODIFIED_TAG)) return;
                
                // Only buff hand items are altered; other tagged items still receive the modified
                // tag below.
                if (__instance.GetHandItem() is HandItem_Buff buffItem)
                    ApplyBuffModifications(buffItem);
                
                if (__instance.itemTags == null)
                    __instance.itemTags = new List<string>();
                
                if (!__instance.itemTags.Contains(BRINK_MODIFIED_TAG))
                    __instance.itemTags.Add(BRINK_MODIFIED_TAG);
            }
            
            /// <summary>
            /// Replaces the primary container and each secondary one with a clone and doubles
            /// loseRate on the clone, leaving the original container objects unchanged. Null
            /// secondary entries are dropped from the new list.
            /// </summary>
            private static void ApplyBuffModifications(HandItem_Buff buffItem)
            {
                if (buffItem.buff != null)
                {
                    buffItem.buff = CloneBuffContainer(buffItem.buff);
                    buffItem.buff.loseRate *= 2f;
                }

                if (buffItem.secondaryBuffs != null)
                {
                    buffItem.secondaryBuffs = buffItem.secondaryBuffs
                        .Where(buff => buff != null)
                        .Select(buff =>
                        {
                            BuffContainer clone = CloneBuffContainer(buff);
                            clone.loseRate *= 2f;
                            return clone;
                        })
                        .ToList();
                }

                Debug.Log("[Brink] Applied independent half-duration buff modifications.");
            }
        }

        /// <summary>
        /// Copies field by field, with a new Buff for each entry. Null entries are skipped and a
        /// null list becomes an empty one, so callers can iterate buffs on the result without a
        /// null check.
        /// </summary>
        private static BuffContainer CloneBuffContainer(BuffContainer original)
        {
            return new BuffContainer
            {
                id = original.id,
                desc = original.desc,
                loseRate = original.loseRate,
                loseRateEffectedByPerks = original.loseRateEffectedByPerks,
                buffTime = original.buffTime,
                loseOverTime = original.loseOverTime,
                unscaledTime = original.unscaledTime,
                multiplier = original.multiplier,

                buffs = original.buffs == null
                    ? new List<BuffContainer.Buff>()
                    : original.buffs
                        .Where(buff => buff != null)
                        .Select(buff => new BuffContainer.Buff
                        {
                            id = buff.id,
                            idHash = buff.idHash,
                            maxAmount = buff.maxAmount,
                            amount = buff.amount
                        })
                        .ToList()
            };
        }
        
        /// <summary>
        /// Drives the hold gesture for the player. The per-hand arrays have two slots indexed by
        /// hand.id, so hand ids are expected to be 0 and 1.
        /// </summary>
        private class PerkModule_HoldDrop_TheBrink : PerkModule_HoldDrop
        {
            /// <summary>
            /// Created when the module is constructed; added to the player on each successful boon.
            /// </summary>
            Perk peripheralWhiplash = PeripheralWhiplash.Create().Perk;
            public List<WeightedItem> possibleItems = new List<WeightedItem>();
            /// <summary>
            /// Seconds of holding needed to trigger; Create sets it to 2.
            /// </summary>
            public float holdTimeRequirement = 1f;
            public float recoveryWait = 1f;
            /// <summary>
            /// Per-hand seconds held, clamped between 0 and holdTimeRequirement.
            /// </summary>
            private float[] holdTime = new float[2];
            /// <summary>
            /// Per-hand seconds left before that hand can receive another item; UpdateHand counts
            /// it down to 0.
            /// </summary>
            private float[] recoveryTime = new float[2];
            /// <summary>
            /// Set on the first pressed frame on a free hand. It is cleared when hold time drains
            /// back to 0, when the hand becomes busy, or when a trigger resolves. Update reads it
            /// to drive the charge buff.
            /// </summary>
            private bool[] holding = new bool[2];
            
            private GameObject[] holdParticles = new GameObject[2];
            private const string holdParticlePath = "Item_Artifact_Timepiece/Reverse_Effect/BlinkTargetEffect";
            
            private BuffContainer chargeBuff = null;
            
            /// <summary>
            /// Peak amount written into the charge buff while holding.
            /// </summary>
            private const float MaxChargeAmount = 0.4f;
            private const float ChargeDecayRate = 3f; // charge/sec passively decreasing
            public List<AudioClip> acceptSounds = new List<AudioClip>();
            public List<AudioClip> denySounds = new List<AudioClip>();
            private readonly string[] denyMessages =
            {
                "Not yet, I'm afraid.",
                "I need a little more time.",
                "Please, be patient.",
                "I cannot reach you just yet.",
                "I wish I could give you more.",
                "Just a little longer.",
                "The passage is not ready.",
                "I'm sorry. Not yet.",
                "Please, don't strain yourself.",
                "Soon. I promise.",
                "I haven't forgotten you."
            };

            private readonly string[] acceptMessages =
            {
                "Here. It may help.",
                "It's not much, but take it.",
                "A little something for you.",
                "I hope this serves you well.",
                "Take this. Please.",
                "I managed to find something.",
                "Perhaps this will make things easier.",
                "I wish I could offer more.",
                "Here, a small kindness.",
                "May this help you along.",
                "It's all I can spare.",
                "There. Be careful with it."
            };
            private ENT_Player player;
            private Perk perk;
            private float chargeAmount = 0;
            /// <summary>
            /// A null perk keeps the previous one. Each call rebuilds the pool, appends the clips
            /// it finds to the sound lists, and creates and adds a fresh charge buff.
            /// </summary>
            public override void Initialize(Perk p, bool firstTime)
	        {
		        base.Initialize(p, firstTime);
		        
		        if (p != null)
		        {
		            perk = p;
		        }
                
                Debug.Log("[MelvoTec] [Brink] Initialize(): Module list count: " + $"{possibleItems?.Count ?? -1}");
                
                // If no player is found here, UpdateHand and GenerateBoon return early and no
                // charge buff is added.
                player = ENT_Player.GetPlayer();
                
                possibleItems = BuildItemPool();
                
                Debug.Log($"[MelvoTec] [Brink] Initialize complete. " +
                          $"Module: {GetHashCode()} | " +
                          $"Items: {possibleItems.Count}");
                
                string[] acceptSoundNames =
                {
                    "item_artifact_return_rebar_throw"
                };

                string[] denySoundNames =
                {
                    "item_peripheralEye_use",
                    "eye_useTeleport"
                };

                // ACCEPT SOUNDS
                foreach (string soundName in acceptSoundNames)
                {
                    AudioClip sound = null;

                    // Scans every loaded AudioClip for each name and keeps the first clip whose
                    // name matches. A clip that is not loaded at this point is logged and left
                    // out, which is why playback later checks the list count.
                    AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                    foreach (AudioClip clip in clips)
                    {
                        if (clip != null && clip.name == soundName)
                        {
                            sound = clip;
                            break;
                        }
                    }

                    if (sound != null)
                    {
                        acceptSounds.Add(sound);
                        Debug.Log($"[MelvoTec] [Brink] Added accept sound: {soundName}");
                    }
                    else
                    {
                        Debug.LogWarning($"[MelvoTec] [Brink] Missing accept sound: {soundName}");
                    }
                }

                // DENY SOUNDS
                foreach (string soundName in denySoundNames)
                {
                    AudioClip sound = null;

                    AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                    foreach (AudioClip clip in clips)
                    {
                        if (clip != null && clip.name == soundName)
                        {
                            sound = clip;
                            break;
                        }
                    }

                    if (sound != null)
                    {
                        denySounds.Add(sound);
                        Debug.Log($"[MelvoTec] [Brink] Added deny sound: {soundName}");
                    }
                    else
                    {
                        Debug.LogWarning($"[MelvoTec] [Brink] Missing deny sound: {soundName}");
                    }
                }

                foreach (AudioClip sound in acceptSounds)
                {
                    Debug.Log($"[MelvoTec] [Brink] Clip: {sound.name} | " +
                              $"Instance ID: {sound.GetInstanceID()} | " +
                              $"Length: {sound.length}");
                }

                foreach (AudioClip sound in denySounds)
                {
                    Debug.Log($"[MelvoTec] [Brink] Clip: {sound.name} | " +
                              $"Instance ID: {sound.GetInstanceID()} | " +
                              $"Length: {sound.length}");
                }
                
                // Holds one buff entry with id "unbound", starting at 0. With loseOverTime off and
                // a loseRate of 0, its value is whatever Update last wrote.
                chargeBuff = new BuffContainer()
                {
                    id = "melvotec_charge_buff",

                    loseOverTime = false,
                    loseRate = 0f,
                    buffTime = 1f,
                    multiplier = 1f,
                    loseRateEffectedByPerks = false,

                    buffs = new List<BuffContainer.Buff>()
                    {
                        new BuffContainer.Buff()
                        {
                            id = "unbound",

                            maxAmount = 0f,
                            amount = 0f
                        }
                    }
                };
                
                if (player != null)
                    player.AddNewBuff(chargeBuff);
	        }

            public override void Update()
            {
                base.Update();

                // The bar and charge are only updated once Initialize has stored a perk.
                if (perk == null) return;

                // The bar shows progress of whichever hand has the longer wait. Example:
                // recoveryWait 10 with hands at 4 and 0 seconds left gives 1 - 4/10 = 0.6. A
                // non-positive recoveryWait shows a full bar.
                float handRecovery = Mathf.Max(recoveryTime[0], recoveryTime[1]);
                
                float cooldown = recoveryWait > 0f ? 1f - (handRecovery / recoveryWait) : 1f;
                cooldown = Mathf.Clamp01(cooldown);
                
                perk.SetBarValue(cooldown);
                
                bool anyHolding = holding[0] || holding[1];

                // While either hand holds, charge rises at MaxChargeAmount/holdTimeRequirement per
                // second. With a 2-second requirement it climbs 0.2 per second and reaches 0.4
                // when the hold completes. Otherwise it falls at 3 per second, emptying from 0.4
                // in about 0.13 seconds.
                float chargeRate = anyHolding
                    ? (MaxChargeAmount / holdTimeRequirement)
                    : ChargeDecayRate;

                chargeAmount = Mathf.MoveTowards(
                    chargeAmount,
                    anyHolding ? MaxChargeAmount : 0f,
                    chargeRate * Time.deltaTime
                );

                if (chargeBuff?.buffs != null)
                {
                    // maxAmount and amount are both set to the charge, so the buff's value follows
                    // the charge every frame.
                    foreach (var buff in chargeBuff.buffs)
                    {
                        buff.maxAmount = chargeAmount;
                        buff.amount = chargeAmount;
                    }
                }
            }

            /// <summary>
            /// Called for each hand separately; handles hold timing, the cooldown countdown and the
            /// trigger for that hand only.
            /// </summary>
            public override void UpdateHand(ENT_Player.Hand hand)
            {
                base.UpdateHand(hand);
                
                if (player == null) return;

                // The drop key is each hand's own throw button, so the two hands hold and trigger
                // independently.
                InputManager.ButtonInput dropButton = InputManager.GetButton(hand.throwButton);

                if (!player.IsLocked() && hand.IsFree())
                {
                    if (dropButton.Pressed)
                    {
                        if (!holding[hand.id])
                        {
                            // The effect is started only on the frame the hold begins.
                            holding[hand.id] = true;
                            StartHoldParticle(hand.id);
                        }
                        // Each held second adds one second, up to the requirement, while grip
                        // strength drains and interaction with that hand is blocked.
                        holdTime[hand.id] = Mathf.Clamp(holdTime[hand.id] + Time.deltaTime, 0f, holdTimeRequirement);
                        hand.AddGripStrength(-Time.deltaTime);
                        hand.ShakeHand(0.1f * Time.deltaTime);
                        hand.SetCanInteract(false);
                    }
                    else
                    {
                        StopHoldParticle(hand.id);
                        // After release, hold time drains at twice the rate it builds, e.g. from 2
                        // seconds back to 0 in 1 second. holding stays true meanwhile, so the
                        // charge keeps rising until the zero check below clears it.
                        holdTime[hand.id] = Mathf.Clamp(holdTime[hand.id] - (Time.deltaTime * 2), 0f, holdTimeRequirement);
                    }
                }
                else
                {
                    // A locked player or a busy hand cancels holding and restores interaction, but
                    // holdTime keeps its value.
                    holding[hand.id] = false;
                    StopHoldParticle(hand.id);
                    hand.SetCanInteract(true);
                }

                // Ends a hold that has fully drained and gives the hand its interaction back.
                if (holding[hand.id] && holdTime[hand.id] == 0)
                {
                    holding[hand.id] = false;
                    hand.SetCanInteract(true);
                }

                // The cooldown counts down every frame, whatever the input.
                recoveryTime[hand.id] = Mathf.Clamp(recoveryTime[hand.id] - Time.deltaTime, 0f, recoveryWait);

                // A completed hold is resolved once. holdTime returns to 0 after either branch, so
                // the full hold is needed again.
                if (holdTime[hand.id] >= holdTimeRequirement)
                {
                    // Still on cooldown: the player gets a refusal notice, 0.1 damage of type
                    // "nonlethal" and a deny sound, but no item.
                    if (recoveryTime[hand.id] > 0)
                    {
                        StopHoldParticle(hand.id);
                        ShowRandomDenyNotice();
                        player.Damage(Damageable.DamageInfo.CreateDamageInfo(0.1f, "nonlethal"));
                        if (denySounds.Count > 0)
                        {
                            AudioClip sound = denySounds[UnityEngine.Random.Range(0, denySounds.Count)];

                            AudioManager.PlaySound(
                                sound,
                                player.transform.position,
                                1f,
                                1f,
                                1f,
                                false,
                                1f,
                                null,
                                "");
                        }
                        hand.SetCanInteract(true);
                        holding[hand.id] = false;
                    }
                    else
                    {
                        StopHoldParticle(hand.id);
                        // GenerateBoon sets the cooldown only after an item was actually spawned;
                        // on failure this hand stays off cooldown.
                        GenerateBoon(hand);
                    }

                    holdTime[hand.id] = 0;
                }
            }
            
            /// <summary>
            /// Resolves both static tables into runtime entries. A plain item needs a prefab with
            /// itemData and a positive weight. A transmutation is also dropped, with a warning, if
            /// any prerequisite fails to resolve. Plain entries come first in the result.
            /// </summary>
            private static List<WeightedItem> BuildItemPool()
            {
                List<WeightedItem> result = new List<WeightedItem>();

                foreach (WeightedItem weighted in ItemPool)
                {
                    Item_Object itemObj = CL_AssetManager.GetItemObjectPrefab(weighted.itemID);

                    if (itemObj != null && itemObj.itemData != null && weighted.weight > 0f)
                    {
                        result.Add(new WeightedItem(itemObj, weighted.weight));
                    }
                }

                foreach (WeightedItem weighted in transmutationPool)
                {
                    Item_Object itemObj = CL_AssetManager.GetItemObjectPrefab(weighted.itemID);

                    if (itemObj == null || itemObj.itemData == null || weighted.weight <= 0f)
                        continue;

                    List<Item_Object> prerequisites = new List<Item_Object>();

                    bool valid = true;

                    foreach (string prereqID in weighted.prerequisiteItemIDs)
                    {
                        Item_Object prereqObj = CL_AssetManager.GetItemObjectPrefab(prereqID);

                        if (prereqObj == null || prereqObj.itemData == null)
                        {
                            valid = false;
                            Debug.LogWarning($"[Brink] Missing transmutation prerequisite: {prereqID}");
                            break;
                        }

                        prerequisites.Add(prereqObj);
                    }

                    if (!valid)
                        continue;

                    // Keeps prerequisite IDs and resolved prefabs side by side, in table order.
                    result.Add(new WeightedItem(itemObj, weighted.weight, weighted.prerequisiteItemIDs)
                    {
                        prerequisiteItems = prerequisites
                    });
                }

                Debug.Log($"[MelvoTec] [Brink] Built runtime item pool: {result.Count}");
                return result;
            }

            /// <summary>
            /// The reward is chosen from what the inventory allows and spawned first. Only then are
            /// the cooldown, the hand release, the follow-up perk, the sound and the notice
            /// applied. Any failure returns before those steps.
            /// </summary>
            private void GenerateBoon(ENT_Player.Hand hand)
            {
                if (player == null)
                    return;

                WeightedItem boon = GetBrinkReward(possibleItems, player);

                if (boon == null)
                {
                    Debug.LogWarning("[MelvoTec] [Brink] No valid item reward!");
                    return;
                }

                // GenerateItem takes a list, so the already chosen reward is wrapped in a
                // single-entry one.
                WeightedItem generatedItem = GenerateItem(
                    new List<WeightedItem> { boon },
                    hand
                );

                if (generatedItem == null)
                {
                    Debug.LogWarning("[MelvoTec] [Brink] Failed to spawn selected item!");
                    return;
                }

                Debug.Log($"[MelvoTec] [Brink] Spawned: {generatedItem.itemID}");

                // Puts only this hand on the full cooldown; the other hand keeps its own timer.
                recoveryTime[hand.id] = recoveryWait;
                hand.SetCanInteract(true);
                holding[hand.id] = false;

                // Each successful boon adds the perk from PeripheralWhiplash.Create with a count
                // of 1.
                player.AddPerk(peripheralWhiplash, 1, true);

                if (acceptSounds.Count > 0)
                {
                    AudioManager.PlaySound(
                        acceptSounds[UnityEngine.Random.Range(0, acceptSounds.Count)],
                        player.transform.position,
                        1f,
                        1f,
                        1f,
                        false,
                        1f,
                        null,
                        ""
                    );
                }

                ShowRandomAcceptNotice();
            }


            public override void OnDestroy(Perk p)
	        {
                base.OnDestroy(p);
	        }

            /// <summary>
            /// Picks one line at random and wraps it in a shimmer tag. The accept notice below uses
            /// the same style.
            /// </summary>
            private void ShowRandomDenyNotice()
            {
                if (denyMessages == null || denyMessages.Length == 0)
                    return;

                string message = denyMessages[UnityEngine.Random.Range(0, denyMessages.Length)];

                NoticeFunction.ShowNotice("<shimmer s=0.1>" + message + "</shimmer>", 25, EntityColor, "Ticketing SDF GreyGlow", 280, 0.3f, 2f, 0.5f);
            }

            private void ShowRandomAcceptNotice()
            {
                if (acceptMessages == null || acceptMessages.Length == 0)
                    return;

                string message = acceptMessages[UnityEngine.Random.Range(0, acceptMessages.Length)];

                NoticeFunction.ShowNotice("<shimmer s=0.1>" + message + "</shimmer>", 25, EntityColor, "Ticketing SDF GreyGlow", 280, 0.3f, 2f, 0.5f);
            }
            
            /// <summary>
            /// Ignores entries without item data or positive weight, both when summing and when
            /// walking. A random point up to the total is reduced by each weight until it drops
            /// below zero. Example: weights 15, 40 and 30 total 85; a point of 50 becomes 35 after
            /// the first entry and -5 after the second, so the second entry is returned. Returns
            /// null for a null, empty or all-invalid list.
            /// </summary>
            private static WeightedItem GetWeightedRandomItem(List<WeightedItem> possibleItems)
            {
                if (possibleItems == null || possibleItems.Count == 0)
                    return null;

                float totalWeight = 0f;

                foreach (WeightedItem entry in possibleItems)
                {
                    if (entry.item != null && entry.item.itemData != null && entry.weight > 0f)
                        totalWeight += entry.weight;
                }

                if (totalWeight <= 0f)
                    return null;

                float randomPoint = UnityEngine.Random.Range(0f, totalWeight);

                foreach (WeightedItem entry in possibleItems)
                {
                    if (entry.item == null || entry.item.itemData == null || entry.weight <= 0f)
                        continue;

                    randomPoint -= entry.weight;

                    if (randomPoint < 0f)
                        return entry;
                }

                return null;
            }

            /// <summary>
            /// Shows a warning notice and adds a buff holding one "roided" entry with max 5 and
            /// amount 0. After a 5-second DOTween delayed call, it kills the player with cause
            /// "peripheralwhiplash". The delayed call checks the player again, since the object may
            /// be gone by then.
            /// </summary>
            private static void KillPlayer(ENT_Player player)
            {
                Debug.Log("[MelvoTec] [Brink] KILLING PLAYER IN 5 SECONDS");
                NoticeFunction.ShowNotice("<shimmer s=0.1><shake a=0.02><b>That probably wasn't a good idea...</b></shake></shimmer>", 24, EntityColor, "Ticketing SDF GreyGlow", 280, 0.3f, 3f, 0.5f);
                BuffContainer roided = new BuffContainer
                {
                    id = "melvotec_periphery_overload_buff",

                    loseOverTime = false,
                    loseRate = 0,
                    buffTime = 1f,
                    multiplier = 1f,
                    loseRateEffectedByPerks = false,

                    buffs = new List<BuffContainer.Buff>()
                    {
                        new BuffContainer.Buff()
                        {
                            id = "roided",

                            maxAmount = 5f,
                            amount = 0f
                        }
                    }
                };
                player.AddNewBuff(roided);
                DG.Tweening.DOVirtual.DelayedCall(5, () =>
                {
                    if (player != null) player.Kill("peripheralwhiplash");
                });
            }

            /// <summary>
            /// Clones the chosen prefab's item data, so the given item is a new Item rather than
            /// the prefab's own data.
            /// </summary>
            private static WeightedItem GenerateItem(
                List<WeightedItem> possibleItems,
                ENT_Player.Hand hand)
            {
                if (possibleItems == null || possibleItems.Count == 0)
                {
                    Debug.LogWarning("[MelvoTec] [Brink] No items available!");
                    return null;
                }

                WeightedItem selected =
                    GetWeightedRandomItem(possibleItems);

                if (selected?.item?.itemData == null)
                {
                    Debug.LogWarning("[MelvoTec] [Brink] Selected item has no item data!");
                    return null;
                }

                Item item = selected.item.itemData.GetClone();

                if (item == null)
                {
                    Debug.LogWarning("[MelvoTec] [Brink] Failed to clone item!");
                    return null;
                }

                // Given items have zero worth.
                item.worth = 0;
                
                if (item.itemTags == null)
                    item.itemTags = new List<string>();
                
                // This tag is what lets the InitializeInHand patch find the item later.
                if (!item.itemTags.Contains(BRINK_TAG))
                    item.itemTags.Add(BRINK_TAG);
                
                // A granted blink eye carries a single use.
                if (item.handItemAsset is HandItem_BlinkEye)
                {
                    item.SetFirstDataStringsofType("uses", "1");
                }

                // Each prerequisite is matched by prefab name to a distinct inventory item.
                // Matches are removed from a working copy, so a doubled prerequisite needs two
                // items. A missing match returns null before the new item is placed or anything is
                // consumed.
                if (selected.IsTransmutation)
                {
                    List<Item> inventoryItems =
                        new List<Item>(Inventory.instance.GetItems());

                    List<Item> consumedPrerequisites =
                        new List<Item>();

                    foreach (Item_Object prerequisite in selected.prerequisiteItems)
                    {
                        Item match = inventoryItems.FirstOrDefault(x =>
                            x != null &&
                            x.prefabName == prerequisite.itemData.prefabName
                        );

                        if (match == null)
                        {
                            Debug.LogWarning($"[Brink] Missing prerequisite: {prerequisite.name}");
                            return null;
                        }

                        consumedPrerequisites.Add(match);
                        inventoryItems.Remove(match);
                    }

                    // Spawn replacement first
                    Inventory.instance.AddItemToHand(
                        item,
                        hand
                    );

                    // Then remove prerequisites
                    foreach (Item consumed in consumedPrerequisites)
                    {
                        // Destroyed only after the new item is in the hand.
                        RemoveInventoryItem(consumed);
                        Debug.Log($"[Brink] Consumed prerequisite: {consumed.prefabName}");
                    }
                }
                else
                {
                    Inventory.instance.AddItemToHand(
                        item,
                        hand
                    );
                }

                return selected;
            }
            
            /// <summary>
            /// Checks each transmutation against a fresh copy of the inventory, so candidates are
            /// judged independently and two candidates may count the same items. Example: an
            /// inventory with item_beans, item_blinkeye and item_injector makes the
            /// item_beans_periphery entry eligible.
            /// </summary>
            private static List<WeightedItem> GetAvailableTransmutations(List<WeightedItem> possibleItems, ENT_Player player)
            {
                List<WeightedItem> eligibleTransmutations = new List<WeightedItem>();

                List<Item> inventoryItems = Inventory.instance.GetItems();

                foreach (WeightedItem candidate in possibleItems)
                {
                    if (!candidate.IsTransmutation)
                        continue;
                    
                    List<Item> remainingInventory = new List<Item>(inventoryItems);

                    bool valid = true;

                    foreach (Item_Object prerequisite in candidate.prerequisiteItems)
                    {
                        Item match = remainingInventory.FirstOrDefault(x =>
                            x != null &&
                            x.prefabName == prerequisite.itemData.prefabName
                        );

                        if (match == null)
                        {
                            valid = false;
                            break;
                        }

                        remainingInventory.Remove(match);
                    }

                    if (valid)
                        eligibleTransmutations.Add(candidate);
                }

                return eligibleTransmutations;
            }
            
            /// <summary>
            /// Skips null or already destroyed items, so a consumed prerequisite is not destroyed
            /// twice.
            /// </summary>
            private static void RemoveInventoryItem(Item item)
            {
                if (item == null || item.hasBeenDestroyed)
                    return;

                item.Destroy(true);
            }

            /// <summary>
            /// Any eligible transmutation beats the plain items. The weighted pick runs among
            /// eligible transmutations only, and the plain pool is used only when none qualify.
            /// </summary>
            private static WeightedItem GetBrinkReward(List<WeightedItem> possibleItems, ENT_Player player)
            {
                List<WeightedItem> eligibleTransmutations = GetAvailableTransmutations(possibleItems, player);

                if (eligibleTransmutations.Count > 0)
                {
                    Debug.Log("[MelvoTec] [Brink] Eligible transmutation found. Prioritising transmutation.");
                    return GetWeightedRandomItem(eligibleTransmutations);
                }

                // The plain pool excludes every transmutation, eligible or not.
                List<WeightedItem> regularItems = possibleItems.Where(x => !x.IsTransmutation).ToList();

                Debug.Log("[MelvoTec] [Brink] No eligible transmutations. Falling back to normal item pool.");

                return GetWeightedRandomItem(regularItems);
            }

            /// <summary>
            /// Keeps at most one effect per hand. The effect is spawned at the player and parented
            /// with its world position kept, so it follows the player.
            /// </summary>
            private void StartHoldParticle(int handID)
            {
                if (holdParticles[handID] != null) return;

                if (player == null) return;

                GameObject particle = UtilFunctions.SpawnParticle(holdParticlePath, player.transform.position, 5);

                if (particle == null) return;

                holdParticles[handID] = particle;

                particle.transform.SetParent(player.transform, true);
            }

            /// <summary>
            /// Stops and clears every child particle system, inactive ones included, then destroys
            /// the object and frees the slot so a new effect can start.
            /// </summary>
            private void StopHoldParticle(int handID)
            {
                GameObject particle = holdParticles[handID];

                if (particle == null) return;

                ParticleSystem[] systems = particle.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem ps in systems)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                UnityEngine.Object.Destroy(particle);
                holdParticles[handID] = null;
            }
        }
    }
}
