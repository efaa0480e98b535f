/*
 * Builds a stacking negative perk, cached after the first call, whose buff lowers stamina,
 * climbing and speed and raises gravity and a mass speed value, with a stack removal timer module
 * of duration 210. WhiplashUpdateModule rewrites the buff amounts every frame from the base
 * constants times a resistance factor, which shrinks when the player holds either of two
 * resistance perks. WhiplashDescriptionModule computes the description's placeholder values from
 * the same constants and resistance factor, also multiplied by the stack multiplier. Each module
 * has its own copy of the resistance rule, so a change to one must be made to the other.
 */
using System.Collections.Generic;
using System.Linq;
using MelvoTec.Perks;
using UnityEngine;
using MelvoTec.Perks.Modules;

namespace MelvoTec.Perks.Debuffs
{
    public static class PeripheralWhiplash
    {
        /// <summary>
        /// Base magnitudes shared by the initial buff, the update module and the description
        /// module; statReduction is applied as a negative amount.
        /// </summary>
        private static float statReduction = 0.09f;
        private static float gravityIncrease = 0.05f;
        private static float massSpeedMultiplier = 0.05f;
        private static DebuffDefinition instance;
        public static DebuffDefinition Create()
        {
            if (instance != null)
                return instance;

            Perk newPerk = ScriptableObject.CreateInstance<Perk>();

            newPerk.title = "Peripheral Whiplash";
            newPerk.id = $"{NefariousPlugin.ModTag}_peripheralwhiplash_debuff";
            newPerk.description = $"Reeling from partial unprotected exposure to a periphery, your sense of time and space is ruined.\r\nReduces maximum stamina, climbing, walking and jumping speed by {{whiplash_generaldebuff%}}%.\r\nIncreases gravity by {{whiplash_gravity%}}%.\r\nThe Mass moves {{whiplash_massbuff%}}% faster.";
            newPerk.flavorText = "Should have taken your Cognitivol.";

            newPerk.perkType = Perk.PerkType.Negative;
            newPerk.cost = 1;
            newPerk.canStack = true;
            newPerk.stackMax = 99;

            newPerk.useBuff = true;
            newPerk.buffMultiplier = 1;
            newPerk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);

            newPerk.modules = new List<PerkModule>()
            {
                new WhiplashDescriptionModule(),
                new PerkModule_StackRemovalTimer
                {
                    duration = 210f,
                    removalTimerDisplayType = PerkModule_RemovalTimer.RemovalTimerDisplayType.Big,
                    playHalfTimerSound = false,
                    playRemovalSound = true
                },
                new WhiplashUpdateModule()
            };

            PerkDefinition.FetchVanillaPerkAssets("Perk_FractalImplant", newPerk);

            // The buff is assigned to newPerk after the definition is created, but still before
            // Create returns the instance.
            instance = new DebuffDefinition(newPerk);

            newPerk.buff = new BuffContainer()
            {
                id = $"{NefariousPlugin.ModTag}_peripheralwhiplash_buff",
                loseOverTime = false,
                loseRate = 0,
                buffTime = 1f,
                multiplier = 1f,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff>()
                {
                    new BuffContainer.Buff()
                    {
                        // Initial amounts are the unreduced values; WhiplashUpdateModule
                        // overwrites them with resistance applied once it updates.
                        id = "addStamina",
                        maxAmount = -statReduction,
                        amount = -statReduction
                    },
                    new BuffContainer.Buff()
                    {
                        id = "addClimb",
                        maxAmount = -statReduction,
                        amount = -statReduction
                    },
                    new BuffContainer.Buff()
                    {
                        id = "addSpeed",
                        maxAmount = -statReduction,
                        amount = -statReduction
                    },
                    new BuffContainer.Buff()
                    {
                        id = "addGravity",
                        maxAmount = gravityIncrease,
                        amount = gravityIncrease
                    },
                    new BuffContainer.Buff()
                    {
                        id = "massSpeedMult",
                        maxAmount = massSpeedMultiplier,
                        amount = massSpeedMultiplier
                    },
                }
            };

            return instance;
        }

        [System.Serializable]
        private class WhiplashUpdateModule : PerkModule
        {
            private Perk perk;
            private ENT_Player player;

            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);

