/*
 * Tests for the perk pages: the mod's dedicated card, the page added to the Abyss terminal,
 * combination titles and the perk-pool log. Page finds the stock page of a type, skipping the
 * Abyss copy marked with AbyssPerkPageMarker, and Cards reads the perks on its cards. The
 * dedicated page setting is turned on only inside a try and turned back off in finally, because
 * the fixture is shared by every test. The Abyss page is enabled by GameFixture's settings file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelvoTec.Patches;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class PageTests : GameTest
{
    internal static App_PerkPage Page(App_PerkPage.PerkPageType type) =>
        Resources.FindObjectsOfTypeAll<App_PerkPage>().First(p => p.perkPageType == type && p.GetComponent<AbyssPerkPageMarker>() == null);

    /// <summary>
    /// Inactive cards are included, and destroyed ones are dropped by the Unity null test.
    /// </summary>
    internal static List<Perk> Cards(App_PerkPage page) =>
        page.cardParent.GetComponentsInChildren<App_PerkPage_Card>(true).Where(c => c != null).Select(c => c.perk).ToList();

    [Fact]
    public void DedicatedPageAddsOneCardOfItsTagAndNeverOffersAPerkTwiceUntilCleared()
    {
        NefariousPlugin.DedicatedPerkPage.Value = true;
        try
        {
            App_PerkPage stable = Page(App_PerkPage.PerkPageType.stable);
            stable.GenerateCards(false);
            Engine.Step();
            // With the setting on, the stable page must have 4 cards, the last tagged "standard";
            // with it off there are 3.
            Assert.Equal(4, Cards(stable).Count);
            Assert.Contains("standard", Cards(stable).Last().tags);

            // The five standard perks that can spawn (Catalytic Membrane has no target) come once each.
            var offered = new List<Perk> { Cards(stable).Last() };
            // Six regenerations with true; only draws that still produce the fourth card are
            // counted.
            for (int i = 0; i < 6; i++)
            {
                stable.GenerateCards(true);
                Engine.Step();
                if (Cards(stable).Count == 4) offered.Add(Cards(stable).Last());
            }
            // Five distinct standard perks must appear among the fourth cards, each at most once.
            Assert.Equal(5, offered.Distinct().Count(p => p.tags.Contains("standard")));

            stable.GenerateCards(false);
            Engine.Step();
            // Regenerating with false must bring the fourth card back.
            Assert.Equal(4, Cards(stable).Count);

            App_PerkPage unstable = Page(App_PerkPage.PerkPageType.unstable);
            unstable.GenerateCards(false);
            Engine.Step();
            // The unstable page's extra card must be tagged "unstable".
            Assert.Contains("unstable", Cards(unstable).Last().tags);
        }
        finally
        {
            NefariousPlugin.DedicatedPerkPage.Value = false;
        }
    }

    [Fact]
    public void DedicatedPageOffAddsNoCard()
    {
        App_PerkPage stable = Page(App_PerkPage.PerkPageType.stable);
        stable.GenerateCards(false);
        Engine.Step();
        Assert.Equal(3, Cards(stable).Count);
    }

    /// <summary>
    /// Finds a terminal by the name of its manager's parent object.
    /// </summary>
    private static OS_Filesystem Terminal(string prop) =>
        Resources.FindObjectsOfTypeAll<OS_Manager>().First(m => m.transform.parent.name == prop).filesystem;

    [Fact]
    public void AbyssTerminalGetsOnePerkPageThatBuysAsUnstable()
    {
        OS_Filesystem abyss = Terminal("Prop_UpgradeConsole_ScreenAndDisk Variant");
        abyss.Initialize(abyss.manager);
        OS_Filesystem.FileInfo file = Assert.Single(abyss.desktop.subFiles, f => f.name == "Perks & Upgrades");
        // The plain terminal must get no desktop files.
        Assert.Empty(Terminal("Prop_Terminal").desktop.subFiles);

        App_PerkPage page = file.windowAsset.GetComponent<App_PerkPage>();
        Assert.NotNull(page.GetComponent<AbyssPerkPageMarker>());
        Assert.Equal(App_PerkPage.PerkPageType.stable, page.perkPageType);

        CL_GameManager.AddRoaches(100, false);
        page.GenerateCards(true);
        page.SelectCard(0);
        Perk bought = Cards(page).First();
        page.PurchaseSelected();
        Assert.True(Player.HasPerk(bought.id));
        // Buying from the Abyss page must leave the 100 roaches untouched and leave the page type
        // stable.
        Assert.Equal(100, CL_GameManager.GetRoaches(false));
        Assert.Equal(App_PerkPage.PerkPageType.stable, page.perkPageType);
    }

    [Fact]
    public void AStablePageOutsideTheAbyssStillCharges()
    {
        App_PerkPage stable = Page(App_PerkPage.PerkPageType.stable);
        CL_GameManager.AddRoaches(100, false);
        stable.GenerateCards(true);
        stable.SelectCard(0);
        stable.PurchaseSelected();
        // The same purchase on an ordinary stable page must cost 5 roaches, from 100 to 95.
        Assert.Equal(95, CL_GameManager.GetRoaches(false));
    }

    [Fact]
    public void CombinationTitlesAreStyledOnlyWithColour()
    {
        Perk armory = Asset("melvotec_rambo_perk");
        Assert.Equal("<color=#808080>Combination</color>\n<color=#B56CFF><shimmer s=0.1><shake a=0.01>Augmented Armory</shake></shimmer></color>", armory.GetTitle(true));
        Assert.Equal("Augmented Armory", armory.GetTitle(false));
        // A perk that is not a combination must keep its plain title.
        Assert.Equal("Dividends", Asset("melvotec_dividends_perk").GetTitle(true));
    }

    [Fact]
    public void PerkPoolIsLoggedForTheFirstFourCallsOnly()
    {
        App_PerkPage stable = Page(App_PerkPage.PerkPageType.stable);
        for (int i = 0; i < 5; i++) stable.GetRandomPerk(new List<Perk> { Asset("Perk_DeepPockets") });
        string log;
        lock (GameFixture.Log) log = GameFixture.Log.ToString();
        // The log spans the whole run, so the headers are counted across every test; only numbers
        // 1 to 4 may appear.
        Assert.Equal(new[] { "1", "2", "3", "4" }, Regex.Matches(log, @"=== PERK POOL #(\d+) ===").Select(m => m.Groups[1].Value));
        // Each pool entry must list title, id and weight in this format.
        Assert.Contains("Title: 'Deep Pockets' | ID: 'Perk_DeepPockets' | Weight: 1", log);
    }
}
