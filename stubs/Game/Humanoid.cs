// Stand-in for the game's Humanoid (a character holding items in its left and right hands, blocking
// with a shield) and VisEquipment (the hand-held item models on the hand bones, refreshed from its Update;
// a skinned item's bones are bound by name to the wearer's skeleton).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_rightItem;
    public VisEquipment m_visEquipment;
    public bool m_blockInput;
    public bool m_blocking;
    public float m_blockTimer;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
    }

    protected override void CustomFixedUpdate(float dt) => UpdateBlock(dt);

    private static bool IsTwoHanded(ItemDrop.ItemData.ItemType type)
        => type is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;

    // Shields and left-handed two-handers go to the left hand, other weapons, tools and torches to
    // the right; a two-handed item frees the other hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item?.m_shared == null) return false;
        var type = item.m_shared.m_itemType;
        bool left = type is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;
        bool right = type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool;
        if (!left && !right) return false;
        if (IsTwoHanded(type))
        {
            UnequipItem(m_leftItem, triggerEquipEffects);
            UnequipItem(m_rightItem, triggerEquipEffects);
        }
        else
        {
            UnequipItem(left ? m_leftItem : m_rightItem, triggerEquipEffects);
            ItemDrop.ItemData other = left ? m_rightItem : m_leftItem;
            if (other != null && IsTwoHanded(other.m_shared.m_itemType)) UnequipItem(other, triggerEquipEffects);
        }
        if (left) m_leftItem = item; else m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
        => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlock(float dt)
    {
        m_blocking = m_blockInput && !m_dead && m_staggerTimer <= 0f && GetCurrentBlocker() != null;
        m_blockTimer = m_blocking ? m_blockTimer + dt : 0f;
    }

    public bool IsBlocking() => m_blocking;

    public virtual float GetBlockingSkillFactor() => 0f;

    // A block takes the blocker's block power off the hit as armor and wears the blocker.
    protected override float ReduceDamage(HitData hit, float damage)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!m_blocking || blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0f) return damage;
        if (blocker.m_shared.m_useDurability) blocker.m_durability = Mathf.Max(0f, blocker.m_durability - 1f);
        return HitData.DamageTypes.ApplyArmor(damage, blocker.GetBlockPower(GetBlockingSkillFactor()));
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public ItemDrop.ItemData m_currentLeftItem;
    public ItemDrop.ItemData m_currentRightItem;

    private void Update() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        Humanoid humanoid = GetComponent<Humanoid>();
        if (humanoid == null) return;
        m_leftHand ??= FindOrCreateAttach("LeftHand_Attach", HumanBodyBones.LeftHand);
        m_rightHand ??= FindOrCreateAttach("RightHand_Attach", HumanBodyBones.RightHand);
        SetHandItem(humanoid.m_leftItem, ref m_currentLeftItem, ref m_leftItemInstance, m_leftHand);
        SetHandItem(humanoid.m_rightItem, ref m_currentRightItem, ref m_rightItemInstance, m_rightHand);
    }

    // The attach point sits on the animator's hand bone when the rig has one, else on "Visual".
    private Transform FindOrCreateAttach(string attachName, HumanBodyBones handBone)
    {
        Transform visual = transform.Find("Visual") ?? transform;
        foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
            if (t.name == attachName) return t;
        var go = new GameObject(attachName);
        Animator animator = visual.GetComponent<Animator>();
        Transform hand = animator != null ? animator.GetBoneTransform(handBone) : null;
        go.transform.SetParent(hand ?? visual, false);
        go.transform.localPosition = hand != null ? Vector3.zero : new Vector3(attachName.StartsWith("Left") ? -0.3f : 0.3f, 1.1f, 0.2f);
        return go.transform;
    }

    // A skinned item mesh is bound to the wearer's skeleton: each bone goes to the wearer's transform of the same name.
    private static void BindSkins(GameObject item, Transform wearer)
    {
        var byName = new System.Collections.Generic.Dictionary<string, Transform>();
        foreach (Transform t in wearer.GetComponentsInChildren<Transform>(true))
            if (!t.IsChildOf(item.transform)) byName.TryAdd(t.name, t);
        foreach (SkinnedMeshRenderer skin in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Transform[] bones = skin.bones;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && byName.TryGetValue(bones[i].name, out Transform bone)) bones[i] = bone;
            skin.bones = bones;
        }
    }

    // The instance is the item prefab's "attach" child when it has one, else a plain mesh object
    // named after the prefab; it sits at the hand attach point and is rebuilt when the item changes.
    private static void SetHandItem(ItemDrop.ItemData item, ref ItemDrop.ItemData current, ref GameObject instance, Transform hand)
    {
        if (item == current && (item == null || instance != null)) return;
        if (instance != null) Destroy(instance);
        instance = null;
        current = item;
        if (item == null) return;
        Transform attach = item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        GameObject go;
        if (attach != null)
        {
            go = Instantiate(attach.gameObject, hand);
            go.name = item.m_dropPrefab.name;
        }
        else
        {
            go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.transform.SetParent(hand, false);
        }
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        BindSkins(go, hand.root);
        go.SetActive(true);
        instance = go;
    }
}
