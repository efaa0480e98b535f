// Stand-in for the game's content: reads GameData.txt (its perks, items, sounds, fonts, effects,
// perk pages, and the terminals and vending machine of Game-Main) into plain assets; art is blank.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// GameData.txt is read once, on first use, from the assembly's embedded resource and split into
/// pipe-separated fields; blank lines and lines starting with "#" are skipped, and Lines picks
/// entries by their first field. Load turns these entries into the base database: perks, item
/// prefabs, audio clips (a length of "0.5" seconds gives 22050 samples at 44100 Hz), fonts (the one
/// marked "default" becomes the default font), particle hierarchies with a particle system on the
/// last node, and perk pages that share one card prefab. Prefabs are created inactive. BuildScene
/// resolves vending entries such as "name=price" through CL_AssetManager, so it runs after Load's
/// database is added.
/// </summary>
internal static class GameData
{
    private static readonly Lazy<List<string[]>> entries = new(() =>
    {
        using var reader = new StreamReader(typeof(GameData).Assembly.GetManifestResourceStream("GameData.txt"));
        return reader.ReadToEnd().Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split('|'))
            .ToList();
    });

    private static IEnumerable<string[]> Lines(string kind) => entries.Value.Where(f => f[0] == kind);

    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.SetActive(false);
        return go;
    }

    public static WKAssetDatabase Load()
    {
        var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        db.id = "base";
        foreach (string[] f in Lines("perk"))
        {
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = perk.id = f[1];
            perk.title = f[2];
            perk.description = f[2];
            perk.perkType = Enum.Parse<Perk.PerkType>(f[3]);
            perk.spawnPool = Enum.Parse<Perk.PerkPool>(f[4]);
            perk.stackMax = int.Parse(f[5]);
            perk.canStack = perk.stackMax > 1;
            perk.cost = 5;
            perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0.5f);
            perk.spawnSettings = new SpawnTable.SpawnSettings();
            perk.icon = new Sprite { name = perk.id + "_icon" };
            if (f.Length > 6 && f[6] == "doublejump") perk.modules.Add(new PerkModule_DoubleJump());
            db.perkAssets.Add(perk);
        }
        foreach (string[] f in Lines("item")) db.itemPrefabs.Add(ItemPrefab(f));
        foreach (string[] f in Lines("clip"))
            AudioClip.Create(f[1], (int)(float.Parse(f[2], CultureInfo.InvariantCulture) * 44100), 1, 44100, false);
        foreach (string[] f in Lines("font"))
        {
            var font = new TMP_FontAsset { name = f[1] };
            if (f.Length > 2 && f[2] == "default") TMP_Settings.defaultFontAsset = font;
        }
        foreach (string[] f in Lines("particle"))
        {
            Transform parent = null;
            foreach (string part in f[1].Split('/'))
            {
                GameObject node = Prefab(part);
                node.transform.SetParent(parent, false);
                parent = node.transform;
            }
            parent.gameObject.AddComponent<ParticleSystem>();
            parent.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material { name = "BlinkTarget", shader = new Shader { name = "Particles/Additive" } } };
        }
        var card = Prefab("App_PerkPage_Card").AddComponent<App_PerkPage_Card>();
        foreach (string[] f in Lines("page"))
        {
            GameObject page = Prefab("App_PerkPage_" + f[1]);
            page.AddComponent<OS_Window>();
            var app = page.AddComponent<App_PerkPage>();
            app.perkPageType = Enum.Parse<App_PerkPage.PerkPageType>(f[1]);
            app.cardAsset = card;
            app.cardParent = new GameObject("Cards").transform;
            app.cardParent.SetParent(page.transform, false);
        }
        return db;
    }

    private static Item_Object ItemPrefab(string[] f)
    {
        Type handType = f[3] switch
        {
            "food" => typeof(HandItem_Food),
            "buff" => typeof(HandItem_Buff),
            "grub" => typeof(HandItem_Buff_Grub),
            "blinkeye" => typeof(HandItem_BlinkEye),
            "shoot" => typeof(HandItem_Shoot),
            _ => typeof(HandItem)
        };
        var handItem = (HandItem)Prefab(f[2]).AddComponent(handType);
        handItem.anim = handItem.gameObject.AddComponent<Animator>();
        if (handItem is HandItem_Buff buffItem)
        {
            string[] buff = f[7].Split('=');
            buffItem.buff = new BuffContainer
            {
                id = f[1] + "_buff",
                loseOverTime = true,
                loseRate = 0.1f,
                buffs = new List<BuffContainer.Buff> { new() { id = buff[0], maxAmount = float.Parse(buff[1], CultureInfo.InvariantCulture), amount = float.Parse(buff[1], CultureInfo.InvariantCulture) } }
            };
        }
        var itemObject = Prefab(f[1]).AddComponent<Item_Object>();
        itemObject.itemData = new Item
        {
            itemName = f[1],
            prefabName = f[2],
            worth = int.Parse(f[4]),
            itemTags = f[5].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
            data = f[6].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
            handItemAsset = handItem
        };
        return itemObject;
    }

    /// <summary>The terminals and the vending machine of Game-Main.</summary>
    public static void BuildScene()
    {
        foreach (string[] f in Lines("terminal"))
        {
            var prop = new GameObject(f[1]);
            var screen = new GameObject("Screen");
            screen.transform.SetParent(prop.transform, false);
            var manager = screen.AddComponent<OS_Manager>();
            manager.worldInterface = screen.transform;
            manager.filesystem = screen.AddComponent<OS_Filesystem>();
        }
        foreach (string[] f in Lines("vending"))
        {
            var machine = new GameObject("ENV_VendingMachine").AddComponent<ENV_VendingMachine>();
            foreach (string[] entry in f[1].Split(',').Select(e => e.Split('=')))
            {
                machine.items.Add(CL_AssetManager.GetItemObjectPrefab(entry[0]));
                machine.prices.Add(int.Parse(entry[1]));
            }
        }
    }
}
