/*
 * Tests for bindings, each taken by id through GameTest.Take before its effects are read back.
 * They check pill bottles and stamina buffs, grip gained from AddGripStrength and grip left after
 * a second of sprinting. They also check the speed debuff and knockback after a hit, and held
 * items dropped on damage. Every test starts from the reset player GameTest builds, with the
 * random seed fixed at 7, so the random drops repeat from run to run.
 */
using System.Linq;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class BindingTests : GameTest
{
    /// <summary>
    /// Holds Sprint for the given game time and then releases it, so later steps run without
    /// sprinting.
    /// </summary>
    private static void Sprint(float seconds)
    {
        InputManager.SetButton("Sprint", true);
        Engine.Run(seconds);
        InputManager.SetButton("Sprint", false);
    }

    [Fact]
    public void OsteoporosisWeakensStaminaAndGivesTwoPillBottles()
    {
        Take("melvotec_fragility_binding");
        Assert.Equal(2, Inv.bagItems.Count(i => i.prefabName == "Item_Hands_PillBottle"));
        // The third argument of Assert.Equal on floats is the number of decimal places compared.
        Assert.Equal(7.5f, Player.GetCurrentGripStrengthTimer(0), 3);
        Assert.Equal(-0.3f, Player.curBuffs.GetBuff("addStaminaRegen"), 3);

        Player.hands[0].gripStrength = 2f;
        // Adding 2 to a grip of 2 must end at 3 rather than 4 while this binding is held.
        Player.hands[0].AddGripStrength(2f);
        Assert.Equal(3f, Player.hands[0].gripStrength, 3);

        // Sprinting drains 1.5 a second against a regeneration of 2 × 0.7.
        Player.hands[0].gripStrength = 3f;
        Sprint(1f);
        // Only one decimal place is compared, since a second of stepping gives only an approximate
        // total: 3 + 1.4 - 1.5 = 2.9.
        Assert.Equal(3f + 1.4f - 1.5f, Player.hands[0].gripStrength, 1);
        Assert.Contains("Reduces maximum stamina by <color=#ED4040>28.7%", Player.GetPerk("melvotec_fragility_binding").GetDescription(false, false, false, false));
    }

    [Fact]
    public void OsteoporosisUnnerfedIsHarsherAndScoresMore()
    {
        Take("melvotec_fragilityawful_binding");
        // The harsher variant must carry a 1.5 score bonus while the normal one stays at 1.
        Assert.Equal(1.5f, TrinketRegistry.Bindings["melvotec_fragilityawful_binding"].ScoreMultiplierBonus);
        Assert.Equal(1f, TrinketRegistry.Bindings["melvotec_fragility_binding"].ScoreMultiplierBonus);
        Assert.Equal(-0.75f, Player.curBuffs.GetBuff("addStaminaRegen"), 3);
        Player.hands[0].gripStrength = 2f;
        Player.hands[0].AddGripStrength(2f);
        // Here adding 2 to 2 ends at 2.5, half a point less than with the normal binding.
        Assert.Equal(2.5f, Player.hands[0].gripStrength, 3);
        Player.hands[0].gripStrength = 3f;
        Sprint(1f);
        Assert.Equal(3f + 0.5f - 1f, Player.hands[0].gripStrength, 1);
    }

    [Fact]
    public void ComboedSlowsAndPushesAwayFromAHit()
    {
        Take("melvotec_tagteam_binding");
        // A zero-damage hit is the control case: it must not start the knockback buff.
        Player.Damage(new Damageable.DamageInfo { amount = 0f, direction = new Vector3(1f, 0f, 0f) });
        Assert.Null(Player.curBuffs.GetBuffContainer("melvotec_tagteam_binding_yeet_buff"));
        Player.Damage(new Damageable.DamageInfo { amount = 1f, direction = new Vector3(1f, 0f, 0f) });
        Assert.Equal(-1f, Player.curBuffs.GetBuff("addSpeed"), 3);
        Engine.Step();
        // The hit came along +x, so after one step the player must have moved to negative x.
        Assert.True(Player.transform.position.x < 0f);
        // After five seconds the knockback buff container must be gone again.
        Engine.Run(5f);
        Assert.Null(Player.curBuffs.GetBuffContainer("melvotec_tagteam_binding_yeet_buff"));
    }

    [Fact]
    public void ButterfingersDropsHeldItemsOnDamageButNeverTheHammer()
    {
        Take("melvotec_butterfingers_binding");
        Hold("item_hammer", 0);
        Hold("item_beans", 1);
        // Drops are random, so the loop allows up to 20 hits and stops once the right hand is
        // empty.
        for (int hits = 0; hits < 20 && !Player.hands[1].IsFree(); hits++)
        {
            Player.Damage(Damageable.DamageInfo.CreateDamageInfo(0.1f, "test"));
            // Health is refilled after every hit so that the repeated damage can never kill the
            // player.
            Player.health = Player.maxHealth;
        }
        Assert.True(Player.hands[1].IsFree());
        Assert.False(Player.hands[0].IsFree());
        // The dropped beans must still exist as an object rather than being destroyed.
        Assert.Contains(Resources.FindObjectsOfTypeAll<Item_Object>(), o => o.name == "Item_Hands_Beans");
        Assert.Contains("40%", Asset("melvotec_butterfingers_binding").GetDescription(false, false, false, false));
    }

    [Fact]
    public void ButterfingersDropsAnItemInUseOnceItIsFree()
    {
        Take("melvotec_butterfingers_binding");
        HandItem eye = Hold("item_blinkeye", 1);
        eye.Use();
        // The loop also ends if the eye leaves the hand another way, so the next assert tests only
        // the drop.
        for (int hits = 0; hits < 20 && !Player.hands[1].IsFree() && Player.hands[1].GetHandItem() == eye; hits++)
        {
            Player.Damage(Damageable.DamageInfo.CreateDamageInfo(0.1f, "test"));
            Engine.Step();
        }
        Assert.False(Player.hands[1].IsFree());
        // Once use stops, one step must be enough for a pending drop to take the item.
        eye.StopUse();
        Engine.Step();
        Assert.True(Player.hands[1].IsFree());
    }
}
