/*
 * Adds an unstable perk that lets the player press Jump to invert gravity, which spends a charge
 * that refills while gravity is normal. Create builds the Perk once and caches it.
 * PolarityShiftPerkModule runs each frame, tracks charge and cooldown, and switches the shared
 * GravityState on or off. Harmony patches on ENT_Player read GravityState: Movement flips and
 * halves gravity, FallingDamage and GetCurrentFallDistance measure upward travel as a fall, and
 * Jump is skipped while the module reports charge. A spawn patch keeps the perk from being offered
 * to a player who holds Perk_FractalImplant.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using static MelvoTec.Functions.UtilFunctions;
using UnityEngine.Audio;

namespace MelvoTec.Perks.Experimentals
{
    public static class PolarityShift
    {
        /// <summary>
        /// Cached result of Create, so every later call returns the same definition.
        /// PolarityShiftGenPatch reads it to recognise this perk's id and does nothing while it is
        /// still null.
        /// </summary>
        private static ExperimentalDefinition instance = null;
        /// <summary>
        /// This is added to jump, so it lowers jump height by 0.4. The description module shows
        /// its magnitude.
        /// </summary>
        private const float PShiftJumpDebuff = -0.4f;

        /// <summary>
        /// The first call builds and configures the Perk, wraps it, and stores it in instance.
        /// Later calls skip all of that and return the cached object.
        /// </summary>
        public static ExperimentalDefinition Create()
        {
            if (instance != null) return instance;

            // Perk is a ScriptableObject, so Unity requires CreateInstance here rather than a
            // constructor.
            Perk newPerk = ScriptableObject.CreateInstance<Perk>();

            // ----- CORE DEFINITION -----
            newPerk.title = "Polarity Shift";
            newPerk.id = "melvotec_polarityshift_experimental";
            // In an interpolated string the doubled braces become literal braces, so the text
            // keeps the placeholder {pshift_jump%}. Its key matches the one
            // PolarityShiftDescriptionModule answers in GetStatBuff.
            newPerk.description =
                "(+) Press Jump to invert gravity.\r\n" +
                "(+) Double jumps grant additional charge.\r\n" +
                $"<color=#ED4040>(-) {{pshift_jump%}}% reduced jump height.</color>\r\n" +
                "<color=#ED4040>(-) Falling upwards drains stamina.</color>\r\n" +
                "<color=#ED4040>(-) Fall damage is applied when falling upwards.</color>\r\n" +
                "<color=#ED4040>(-) No jumping while you have charge.</color>";
            newPerk.flavorText = "Spinning, spinning...";

            // ----- STACKING / CURVE SETUP (safe defaults) -----
            newPerk.perkType = Perk.PerkType.unstable;
            // The perk cannot stack past one copy, and the constant curve returns 1 across the
            // whole 0 to 1 range.
            newPerk.canStack = false;
            newPerk.stackMax = 1;
            newPerk.useBuff = true;
            newPerk.buffMultiplier = 1f;
            newPerk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);

            // ----- BUFF CONTAINER -----
            newPerk.buff = new BuffContainer
            {
                id = "melvotec_polarityshift_buff",
                loseOverTime = false,
                loseRate = 0f,
                buffTime = 1f,
                multiplier = 1f,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff
                    {
                        // In each entry, amount equals maxAmount, so the buff starts at its cap.
                        // The addJump entry uses PShiftJumpDebuff, which keeps it in step with the
                        // figure the description module reports.
                        id = "reduceFallDamageDistance",
                        maxAmount = 1,
                        amount = 1f,
                    },
                    new BuffContainer.Buff
                    {
                        id = "addJump",
                        maxAmount = PShiftJumpDebuff,
                        amount = PShiftJumpDebuff,
                    },
                    new BuffContainer.Buff
                    {
                        id = "addAirControl",
                        maxAmount = 0.25f,
                        amount = 0.25f,
                    }
                }
            };

            // ----- MODULES -----
            newPerk.modules = new List<PerkModule>
            {
                new PolarityShiftPerkModule(),
                new PolarityShiftDescriptionModule()
            };

            // ----- VISUAL ASSETS -----
            PerkDefinition.FetchVanillaPerkAssets("Perk_MetabolicStasis", newPerk);

            newPerk.tags.Add("unstable-mixed");
            // instance is assigned only after the perk is fully built, so a cached definition is
            // always complete.
            instance = new ExperimentalDefinition(newPerk);
            return instance;
        }

        /// <summary>
        /// A description-only module. It supplies the number behind the pshift_jump placeholder and
        /// has no gameplay effect of its own.
        /// </summary>
        [System.Serializable]
        public class PolarityShiftDescriptionModule : PerkModule
        {
            /// <summary>
            /// For "pshift_jump" it returns the size of the jump penalty scaled by the streamlining
            /// multiplier. With total set, it uses the perk's current stack evaluation; otherwise
            /// it uses the projected stack multiplier. If there is no player or no streamlining
            /// perk, the multiplier is 1 and the plain 0.4 is returned.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                if (key == "pshift_jump")
                {
                    // GetPlayer may return null (for example, in menus). The null-conditional then
                    // yields a null perk, which falls back to a multiplier of 1.
                    ENT_Player player = ENT_Player.GetPlayer();
                    Perk streamliningPerk = player?.GetPerk("melvotec_streamlining_perk");
                    float streamliningMultiplier = streamliningPerk == null
                        ? 1f
                        : total ? streamliningPerk.GetStackEvaluationMultiplier() : PerkDefinition.GetProjectedStackMultiplier(streamliningPerk);

                    // The magnitude of PShiftJumpDebuff. For example, a streamlining multiplier
                    // of 1.5 shows 60.
                    return -PShiftJumpDebuff * streamliningMultiplier;
                }
                // Any other key yields NaN, not zero.
                return Mathf.NaN;
            }
        }

        // Clean gravity state holder
        public static class GravityState
        {
            /// <summary>
            /// The single player whose gravity is inverted. Null means no one's is. Only one player
            /// can be active at a time.
            /// </summary>
            public static ENT_Player ActivePlayer { get; private set; }

            public static bool IsActive(ENT_Player player)
            {
                return ActivePlayer == player;
            }

            /// <summary>
            /// Replaces any player who was active before; it does not stack.
            /// </summary>
            public static void Activate(ENT_Player player)
            {
                ActivePlayer = player;
            }

            /// <summary>
            /// The frame number in which Deactivate was last called with suppressJump. The start
            /// value of -1 can never equal Time.frameCount.
            /// </summary>
            private static int suppressJumpFrame = -1;

            /// <summary>
            /// Calls for a player who is not the active one are ignored. This way, clearing state
            /// for one player never ends another player's inversion.
            /// </summary>
            public static void Deactivate(ENT_Player player, bool suppressJump = false)
            {
                if (ActivePlayer != player) return;

                ActivePlayer = null;

                if (suppressJump)
                {
                    // Recording the current frame keeps ShouldBlockJump true for the rest of this
                    // frame only. The Jump press that ended the inversion is then reported as
                    // blocked.
                    suppressJumpFrame = Time.frameCount;
                }
                // Otherwise: no suppression
            }

            /// <summary>
            /// True while the player is inverted, and also during the one frame in which Deactivate
            /// ran with suppressJump.
            /// </summary>
            public static bool ShouldBlockJump(ENT_Player player)
            {
                return IsActive(player) || suppressJumpFrame == Time.frameCount;
            }
        }

        /// <summary>
        /// A per-frame state machine with three branches. While inverted, charge drains and grip is
        /// reduced. After charge runs out, a cooldown counts down. Otherwise charge refills and a
        /// Jump press starts inversion. The module also drives the perk bar and the counter text.
        /// </summary>
        public class PolarityShiftPerkModule : PerkModule
        {
            /// <summary>
            /// Charge is measured in seconds of inversion, because Update subtracts Time.deltaTime
            /// from it. At the base maximum of 10 and a refill rate of 0.5 per second, refilling
            /// from empty takes 20 seconds.
            /// </summary>
            private const float BaseMaxCharge = 10f;
            private const float RechargeRate = 0.5f;
            /// <summary>
            /// Applies only when charge runs out. Cancelling with Jump keeps the remaining charge
            /// and starts no cooldown.
            /// </summary>
            private const float CooldownDuration = 25f;

            /// <summary>
            /// Reads the static currentModule, not a particular instance. It is true whenever
            /// charge remains and no cooldown is running, idle or inverted. PolarityShiftJumpPatch
            /// therefore blocks normal jumps at all those times.
            /// </summary>
            public static bool HasCharge
            {
                get => currentModule != null && currentModule.chargeTime > 0 && currentModule.cooldownTime <= 0;
            }

            private float chargeTime = 0f;
            private float cooldownTime = 0f;
            private ENT_Player player;
            private Perk perk;

            /// <summary>
            /// The most recently initialised module. OnDestroy clears it only if it still points at
            /// the destroyed instance.
            /// </summary>
            private static PolarityShiftPerkModule currentModule = null;

            // Duration scaling
            // - Extra Jumps: +25% of base charge per jump.
            // - Temporary Jump Bonus: +5% of base per jump.

            private static readonly AccessTools.FieldRef<ENT_Player, int> TemporaryJumps = AccessTools.FieldRefAccess<ENT_Player, int>("temporaryExtraJumpsRemaining");

            /// <summary>
            /// Worked example: extraJumps 1, no addExtraJumps buff, and one double-jump perk with
            /// jumpsPerStack 1 at stack 2 give 3 jumps, worth 0.75. Two temporary jumps add 0.10.
            /// The maximum is then 10 × 1.85 = 18.5 seconds. With no player it stays at 10.
            /// </summary>
            private float GetMaxCharge()
            {
                if (player == null) return BaseMaxCharge;

                // Existing multi-jump pickups (extraJumps + addExtraJumps buff)
                int persistentJumps = player.extraJumps;
                // A fractional buff rounds up (0.3 counts as 1). Negative values are clamped to 0.
                int buffJumps = Mathf.Max(0, Mathf.CeilToInt(player.curBuffs.GetBuff("addExtraJumps")));
                int perkJumps = GetPerkDoubleJumpCount();

                // Temporary jump bonus (e.g., mushroom reinforcement, temporary boosts)
                int tempJumps = TemporaryJumps(player);

                // Temporary jumps are left out of this total and weighted separately at the lower
                // rate.
                int totalJumps = persistentJumps + buffJumps + perkJumps;

                // Milder scaling percentages
                float extraMultiplier = totalJumps * 0.25f;  // each jump = +25% base
                float tempMultiplier = tempJumps * 0.05f;     // each temp jump = +5% base

                float total = extraMultiplier + tempMultiplier;
                return BaseMaxCharge * (1f + total);
            }

            /// <summary>
            /// Sums jumpsPerStack times stack amount over every PerkModule_DoubleJump in every
            /// perk. Null perks and perks without modules are skipped.
            /// </summary>
            private int GetPerkDoubleJumpCount()
            {
                if (player == null || player.perks == null) return 0;

                int totalDoubleJumps = 0;

                foreach (var p in player.perks)
                {
                    if (p == null || p.modules == null) continue;

                    foreach (var module in p.modules)
                    {
                        if (module is PerkModule_DoubleJump dj)
                        {
                            totalDoubleJumps += dj.jumpsPerStack * p.GetStackAmount();
                        }
                    }
                }

                return totalDoubleJumps;
            }

            /// <summary>
            /// Below half charge the colour moves from red to white; from half to full it moves
            /// from white to blue. For example, 25% is halfway between red and white, and 75% is
            /// halfway between white and blue. A maximum of zero counts as 0% and shows red.
            /// </summary>
            private Color GetChargeColor()
            {
                float maxCharge = GetMaxCharge();
                float chargePercent = maxCharge > 0f ? Mathf.Clamp01(chargeTime / maxCharge) : 0f;

                if (chargePercent >= 0.5f)
                {
                    // Blue only at 100%
                    return Color.Lerp(Color.white, Color.blue, (chargePercent - 0.5f) * 2f);
                }
                else
                {
                    return Color.Lerp(Color.red, Color.white, chargePercent * 2f);
                }
            }

            /// <summary>
            /// Update returns early until player is set here. Charge starts at the current maximum
            /// with no cooldown, and this instance becomes the one HasCharge reads.
            /// </summary>
            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);
                player = ENT_Player.GetPlayer();
                perk = p;

                chargeTime = GetMaxCharge();
                cooldownTime = 0f;
                perk.SetBarValue(1);
                currentModule = this; // track this instance
            }

            public override void Update()
            {
                base.Update();
                if (player == null) return;

                float maxCharge = GetMaxCharge();

                // Trims stored charge when the maximum shrinks, for example after losing a
                // double-jump perk. Without this, the bar and percentage could go past 100%.
                chargeTime = Mathf.Min(chargeTime, maxCharge);

                // Perk removed → disable immediately
                if (!player.HasPerk("melvotec_polarityshift_experimental"))
                {
                    // Ends inversion without suppressing the jump and refills the charge, so the
                    // perk starts full if it is gained again.
                    GravityState.Deactivate(player);
                    chargeTime = maxCharge; // full charge for next use
                    cooldownTime = 0;
                    return;
                }

                // Gravity is currently active
                if (GravityState.IsActive(player))
                {
                    // A Jump press while inverted ends inversion early and marks the frame for
                    // jump suppression. chargeTime is left as is, so the idle branch refills from
                    // the remaining amount with no cooldown.
                    if (InputManager.GetButton("Jump").Down)
                    {
                        GravityState.Deactivate(player, true);
                        // Swaps the buff added when inversion started for the one added when it
                        // ends. Both lose value at RechargeRate per second.
                        player.RemoveBuff("melvotec_polarityshift_pillsbuff");
                        player.AddNewBuff(new BuffContainer
                        {
                            id = "melvotec_polarityshift_roidedbuff",
                            loseOverTime = true,
                            loseRate = RechargeRate,
                            buffTime = 1f,
                            multiplier = 1f,
                            loseRateEffectedByPerks = false,
                            buffs = new List<BuffContainer.Buff>
                            {
                new BuffContainer.Buff
                {
                    id = "roided",
                    maxAmount = 3,
                    amount = 3,
                }
                            }
                        });

                        // Play sound for gravity disable
                        AudioManager.PlaySound(FindAudioClip("item_artifact_EVA_glove_deactivate"), player.transform, 0.5f, 1f, 1f, false, 1f, default(AudioMixerGroup), "");
                        Debug.Log("[MelvoTec] [Polarity Shift] Gravity disabled.");
                    }
                    else
                    {
                        // One unit of charge per second of inversion.
                        chargeTime -= Time.deltaTime;
                        foreach (var hand in player.hands)
                        {
                            // Each hand with grip above 0.1 loses 1.5 per second but is never
                            // taken below 0.1. For example, grip 0.15 with a frame delta of 0.05
                            // would lose 0.075; this is capped to 0.05, leaving exactly 0.1. Hands
                            // at or below 0.1 are skipped.
                            float gripCurrent = hand.GetGripStrength();
                            if (gripCurrent <= 0.1f)
                            {
                                continue;
                            }

                            float drainAmount = 1.5f * Time.deltaTime;
                            drainAmount = Mathf.Min(drainAmount, gripCurrent - 0.1f);
                            hand.DamageGripStrength(drainAmount);
                        }

                        // The bar reads empty for the whole inversion; the percentage text shows
                        // the remaining charge instead.
                        if (perk != null) perk.SetBarValue(0);

                        // Running out forces gravity back without jump suppression and starts the
                        // 25-second cooldown. The rest of this block mirrors the manual cancel.
                        if (chargeTime <= 0f)
                        {
                            chargeTime = 0f;
                            GravityState.Deactivate(player);
                            cooldownTime = CooldownDuration;
                            player.RemoveBuff("melvotec_polarityshift_pillsbuff");
                            player.AddNewBuff(new BuffContainer
                            {
                                id = "melvotec_polarityshift_roidedbuff",
                                loseOverTime = true,
                                loseRate = RechargeRate,
                                buffTime = 1f,
                                multiplier = 1f,
                                loseRateEffectedByPerks = false,
                                buffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff
                {
                    id = "roided",
                    maxAmount = 3,
                    amount = 3,
                }
            }
                            });

                            // Play sound for gravity disable
                            AudioManager.PlaySound(FindAudioClip("item_artifact_EVA_glove_deactivate"), player.transform, 0.5f, 1f, 1f, false, 1f, default(AudioMixerGroup), "");
                            Debug.Log("[MelvoTec] [Polarity Shift] Charge exhausted. Cooldown started.");
                        }
                    }
                }
                else if (cooldownTime > 0f)
                {
                    // The bar fills as the cooldown counts down. With 10 seconds left it shows 1 −
                    // 10/25 = 0.6.
                    cooldownTime -= Time.deltaTime;

                    if (perk != null)
                    {
                        perk.SetBarValue(1f - Mathf.Clamp01(cooldownTime / CooldownDuration));
                    }

                    // Cooldown finished → full recharge
                    if (cooldownTime <= 0f)
                    {
                        cooldownTime = 0f;
                        // A finished cooldown always refills to the current maximum at once. This
                        // differs from a manual cancel, which refills gradually.
                        chargeTime = maxCharge;
                        AudioManager.PlaySound(FindAudioClip("double_jump_recharge"), player.transform.position, 0.5f, 1f, 1f,false, 1f, default(AudioMixerGroup), "");
                        Debug.Log("[MelvoTec] [Polarity Shift] Fully recharged.");

                        // Reset bar to full
                        if (perk != null) perk.SetBarValue(1f);
                    }
                }
                else
                {
                    // Gravity is off, charge is regenerating
                    chargeTime = Mathf.Min(chargeTime + RechargeRate * Time.deltaTime, maxCharge);
                    // Refills at 0.5 per second up to the maximum. For example, 4 of 10 becomes 5
                    // after two seconds, and the bar reads 0.5.
                    if (perk != null) perk.SetBarValue(maxCharge > 0f ? chargeTime / maxCharge : 0f);

                    // Any positive charge is enough to start, so even a small refill after a
                    // cancel allows a short inversion. Draining begins in the next Update, because
                    // this frame has already taken the idle branch.
                    if (InputManager.GetButton("Jump").Down && chargeTime > 0f)
                    {
                        Activate();

                        AudioManager.PlaySound(FindAudioClip("item_artifact_EVA_glove_deactivate"), player.transform, 0.5f, 1f, 1f, false, 1f, default(AudioMixerGroup), "");

                        player.RemoveBuff("melvotec_polarityshift_roidedbuff");
                        player.AddNewBuff(new BuffContainer
                        {
                            id = "melvotec_polarityshift_pillsbuff",
                            loseOverTime = true,
                            loseRate = RechargeRate,
                            buffTime = 1f,
                            multiplier = 1f,
                            loseRateEffectedByPerks = false,
                            buffs = new List<BuffContainer.Buff>
                        {
                            new BuffContainer.Buff
                            {
                                id = "pilled",
                                maxAmount = 3,
                                amount = 3,
                            }
                        }
                        });
                    }
                }
            }

            /// <summary>
            /// Does nothing if Initialize found no player.
            /// </summary>
            private void Activate()
            {
                if (player == null) return;
                GravityState.Activate(player);
                Debug.Log("[MelvoTec] [Polarity Shift] Gravity inverted!");
            }

            /// <summary>
            /// Returns an empty string without a player and "0%" when the maximum is not positive.
            /// Otherwise the percentage is rounded up, so 3.21 of 10 shows 33%. It is shown only
            /// while the static HasCharge is true, so during cooldown the text is empty and only
            /// the bar is seen.
            /// </summary>
            public override string GetCounterString()
            {
                if (player == null)
                    return "";

                float maxCharge = GetMaxCharge();
                if (maxCharge <= 0f)
                    return "0%";

                // --- Normal calculation (uses max charge for scaling) ---
                float totalChargePercent = Mathf.Clamp01(chargeTime / maxCharge) * 100f;

                // Choose color for total bar
                Color mainColor = GetChargeColor();
                string main = $"<color=#{ColorUtility.ToHtmlStringRGB(mainColor)}>{Mathf.CeilToInt(totalChargePercent)}%</color>";

                if (HasCharge)
                {
                    return main;
                }
                return "";
            }

            /// <summary>
            /// Ends any inversion for this player and resets the bar. currentModule is cleared only
            /// if it still points here, so a newer module's registration is kept.
            /// </summary>
            public override void OnDestroy(Perk p)
            {
                if (player != null)
                {
                    GravityState.Deactivate(player);
                }

                p.SetBarValue(1);
                base.OnDestroy(p);
                if (currentModule == this) currentModule = null;
            }
        }

        /// <summary>
        /// Negates and halves gravity only for the duration of ENT_Player.Movement. For example,
        /// gravity 20 becomes −10 inside the call and is then restored. The stored field never
        /// stays inverted, so repeated frames do not compound the change.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Movement")]
        public static class PolarityShiftGravityPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, out float __state)
            {
                // __state hands the original value to the Finalizer, so it is saved before the
                // early return for players who are not inverted.
                __state = __instance.gravity;

                if (!GravityState.IsActive(__instance))
                    return;

                __instance.gravity = -0.5f * __state;
            }

            /// <summary>
            /// A finalizer rather than a postfix, so gravity is restored even if Movement throws.
            /// Returning __exception unchanged lets any exception propagate.
            /// </summary>
            [HarmonyFinalizer]
            public static System.Exception Finalizer(ENT_Player __instance, float __state, System.Exception __exception)
            {
                __instance.gravity = __state;
                return __exception;
            }
        }

        /// <summary>
        /// While a player is inverted, this patch replaces ENT_Player.FallingDamage entirely. It
        /// measures upward travel from where the rise began and applies damage as a fall would.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "FallingDamage")]
        public static class PolarityShiftFallDamagePatch
        {
            private static readonly AccessTools.FieldRef<ENT_Player, Vector3> CorrectedVelocity = AccessTools.FieldRefAccess<ENT_Player, Vector3>("correctedVelocity");
            private static readonly AccessTools.FieldRef<ENT_Player, bool> IsSwimming = AccessTools.FieldRefAccess<ENT_Player, bool>("isSwimming");

            /// <summary>
            /// Shared tracking for one player's current rise. Reset clears it only for that same
            /// player.
            /// </summary>
            private static ENT_Player trackedPlayer;
            private static bool rising;
            private static float riseStartHeight;
            private static float riseHurtTime;

            private static void Reset(ENT_Player player)
            {
                if (trackedPlayer != player)
                {
                    return;
                }

                trackedPlayer = null;
                rising = false;
                riseStartHeight = 0f;
                riseHurtTime = 0f;
            }

            /// <summary>
            /// Height gained since the rise began, never negative. It is 0 unless this player is
            /// currently tracked as rising.
            /// </summary>
            public static float GetUpwardFallDistance(ENT_Player player)
            {
                if (!rising || trackedPlayer != player)
                {
                    return 0f;
                }

                float currentHeight = CL_GameManager.gMan.GetPlayerCorrectedHeight();
                return Mathf.Max(currentHeight - riseStartHeight, 0f);
            }

            [HarmonyPrefix]
            public static bool Prefix(ENT_Player __instance)
            {
                // Normal gravity: drop any stale rise and let the original method run.
                if (!GravityState.IsActive(__instance))
                {
                    Reset(__instance);
                    return true;
                }

                // In these states the original is still skipped, so no fall damage of either kind
                // applies while inverted.
                if (__instance.dead || __instance.IsHanging() || IsSwimming(__instance) || __instance.noclip)
                {
                    Reset(__instance);
                    return false;
                }

                float verticalVelocity = CorrectedVelocity(__instance).y;
                float currentHeight = CL_GameManager.gMan.GetPlayerCorrectedHeight();

                // Upward speed above 3 counts as falling upwards. The start height is recorded on
                // the first such frame only.
                if (verticalVelocity > 3f)
                {
                    if (!rising || trackedPlayer != __instance)
                    {
                        trackedPlayer = __instance;
                        riseStartHeight = currentHeight;
                        rising = true;
                        riseHurtTime = 0f;
                    }

                    float riseDistance = Mathf.Max(currentHeight - riseStartHeight, 0f);
                    float reducedFallDistance = __instance.GetCurrentMaxFallDistance();
                    // Past the allowed distance, 0.1 damage is dealt at once and then once per
                    // second, as riseHurtTime counts down. Beyond four times the distance the
                    // player is killed. For example, with a limit of 10, ticks begin after 10
                    // units and death comes after 40.
                    if (riseDistance > reducedFallDistance)
                    {
                        if (riseHurtTime > 0f)
                        {
                            riseHurtTime -= Time.deltaTime;
                        }
                        else
                        {
                            riseHurtTime = 1f;
                            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(0.1f, "falling");
                            __instance.Damage(info);
                        }

                        if (riseDistance > reducedFallDistance * 4f && !__instance.dead)
                        {
                            __instance.Kill("falling");
                        }
                    }
                    else
                    {
                        // Resetting the timer means the first frame over the limit deals damage
                        // right away.
                        riseHurtTime = 0f;
                    }

                    return false;
                }

                // The rise has ended (upward speed at or below 3), so landing damage is settled
                // once. Example: a rise of 40 with a limit of 10 gives ceil(20/15) + 1 = 3. A rise
                // of 15 gives ceil(−5/15) + 1 = 1.
                if (rising && trackedPlayer == __instance)
                {
                    float riseDistance = Mathf.Max(currentHeight - riseStartHeight, 0f);
                    float reducedFallDistance = __instance.GetCurrentMaxFallDistance();
                    float baseLandingFallDamage = Mathf.Ceil((riseDistance - (reducedFallDistance + 10f)) / 15f) + 1f;

                    if (riseDistance > reducedFallDistance)
                    {
                        List<string> tags = new List<string>
                        {
                        "fall-land"
                        };
                        Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(baseLandingFallDamage, "falling", tags, null);
                        __instance.Damage(info);
                    }

                    // Cleared whether or not damage was dealt, so the next rise starts measuring
                    // afresh.
                    Reset(__instance);
                }

                return false;
            }
        }

        /// <summary>
        /// Leaves every other perk alone. For this perk, spawning is forced off only when the local
        /// player holds Perk_FractalImplant. If no player is found, the original result is kept.
        /// </summary>
        [HarmonyPatch(typeof(Perk), "CanSpawn")]
        public static class PolarityShiftGenPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Perk __instance, ref bool __result)
            {
                if (instance == null || __instance == null) return;
                if (__instance.id != instance.Perk.id) return;

                ENT_Player player = CL_GameManager.gMan?.localPlayer;
                if (player == null)
                {
                    Debug.Log("[MelvoTec] [PolarityShift] Can't find player");
                    return;
                }

                if (player.HasPerk("Perk_FractalImplant"))
                {
                    Debug.Log("[MelvoTec] [PolarityShift] Fractal Implant detected. Preventing spawn.");
                    __result = false;
                    return;
                }
            }
        }

        /// <summary>
        /// While a player is inverted, their current fall distance becomes the upward distance from
        /// the damage patch. This is 0 whenever no rise is being tracked.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "GetCurrentFallDistance")]
        public static class PolarityShiftFallDistancePatch
        {
            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, ref float __result)
            {
                if (!GravityState.IsActive(__instance))
                    return;

                __result = PolarityShiftFallDamagePatch.GetUpwardFallDistance(__instance);
            }
        }

        /// <summary>
        /// For a player with this perk, the original Jump is skipped whenever HasCharge is true.
        /// Normal jumps therefore work only with empty charge or during cooldown. Players without
        /// the perk are unaffected.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        public static class PolarityShiftJumpPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(ENT_Player __instance)
            {
                if (!__instance.HasPerk("melvotec_polarityshift_experimental"))
                    return true;

                return !PolarityShiftPerkModule.HasCharge;
            }
        }

    }
}
