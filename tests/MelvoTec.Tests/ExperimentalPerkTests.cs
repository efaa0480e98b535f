using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class ExperimentalPerkTests : GameTest
{
    private const string Whiplash = "melvotec_peripheralwhiplash_debuff";

    [Fact]
    public void BleedingEdgeRegeneratesLowGripAndDrainsHealthDownToOne()
    {
        Take("melvotec_bleedingedge_experimental");
        Player.hands[0].gripStrength = 2f;
        Engine.Step();
        // One step at grip 2 must add (2 + 2) / 60, about 0.067.
        Assert.Equal(2f + (2f + 2f) / 60f, Player.hands[0].gripStrength, 3);
        // Grip is forced to zero before each of 61 steps, so the drain keeps running and must
        // leave health near 9.
        for (int i = 0; i < 61; i++)
        {
            Player.hands[0].gripStrength = 0f;
            Engine.Step();
        }
        Assert.InRange(Player.health, 8.9f, 9.1f);

        Player.health = 1.5f;
        for (int i = 0; i < 5; i++)
        {
            Player.hands[0].gripStrength = 0f;
            Engine.Run(1f);
        }
        // Starting at 1.5 health, five seconds of drain must stop at 1 and never kill the player.
        Assert.True(Player.health >= 1f);
        Assert.False(Player.dead);
    }

    [Fact]
    public void BleedingEdgeDoesNothingAboveHalfGrip()
    {
        Take("melvotec_bleedingedge_experimental");
        Engine.Run(2f);
        // Grip starts at the base value set by GameTest, so no drain and no health loss is
        // expected.
        Assert.Equal(Player.maxHealth, Player.health);
    }

    [Fact]
    public void DejaVuGivesBackCopiesOfFoodAndBuffsButNotGrubs()
    {
        Take("melvotec_dejavu_experimental", 3);
        // Three stacks of Deja Vu must give an inventory capacity of 4.
        Assert.Equal(4, Inv.GetCapacity());
        for (int i = 0; i < 6; i++) ((HandItem_Food)Hold("item_beans")).Eat();
        for (int i = 0; i < 6; i++) Hold("item_injector").Use();
        for (int i = 0; i < 6; i++) Hold("item_grub").Use();
        // Copies are random, so only a range of 1 to 6 is checked for six uses, while grubs must
        // never be copied.
        Assert.InRange(Inv.bagItems.Count(i => i.prefabName == "Item_Hands_Beans"), 1, 6);
        Assert.InRange(Inv.bagItems.Count(i => i.prefabName == "Item_Hands_Injector"), 1, 6);
        Assert.DoesNotContain(Inv.bagItems, i => i.prefabName == "Item_Hands_Grub");
    }

    [Fact]
    public void DejaVuCopiesABlinkEyeOnlyOnItsLastCharge()
    {
        Take("melvotec_dejavu_experimental", 3);
        // Up to ten eyes are used up, stopping as soon as the first copy reaches the bag.
        for (int eyes = 0; eyes < 10 && Inv.bagItems.Count == 0; eyes++)
        {
            HandItem eye = Hold("item_blinkeye");
            for (int use = 0; use < 3; use++)
            {
                // The bag must stay empty before each use, so no copy may appear before an eye's
                // last charge.
                Assert.Empty(Inv.bagItems);
                eye.Use();
                Engine.Run(0.3f);
                eye.StopUse();
            }
            Assert.True(Player.hands[0].IsFree());
        }
        Item copy = Assert.Single(Inv.bagItems);
        // The copy must carry a uses value of 3.
        Assert.Equal("3", copy.GetFirstDataStringByType("uses", false));
    }

    /// <summary>
    /// Holds a drop button, releases it, then steps once more so the release is handled.
    /// </summary>
    private static void HoldDrop(float seconds, string button = "Drop_Left")
    {
        InputManager.SetButton(button, true);
        Engine.Run(seconds);
        InputManager.SetButton(button, false);
        Engine.Step();
    }

    /// <summary>
    /// Gives the text of the most recently found text object, or null when none exists.
    /// </summary>
    private static string LastNotice() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().LastOrDefault()?.text;

    [Fact]
    public void HoldingDropOnAnEmptyHandGrantsAnItemAndWhiplashThenDeniesDuringTheCooldown()
    {
        Take("melvotec_thebrink_experimental");
        InputManager.SetButton("Drop_Left", true);
        Engine.Run(1f);
        // The newest active particle object is taken as the one the hold started.
        GameObject particle = Resources.FindObjectsOfTypeAll<ParticleSystem>().Select(p => p.gameObject).LastOrDefault(g => g.activeInHierarchy);
        Assert.NotNull(particle);
        // It must hang under the player's transform.
        Assert.Equal(Player.transform, particle.transform.parent);
        // With the earlier second, the button is held for 2.1 seconds in all.
        Engine.Run(1.1f);
        InputManager.SetButton("Drop_Left", false);
        Engine.Step();

        Item granted = Player.hands[0].GetHandItem().item;
        // The granted item must be worth 0 and carry the perk's item tag.
        Assert.Equal(0, granted.worth);
        Assert.Contains("melvotec_thebrink_itemtag", granted.itemTags);
        Assert.Equal(1, Player.GetPerk(Whiplash).stackAmount);
        Assert.Contains("item_artifact_return_rebar_throw", AudioManager.played);
        Assert.StartsWith("<shimmer s=0.1>", LastNotice());
        // The particle must by now be destroyed or stopped.
        Assert.True(particle == null || !particle.GetComponent<ParticleSystem>().isPlaying);

        // The other hand has its own cooldown; this one denies a hold with 0.1 damage.
        HoldDrop(2.1f, "Drop_Right");
        // The right hand is not on cooldown, so it grants too and the debuff reaches two stacks.
        Assert.Equal(2, Player.GetPerk(Whiplash).stackAmount);
        Inv.DropItemFromHand(Vector3.zero, 0, false, false, false);
        float health = Player.health;
        HoldDrop(2.1f);
        Assert.True(Player.hands[0].IsFree());
        // The denied hold must cost 0.1 health, leave the hand empty and add no stack.
        Assert.Equal(health - 0.1f, Player.health, 3);
        Assert.Equal(2, Player.GetPerk(Whiplash).stackAmount);

        // Waits out the 30-second cooldown from the fixture's settings file.
        Engine.Run(30f, 0.5f);
        HoldDrop(2.1f);
        Assert.False(Player.hands[0].IsFree());
    }

    [Fact]
    public void TheBrinkTransmutesHeldIngredientsAndHalvesItsItemsBuffs()
    {
        Take("melvotec_thebrink_experimental");
        // Three items are put in the bag first so that the grant can consume them.
        foreach (string id in new[] { "item_beans", "item_blinkeye", "item_injector" }) Inv.AddItemToInventoryScreen(Vector3.zero, NewItem(id));
        HoldDrop(2.1f);
        // The held beans must come back as the Periphery variant with the bag emptied.
        Assert.Equal("Item_Hands_Beans_Periphery", Player.hands[0].GetHandItem().item.prefabName);
        Assert.Empty(Inv.bagItems);

        // A normal pill bottle's buff loses at 0.1; granted buff items must lose at 0.2.
        Assert.Equal(0.1f, ((HandItem_Buff)Hold("item_pillbottle", 1)).buff.loseRate);
        HandItem_Buff granted = null;
        // Which item is granted is random, so up to five grants are tried until one holds a buff.
        for (int tries = 0; tries < 5 && granted == null; tries++)
        {
            Inv.DropItemFromHand(Vector3.zero, 0, false, false, false);
            Engine.Run(30f, 0.5f);
            HoldDrop(2.1f);
            granted = Player.hands[0].GetHandItem() as HandItem_Buff;
        }
        Assert.Equal(0.2f, granted.buff.loseRate, 3);
    }

    [Fact]
    public void TheBrinkAndTheAutotomyPerksAreNeverOfferedTogether()
    {
        Perk brink = Asset("melvotec_thebrink_experimental");
        Take("Perk_PartialAwakening");
        // Either perk held must stop the other from being offered.
        Assert.False(brink.CanSpawn());
        Player.RemovePerk(Asset("Perk_PartialAwakening"), true);
        Take("melvotec_thebrink_experimental");
        Assert.False(Asset("Perk_AutotomousSkeleton").CanSpawn());
    }

    [Fact]
    public void PeripheralWhiplashLowersStatsLessWithResistanceAndEachStackEndsAfter210Seconds()
    {
        Take(Whiplash);
        Engine.Step();
        Assert.Equal(-0.09f, Player.curBuffs.GetBuff("addStamina"), 4);
        Assert.Equal(0.05f, Player.curBuffs.GetBuff("addGravity"), 4);
        Assert.Equal(0.05f, Player.curBuffs.GetBuff("massSpeedMult"), 4);
        Take("Perk_U_T3_PeripheralBinding");
        Take("melvotec_peripheraldosing_perk");
        Engine.Step();
        // With Peripheral Binding and Peripheral Dosing, the climb loss is cut to 0.65 of 0.09,
        // i.e. 0.0585.
        Assert.Equal(-0.09f * 0.65f, Player.curBuffs.GetBuff("addClimb"), 4);
        // 0.0585 appears in the description rounded to 5.9%.
        Assert.Contains("by 5.9%", Player.GetPerk(Whiplash).GetDescription(true, false, false, false));

        // Each stack lasts 210 seconds: the perk must remain after 209 and be gone after 211.
        Engine.Run(209f, 0.5f);
        Assert.True(Player.HasPerk(Whiplash));
        Engine.Run(2f, 0.5f);
        Assert.False(Player.HasPerk(Whiplash));
        // The stat must return to exactly 0 once the last stack ends.
        Assert.Equal(0f, Player.curBuffs.GetBuff("addStamina"));
    }

    [Fact]
    public void EachStackExpiresOnItsOwnTimerThroughSaveAndLoad()
    {
        Perk whiplash = Take(Whiplash);
        // The second module is cast to the mod's stack timer so its display type can be set.
        var timer = (MelvoTec.Perks.Modules.PerkModule_StackRemovalTimer)whiplash.modules[1];
        timer.removalTimerDisplayType = PerkModule_RemovalTimer.RemovalTimerDisplayType.Seconds;
        Engine.Run(100f, 0.5f);
        Take(Whiplash);
        // The older stack, 100 seconds in, must show 210 - 100 = 110 remaining.
        Assert.Equal("<size=1.0><color=#9c372f>110", timer.GetCounterString());

        CL_SaveManager.SaveState save = CL_SaveManager.SaveState.Create(CL_SaveManager.SaveType.checkpoint);
        Engine.Run(50f, 0.5f);
        // Fifty seconds after the save, loading it must restore the timers as they were when
        // saved.
        CL_GameManager.gMan.StartCoroutine(save.LoadSave());
        Engine.Run(0.5f, 0.5f);
        whiplash = Player.GetPerk(Whiplash);
        timer = (MelvoTec.Perks.Modules.PerkModule_StackRemovalTimer)whiplash.modules[1];
        timer.removalTimerDisplayType = PerkModule_RemovalTimer.RemovalTimerDisplayType.Stylish;
        Assert.Equal("<size=1.0><color=#9c372f>A Long Time", timer.GetCounterString());

        AudioManager.played.Clear();
        Engine.Run(110f, 0.5f);
        // 110 seconds after loading, the older stack must end alone, playing the healed sound
        // exactly once.
        Assert.Equal(1, Player.GetPerk(Whiplash).stackAmount);
        Assert.Equal(new[] { "player_injury_healed" }, AudioManager.played);
        Engine.Run(100f, 0.5f);
        // The newer stack, with 210 seconds left at the save, must be gone after 210.5 seconds in
        // all.
        Assert.False(Player.HasPerk(Whiplash));
    }

    [Fact]
    public void StackTimersCutShortInTheSaveArePaddedAtFullDuration()
    {
        Take(Whiplash);
        Engine.Run(100f, 0.5f);
        Take(Whiplash);
        ENT_Player.SaveData data = Player.GetSaveData();
        List<string> timers = data.perks.Single(p => p.id == Whiplash).modules[1].data;
        // Keeps only the first three strings of the saved timer data, cutting off the entries
        // after them.
        timers.RemoveRange(3, timers.Count - 3);
        Player.LoadSaveData(data);
        Engine.Run(111f, 0.5f);
        // The older stack still ends on schedule at 110 seconds.
        Assert.Equal(1, Player.GetPerk(Whiplash).stackAmount);
        Engine.Run(90f, 0.5f);
        // At 201 seconds the perk must remain, so the cut stack was restored with a full 210
        // seconds.
        Assert.True(Player.HasPerk(Whiplash));
    }
}
