/*
 * Decides which held items can serve as a sled (shields and both kinds of two-handed weapon),
 * picks the usable one from the hands, flags other items that clash with a locked sled item, and
 * reduces impact damage by the item's block power. SelectInHands prefers the left hand over the
 * right.
 */
using UnityEngine;

namespace ShieldSledding;

internal static class SledItems
{
    internal static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
    {
        return item?.m_shared != null &&
               IsTwoHanded(item.m_shared.m_itemType);
    }

    private static bool IsTwoHanded(ItemDrop.ItemData.ItemType type)
    {
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
               type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    internal static bool IsEligible(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
        {
            return false;
        }

        return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
               IsTwoHandedWeapon(item);
    }

    /// <summary>
    /// The item must also be equipped and have durability above zero.
    /// </summary>
    internal static bool IsUsableInHand(ItemDrop.ItemData item)
    {
        return IsEligible(item) && item.m_equipped && item.m_durability > 0f;
    }

    /// <summary>
    /// Returns null when neither hand holds a usable item.
    /// </summary>
    internal static ItemDrop.ItemData SelectInHands(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        if (IsUsableInHand(left))
        {
            return left;
        }

        if (IsUsableInHand(right))
        {
            return right;
        }

        return null;
    }

    /// <summary>
    /// True when the candidate item conflicts with the gear-locked item.
    /// </summary>
    internal static bool ConflictsWithLockedItem(ItemDrop.ItemData locked, ItemDrop.ItemData candidate)
    {
        // There is no conflict when nothing is locked, the candidate has no shared data, or the
        // candidate is the locked instance itself.
        if (locked == null || candidate?.m_shared == null ||
            ReferenceEquals(candidate, locked))
        {
            return false;
        }

        var type = candidate.m_shared.m_itemType;
        // Any other shield, two-handed weapon or bow always conflicts.
        if (IsEligible(candidate) || IsTwoHanded(type) ||
            type == ItemDrop.ItemData.ItemType.Bow)
        {
            return true;
        }

        // A locked two-handed item also blocks one-handed weapons, torches and tools. Any other
        // type is allowed.
        if (IsTwoHandedWeapon(locked))
        {
            return type is ItemDrop.ItemData.ItemType.OneHandedWeapon or
                   ItemDrop.ItemData.ItemType.Torch or
                   ItemDrop.ItemData.ItemType.Tool;
        }

        return false;
    }

    internal static ItemDrop.ItemData ResolvePrefabItem(string prefab)
    {
        // Returns null when ObjectDB is not ready, the name is empty, or the prefab has no
        // ItemDrop.
        if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
        {
            return null;
        }

        var fromPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        return fromPrefab?.GetComponent<ItemDrop>()?.m_itemData;
    }

    /// <summary>
    /// Let the equipped item's block power + blocking skill absorb impact before health damage.
    /// </summary>
    internal static float ImpactDamageAfterBlockArmor(
        ItemDrop.ItemData item,
        float blockingSkill,
        float damage)
    {
        // The negated comparison also catches NaN, so non-positive, NaN and infinite damage all
        // yield 0.
        if (!(damage > 0f) || float.IsInfinity(damage))
        {
            return 0f;
        }

        if (item?.m_shared == null)
        {
            return damage;
        }

        // The blocking skill is clamped to the 0..1 range before the block power is computed.
        var blockPower = item.GetBlockPower(Mathf.Clamp01(blockingSkill));
        if (!(blockPower > 0f) || float.IsInfinity(blockPower))
        {
            return damage;
        }

        // The block power is applied as an armor value against the impact damage.
        return HitData.DamageTypes.ApplyArmor(damage, blockPower);
    }

    internal static float ImpactDamageAfterBlockArmor(
        Player player,
        ItemDrop.ItemData item,
        float damage)
    {
        // A null player counts as zero blocking skill.
        var skill = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
        return ImpactDamageAfterBlockArmor(item, skill, damage);
    }
}
