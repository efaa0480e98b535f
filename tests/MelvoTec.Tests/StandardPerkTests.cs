/*
 * Exercises the mod's standard perks in a running game. Dividends refunds vending purchases and
 * items lost on a disk revival, and is withheld in unlimited mode. Catalytic Membrane spawns only
 * with a suitable owned perk and adds a stack one frame later. Cachexic Instinct holds buff
 * strength, Maladaptive Chitin resists and strikes back, and Streamlining grows its buffs per
 * stack. The inherited helpers Take, Asset, Hold, Inv, Player and Engine acquire perks and items
 * and advance frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class StandardPerkTests : GameTest
{
    private const string Dividends = "melvotec_dividends_perk";

    /// <summary>
    /// Single throws unless exactly one vending machine is loaded.
    /// </summary>
    private static ENV_VendingMachine Machine => Resources.FindObjectsOfTypeAll<ENV_VendingMachine>().Single();

    [Fact]
    public void DividendsRefundsAShareOfVendingSpending()
    {
        Take(Dividends);
        CL_GameManager.AddRoaches(100, false);
        Assert.True(Machine.Buy(1, false, false));
        // The test starts with 100 roaches and buys the item at index 1 for 20. A 40% refund of 20
        // is 8, leaving 88.
        Assert.Equal(100 - 20 + 8, CL_GameManager.GetRoaches(false));
        Assert.Contains("refunds 40% of roaches", Asset(Dividends).GetDescription(true, false, false, false).ToLower());
    }

    [Fact]
    public void NoRefundForAFreeForcedOrFailedPurchase()
    {
        Take(Dividends);
        CL_GameManager.AddRoaches(15, false);
        Machine.Buy(0, false, true);
        Machine.Buy(0, true, false);
        // With only 15 roaches the item costing 20 can't be bought, so the balance stays at 15
        // only if none of the three calls refunded anything.
        Assert.False(Machine.Buy(1, false, false));
        Assert.Equal(15, CL_GameManager.GetRoaches(false));
    }

    [Fact]
    public void DividendsRefundsLostItemsOnADiskRevival()
    {
        Take(Dividends);
        for (int i = 0; i < 8; i++) Inv.AddItemToInventoryScreen(Vector3.zero, NewItem("item_floppy_lost"));
        CL_SaveManager.SaveState save = CL_SaveManager.SaveState.Create(CL_SaveManager.SaveType.disk);
        CL_SaveManager.SaveState checkpoint = CL_SaveManager.SaveState.Create(CL_SaveManager.SaveType.checkpoint);
        // Deja Vu takes two places in the bag, so two floppies (worth 10 each) cannot come back.
        Take("melvotec_dejavu_experimental");
        Player.Kill("test");
        CL_GameManager.gMan.Revive(save);
        Engine.Run(0.1f);
        // Eight floppies were saved, and two can't come back, so six are in the bag.
        Assert.Equal(6, Inv.bagItems.Count);
        // Two lost floppies worth 10 each, refunded at 40%, give 4 each, so 8.
        Assert.Equal(2 * 4, CL_GameManager.GetRoaches(false));

        // Only a revival by disk pays: not a checkpoint revival, nor a plain load.
        Take("melvotec_dejavu_experimental");
        CL_GameManager.gMan.Revive(checkpoint);
        Engine.Run(0.1f);
        Assert.Equal(6, Inv.bagItems.Count);
        Take("melvotec_dejavu_experimental");
        CL_GameManager.gMan.StartCoroutine(save.LoadSave());
        Engine.Run(0.1f);
        // The balance is still 8, so neither the checkpoint revival nor the plain load paid
        // anything.
        Assert.Equal(8, CL_GameManager.GetRoaches(false));
    }

    [Fact]
    public void DividendsIsNeverOfferedInUnlimitedMode()
    {
        Perk dividends = Asset(Dividends);
        Assert.True(dividends.CanSpawn());
        CL_GameManager.GetBaseGamemode().activeSettings.Add("unlimited");
        try
        {
            Assert.False(dividends.CanSpawn());
        }
        finally
        {
            // Removed in finally, so later tests don't run in unlimited mode.
            CL_GameManager.GetBaseGamemode().activeSettings.Remove("unlimited");
        }
    }

    [Fact]
    public void CatalyticMembraneAddsAStackOfAnOwnedPerkOneFrameLater()
    {
        Perk membrane = Asset("melvotec_catalyticmembrane_perk");
        Assert.False(membrane.CanSpawn());
        Perk pockets = Take("Perk_DeepPockets");
        Assert.True(membrane.CanSpawn());
        // Once another perk is owned, the membrane is offered at a chance of 15.
        Assert.Equal(15f, membrane.spawnSettings.GetEffectiveSpawnChance());

        Take("melvotec_catalyticmembrane_perk");
        Assert.Equal(1, pockets.stackAmount);
        Engine.Step();
        Assert.Equal(2, pockets.stackAmount);
        // After the extra stack lands, the membrane's effective chance reads 3.
        Assert.Equal(3f, membrane.spawnSettings.GetEffectiveSpawnChance());
    }

    [Fact]
    public void CatalyticMembraneSkipsDebuffsAndFullPerks()
    {
        Take("melvotec_peripheralwhiplash_debuff");
        Take("Perk_MetabolicStasis");
        Assert.False(Asset("melvotec_catalyticmembrane_perk").CanSpawn());
    }

    [Fact]
    public void CatalyticMembraneTakesBindingsOnlyWithItsToggle()
    {
        Perk membrane = Asset("melvotec_catalyticmembrane_perk");
        Player.AddPerk(TrinketAndBindingFramework.TrinketRegistry.Bindings["melvotec_fragility_binding"].PerkFactory().Single(), 1, true);
        Assert.False(membrane.CanSpawn());
        // With only a binding owned and the toggle off, the membrane isn't offered and its chance
        // reads 3.
        Assert.Equal(3f, membrane.spawnSettings.GetEffectiveSpawnChance());

        NefariousPlugin.CatalyticMembraneBindings.Value = true;
        try
        {
            Assert.True(membrane.CanSpawn());
        }
        finally
        {
            // Reset in finally, since the config value outlives this test.
            NefariousPlugin.CatalyticMembraneBindings.Value = false;
        }
    }

    [Fact]
    public void CachexicInstinctKeepsBuffsAtFullStrengthUntilTheyExpire()
    {
        Hold("item_pillbottle").Use();
        Engine.Run(2f);
        // Without the perk, the pill buff has dropped to 0.4 two seconds after use.
        Assert.Equal(0.4f, Player.curBuffs.GetBuff("addStaminaRegen"), 2);

        Take("melvotec_cachexicinstinct_perk");
        Hold("item_pillbottle").Use();
        Engine.Run(2f);
        // With the perk, the buff still reads 0.5 at the same moment.
        Assert.Equal(0.5f, Player.curBuffs.GetBuff("addStaminaRegen"), 3);
        // Eleven seconds after use the buff container is gone, so the perk doesn't stop the buff
        // from expiring.
        Engine.Run(9f);
        Assert.Null(Player.curBuffs.GetBuffContainer("item_pillbottle_buff"));

        Perk cachexic = Asset("melvotec_cachexicinstinct_perk");
        Player.RemovePerk(cachexic, true);
        Take("Perk_MetabolicStasis");
        // With Metabolic Stasis owned instead, Cachexic Instinct's spawn chance reads 15.
        Assert.Equal(15f, cachexic.spawnSettings.GetEffectiveSpawnChance());
    }

    [Fact]
    public void MaladaptiveChitinResistsHealsAndStrikesBack()
    {
        Take("melvotec_maladaptivechitin_perk");
        Engine.Step();
        var attacker = new GameObject("Attacker").AddComponent<GameEntity>();
        var hit = Damageable.DamageInfo.CreateDamageInfo(2f, "bite", null, attacker);
        Player.Damage(hit);
        // A 2 damage bite is cut by 15% to 1.7, so health goes from 10 to 8.3, and the attacker
        // takes 1 back.
        Assert.Equal(10f - 2f * 0.85f, Player.health, 3);
        Assert.Equal(9f, attacker.health);
        Assert.Equal(0f, Player.healDelay);
        Engine.Run(1f);
        // Heal delay is 0 while the perk is owned, so one second later health has regained more
        // than 0.4.
        Assert.True(Player.health > 10f - 2f * 0.85f + 0.4f);

        Player.RemovePerk(Asset("melvotec_maladaptivechitin_perk"));
        Assert.Equal(3f, Player.healDelay);
    }

    [Fact]
    public void ChitinNeverStrikesBackForChitinSelfDeadOrUndamageableSources()
    {
        Take("melvotec_maladaptivechitin_perk");
        var attacker = new GameObject("Attacker").AddComponent<GameEntity>();
        Player.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, "chitin", new() { "chitin" }, attacker));
        Player.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, "bite", null, Player));
        Player.Damage(Damageable.DamageInfo.CreateDamageInfo(0f, "bite", null, attacker));
        var wall = new GameObject("Wall").AddComponent<GameEntity>();
        wall.damageable = false;
        Player.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, "bite", null, wall));
        Assert.Equal(10f, attacker.health);
        Assert.Equal(10f, wall.health);
        // Four hits: one tagged "chitin", one from the player itself, one of zero damage and one
        // from an undamageable source. None strikes back, but the three hits of 1 still land at
        // 85%: 10 - 2.55 = 7.45.
        Assert.Equal(10f - 3f * 0.85f, Player.health, 3);
    }

    [Fact]
    public void StreamliningBuffsAndDescribesEachStack()
    {
        Perk asset = Asset("melvotec_streamlining_perk");
        // The asset's text starts at 40% air control and 10% speed, with lines joined by \r\n.
        Assert.StartsWith("(+) Improves air control by 40%.\r\n(+) 10% increased", asset.GetDescription(false, false, false, false));
        Take("melvotec_streamlining_perk");
        Assert.Equal(0.4f, Player.curBuffs.GetBuff("addAirControl"), 3);
        Assert.Equal(0.1f, Player.curBuffs.GetBuff("addSpeed"), 3);
        Assert.Equal(0.1f, Player.curBuffs.GetBuff("addJump"), 3);
        // With one stack owned, the asset's text reads 52% and 13%, the amounts at two stacks.
        // Each stack adds 12 points of air control and 3 of speed and jump.
        Assert.StartsWith("(+) Improves air control by 52%.\r\n(+) 13% increased", asset.GetDescription(false, false, false, false));
    }

    [Fact]
    public void StreamliningBuffsGrowWithEachStackAsItsTotalDescriptionSays()
    {
        Perk owned = Take("melvotec_streamlining_perk", 3);
        Assert.StartsWith("(+) Improves air control by 64%.\r\n(+) 16% increased", owned.GetDescription(true, false, false, false));
        // Three stacks: air control 40 + 2 × 12 = 64%, and speed and jump 10 + 2 × 3 = 16%.
        Assert.Equal(0.64f, Player.curBuffs.GetBuff("addAirControl"), 3);
        Assert.Equal(0.16f, Player.curBuffs.GetBuff("addSpeed"), 3);
        Assert.Equal(0.16f, Player.curBuffs.GetBuff("addJump"), 3);

        Player.RemovePerk(owned);
        // After RemovePerk, air control is back at the two-stack value of 52%.
        Assert.Equal(0.52f, Player.curBuffs.GetBuff("addAirControl"), 3);
    }
}
