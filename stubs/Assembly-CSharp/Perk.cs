// Stand-in for the game's perks: Perk assets, their modules, spawn settings and buffs. Plain data
// and the game's own rules for stacks, descriptions and buff decay; art is blank.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Perk : ScriptableObject
{
    public enum PerkType { Standard, Passive, Gameplay, Movement, Mutation, Negative, Positive, Limited, Equipment, Upgrade, binding, unstable, perk }

    public enum PerkPool { Null, Standard, Upgrade, Passives, Unstable, unstable, Debuff }

    public string id;
    public string title;
    public string description;
    public string flavorText;
    public string unlockProgressionID;
    public PerkType perkType;
    public PerkPool spawnPool;
    public int cost;
    public bool canStack;
    public int stackMax = 1;
    public int stackAmount;
    public bool useBuff;
    public float buffMultiplier = 1f;
    public bool spawnInEndless = true;
    public AnimationCurve multiplierCurve;
    public BuffContainer buff;
    public SpawnTable.SpawnSettings spawnSettings;
    public List<PerkModule> modules = new();
    public List<string> tags = new();
    public Sprite icon;
    public Sprite perkCard;
    public Sprite perkFrame;

    /// <summary>The owner of an owned copy; null on an asset.</summary>
    internal ENT_Player player;
    internal float barValue = 1f;

    public string GetTitle(bool includeColor = false) => title;

    public int GetStackAmount() => stackAmount;

    /// <summary>1 plus the curve at i/stackMax for each stack past the first.</summary>
    public float GetStackEvaluationMultiplier()
    {
        float result = 1f;
        for (int i = 1; i < stackAmount; i++) result += multiplierCurve?.Evaluate((float)i / stackMax) ?? 0f;
        return result;
    }

    public void SetBarValue(float value) => barValue = value;

    /// <summary>Not offered once the local player holds it at its stack limit.</summary>
    public bool CanSpawn()
    {
        Perk owned = CL_GameManager.gMan?.localPlayer?.GetPerk(id);
        return owned == null || (canStack && owned.stackAmount < stackMax);
    }

    /// <summary>
    /// Fills each {key} with the first module value for it, and {key%} with that value as a percent.
    /// </summary>
    public string GetDescription(bool total, bool includeTitle, bool includeFlavor, bool includeCounter)
    {
        string text = Regex.Replace(description ?? "", @"\{(\w+)(%?)\}", match =>
        {
            float value = modules.Select(m => m.GetStatBuff(match.Groups[1].Value, total)).Where(v => !float.IsNaN(v)).DefaultIfEmpty(float.NaN).First();
            if (float.IsNaN(value)) return match.Value;
            return match.Groups[2].Value == "%"
                ? (value * 100f).ToString("0.#", CultureInfo.InvariantCulture)
                : value.ToString("0.##", CultureInfo.InvariantCulture);
        });
        if (includeTitle) text = GetTitle(true) + "\n" + text;
        if (includeFlavor && !string.IsNullOrEmpty(flavorText)) text += "\n<i>" + flavorText + "</i>";
        if (includeCounter) text += " " + string.Concat(modules.Select(m => m.GetCounterString()));
        return text;
    }
}

[Serializable]
public class PerkModule
{
    public virtual void Initialize(Perk p, bool firstTime) { }
    public virtual void AddModule(int amount = 1, bool firstTime = true) { }
    public virtual void Update() { }
    public virtual void UpdateHand(ENT_Player.Hand hand) { }
    public virtual void OnDestroy(Perk p) { }
    public virtual float GetStatBuff(string key, bool total = false) => float.NaN;
    public virtual string GetCounterString() => "";
    public virtual List<string> GetSaveData() => new();
    public virtual void LoadSaveData(PerkModuleSaveInfo m) { }
    public virtual bool CanProvideDoubleJump() => false;

    public virtual bool AttemptDoubleJump(out bool overrideForce)
    {
        overrideForce = false;
        return false;
    }
}

