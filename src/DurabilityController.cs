/*
 * Wears down the locked shield's durability during a ride. Begin stores the start position, Tick
 * charges wear each physics step from distance, time and speed, and OnLanding and OnDamage add
 * impact wear after block armor. Every path goes through ApplyWear, which caps a single charge at
 * 5% of max durability and, once durability reaches zero, ends the ride and unequips the shield.
 */
using UnityEngine;

namespace ShieldSledding;

internal sealed class DurabilityController
{
    private Vector3 _lastPosition;
    private float _sessionTime;

    internal void Begin(Player player)
    {
        _lastPosition = player != null ? player.transform.position : Vector3.zero;
        _sessionTime = 0f;
    }

    internal void Tick(Player player, ItemDrop.ItemData shield, PhysicsResult result)
    {
        if (!ConfigManager.EnableDurabilityLoss.Value || player == null || shield == null)
            return;

        var currentPos = player.transform.position;
        // Distance is clamped to 3 per step, so a large jump in position between steps costs no
        // more than 3 meters of wear.
        var deltaDist = Vector3.Distance(currentPos, _lastPosition);
        if (deltaDist > 3f)
            deltaDist = 3f;
        _lastPosition = currentPos;
        _sessionTime += Time.fixedDeltaTime;

        var biomeWear = 1f;
        if (result.Ground.Biome != Heightmap.Biome.None)
            biomeWear = Utility.GetDurabilityWearBiomeMultiplier(result.Ground.Biome);

        // E.g. moving 0.5 at speed 10 in a 0.02 s step, with DurabilityPerMeter 0.2 and
        // DurabilityPerSecond 0.1, gives 0.1 + 0.002 + 0.002 = 0.104, before the biome and shield
        // multipliers.
        var wear = 0f;
        wear += deltaDist * ConfigManager.DurabilityPerMeter.Value;
        wear += Time.fixedDeltaTime * ConfigManager.DurabilityPerSecond.Value;
        wear += result.HorizontalSpeed * 0.001f * ConfigManager.DurabilityPerMeter.Value;
        wear *= biomeWear;
        wear *= ShieldSpeedRegistry.GetWearMultiplier(shield);

        ApplyWear(player, shield, wear);
    }

    internal void OnLanding(Player player, ItemDrop.ItemData shield, float impact)
    {
        if (!ConfigManager.EnableDurabilityLoss.Value || shield == null || impact <= 0.5f)
            return;

        var wear = SledItems.ImpactDamageAfterBlockArmor(player, shield, impact * ConfigManager.LandingDamageMultiplier.Value) * 0.15f;
        wear *= ShieldSpeedRegistry.GetWearMultiplier(shield);
        ApplyWear(player, shield, wear);
    }

    internal void OnCollision(Player player, ItemDrop.ItemData shield, float impactForce)
    {
    }

    internal void OnDamage(Player player, ItemDrop.ItemData shield, float damage)
    {
        if (!ConfigManager.EnableDurabilityLoss.Value || shield == null || damage <= 0f)
            return;

        var wear = SledItems.ImpactDamageAfterBlockArmor(player, shield, damage) * ConfigManager.DamageToDurabilityMultiplier.Value;
        wear *= ShieldSpeedRegistry.GetWearMultiplier(shield);
        // This 8% cap sits above ApplyWear's 5% cap, so for a shield with positive max durability
        // the 5% limit is the one that binds.
        wear = Mathf.Min(wear, shield.GetMaxDurability() * 0.08f);
        ApplyWear(player, shield, wear);
    }

    private void ApplyWear(Player player, ItemDrop.ItemData shield, float wear)
    {
        if (wear <= 0f)
            return;

        var maxWearPerCall = shield.GetMaxDurability() * 0.05f;
        if (maxWearPerCall > 0f)
            wear = Mathf.Min(wear, maxWearPerCall);

        shield.m_durability -= wear;

        // Durability is clamped to zero, and the ride is ended before the shield is unequipped.
        if (shield.m_durability <= 0f)
        {
            shield.m_durability = 0f;
            ShieldSledController.Instance?.EndSledding(player, SledEndReason.ShieldBroken);
            player.UnequipItem(shield, true);
        }
    }
}
