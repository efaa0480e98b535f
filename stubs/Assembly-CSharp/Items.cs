// Stand-in for the game's items and inventory: item data with tags and data strings, the items
// held in hands (food, buffs, the blink eye, guns), the bag with its capacity, pouches and drops.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Items carry tags and "type:value" data strings, and the hand items keep their state there: the
/// blink eye writes "uses" and the gun writes "ammo" back after each change, so clones and saves
/// keep these values. AddItemToHand instantiates the item's hand-item asset and binds it through
/// InitializeInHand, and ClearHand destroys it again. Consume calls Item.Destroy, which calls
/// Inventory.Remove, and that takes the item out of the bag, the pouches and any hand holding it.
/// Capacity is baseCapacity plus the floored addCapacity buff, so 8 plus a buff of 2.7 gives 10.
/// GetClone copies the tag and data lists but not the hand item or the destroyed flag. Restore
/// clones every saved item, fills hands by index and empties any pouch that the save lacks.
/// </summary>
[Serializable]
public class Item
{
    public string itemName;
    public string prefabName;
    public int worth;
    public List<string> itemTags = new();
    public List<string> data = new();
    public HandItem handItemAsset;
    public bool hasBeenDestroyed;
    [NonSerialized] private HandItem handItem;

    public Item GetClone() => new()
    {
        itemName = itemName,
        prefabName = prefabName,
        worth = worth,
        itemTags = new List<string>(itemTags),
        data = new List<string>(data),
        handItemAsset = handItemAsset
    };

    public bool HasTag(string tag) => itemTags != null && itemTags.Contains(tag);

    public HandItem GetHandItem() => handItem;

    public void InitializeInHand(HandItem inHand)
    {
        handItem = inHand;
        inHand.item = this;
        inHand.Initialize();
    }

    /// <summary>Data strings are "type:value"; the value of the first of that type, or "".</summary>
    public string GetFirstDataStringByType(string type, bool includeType)
    {
        string entry = data.FirstOrDefault(d => d.StartsWith(type + ":"));
        if (entry == null) return "";
        return includeType ? entry : entry.Substring(type.Length + 1);
    }

    public void SetFirstDataStringsofType(string type, string value)
    {
        int index = data.FindIndex(d => d.StartsWith(type + ":"));
        if (index < 0) data.Add(type + ":" + value);
        else data[index] = type + ":" + value;
    }

    public void Destroy(bool removeFromInventory)
    {
        hasBeenDestroyed = true;
        if (removeFromInventory) Inventory.instance.Remove(this);
    }
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
}

public class HandItem : MonoBehaviour
{
    public ENT_Player.Hand hand;
    public Item item;
    public bool used;
    public Animator anim;

    public virtual void Initialize() { }
    public virtual void Use() => used = true;
    public virtual void StopUse() => used = false;
    protected virtual void Update() { }

    /// <summary>Uses the item up: it leaves the inventory and the hand.</summary>
    protected void Consume() => item.Destroy(true);
}

public class HandItem_Food : HandItem
{
    public float healAmount = 1f;

    public override void Use() => Eat();

    public void Eat()
    {
        ENT_Player player = hand.GetPlayer();
        player.health = Mathf.Min(player.maxHealth, player.health + healAmount);
        Consume();
    }
}

public class HandItem_Buff : HandItem
{
    public BuffContainer buff;
    public List<BuffContainer> secondaryBuffs = new();

    public override void Use() => StartBuff();

    public void StartBuff()
    {
        ENT_Player player = hand.GetPlayer();
        if (buff != null) player.AddNewBuff(buff);
        foreach (BuffContainer secondary in secondaryBuffs) player.AddNewBuff(secondary);
        Consume();
    }
}

public class HandItem_Buff_Grub : HandItem_Buff { }

/// <summary>Held for at least 0.2 s, a use spends one charge; the last one crushes the eye.</summary>
public class HandItem_BlinkEye : HandItem
{
    public bool crushOnLastUse = true;
    private float holdTime;
    private float quickTime;

    public override void Use()
    {
        used = true;
        holdTime = 0f;
    }

    protected override void Update()
    {
        base.Update();
        if (used) holdTime += Time.deltaTime;
    }

    public override void StopUse()
    {
        if (used && holdTime >= 0.2f && !hand.GetPlayer().HasInfiniteAmmo())
        {
            int.TryParse(item.GetFirstDataStringByType("uses", false), out int uses);
            item.SetFirstDataStringsofType("uses", Mathf.Max(0, uses - 1).ToString());
            if (uses <= 1 && crushOnLastUse) Consume();
        }
        used = false;
    }
}

public class HandItem_Shoot : HandItem
{
    public enum FireMode { Single, Auto }

    public FireMode fireMode;
    public float fireRate = 0.3f;
    public bool useChargeShot;
    public bool shootOnStopUse;
    public bool useAmmo = true;
    public bool canReload = true;
    public bool canPocketWhileReloading;
    public int maxAmmo = 12;
    public string ammoTag = "ammo_10mm";
    private int ammo;
    private int reloadAmmo;
    private List<Item> reloadingAmmo = new();
    private float fireTimer;

    public override void Initialize() =>
        ammo = int.TryParse(item.GetFirstDataStringByType("ammo", false), out int saved) ? saved : maxAmmo;

