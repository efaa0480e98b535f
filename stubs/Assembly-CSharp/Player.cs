// Stand-in for the game's entities and player: health and damage, hands and grip, perks, buffs,
// jumping, movement under gravity and falling damage, all on plain state, run by Update each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Damageable
{
    public class DamageInfo
    {
        public float amount;
        public string type;
        public List<string> tags = new();
        public Vector3 direction;
        public GameEntity sourceEntity;

        public bool HasTag(string tag) => tags != null && tags.Contains(tag);

        public static DamageInfo CreateDamageInfo(float amount, string type, List<string> tags = null, GameEntity source = null) =>
            new() { amount = amount, type = type, tags = tags ?? new List<string>(), sourceEntity = source };
    }
}

public class GameEntity : MonoBehaviour
{
    public float health = 10f;
    public float maxHealth = 10f;
    public bool dead;
    public bool damageable = true;

    public virtual bool Damage(Damageable.DamageInfo info)
    {
        if (dead || !damageable || info == null) return false;
        health -= info.amount;
        if (health <= 0f) Kill(info.type);
        return true;
    }

    public virtual void Kill(string type)
    {
        health = 0f;
        dead = true;
    }
}

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;

    [Serializable]
    public class Hand
    {
        public int id;
        public string throwButton;
        public float gripStrength = 10f;
        public bool canInteract = true;
        public float shake;
        internal ENT_Player player;

        public ENT_Player GetPlayer() => player;
        public float GetGripStrength() => gripStrength;
        public void AddGripStrength(float amount) => player.AddGripStrength(amount, id);
        public void DamageGripStrength(float amount) => gripStrength = Mathf.Max(0f, gripStrength - amount);
        public HandItem GetHandItem() => Inventory.instance.itemHands[id].handItem;
        public bool IsFree() => GetHandItem() == null;
        public void ShakeHand(float amount) => shake += amount;
        public void SetCanInteract(bool value) => canInteract = value;
    }

    [Serializable]
    public class PerkSaveData
    {
        public string id;
        public int stackAmount;
        public List<PerkModuleSaveInfo> modules = new();
    }

    [Serializable]
    public class SaveData
    {
        public List<Item> inventory = new();
        public List<Item> handInventory = new();
        public Inventory.Pouch.PouchSaveData[] pouchInventory = new Inventory.Pouch.PouchSaveData[0];
        public Inventory.Pouch.PouchSaveData[] pocketInventory = new Inventory.Pouch.PouchSaveData[0];
        public List<PerkSaveData> perks = new();

        public bool HasPerk(string id) => perks.Any(p => p.id == id);
    }

    public List<Perk> perks = new();
    public BuffHolder curBuffs = new();
    public Hand[] hands;
    public Camera cam;
    public AudioClipHandler clipHandler = new();
    public float healDelay = 3f;
    public float healRate = 0.5f;
    public float baseGripStrength = 10f;
    public float gripRegenRate = 2f;
    public float gravity = 20f;
    public float jumpSpeed = 8f;
    public float maxFallDistance = 8f;
    public int extraJumps;
    public bool noclip;
    public bool locked;
    public bool infiniteAmmo;
    private int extraJumpsRemaining;
    private int temporaryExtraJumpsRemaining;
    private Vector3 vel;
    private Vector3 correctedVelocity;
    private bool isSwimming;
    private bool grounded = true;
    private bool falling;
    private float fallStartHeight;
    private float timeSinceDamage;

    public static ENT_Player GetPlayer() => playerObject;

    private void Awake()
    {
        playerObject = this;
        hands = new[] { new Hand { id = 0, throwButton = "Drop_Left", player = this }, new Hand { id = 1, throwButton = "Drop_Right", player = this } };
        var camera = new GameObject("Main Camera");
        camera.transform.SetParent(transform, false);
        cam = camera.AddComponent<Camera>();
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.localPlayer = this;
    }

    private void Update()
    {
        if (dead) return;
        for (int i = 0; i < hands.Length; i++) HandStamina(i);
        foreach (Perk perk in perks.ToList())
            foreach (PerkModule module in perk.modules.ToList())
            {
                module.Update();
                foreach (Hand hand in hands) module.UpdateHand(hand);
            }
        curBuffs.Update();
        timeSinceDamage += Time.deltaTime;
        if (timeSinceDamage >= healDelay) health = Mathf.Min(maxHealth, health + healRate * Time.deltaTime);
        if (InputManager.GetButton("Jump").Down) Jump();
        Movement();
        FallingDamage();
    }

    public bool HasPerk(string id) => GetPerk(id) != null;

    public Perk GetPerk(string id) => perks.FirstOrDefault(p => p.id == id);

    /// <summary>
    /// Takes a perk: a copy of the asset the first time, with its modules initialised, or another
    /// stack after that; each take calls AddModule.
    /// </summary>
    public void AddPerk(Perk perk, int amount = 1, bool silent = false)
    {
        Perk owned = GetPerk(perk.id);
        if (owned == null)
        {
            owned = Own(perk, amount);
            foreach (PerkModule module in owned.modules) module.Initialize(owned, true);
        }
        else
        {
            if (!owned.canStack || owned.stackAmount >= owned.stackMax) return;
            owned.stackAmount = Mathf.Min(owned.stackMax, owned.stackAmount + amount);
            RenewBuff(owned);
        }
        foreach (PerkModule module in owned.modules) module.AddModule(amount, true);
        if (!silent) Debug.Log($"[Game] Perk taken: {owned.title} x{owned.stackAmount}");
    }

    /// <summary>A copy of the asset that this player owns, with its buff applied.</summary>
    private Perk Own(Perk asset, int stacks)
    {
        Perk owned = Instantiate(asset);
        owned.player = this;
        owned.stackAmount = stacks;
        RenewBuff(owned);
        perks.Add(owned);
        if (owned.useBuff && owned.buff != null) curBuffs.AddBuff(owned.buff);
        return owned;
    }

    /// <summary>Counts an owned perk's buff at its buffMultiplier × stack evaluation multiplier.</summary>
    private static void RenewBuff(Perk owned)
    {
        if (owned.buff != null) owned.buff.perkMultiplier = owned.buffMultiplier * owned.GetStackEvaluationMultiplier();
    }

    /// <summary>Takes one stack away, or the whole perk when it is the last stack or removeAll is set.</summary>
    public void RemovePerk(Perk perk, bool removeAll = false)
    {
        Perk owned = GetPerk(perk.id);
        if (owned == null) return;
        if (!removeAll && owned.stackAmount > 1)
        {
            owned.stackAmount--;
            RenewBuff(owned);
            return;
        }
        perks.Remove(owned);
        if (owned.buff != null) curBuffs.RemoveBuff(owned.buff.id);
        foreach (PerkModule module in owned.modules) module.OnDestroy(owned);
    }

    public void AddNewBuff(BuffContainer buff) => curBuffs.AddBuff(buff);

    public void RemoveBuff(string id) => curBuffs.RemoveBuff(id);

    /// <summary>Damage less the damageResist buff; "dontkill" damage leaves at least 1 health.</summary>
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        float before = health;
        health -= info.amount * (1f - Mathf.Clamp01(curBuffs.GetBuff("damageResist")));
        if (info.HasTag("dontkill")) health = Mathf.Max(health, Mathf.Min(1f, before));
        timeSinceDamage = 0f;
        if (health <= 0f) Kill(info.type);
        return true;
    }

    public void AddForce(Vector3 force, string source) => vel += force * 10f;

    public bool IsSprinting() => InputManager.GetButton("Sprint").Pressed && grounded;
    public bool IsHanging() => false;
    public bool IsLocked() => locked;
    public bool HasInfiniteAmmo() => infiniteAmmo;
    public bool HasPlayerStateFlag(string flag) => flag == "isGrounded" && grounded;

    public float GetCurrentGripStrengthTimer(int hand) => baseGripStrength * (1f + curBuffs.GetBuff("addStamina"));

    public float GetCurrentMaxFallDistance() => maxFallDistance;

    public float GetCurrentFallDistance() => falling ? Mathf.Max(0f, fallStartHeight - transform.position.y) : 0f;

    public void AddGripStrength(float amount, int hand) =>
        hands[hand].gripStrength = Mathf.Clamp(hands[hand].gripStrength + amount, 0f, GetCurrentGripStrengthTimer(hand));

    /// <summary>Regenerates a hand's grip toward its maximum.</summary>
    public void HandStamina(int hand)
    {
        float max = GetCurrentGripStrengthTimer(hand);
        float regen = gripRegenRate * Mathf.Max(0f, 1f + curBuffs.GetBuff("addStaminaRegen")) * Time.deltaTime;
        hands[hand].gripStrength = Mathf.Min(max, hands[hand].gripStrength + regen);
    }

    /// <summary>From the ground, then with an extra jump, then with a perk module's double jump.</summary>
    public void Jump()
    {
        float force = jumpSpeed * (1f + curBuffs.GetBuff("addJump"));
        if (grounded) grounded = false;
        else if (temporaryExtraJumpsRemaining > 0) temporaryExtraJumpsRemaining--;
        else if (extraJumpsRemaining > 0) extraJumpsRemaining--;
        else
        {
            PerkModule provider = perks.SelectMany(p => p.modules).FirstOrDefault(m => m.CanProvideDoubleJump());
            if (provider == null || !provider.AttemptDoubleJump(out bool overrideForce)) return;
            if (overrideForce) return;
        }
        vel.y = force;
    }

    public void Movement()
    {
        float dt = Time.deltaTime;
        vel.y -= gravity * (1f + curBuffs.GetBuff("addGravity")) * dt;
        transform.position += vel * dt;
        if (transform.position.y <= 0f && vel.y <= 0f)
        {
            transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
            vel = new Vector3(vel.x, 0f, vel.z);
            grounded = true;
            extraJumpsRemaining = extraJumps + Mathf.CeilToInt(Mathf.Max(0f, curBuffs.GetBuff("addExtraJumps")));
        }
        else grounded = false;
        correctedVelocity = vel;
    }

    /// <summary>A fall that lands past the maximum fall distance hurts.</summary>
    public void FallingDamage()
    {
        if (!grounded)
        {
            if (!falling && vel.y < 0f)
            {
                falling = true;
                fallStartHeight = transform.position.y;
            }
            return;
        }
        if (!falling) return;
        float distance = GetCurrentFallDistance();
        falling = false;
        if (distance > GetCurrentMaxFallDistance())
            Damage(Damageable.DamageInfo.CreateDamageInfo(Mathf.Ceil((distance - GetCurrentMaxFallDistance()) / 4f), "falling"));
    }

    public SaveData GetSaveData() => new()
    {
        inventory = Inventory.instance.bagItems.Select(i => i.GetClone()).ToList(),
        handInventory = Inventory.instance.itemHands.Select(h => h.currentItem?.GetClone()).ToList(),
        pouchInventory = Inventory.instance.GetAllPouches().Select(p => new Inventory.Pouch.PouchSaveData { items = p.pouchItems.Select(i => i.GetClone()).ToList() }).ToArray(),
        perks = perks.Select(p => new PerkSaveData
        {
            id = p.id,
            stackAmount = p.stackAmount,
            modules = p.modules.Select(m => new PerkModuleSaveInfo { data = m.GetSaveData() }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Restores the inventory (into the bag as it is now) and the perks, whose modules load their
    /// data before they initialise.
    /// </summary>
    public void LoadSaveData(SaveData data)
    {
        Inventory.instance.Restore(data);
        foreach (Perk perk in perks.ToList()) RemovePerk(perk, true);
        WKAssetDatabase database = CL_AssetManager.GetFullCombinedAssetDatabase();
        foreach (PerkSaveData saved in data.perks)
        {
            Perk asset = database.perkAssets.FirstOrDefault(p => p.id == saved.id);
            if (asset == null) continue;
            Perk owned = Own(asset, saved.stackAmount);
            for (int i = 0; i < owned.modules.Count; i++)
            {
                if (i < saved.modules.Count) owned.modules[i].LoadSaveData(saved.modules[i]);
                owned.modules[i].Initialize(owned, false);
            }
        }
    }
}

/// <summary>Plays the player's named sounds.</summary>
public class AudioClipHandler
{
    public void PlaySound(string sound) => AudioManager.played.Add(sound);
}
