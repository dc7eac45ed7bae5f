using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Detects sideways slams into obstacles from sudden changes in horizontal velocity.
/// </summary>
internal sealed class CollisionController
{
    private Vector3 _lastVelocity;
    private float _cooldownUntil;

    internal void Begin(Player player)
    {
        _lastVelocity = player != null ? player.GetVelocity() : Vector3.zero;
        _cooldownUntil = 0f;
    }

    internal void Tick(Player player, ItemDrop.ItemData shield, PhysicsResult result)
    {
        if (player == null)
        {
            return;
        }

        // Ramming checks run every tick, before the cooldown and speed gates.
        WildlifeImpact.TryRam(player, shield, result);
        VegetationImpact.TryRam(player, shield, result);

        // After a hit, further hits wait 0.35 s; the last velocity keeps updating so the next
        // comparison is not against a stale value.
        if (Time.time < _cooldownUntil)
        {
            _lastVelocity = result.Velocity;
            return;
        }

        // The speed the rider hit with; a head-on stop leaves little of it after the hit.
        float speed = Utility.HorizontalSpeed(_lastVelocity);
        if (speed < ConfigManager.CollisionSpeedThreshold.Value)
        {
            _lastVelocity = result.Velocity;
            return;
        }
        // Only the horizontal change counts, so landings and hops do not register as obstacle
        // hits.
        Vector3 deltaVelocity = Utility.Flatten(result.Velocity - _lastVelocity);
        float impact = deltaVelocity.magnitude;
        if (impact < 4f)
        {
            _lastVelocity = result.Velocity;
            return;
        }
        // A velocity jump with no obstacle ahead is treated as a steering change.
        if (!TryFindObstacle(player, out RaycastHit hit))
        {
            _lastVelocity = result.Velocity;
            return;
        }
        float scale = ConfigManager.CollisionSpeedDamageScale.Value;
        // The impact reported is the scaled velocity change, not the speed.
        ApplyImpact(player, shield, hit.point, hit.normal, impact * scale, speed);
        _cooldownUntil = Time.time + 0.35f;
        _lastVelocity = result.Velocity;
    }

    internal void OnLanding(Player player, float impact)
    {
        // Only the local player's landings of at least 8 shake the camera and play the sound.
        if (impact >= 8f && Utility.IsLocalPlayer(player))
        {
            EffectController.Instance?.ShakeCamera(impact * ConfigManager.CameraShakeStrength.Value * 0.05f);
            AudioController.Instance?.PlayImpact(player, impact);
        }
    }

    private bool TryFindObstacle(Player player, out RaycastHit hit)
    {
        hit = default;
        // Cast from 0.6 up so the sphere clears the ground under the player.
        Vector3 origin = player.transform.position + Vector3.up * 0.6f;
        // The motion before the hit points at the obstacle; after a glancing hit the velocity
        // already runs along it.
        Vector3 dir = Utility.Flatten(_lastVelocity);
        // Near standstill the facing direction stands in for the motion direction.
        if (dir.sqrMagnitude < 0.01f)
        {
            dir = player.transform.forward;
        }
        dir.Normalize();
        // A 0.3 radius sphere probing 1.2 ahead on the obstacle layers, which leave out the
        // rider's own character layer. It stays inside the sled sweep's 0.88 of the rider's
        // radius, so it does not start inside the wall the rider was stopped against.
        return Physics.SphereCast(origin, 0.3f, dir, out hit, 1.2f, Utility.GetObstacleLayerMask());
    }

    private void ApplyImpact(
        Player player,
        ItemDrop.ItemData shield,
        Vector3 point,
        Vector3 normal,
        float impact,
        float speed)
    {
        EffectController.Instance?.OnCollision(player, point, normal, impact);
        AudioController.Instance?.PlayImpact(player, impact);
        MultiplayerSync.Instance?.SendImpactEvent(player, point, impact);
    }
}