    public override void Use()
    {
        used = true;
        StartShoot();
    }

    public override void StopUse() => used = false;

    protected override void Update()
    {
        base.Update();
        fireTimer -= Time.deltaTime;
        if (used && fireMode == FireMode.Auto && fireTimer <= 0f) StartShoot();
    }

    public int GetAmmo() => ammo;

    public int GetMaxAmmo() => maxAmmo;

    /// <summary>Fires one round, if there is one and the gun is ready.</summary>
    public void StartShoot()
    {
        if (fireTimer > 0f || (useAmmo && ammo <= 0)) return;
        if (useAmmo && !hand.GetPlayer().HasInfiniteAmmo()) ammo--;
        item.SetFirstDataStringsofType("ammo", ammo.ToString());
        fireTimer = fireRate;
    }

    /// <summary>Loads the rounds counted for the reload and uses up the magazines taken for it.</summary>
    public void StartReload()
    {
        ammo = reloadAmmo;
        foreach (Item magazine in reloadingAmmo.Where(m => !m.hasBeenDestroyed)) magazine.Destroy(true);
        reloadingAmmo.Clear();
        item.SetFirstDataStringsofType("ammo", ammo.ToString());
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public class ItemHand
    {
        public Item currentItem;
        public HandItem handItem;
    }

    [Serializable]
    public class Pouch
    {
        [Serializable]
        public class PouchSaveData
        {
            public List<Item> items = new();
        }

        public List<Item> pouchItems = new();
    }

    public List<Item> bagItems = new();
    public List<ItemHand> itemHands = new() { new ItemHand(), new ItemHand() };
    public List<Pouch> pouches = new() { new Pouch() };
    public int baseCapacity = 8;

    private void Awake() => instance = this;

    public List<Pouch> GetAllPouches() => pouches;

    public int GetCapacity() => baseCapacity + Mathf.FloorToInt(ENT_Player.playerObject.curBuffs.GetBuff("addCapacity"));

    public List<Item> GetItems() => bagItems.Concat(itemHands.Select(h => h.currentItem)).Where(i => i != null).ToList();

    public List<Item> GetItemsByTag(string tag, bool includeBag = true, bool includePouches = true, bool includeHands = true)
    {
        var items = new List<Item>();
        if (includeBag) items.AddRange(bagItems);
        if (includePouches) items.AddRange(pouches.SelectMany(p => p.pouchItems));
        if (includeHands) items.AddRange(itemHands.Select(h => h.currentItem).Where(i => i != null));
        return items.Where(i => i.HasTag(tag)).Distinct().ToList();
    }

    /// <summary>Puts an item in the bag; false when the bag is full.</summary>
    public bool AddItemToInventoryScreen(Vector3 position, Item item)
    {
        if (bagItems.Count >= GetCapacity()) return false;
        bagItems.Add(item);
        return true;
    }

    /// <summary>Puts an item in a hand, making its hand item from the item's asset.</summary>
    public void AddItemToHand(Item item, ENT_Player.Hand hand)
    {
        ItemHand itemHand = itemHands[hand.id];
        if (itemHand.currentItem != null) AddItemToInventoryScreen(Vector3.zero, itemHand.currentItem);
        ClearHand(itemHand);
        HandItem handItem = Instantiate(item.handItemAsset);
        handItem.gameObject.SetActive(true);
        handItem.hand = hand;
        itemHand.currentItem = item;
        itemHand.handItem = handItem;
        item.InitializeInHand(handItem);
    }

    /// <summary>Drops the hand's item into the world at the position.</summary>
    public bool DropItemFromHand(Vector3 position, int hand, bool throwItem, bool playSound, bool forced)
    {
        ItemHand itemHand = itemHands[hand];
        if (itemHand.currentItem == null) return false;
        var dropped = new GameObject(itemHand.currentItem.prefabName).AddComponent<Item_Object>();
        dropped.itemData = itemHand.currentItem;
        dropped.transform.position = position;
        ClearHand(itemHand);
        return true;
    }

    internal void Remove(Item item)
    {
        bagItems.Remove(item);
        foreach (Pouch pouch in pouches) pouch.pouchItems.Remove(item);
        foreach (ItemHand hand in itemHands.Where(h => h.currentItem == item)) ClearHand(hand);
    }

    internal void Restore(ENT_Player.SaveData data)
    {
        bagItems.Clear();
        foreach (ItemHand hand in itemHands) ClearHand(hand);
        foreach (Item item in data.inventory) AddItemToInventoryScreen(Vector3.zero, item.GetClone());
        for (int i = 0; i < itemHands.Count && i < data.handInventory.Count; i++)
            if (data.handInventory[i] != null) AddItemToHand(data.handInventory[i].GetClone(), ENT_Player.playerObject.hands[i]);
        for (int i = 0; i < pouches.Count; i++)
            pouches[i].pouchItems = i < data.pouchInventory.Length ? data.pouchInventory[i].items.Select(x => x.GetClone()).ToList() : new List<Item>();
    }

    private static void ClearHand(ItemHand hand)
    {
        if (hand.handItem != null) Destroy(hand.handItem.gameObject);
        hand.handItem = null;
        hand.currentItem = null;
    }
}