[Serializable]
public class PerkModuleSaveInfo
{
    public List<string> data = new();
}

/// <summary>Gives its items to the inventory with each stack taken.</summary>
[Serializable]
public class PerkModule_ItemAdder : PerkModule
{
    public List<Item_Object> itemsToAdd = new();

    public override void AddModule(int amount = 1, bool firstTime = true)
    {
        if (!firstTime) return;
        for (int i = 0; i < amount; i++)
            foreach (Item_Object item in itemsToAdd)
                Inventory.instance.AddItemToInventoryScreen(Vector3.zero, item.itemData.GetClone());
    }
}

[Serializable]
public class PerkModule_RemovalTimer : PerkModule
{
    public enum RemovalTimerDisplayType { Time, Seconds, Range, Stylish, Big }
}

[Serializable]
public class PerkModule_HoldDrop : PerkModule { }

/// <summary>Midair jumps, jumpsPerStack for each stack, refilled on the ground.</summary>
[Serializable]
public class PerkModule_DoubleJump : PerkModule
{
    public int jumpsPerStack = 1;
    private Perk perk;
    private int remaining;

    public override void Initialize(Perk p, bool firstTime) => perk = p;

    public override void Update()
    {
        if (perk.player.HasPlayerStateFlag("isGrounded")) remaining = jumpsPerStack * perk.stackAmount;
    }

    public override bool CanProvideDoubleJump() => remaining > 0;

    public override bool AttemptDoubleJump(out bool overrideForce)
    {
        overrideForce = false;
        if (remaining <= 0) return false;
        remaining--;
        return true;
    }
}

public static class SpawnTable
{
    [Serializable]
    public class SpawnSettings
    {
        public float spawnChance = 1f;
        public float chanceMultiplier = 1f;
        public bool useProgressionUnlock;
        public string unlockName;
        public bool useXP;
        public bool useDifficulty;
        public bool useAscent;
        public bool useFlags;
        public bool useStats;
        public bool checkStatList;
        public bool useHardMode;

        public float GetEffectiveSpawnChance() => spawnChance * chanceMultiplier;
    }
}

[Serializable]
public class BuffContainer
{
    [Serializable]
    public class Buff
    {
        public string id;
        public int idHash;
        public float maxAmount;
        public float amount;
    }

    public string id;
    public string desc;
    public bool loseOverTime;
    public float loseRate;
    public bool loseRateEffectedByPerks;
    public float buffTime = 1f;
    public bool unscaledTime;
    public float multiplier = 1f;
    public List<Buff> buffs = new();
    /// <summary>Stand-in only: the owning perk's buffMultiplier × stack evaluation multiplier.</summary>
    internal float perkMultiplier = 1f;

    /// <summary>A buff that is lost over time runs down its time, and its strength with it.</summary>
    public void Update()
    {
        if (!loseOverTime) return;
        buffTime = Mathf.Max(0f, buffTime - loseRate * Time.deltaTime);
        foreach (Buff buff in buffs) buff.amount = buff.maxAmount * buffTime;
    }
}

/// <summary>The buffs an entity holds; each id sums over every container that has it.</summary>
public class BuffHolder
{
    public List<BuffContainer> currentBuffs = new();

    public float GetBuff(string id) =>
        currentBuffs.Sum(c => c.multiplier * c.perkMultiplier * c.buffs.Where(b => b.id == id).Sum(b => b.amount));

    public BuffContainer GetBuffContainer(string id) => currentBuffs.FirstOrDefault(c => c.id == id);

    public void AddBuff(BuffContainer container)
    {
        RemoveBuff(container.id);
        currentBuffs.Add(container);
    }

    public void RemoveBuff(string id) => currentBuffs.RemoveAll(c => c.id == id);

    public void Update()
    {
        foreach (BuffContainer container in currentBuffs.ToList()) container.Update();
        currentBuffs.RemoveAll(c => c.loseOverTime && c.buffTime <= 0f);
    }
}
