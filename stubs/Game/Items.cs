// Stand-in for the game's items and damage: ItemDrop (an item prefab holding ItemData and its
// SharedData), ObjectDB (the item prefab database) and HitData (a hit with its damage types).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability = true;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
        }

        public SharedData m_shared = new();
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);
        // Base block power plus the per-level bonus, raised by up to half again with full skill.
        public float GetBlockPower(int quality, float skillFactor)
            => (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1f + Mathf.Clamp01(skillFactor) * 0.5f);

        // A new item of the same kind (shared data is shared), not equipped.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_equipped = false;
            return copy;
        }
    }

    public ItemData m_itemData = new();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Both lookups scan m_items on every call here, while the game's ObjectDB answers them from a
    /// hash-keyed table built from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Impact }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage()
            => m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        // Armor takes its value off the damage, but never more than the damage times dmg/(dmg+ac).
        public static float ApplyArmor(float dmg, float ac)
        {
            if (dmg <= 0f) return 0f;
            if (ac <= 0f) return dmg;
            return Mathf.Max(dmg - ac, dmg * dmg / (dmg + ac) * 0.5f);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public short m_toolTier;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float m_skillLevel;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.s_characters)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().m_uid == m_attacker) return c;
        }
        return null;
    }
}
