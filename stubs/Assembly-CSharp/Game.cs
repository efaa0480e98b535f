// Stand-in for the game's managers: assets (read from GameData.txt), the game manager with its
// roaches and disk revival, saves, the game mode, the console, audio, input and vending machines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<Perk> perkAssets = new();
    public List<Item_Object> itemPrefabs = new();
}

public static class CL_AssetManager
{
    private static readonly List<WKAssetDatabase> databases = new();
    private static WKAssetDatabase combined;

    /// <summary>Loads the game's own database once.</summary>
    public static void Initialize()
    {
        if (databases.Count == 0) AddNewDatabase("base", GameData.Load());
    }

    public static void AddNewDatabase(string id, WKAssetDatabase database)
    {
        databases.Add(database);
        combined = null;
    }

    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        if (combined != null) return combined;
        combined = ScriptableObject.CreateInstance<WKAssetDatabase>();
        combined.id = "combined";
        combined.perkAssets = databases.SelectMany(d => d.perkAssets).ToList();
        combined.itemPrefabs = databases.SelectMany(d => d.itemPrefabs).ToList();
        return combined;
    }

    public static Item_Object GetItemObjectPrefab(string id, string variant = "") =>
        GetFullCombinedAssetDatabase().itemPrefabs.FirstOrDefault(i => i.name == id);
}

public class M_Gamemode : ScriptableObject
{
    public bool allowLeaderboardScoring;
    public bool allowCheatedScores;
    public List<string> activeSettings = new();

    public void Initialize()
    {
        allowLeaderboardScoring = true;
        allowCheatedScores = true;
    }

    public bool HasActiveSetting(string setting) => activeSettings.Contains(setting);
}

public static class CommandConsole
{
    public static bool hasCheated;
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    private static int roaches;
    public ENT_Player localPlayer;
    public M_Gamemode gamemode;
    public bool isPaused;
    private bool reviving;

    private void Awake() => gMan = this;

    /// <summary>
    /// Stand-in for the game's boot: assets initialised, Game-Main loaded, the game mode
    /// initialised and the player (with its inventory) created.
    /// </summary>
    public static void StartGame()
    {
        new GameObject("GameManager").AddComponent<CL_GameManager>();
        CL_AssetManager.Initialize();
        SceneManager.LoadScene("Game-Main");
        gMan.gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
        gMan.gamemode.Initialize();
        var player = new GameObject("Player");
        player.AddComponent<Inventory>();
        player.AddComponent<ENT_Player>();
        GameData.BuildScene();
    }

    public static M_Gamemode GetBaseGamemode() => gMan.gamemode;

    public static int GetRoaches(bool includeBanked) => roaches;

    public static void AddRoaches(int amount, bool playSound) => roaches = Math.Max(0, roaches + amount);

    public bool IsReviving() => reviving;

    public float GetPlayerCorrectedHeight() => localPlayer.transform.position.y;

    /// <summary>A revival (by disk with a disk save): the player is brought back and the save loaded.</summary>
    public void Revive(CL_SaveManager.SaveState save)
    {
        reviving = true;
        localPlayer.dead = false;
        localPlayer.health = localPlayer.maxHealth;
        StartCoroutine(LoadForRevival(save));
    }

    private IEnumerator LoadForRevival(CL_SaveManager.SaveState save)
    {
        yield return save.LoadSave();
        reviving = false;
    }
}

public static class CL_SaveManager
{
    public enum SaveType { disk, checkpoint }

    public class SaveState
    {
        private SaveType type;
        private ENT_Player.SaveData playerData;

        /// <summary>Saves the player's perks and inventory as they are now.</summary>
        public static SaveState Create(SaveType type) => new() { type = type, playerData = ENT_Player.GetPlayer().GetSaveData() };

        public IEnumerator LoadSave(string slot = null)
        {
            yield return null;
            ENT_Player.GetPlayer().LoadSaveData(playerData);
        }
    }
}

public static class AudioManager
{
    /// <summary>Stand-in only: the names of every clip or sound played, in order.</summary>
    public static readonly List<string> played = new();

    public static void PlaySound(AudioClip clip, Vector3 position) => Play(clip);

    public static void PlaySound(AudioClip clip, Vector3 position, float volume, float pitch, float spatialBlend, bool loop, float range, AudioMixerGroup group, string tag) => Play(clip);

    public static void PlaySound(AudioClip clip, Transform parent, float volume, float pitch, float spatialBlend, bool loop, float range, AudioMixerGroup group, string tag) => Play(clip);

    public static void PlayUISound(AudioClip clip, float volume, float pitch) => Play(clip);

    private static void Play(AudioClip clip)
    {
        if (clip != null) played.Add(clip.name);
    }
}

public static class InputManager
{
    public class ButtonInput
    {
        public bool Pressed;
        internal int downFrame = -1;
        public bool Down => Pressed && downFrame == Time.frameCount;
    }

    private static readonly Dictionary<string, ButtonInput> buttons = new();

    public static ButtonInput GetButton(string name)
    {
        if (!buttons.TryGetValue(name, out ButtonInput button)) buttons[name] = button = new ButtonInput();
        return button;
    }

    /// <summary>Stand-in only: presses or releases a button from the next frame on.</summary>
    public static void SetButton(string name, bool pressed)
    {
        ButtonInput button = GetButton(name);
        if (pressed && !button.Pressed) button.downFrame = Time.frameCount + 1;
        button.Pressed = pressed;
    }
}

public class ENV_VendingMachine : MonoBehaviour
{
    public List<Item_Object> items = new();
    public List<int> prices = new();

    /// <summary>Sells item i for its price; a free or forced purchase costs nothing.</summary>
    public bool Buy(int i, bool force, bool free)
    {
        int price = force || free ? 0 : prices[i];
        if (CL_GameManager.GetRoaches(false) < price) return false;
        CL_GameManager.AddRoaches(-price, false);
        Inventory.instance.AddItemToInventoryScreen(transform.position, items[i].itemData.GetClone());
        return true;
    }
}
