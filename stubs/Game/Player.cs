// Stand-in for the game's Player: the local player reads ZInput in its Update and passes the
// controls to SetControls (which jumps when jump is pressed); stamina (use, run drain, regen),
// skills, the biome/heightmap under it, and the deep-snow fields the game uses for snow trails; its
// "Visual" child holds the Animator with a plain humanoid skeleton, avatar and placeholder clips.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();

    public Skills m_skills = new();
    public Animator m_animator;

    public float m_maxStamina = 100f;
    public float m_stamina;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;
    public float m_runStaminaDrain = 10f;

    public Heightmap m_lastHeightmap;
    public Heightmap.Biome m_lastBiome;

    // Deep snow: walking where the snow is deep leaves walk objects and scrapes snow off pieces.
    public float m_deepSnowSlowMax = 0.5f;
    public float m_deepSnowSlowStartHeight = 0.1f;
    public float m_deepSnowSlowMaxHeight = 1f;
    public GameObject m_deepSnowWalkObj;
    public float m_deepSnowWalkObjDist = 0.5f;
    public Vector3 m_lastDeepSnowWalkPos;
    public float m_snowWalkPieceDist = 1f;
    public float m_snowWalkPieceRadius = 1.2f;
    public float m_snowWalkPieceMin = 0.1f;
    public float m_snowWalkPieceRemove = 0.2f;
    public Vector3 m_lastSnowPieceRemove;
    public EffectList m_snowWalkPiecelEffect = new();

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
        s_players.Add(this);
        Transform visual = transform.Find("Visual");
        if (visual == null)
        {
            visual = new GameObject("Visual").transform;
            visual.SetParent(transform, false);
        }
        m_animator = visual.GetComponent<Animator>() ?? visual.gameObject.AddComponent<Animator>();
        if (m_animator.avatar == null) BuildSkeleton(m_animator);
        if (m_deepSnowWalkObj == null)
        {
            // A prefab: kept out of the world under an inactive holder; its instances are active.
            var prefabs = new GameObject("snow_walk_trail prefab");
            prefabs.SetActive(false);
            m_deepSnowWalkObj = new GameObject("snow_walk_trail");
            m_deepSnowWalkObj.transform.SetParent(prefabs.transform, false);
            m_deepSnowWalkObj.AddComponent<MeshFilter>();
            m_deepSnowWalkObj.AddComponent<MeshRenderer>();
        }
        if (m_snowWalkPiecelEffect.m_effectPrefabs.Length == 0)
        {
            var scrape = new GameObject("vfx_snow_scrape");
            scrape.SetActive(false);
            m_snowWalkPiecelEffect.m_effectPrefabs = new[] { scrape };
        }
    }

    // A plain humanoid skeleton under "Visual" (bone name, parent, local position), the avatar mapping each
    // humanoid bone to its transform, and a controller holding blank looping placeholder clips.
    private static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 pos)[] Skeleton =
    {
        (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0f, 1f, 0f)),
        (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 0.15f, 0f)),
        (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 0.2f, 0f)),
        (HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0f, 0.25f, 0f)),
        (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 0.1f, 0f)),
        (HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.2f, 0.2f, 0f)),
        (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(0f, -0.3f, 0f)),
        (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(0f, -0.25f, 0.05f)),
        (HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.2f, 0.2f, 0f)),
        (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0f, -0.3f, 0f)),
        (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0f, -0.25f, 0.05f)),
        (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0f)),
        (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.45f, 0f)),
        (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.42f, 0f)),
        (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0f)),
        (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0f, -0.45f, 0f)),
        (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.42f, 0f)),
    };

    private static void BuildSkeleton(Animator animator)
    {
        var bones = new Dictionary<HumanBodyBones, Transform>();
        var human = new List<HumanBone>();
        var skeleton = new List<SkeletonBone>();
        foreach (var (bone, parent, pos) in Skeleton)
        {
            var t = new GameObject(bone.ToString()).transform;
            t.SetParent(parent == HumanBodyBones.LastBone ? animator.transform : bones[parent], false);
            t.localPosition = pos;
            bones[bone] = t;
            human.Add(new HumanBone { boneName = t.name, humanName = bone.ToString() });
            skeleton.Add(new SkeletonBone { name = t.name, position = pos, rotation = Quaternion.identity, scale = Vector3.one });
        }
        animator.avatar = AvatarBuilder.BuildHumanAvatar(animator.gameObject,
            new HumanDescription { human = human.ToArray(), skeleton = skeleton.ToArray() });
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = "PlayerController",
            animationClips = new[]
            {
                new AnimationClip { name = "Crouch Idle", isLooping = true, length = 1f },
                new AnimationClip { name = "Sneak walk", isLooping = true, length = 1f },
            },
        };
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public static List<Player> GetAllPlayers() => s_players;

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override float GetBlockingSkillFactor() => GetSkillFactor(Skills.SkillType.Blocking);

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount) => m_stamina >= amount;
    public override void UseStamina(float amount)
    {
        if (amount <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    private static bool InputBlocked()
        => Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible()
           || Minimap.InTextInput() || Menu.IsVisible() || InventoryGui.IsVisible() || Settings.instance != null;

    private void Update()
    {
        if (m_dead) return;
        if (ZoneSystem.instance != null)
        {
            Vector3 p = transform.position;
            ZoneSystem.instance.GetGroundData(ref p, out _, out m_lastBiome, out _, out m_lastHeightmap);
        }
        if (this != m_localPlayer || !IsOwner() || ZInput.instance == null) return;
        bool take = !InputBlocked();
        Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 move = Vector3.zero;
        if (take)
        {
            if (ZInput.GetButton("Forward")) move += forward;
            if (ZInput.GetButton("Backward")) move -= forward;
            if (ZInput.GetButton("Right")) move += right;
            if (ZInput.GetButton("Left")) move -= right;
        }
        if (move.sqrMagnitude > 1f) move.Normalize();
        SetControls(move,
            take && ZInput.GetButtonDown("Attack"), take && ZInput.GetButton("Attack"),
            take && ZInput.GetButtonDown("SecondaryAttack"), take && ZInput.GetButton("SecondaryAttack"),
            take && ZInput.GetButtonDown("Block"), take && ZInput.GetButton("Block"),
            take && ZInput.GetButtonDown("Jump"), take && ZInput.GetButton("Crouch"),
            take && ZInput.GetButton("Run"), false, false);
    }

    /// <summary>
    /// Only movement, crouch, run, block and jump are used. The attack flags, auto-run and dodge
    /// are ignored, while the game's SetControls starts attacks and dodges from them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_crouch = crouch;
        m_running = run && !crouch && movedir.sqrMagnitude > 0.01f && m_stamina > 0f;
        m_blockInput = block || blockHold;
        if (jump) Jump();
    }

    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_running && m_groundContact && m_moveDir.sqrMagnitude > 0.01f)
        {
            UseStamina(m_runStaminaDrain * dt);
            if (m_stamina <= 0f) m_running = false;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    // A player stays in the scene when it dies.
    protected override void OnDeath() => m_dead = true;
}