                if (p != null)
                {
                    perk = p;
                }

                if (ENT_Player.GetPlayer() != null)
                {
                    player = ENT_Player.GetPlayer();
                }
            }

            /// <summary>
            /// Returns 1 minus the summed reductions: 0.75 with PeripheralBinding alone, 0.9 with
            /// the dosing perk alone, 0.65 with both, and 1 with neither or with no player.
            /// </summary>
            private float GetResistanceMultiplier()
            {
                if (player == null)
                    return 1f;

                float reduction = 0f;

                if (player.HasPerk("Perk_U_T3_PeripheralBinding"))
                    reduction += 0.25f;

                if (player.HasPerk($"{NefariousPlugin.ModTag}_peripheraldosing_perk"))
                    reduction += 0.1f;

                return 1f - reduction;
            }

            private void UpdateBuffSeverity()
            {
                if (perk == null || perk.buff == null)
                    return;

                float resistance = GetResistanceMultiplier();

                // Amounts are recomputed from the base constants rather than the current values,
                // so running every frame does not compound. At resistance 0.65, stamina, climb and
                // speed become -0.0585, and gravity and mass speed become 0.0325.
                foreach (BuffContainer.Buff buff in perk.buff.buffs)
                {
                    switch (buff.id)
                    {
                        case "addStamina":
                        case "addClimb":
                        case "addSpeed":
                            buff.maxAmount = -statReduction * resistance;
                            buff.amount = -statReduction * resistance;
                            break;

                        case "addGravity":
                            buff.maxAmount = gravityIncrease * resistance;
                            buff.amount = gravityIncrease * resistance;
                            break;

                        case "massSpeedMult":
                            buff.maxAmount = massSpeedMultiplier * resistance;
                            buff.amount = massSpeedMultiplier * resistance;
                            break;
                    }
                }
            }

            public override void Update()
            {
                base.Update();

                if (player == null || perk == null)
                    return;

                UpdateBuffSeverity();
            }
        }

        [System.Serializable]
        private class WhiplashDescriptionModule : PerkModule
        {
            private Perk perk;
            private ENT_Player player;

            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);

                if (p != null)
                {
                    perk = p;
                }

                if (ENT_Player.GetPlayer() != null)
                {
                    player = ENT_Player.GetPlayer();
                }
            }

            /// <summary>
            /// Returns NaN for keys outside the whiplash set; the four general keys all share
            /// statReduction.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                switch (key)
                {
                    case "whiplash_stamina":
                    case "whiplash_climb":
                    case "whiplash_speed":
                    case "whiplash_generaldebuff":
                    case "whiplash_gravity":
                    case "whiplash_massbuff":
                        break;
                    default:
                        return float.NaN;
                }

                // The projected multiplier is used unless total is true; with no perk it falls
                // back to 1.
                float stackMultiplier = perk == null
                    ? 1f
                    : total
                        ? perk.GetStackEvaluationMultiplier()
                        : PerkDefinition.GetProjectedStackMultiplier(perk);

                // Example: a stack multiplier of 2 with only PeripheralBinding held gives a scale
                // of 1.5, so whiplash_generaldebuff is 0.135, and whiplash_gravity and
                // whiplash_massbuff are both 0.075.
                float scale = stackMultiplier * GetResistanceMultiplier();

                switch (key)
                {
                    case "whiplash_stamina":
                    case "whiplash_climb":
                    case "whiplash_speed":
                    case "whiplash_generaldebuff":
                        return statReduction * scale;

                    case "whiplash_gravity":
                        return gravityIncrease * scale;

                    case "whiplash_massbuff":
                        return massSpeedMultiplier * scale;
                }

                return float.NaN;
            }

            /// <summary>
            /// Same rule as WhiplashUpdateModule.GetResistanceMultiplier; keep the two in step.
            /// </summary>
            private float GetResistanceMultiplier()
            {
                if (player == null)
                    return 1f;

                float reduction = 0f;

                if (player.HasPerk("Perk_U_T3_PeripheralBinding"))
                    reduction += 0.25f;

                if (player.HasPerk($"{NefariousPlugin.ModTag}_peripheraldosing_perk"))
                    reduction += 0.1f;

                return 1f - reduction;
            }
        }
    }
}
