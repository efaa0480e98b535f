/*
 * Tests for combination perks, which must be granted once the player holds both ingredient perks.
 * Augmented Armory, taken directly under the id in Armory, is then checked on a handgun for fire
 * mode, magazine size and reloads from the bag. It is run with the ammo-addition setting both on
 * and off, and it must also offset the heavy-item slow.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class CombinationTests : GameTest
{
    private const string Armory = "melvotec_rambo_perk";

    [Fact]
    public void OwningBothSlotsGrantsTheCombinationWithASoundAndANotice()
    {
        Take("Perk_HeavyStrike");
        Take("Perk_AmmoSpiracles");
        // The check waits 0.6 seconds of game time, so the grant need not happen in the same step
        // the second perk is taken.
        Engine.Run(0.6f);
        Assert.True(Player.HasPerk(Armory));
        // Heavy Strike must be used up by the combination while Ammo Spiracles stays.
        Assert.False(Player.HasPerk("Perk_HeavyStrike"));
        Assert.True(Player.HasPerk("Perk_AmmoSpiracles"));
        Assert.Contains("perk_loss", AudioManager.played);
        TextMeshProUGUI notice = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Last();
        Assert.Equal("<shake a=0.01>Something within you has changed.</shake>", notice.text);
        Assert.Equal("Ticketing SDF GreyGlow", notice.font.name);
        Engine.Run(3f);
        // The notice counts as null once destroyed, through UnityEngine.Object's overloaded
        // equality, so it must be gone within these three seconds.
        Assert.True(notice == null);
    }

    [Fact]
    public void ProprioceptiveDriftNeedsUnstoppableConvictionAndRabbitDnaOrPulseBladder()
    {
        Take("Perk_U_T3_UnstoppableConviction");
        Engine.Run(0.6f);
        Assert.False(Player.HasPerk("melvotec_proprioceptivedrift_perk"));
        Take("Perk_U_T2_PulseBladder");
        Engine.Run(0.6f);
        Assert.True(Player.HasPerk("melvotec_proprioceptivedrift_perk"));
        // Both ingredients must be used up, leaving no perk whose id starts with Perk_.
        Assert.DoesNotContain(Player.perks, p => p.id.StartsWith("Perk_"));
    }

    /// <summary>
    /// Puts a handgun in hand 0 and steps once so the held item is set up before it is read.
    /// </summary>
    private HandItem_Shoot Handgun()
    {
        var gun = (HandItem_Shoot)Hold("item_handgun");
        Engine.Step();
        return gun;
    }

    [Fact]
    public void AugmentedArmoryMakesGunsAutomaticWithBiggerMagazinesAndReloadsFromTheBag()
    {
        Take(Armory);
        Assert.Equal(2, Inv.GetItemsByTag("ammo_10mm").Count);
        Assert.Single(Inv.bagItems, i => i.prefabName == "Item_Hands_Handgun");
        HandItem_Shoot gun = Handgun();
        // 17 is 12 rounds, the count with the addition turned off, plus 5 from the perk.
        Assert.Equal(17, gun.GetAmmo());
        Assert.Equal(1.2f, gun.anim.speed, 3);

        gun.Use();
        Engine.Run(1f);
        Assert.Equal(HandItem_Shoot.FireMode.Auto, gun.fireMode);
        // One second with the trigger held must fire 4 rounds, and release must return the gun to
        // single fire.
        Assert.Equal(17 - 4, gun.GetAmmo());
        gun.StopUse();
        Assert.Equal(HandItem_Shoot.FireMode.Single, gun.fireMode);
        Assert.Equal(0.3f, gun.fireRate);

        // Emptied while the trigger is held, it reloads a magazine from the bag and fires on.
        gun.Use();
        Engine.Run(6f);
        gun.StopUse();
        Assert.Single(Inv.GetItemsByTag("ammo_10mm"));
        // After six seconds of holding, exactly one of the two ammo items must have been used and
        // the magazine partly refilled.
        Assert.InRange(gun.GetAmmo(), 1, 16);
    }

    [Fact]
    public void ConservationModeRefundsShotsInsteadOfGrowingTheMagazine()
    {
        // The setting is shared by every test in the run, so the finally block restores it even if
        // an assert fails.
        NefariousPlugin.AugmentedArmoryAmmoAddition.Value = false;
        try
        {
            Take(Armory);
            HandItem_Shoot gun = Handgun();
            Assert.Equal(12, gun.GetAmmo());
            int shots = 0;
            for (; shots < 8; shots++)
            {
                gun.Use();
                gun.StopUse();
                Engine.Run(0.5f);
            }
            // Eight spaced shots from 12 would leave 4; the lower bound 12 - 8 + 1 = 5 needs at
            // least one refund.
            Assert.InRange(gun.GetAmmo(), 12 - shots + 1, 12);
        }
        finally
        {
            NefariousPlugin.AugmentedArmoryAmmoAddition.Value = true;
        }
    }

    [Fact]
    public void AugmentedArmoryCountersTheHeavyItemPenalty()
    {
        Take(Armory);
        Take("Perk_Item_Heavy");
        Engine.Step();
        // With Heavy item and the armory taken, the net addSlow must be -2.
        Assert.Equal(-2f, Player.curBuffs.GetBuff("addSlow"), 3);
        Player.RemovePerk(Asset("Perk_Item_Heavy"), true);
        Engine.Step();
        // Dropping Heavy item must also remove the armory's counterbuff.
        Assert.Null(Player.curBuffs.GetBuffContainer("melvotec_rambo_counterbuff_buff"));
    }
}
