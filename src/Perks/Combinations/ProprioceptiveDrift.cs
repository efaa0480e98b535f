/*
 * Defines the Proprioceptive Drift combo perk, which turns an extra jump into a dash along the
 * camera's facing. Every player jump passes through the Jump patch. Its prefix hands the current
 * velocity to JumpDetectionFunction.BeginJump and saves the total of regular and temporary extra
 * jumps. Its postfix calls FinishJump with whether that total dropped. HandleExtraJump, subscribed
 * to ExtraJumpEvents through RegisterEvents, checks the perk and forwards to the dash module held
 * in the static Module field. Dash rewrites the private vel field by reflection, adds a short
 * pilled buff and plays a sound.
 */
using HarmonyLib;
using MonoMod.Utils;
using MelvoTec.Functions;
using MelvoTec.Perks.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MelvoTec.Perks.Combinations
{
    public static class ProprioceptiveDrift
    {
        /// <summary>
        /// Cached result of Create; null until the first call.
        /// </summary>
        private static ComboDefinition instance;

        /// <summary>
        /// Set by ProprioceptiveDriftDashModule.Initialize. While it is null no dash happens, and
        /// if several modules initialize, the last one is kept.
        /// </summary>
        public static ProprioceptiveDriftDashModule Module;

        public static ComboDefinition Create()
        {
            if (instance is not null)
                return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            {
                perk.title = "Proprioceptive Drift";
                perk.id = "melvotec_proprioceptivedrift_perk";
                perk.description = "(+) Replaces your double jumps with an omnidirectional dash towards the direction you are facing.\r\n(+) Dashes retain all momentum.\r\n(+) Grants a double jump.\r\n(-) -15% reach.";
                perk.flavorText = "";
                perk.perkType = Perk.PerkType.perk;
                perk.canStack = false;
                perk.stackMax = 1;
                perk.useBuff = true;
                perk.buffMultiplier = 1.0f;
                perk.multiplierCurve = AnimationCurve.Constant(0.0f, 1.0f, 1.0f);

                // Raises air control by 0.25, lowers reach by 0.15 to match the described −15%,
                // and applies −0.5 to addStaminaAfterExtraJump.
                perk.buff = new BuffContainer
                {
                    id = "melvotec_proprioceptivedrift_buff",
                    loseOverTime = false,
                    loseRate = 0.0f,
                    buffTime = 1.0f,
                    multiplier = 1.0f,
                    loseRateEffectedByPerks = false,
                    buffs = new List<BuffContainer.Buff>
                    {
                        new BuffContainer.Buff
                        {
                            id = "addAirControl",
                            maxAmount = 0.25f,
                            amount = 0.25f
                        },
                        new BuffContainer.Buff
                        {
                            id = "addReach",
                            maxAmount = -0.15f,
                            amount = -0.15f
                        },
                        new BuffContainer.Buff
                        {
                            id = "addStaminaAfterExtraJump",
                            maxAmount = -0.5f,
                            amount = -0.5f
                        }
                    }
                };

                // The dash module puts itself into Module when its Initialize runs.
                perk.modules = new List<PerkModule>
                {
                    new ProprioceptiveDriftDashModule(),
                    new ProprioceptiveDriftJumpModule()
                };

                PerkDefinition.FetchVanillaPerkAssets("Perk_U_T1_EmployeeMotivator", perk);
            };

            // The combo needs Unstoppable Conviction in its first slot and Rabbit DNA or Pulse
            // Bladder in its second.
            instance = new ComboDefinition(
                perk: perk,
                firstSlotPerks: [
                    "Perk_U_T3_UnstoppableConviction"
                ],
                secondSlotPerks: [
                    "Perk_RabbitDNA",
                    "Perk_U_T2_PulseBladder",
                ]
            );

            // Subscription happens only when EventRegistry invokes RegisterEvents, not here.
            EventRegistry.Add(RegisterEvents);

            return instance;
        }

        public static void RegisterEvents()
        {
            // Removing first makes repeated calls leave a single subscription, since the static
            // method group compares equal to the one added before.
            ExtraJumpEvents.OnExtraJumpWithVelocity -= HandleExtraJump;
            ExtraJumpEvents.OnExtraJumpWithVelocity += HandleExtraJump;
        }

        // Handles the extra jump and provides data to pass on to the dash effect, if it is a dash
        private static void HandleExtraJump(ENT_Player player, Vector3? originalVelocity)
        {
            // Players without the perk keep whatever the extra jump already did; only holders are
            // dashed.
            if (!player.HasPerk("melvotec_proprioceptivedrift_perk"))
            {
                return;
            }

            // Find the dash script and run it, passing on the original velocity
            Module?.Dash(player, originalVelocity);
        }

        public class ProprioceptiveDriftDashModule : PerkModule
        {
            /// <summary>
            /// Resolved once. If ENT_Player has no field named vel this is null, and Dash returns
            /// without effect.
            /// </summary>
            private static readonly FieldInfo VelocityField =
                AccessTools.Field(typeof(ENT_Player), "vel");

            // Store athis perk specifically, get called by GrantPerk (Base Call)
            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);

                // Publishes this instance so the static HandleExtraJump can reach it.
                Module = this;
            }

            // Dash the player
            public void Dash(ENT_Player player, Vector3? originalVelocity = null)
            {
                if (VelocityField == null || player == null)
                    return;
                
                // Direction the player is facing
                Vector3 aim = player.cam.transform.forward.normalized;

                // The actual result of the jump
                Vector3 postJumpVelocity = (Vector3)VelocityField.GetValue(player);

                // Use the old velocity if it's provided
                if (originalVelocity != null)
                {
                    // Remove the y movement from the jump (highly suspected, this was calculated before the jump)
                    Vector3 original = originalVelocity.Value;
                    // Example: original (10, −5, 0) and post-jump (10, 8, 0). The clamp gives (10,
                    // 0, 0), the difference is (0, 8, 0) of length 8, and adding |original| ≈
                    // 11.18 gives about 19.18.
                    Vector3 difference = postJumpVelocity - new Vector3(original.x, Mathf.Max(original.y, 0.0f), original.z); // Old difference
                    // Lengths are added, not vectors, so the jump's impulse always adds speed
                    // whatever its direction relative to the old motion.
                    float originalMagnitude = original.magnitude + difference.magnitude; // new magnitude

                    // Apply enhancement from dash peroe
                    VelocityField.SetValue(player, aim * (originalMagnitude + 0.01f));
                }
                else // Otherwise, just use the current velocity
                {
                    // Keeps the current speed but points it along the aim; the extra 0.01 means
                    // even a standstill ends with a small speed along aim.
                    VelocityField.SetValue(player, aim * (postJumpVelocity.magnitude + 0.01f));
                }

                // If this perk is active, apply a brief grace period in which you might be able to repeat the jump without properly landing.
                player.AddNewBuff(new BuffContainer()
                {
                    id = "melvotec_proprioceptivedrift_pillsbuff",
                    loseOverTime = true,
                    loseRate = 1.0f,
                    buffTime = 1.0f,
                    multiplier = 1.0f,
                    loseRateEffectedByPerks = false,
                    buffs = new List<BuffContainer.Buff>
                    {
                        new BuffContainer.Buff
                        {
                            id = "pilled",
                            maxAmount = 3f,
                            amount = 3f
                        }
                    }
                });

                // Play a throw sound, whynot
                PlayDashSound(player, UtilFunctions.FindAudioClip("item_rebar_thrown"), 2.0f);
            }

            /// <summary>
            /// Plays a one-shot 3D sound at the player by spawning a child GameObject. A null
            /// player or clip, such as a failed FindAudioClip lookup, skips it.
            /// </summary>
            public static void PlayDashSound(ENT_Player player, AudioClip clip, float volume = 1f)
            {
                if (player == null || clip == null)
                    return;

                GameObject soundObj = new GameObject("DashSound");
                // Parenting keeps the sound following the player while it plays; passing false
                // keeps local rather than world coordinates.
                soundObj.transform.SetParent(player.transform, false);
                soundObj.transform.localPosition = Vector3.zero;

                AudioSource audioSource = soundObj.AddComponent<AudioSource>();
                audioSource.clip = clip;
                audioSource.volume = volume;
                audioSource.spatialBlend = 1f; // 3D sound

                // The Destroy call that follows removes the object 0.1 s after the clip ends, so
                // each dash creates and cleans up its own object.
                audioSource.Play();

                // Destroy after playback
                UnityEngine.Object.Destroy(soundObj, clip.length + 0.1f);
            }
        }

        // Extra jump logic lol
        public class ProprioceptiveDriftJumpModule : CustomDoubleJumpModule
        {
            // Dash logic
            public override bool ConsumeDoubleJump(out bool overrideForce)
            {
                // Defers to the base double-jump handling unchanged; the dash itself runs from the
                // extra-jump event.
                return base.ConsumeDoubleJump(out overrideForce);
            }
        }

        /// <summary>
        /// Applied to every Jump call, with or without the perk; the perk check happens later in
        /// HandleExtraJump.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        public static class ProprioceptiveDriftJumpPatch
        {
            /// <summary>
            /// Regular and temporary counts are summed, so spending either kind of extra jump is
            /// detected.
            /// </summary>
            private static readonly FieldInfo ExtraJumpsField =
                AccessTools.Field(typeof(ENT_Player), "extraJumpsRemaining");
            private static readonly FieldInfo TemporaryExtraJumpsField =
                AccessTools.Field(typeof(ENT_Player), "temporaryExtraJumpsRemaining");
            private static readonly FieldInfo VelocityField =
                AccessTools.Field(typeof(ENT_Player), "vel");

            // Starts the jump detection system
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, out int __state)
            {
                // Get our current velocity
                Vector3 velocity = (Vector3)VelocityField.GetValue(__instance);

                // Begin the jump, we use ints here cause FuckYouHarmonyPatchSystem
                JumpDetectionFunction.BeginJump(__instance, velocity);

                // Example: one regular and one temporary extra jump give 2 here. If the jump
                // spends one, the postfix reads 1 and reports an extra jump.
                __state = (int)ExtraJumpsField.GetValue(__instance) + (int)TemporaryExtraJumpsField.GetValue(__instance);
            }

            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, int __state)
            {
                // If the sum is unchanged, as when no extra jump was used, FinishJump receives
                // false.
                int afterDJumps = (int)ExtraJumpsField.GetValue(__instance) + (int)TemporaryExtraJumpsField.GetValue(__instance);

                // Finish the jump
                JumpDetectionFunction.FinishJump(__instance, afterDJumps < __state);
            }
        }
    }
}
