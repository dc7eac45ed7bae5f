// The host's part, as the game and the mod loader do it: starts the game's services, loads the add-on the way
// BepInEx does (config folder, Plugin on a GameObject), builds a small world (ground, a player holding a shield)
// and steps frames. Tests use it too.
using System.IO;
using BepInEx;
using ShieldSledding;
using UnityEngine;

public sealed class Host
{
    public Plugin Plugin;
    public ObjectDB Db;
    public Heightmap Ground;
    public Player Player;
    public GameCamera Camera;

    /// <summary>The shields the example's ObjectDB holds: prefab name, item name and max durability.</summary>
    public static readonly (string prefab, string name, float durability)[] Shields =
    {
        ("ShieldWood", "$item_shield_wood", 200f),
        ("ShieldBronzeBuckler", "$item_shield_bronzebuckler", 200f),
        ("ShieldBanded", "$item_shield_banded", 300f),
        ("ShieldSilver", "$item_shield_silver", 400f),
    };

    /// <summary>Starts the game's services and loads the add-on with its config files in configDir.</summary>
    public static Host Start(string configDir)
    {
        Directory.CreateDirectory(configDir);
        Paths.ConfigPath = configDir;
        ZInput.Initialize();
        Localization.Initialize();
        WorldGenerator.Initialize();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        var host = new Host();
        host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        host.Db = db.AddComponent<ObjectDB>();
        foreach (var (prefab, name, durability) in Shields) host.Db.m_items.Add(MakeShield(prefab, name, durability));
        db.SetActive(true);
        host.Camera = new GameObject("GameCamera").AddComponent<GameCamera>();
        return host;
    }

    public static GameObject MakeShield(string prefab, string name, float durability)
    {
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        drop.m_itemData.m_shared.m_maxDurability = durability;
        drop.m_itemData.m_durability = durability;
        return go;
    }

    /// <summary>A plane falling toward +z at the given angle, in the given biome.</summary>
    public Heightmap BuildSlope(float degrees, Heightmap.Biome biome)
    {
        Ground = new GameObject("Ground").AddComponent<Heightmap>();
        float tan = Mathf.Tan(degrees * Mathf.Deg2Rad);
        Ground.m_heightFunction = (x, z) => 100f - tan * z;
        Ground.m_biome = biome;
        Ground.m_width = 4000f;
        return Ground;
    }

    /// <summary>The local player standing on the ground at (x, z), holding the named shield (null: none).</summary>
    public Player SpawnPlayer(string shieldPrefab, float x = 0f, float z = 0f)
    {
        var go = new GameObject("Player");
        go.transform.position = new Vector3(x, Ground.GetHeight(x, z) + 0.05f, z);
        Player = go.AddComponent<Player>();
        Player.SetLocalPlayer();
        Player.SetLookDir(Vector3.forward);
        if (shieldPrefab != null) Player.EquipItem(Db.GetItemPrefab(shieldPrefab).GetComponent<ItemDrop>().m_itemData.Clone());
        return Player;
    }

    /// <summary>Jumps with the activation key held, as a player arms the ride in the air.</summary>
    public void JumpAndArm(KeyCode activationKey = KeyCode.Y)
    {
        Tap(KeyCode.Space);
        Step(0.2f);
        Tap(activationKey);
    }

    public void Tap(KeyCode key)
    {
        Input.SetKey(key, true);
        EngineLoop.Frame();
        Input.SetKey(key, false);
    }

    public void Hold(KeyCode key, bool down) => Input.SetKey(key, down);

    public void Step(float seconds) => EngineLoop.Run(seconds);

    /// <summary>Unloads the add-on as the loader does on shutdown, then clears the world.</summary>
    public void Stop()
    {
        if (Plugin) Object.Destroy(Plugin.gameObject);
        EngineLoop.Reset();
        ZInput.Shutdown();
    }
}
