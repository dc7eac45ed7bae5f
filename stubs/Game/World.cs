// Stand-in for the game's world: Heightmap (a terrain patch given by a height function, with a
// biome and a snow/cultivation mask; it adds a MeshCollider height field on layer "terrain"),
// ZoneSystem and WorldGenerator (ground height, solid height and biome answered from the heightmaps
// in the scene; m_waterLevel is the sea level) and Floating (liquid level).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }

    public static readonly List<Heightmap> s_heightmaps = new();

    // World (x, z) -> world height. The host sets it; flat at the object's height until then.
    public Func<float, float, float> m_heightFunction;
    public Biome m_biome = Biome.Meadows;
    // Side length of the square patch centred on the object (kept by its collider).
    public float m_width { get => m_collider != null ? m_collider.Size : 0f; set { if (m_collider != null) m_collider.Size = value; } }
    // Cultivation/snow mask (0..1) at world (x, z); uniform 0 until the host sets it.
    public Func<float, float, float> m_cultivationMask;
    public MeshCollider m_collider;

    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = gameObject.AddComponent<MeshCollider>();
        m_collider.HeightField = GetHeight;
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public float GetHeight(float x, float z) => m_heightFunction?.Invoke(x, z) ?? transform.position.y;

    public Vector3 GetNormal(float x, float z)
    {
        const float e = 0.05f;
        float dx = GetHeight(x + e, z) - GetHeight(x - e, z);
        float dz = GetHeight(x, z + e) - GetHeight(x, z - e);
        return new Vector3(-dx, 2f * e, -dz).normalized;
    }

    public bool IsPointInside(Vector3 point)
    {
        Vector3 c = transform.position;
        return Mathf.Abs(point.x - c.x) <= m_width * 0.5f && Mathf.Abs(point.z - c.z) <= m_width * 0.5f;
    }

    public Biome GetBiome(Vector3 point) => m_biome;

    public float GetCultivationMask(Vector3 point) => Mathf.Clamp01(m_cultivationMask?.Invoke(point.x, point.z) ?? 0f);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h != null && h.isActiveAndEnabled && h.IsPointInside(point)) return h;
        return null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    // Sea level; far below any ground (no sea) until the host sets it.
    public float m_waterLevel = -10000f;
    public static readonly int s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        height = h != null ? h.GetHeight(p.x, p.z) : p.y;
        return h != null;
    }

    // Height of the highest solid surface (terrain, pieces, static objects) at p's x/z.
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        height = p.y;
        normal = Vector3.up;
        go = null;
        float top = Mathf.Max(p.y, GetGroundHeight(p, out float ground) ? ground : p.y) + 1000f;
        if (!Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out RaycastHit hit, 2000f, s_solidRayMask, QueryTriggerInteraction.Ignore))
            return false;
        height = hit.point.y;
        normal = hit.normal;
        go = hit.collider != null ? hit.collider.gameObject : null;
        return true;
    }

    // Moves p onto the ground and reports the ground normal, biome, terrain collider and heightmap.
    public bool GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Collider collider, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        normal = Vector3.up;
        biome = Heightmap.Biome.None;
        collider = null;
        if (hmap == null) return false;
        p.y = hmap.GetHeight(p.x, p.z);
        normal = hmap.GetNormal(p.x, p.z);
        biome = hmap.GetBiome(p);
        collider = hmap.m_collider;
        return true;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public static void Initialize() => instance ??= new WorldGenerator();

    // Biome at world (wx, wy): the heightmap's biome there; ground more than `oceanLevel` under the
    // sea (any depth with waterAlwaysOcean) is Ocean, and so is a point outside every heightmap.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        Vector3 p = new(wx, 0f, wy);
        Heightmap h = Heightmap.FindHeightmap(p);
        if (h == null) return Heightmap.Biome.Ocean;
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
        float depth = sea - h.GetHeight(wx, wy);
        if (depth > 0f && (waterAlwaysOcean || depth > oceanLevel)) return Heightmap.Biome.Ocean;
        return h.GetBiome(p);
    }
}

public class Floating : MonoBehaviour
{
    // Flat water: the liquid level is the sea level, or far below everything when there is no sea.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f)
        => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}
