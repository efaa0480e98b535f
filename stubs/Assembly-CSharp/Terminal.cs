// Stand-in for the game's terminals: the OS with its desktop files, windows, and the upgrade
// console's perk page that deals cards from the perk pool and sells the selected one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class OS_Window : MonoBehaviour { }

public class OS_Manager : MonoBehaviour
{
    public Transform worldInterface;
    public OS_Filesystem filesystem;

    private void Start() => filesystem.Initialize(this);
}

public class OS_Filesystem : MonoBehaviour
{
    [Serializable]
    public class FileInfo
    {
        public enum fileType { folder, document, app }

        public string name;
        public fileType type;
        public bool useCustomFiletype;
        public Vector2 position;
        public OS_Window windowAsset;
        public string data;
        public Sprite icon;
        public Sprite openIcon;
        public List<FileInfo> subFiles = new();
    }

    [Serializable]
    public class FileIcon
    {
        public string name;
        public Sprite icon;
        public Sprite openIcon;
    }

    public FileInfo desktop = new() { name = "Desktop", type = FileInfo.fileType.folder };
    public List<FileIcon> icons = new();
    public OS_Manager manager;

    public void Initialize(OS_Manager o) => manager = o;

    public FileIcon GetIcon(string type)
    {
        FileIcon found = icons.FirstOrDefault(i => i.name == type);
        if (found == null) icons.Add(found = new FileIcon { name = type, icon = new Sprite { name = type }, openIcon = new Sprite { name = type + "_open" } });
        return found;
    }

    public void CreateFile(FileInfo file, FileInfo folder) => folder.subFiles.Add(file);
}

public class App_PerkPage_Card : MonoBehaviour
{
    public App_PerkPage page;
    public Perk perk;
    public bool selected;

    public void Initialize(App_PerkPage page, Perk perk)
    {
        this.page = page;
        this.perk = perk;
    }

    public void DeselectCard() => selected = false;
}

public class App_PerkPage : MonoBehaviour
{
    public enum PerkPageType { stable = 0, unstable = 1 }

    public PerkPageType perkPageType;
    public App_PerkPage_Card cardAsset;
    public Transform cardParent;
    public int cardCount = 3;
    [SerializeField] private List<App_PerkPage_Card> cards = new();

    private Perk.PerkPool[] Pools => perkPageType == PerkPageType.stable
        ? new[] { Perk.PerkPool.Standard, Perk.PerkPool.Upgrade, Perk.PerkPool.Passives }
        : new[] { Perk.PerkPool.Unstable, Perk.PerkPool.unstable };

    /// <summary>Deals new cards from the perks of this page's pools that can spawn.</summary>
    public void GenerateCards(bool refresh)
    {
        foreach (App_PerkPage_Card old in cards) Destroy(old.gameObject);
        cards.Clear();
        List<Perk> pool = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets
            .Where(p => Pools.Contains(p.spawnPool) && p.CanSpawn()).ToList();
        for (int i = 0; i < cardCount && pool.Count > 0; i++)
        {
            Perk perk = GetRandomPerk(pool);
            pool.Remove(perk);
            App_PerkPage_Card card = Instantiate(cardAsset, cardParent.position, Quaternion.identity, cardParent);
            card.Initialize(this, perk);
            cards.Add(card);
        }
    }

    /// <summary>A perk drawn by its effective spawn chance.</summary>
    public Perk GetRandomPerk(List<Perk> perkList)
    {
        float total = perkList.Sum(p => p.spawnSettings?.GetEffectiveSpawnChance() ?? 1f);
        float point = UnityEngine.Random.Range(0f, total);
        foreach (Perk perk in perkList)
        {
            point -= perk.spawnSettings?.GetEffectiveSpawnChance() ?? 1f;
            if (point < 0f) return perk;
        }
        return perkList.LastOrDefault();
    }

    public void SelectCard(int index)
    {
        foreach (App_PerkPage_Card card in cards) card.DeselectCard();
        cards[index].selected = true;
    }

    /// <summary>Buys the selected card: a stable page charges its cost in roaches, an unstable one nothing.</summary>
    public void PurchaseSelected()
    {
        App_PerkPage_Card card = cards.FirstOrDefault(c => c.selected);
        if (card == null) return;
        if (perkPageType == PerkPageType.stable)
        {
            if (CL_GameManager.GetRoaches(false) < card.perk.cost) return;
            CL_GameManager.AddRoaches(-card.perk.cost, false);
        }
        ENT_Player.GetPlayer().AddPerk(card.perk);
        cards.Remove(card);
        Destroy(card.gameObject);
    }
}
