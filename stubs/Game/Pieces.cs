// Stand-in for the game's world objects: building pieces (Piece, WearNTear with material and snow
// buildup), trees (TreeBase, TreeLog), ships, and things that take damage (IDestructible,
// Destructible, e.g. bushes and rocks). Damage takes the hit's total off the health and destroys
// the object at zero.
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    public MaterialType m_materialType = MaterialType.Wood;
    public float m_health = 100f;
    public float m_snowBuildup;

    public void ChangeSnow(float amount) => m_snowBuildup = Mathf.Clamp01(m_snowBuildup + amount);

    public void Damage(HitData hit) => Health.Take(this, ref m_health, hit, 0);
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public void Damage(HitData hit) => Health.Take(this, ref m_health, hit, m_minToolTier);
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public void Damage(HitData hit) => Health.Take(this, ref m_health, hit, m_minToolTier);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public bool m_destroyed;
    public void Damage(HitData hit) { Health.Take(this, ref m_health, hit, m_minToolTier); m_destroyed = m_health <= 0f; }
}

public class Ship : MonoBehaviour
{
}

internal static class Health
{
    // Hits from a tool below the object's tier do nothing; at zero health the object is destroyed.
    internal static void Take(Component target, ref float health, HitData hit, int minToolTier)
    {
        if (hit == null || health <= 0f || hit.m_toolTier < minToolTier) return;
        health -= hit.m_damage.GetTotalDamage();
        if (health <= 0f) Object.Destroy(target.gameObject);
    }
}
