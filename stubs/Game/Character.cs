// Stand-in for the game's Character: a plain character motor run from its own FixedUpdate the way
// the game calls it (UpdateGroundContact, UpdateMotion, UpdateWater, UnderWorldCheck): walk/run
// toward the move direction, jump, gravity, landing on the ground found by a downward ray (sets
// m_groundContact and m_lastGround*), fall damage from m_maxAirAltitude, water level/swimming,
// health (Damage goes through the "RPC_Damage" RPC of its ZNetView) and death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public static readonly List<Character> s_characters = new();
    public static int m_snowPieceRayMask;
    public static int s_groundRayMask;

    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;

    // Motion settings.
    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_acceleration = 10f;
    public float m_airControl = 0.1f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_jumpStaminaUsage = 10f;
    public float m_fallDamageHeight = 4f;
    public float m_fallDamagePerMeter = 8f;
    public float m_swimDepth = 1.4f;
    public float m_health = 100f;
    public bool m_tamed;

    // Motion state.
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_currentVel;
    public bool m_walk;
    public bool m_running;
    public bool m_sliding;
    public bool m_crouch;
    public bool m_groundContact;
    public Vector3 m_lastGroundPoint;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public Collider m_lastGroundCollider;
    public float m_maxAirAltitude;
    public float m_liquidLevel = -10000f;
    public float m_swimTimer = 999f;
    public float m_staggerTimer;
    public float m_currentHealth;
    public bool m_dead;

    protected virtual void Awake()
    {
        if (s_groundRayMask == 0)
        {
            s_groundRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            m_snowPieceRayMask = LayerMask.GetMask("piece");
        }
        gameObject.layer = LayerMask.NameToLayer("character");
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_body.useGravity = false;
        m_collider = GetComponent<CapsuleCollider>();
        if (m_collider == null)
        {
            m_collider = gameObject.AddComponent<CapsuleCollider>();
            m_collider.height = 1.8f;
            m_collider.radius = 0.4f;
            m_collider.center = new Vector3(0f, 0.9f, 0f);
        }
        m_currentHealth = m_health;
        m_maxAirAltitude = transform.position.y;
        m_lookDir = transform.forward;
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate()
    {
        // Another peer's character is moved by that peer.
        if (m_dead || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        UpdateMotion(dt);
        UpdateWater(dt);
        UnderWorldCheck(dt);
        CustomFixedUpdate(dt);
    }

    protected virtual void CustomFixedUpdate(float dt) { }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsDead() => m_dead;
    public bool IsOnGround() => m_groundContact;
    public Vector3 GetVelocity() => m_body != null && !m_body.isKinematic ? m_body.linearVelocity : m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public float GetLiquidLevel() => m_liquidLevel;
    public bool InWater() => m_liquidLevel > transform.position.y;
    public bool IsSwimming() => m_swimTimer < 0.5f;
    // This world has no tar pits and no interiors.
    public bool InTar() => false;
    public bool InInterior() => false;

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 0.5f;
        m_moveDir = Vector3.zero;
        if (forceDirection.sqrMagnitude > 0.0001f && m_body != null && !m_body.isKinematic)
            m_body.linearVelocity += new Vector3(forceDirection.x, 0f, forceDirection.z).normalized * 2f;
    }

    public virtual bool HaveStamina(float amount) => true;
    public virtual void UseStamina(float amount) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (m_dead || !m_groundContact || m_staggerTimer > 0f || !HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        Vector3 vel = GetVelocity();
        Vector3 forward = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        vel.y = m_jumpForce;
        if (forward.sqrMagnitude > 0.01f) vel += forward.normalized * m_jumpForceForward;
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
        SetVelocity(vel);
    }

    private void SetVelocity(Vector3 vel)
    {
        m_currentVel = vel;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = vel;
    }

    // Ground under the feet: a ray down from the body's centre reaching `below` under the feet.
    private bool ProbeGround(Vector3 feet, float below, out RaycastHit hit)
    {
        float up = m_collider != null ? m_collider.center.y * transform.lossyScale.y : 0.9f;
        return Physics.Raycast(feet + Vector3.up * up, Vector3.down, out hit, up + below, s_groundRayMask, QueryTriggerInteraction.Ignore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt)
    {
        Vector3 pos = transform.position;
        bool wasOnGround = m_groundContact;
        float upSpeed = GetVelocity().y;
        RaycastHit hit = default;
        bool grounded = upSpeed <= 1f && ProbeGround(pos, 0.15f, out hit);
        if (grounded)
        {
            m_groundContact = true;
            m_lastGroundPoint = hit.point;
            m_lastGroundNormal = hit.normal;
            m_lastGroundCollider = hit.collider;
            if (!wasOnGround)
            {
                float fall = m_maxAirAltitude - pos.y;
                if (fall > m_fallDamageHeight && m_swimTimer > 0.5f)
                {
                    var fallHit = new HitData { m_point = pos, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
                    fallHit.m_damage.m_blunt = (fall - m_fallDamageHeight) * m_fallDamagePerMeter;
                    Damage(fallHit);
                }
            }
            m_maxAirAltitude = pos.y;
        }
        else
        {
            m_groundContact = false;
            m_lastGroundCollider = null;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_body == null || m_body.isKinematic) return;
        Vector3 vel = m_body.linearVelocity;
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        Vector3 move = m_staggerTimer > 0f ? Vector3.zero : new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move.Normalize();
        float speed = m_running ? m_runSpeed : (m_walk || m_crouch) ? m_walkSpeed : m_speed;
        Vector3 flat = new(vel.x, 0f, vel.z);
        float control = m_groundContact || IsSwimming() ? 1f : m_airControl;
        flat = Vector3.MoveTowards(flat, move * speed, m_acceleration * control * dt * Mathf.Max(speed, 1f));
        vel = new Vector3(flat.x, vel.y, flat.z);
        if (move.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(move), m_turnSpeed * dt);

        Vector3 pos = transform.position;
        if (IsSwimming())
        {
            // Float with the head out: pulled toward the swim depth under the surface.
            float target = m_liquidLevel - m_swimDepth;
            vel.y = Mathf.MoveTowards(vel.y, (target - pos.y) * 2f, 20f * dt);
        }
        else if (m_groundContact && vel.y <= 0.01f)
        {
            vel.y = 0f;
        }
        else
        {
            vel += Physics.gravity * dt;
        }

        Vector3 next = pos + vel * dt;
        float step = m_groundContact ? 0.6f + flat.magnitude * dt : Mathf.Max(0f, -vel.y * dt) + 0.05f;
        if (vel.y <= 0.01f && ProbeGround(next, step, out RaycastHit hit))
        {
            // On the ground: follow it down slopes; when falling, stop on it.
            if (m_groundContact || hit.point.y >= next.y)
            {
                next.y = hit.point.y;
                vel.y = 0f;
            }
        }
        transform.position = next;
        m_sliding = false;
        SetVelocity(vel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWater(float dt)
    {
        m_liquidLevel = Floating.GetLiquidLevel(transform.position);
        m_swimTimer += dt;
        if (m_liquidLevel - transform.position.y > m_swimDepth) m_swimTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnderWorldCheck(float dt)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || !zones.GetGroundHeight(transform.position, out float ground)) return;
        if (transform.position.y < ground - 1f)
        {
            Vector3 pos = transform.position;
            pos.y = ground + 0.5f;
            transform.position = pos;
            Vector3 vel = GetVelocity();
            SetVelocity(new Vector3(vel.x, 0f, vel.z));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        float damage = ReduceDamage(hit, hit.m_damage.GetTotalDamage());
        if (damage <= 0f) return;
        m_currentHealth -= damage;
        if (hit.m_pushForce > 0f && m_body != null && !m_body.isKinematic)
            m_body.linearVelocity += new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * hit.m_pushForce * 0.1f;
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            OnDeath();
        }
    }

    protected virtual float ReduceDamage(HitData hit, float damage) => damage;

    protected virtual void OnDeath()
    {
        m_dead = true;
        Destroy(gameObject);
    }
}
