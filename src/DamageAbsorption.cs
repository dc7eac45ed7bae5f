/*
 * Absorbs incoming hits on the local player while a ride is running or armed. TryAbsorb zeroes the
 * hit in place so it arrives with no damage, stagger or push, and while sledding reports the
 * blocked amount as shield wear. While a ride is running, a heavy enough hit from a living foe
 * instead ends the ride, with an optional stagger. ApplyLandingDamage builds its own blunt hit for
 * hard landings. Each path adds camera shake scaled by the damage.
 */
using UnityEngine;

namespace ShieldSledding;

internal static class DamageAbsorption
{
    /// <summary>
    /// True only for the local player with a controller that is either sledding or armed; TryAbsorb
    /// uses it as its gate.
    /// </summary>
    internal static bool ShouldAbsorb(Player player)
    {
        if (!Utility.IsLocalPlayer(player))
            return false;

        var controller = ShieldSledController.Instance;
        return controller != null && (controller.IsSledding || controller.IsArmed);
    }

    internal static bool TryAbsorb(Character character, HitData hit)
    {
        if (!ConfigManager.AbsorbDamageToShield.Value)
            return false;

        var player = character as Player;
        if (!ShouldAbsorb(player) || hit == null)
            return false;

        // Totals every damage type of the hit; totals of 0.001 or less are left untouched and
        // reported as not absorbed.
        var damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0.001f)
            return false;

        var controller = ShieldSledController.Instance;
        var sledding = controller.IsSledding;

        Character attacker = null;
        // A combat hit ends the ride only when all of these hold: the ride is running, the option
        // is on, damage reaches CombatHitMinDamage, and the attacker is a living character other
        // than the victim. Its shake factor of 0.02 is twice the ordinary 0.01, so 30 damage at
        // strength 1 shakes by 0.6 rather than 0.3.
        if (sledding && ConfigManager.EndSledOnCombatHit.Value &&
            damage >= ConfigManager.CombatHitMinDamage.Value &&
            TryGetCombatAttacker(hit, character, out attacker))
        {
            if (damage > 1f)
                EffectController.Instance?.ShakeCamera(damage * 0.02f * ConfigManager.CameraShakeStrength.Value);

            controller.EndSledding(player, SledEndReason.CombatHit);

            if (ConfigManager.StaggerOnCombatHit.Value)
                ApplyCombatStagger(player, hit, attacker);

            // Zeroed on this path too, so the hit that ends the ride still deals nothing.
            ClearHitDamage(hit);
            return true;
        }

        if (sledding)
        {
            var shield = controller.LockedShield;
            if (shield != null)
                controller.ReportDamageAsShieldWear(player, shield, damage);
        }

        if (damage > 1f)
            EffectController.Instance?.ShakeCamera(damage * 0.01f * ConfigManager.CameraShakeStrength.Value);

        ClearHitDamage(hit);
        return true;
    }

    internal static bool TryGetCombatAttacker(HitData hit, Character victim, out Character attacker)
    {
        attacker = hit.GetAttacker();
        if (attacker == null || attacker == victim || attacker.IsDead())
            return false;

        return true;
    }

    private static void ApplyCombatStagger(Player player, HitData hit, Character attacker)
    {
        // The direction falls back in turn to the hit's own direction, then attacker to player,
        // then straight behind the player. A squared length under 0.01 (a length under 0.1) counts
        // as no direction.
        var dir = hit.m_dir;
        if (dir.sqrMagnitude < 0.01f && attacker != null)
            dir = player.transform.position - attacker.transform.position;
        if (dir.sqrMagnitude < 0.01f)
            dir = -player.transform.forward;

        player.Stagger(dir.normalized);
    }

    internal static void ApplyLandingDamage(Player player, float impact)
    {
        if (player == null || impact <= 0.5f)
            return;

        var landingDamage = impact * ConfigManager.LandingDamageMultiplier.Value;
        if (landingDamage <= 0.001f)
            return;

        // E.g. impact 4 with LandingDamageMultiplier 2.5 gives a 10 blunt hit aimed down at the
        // player's position, and a shake of 0.1 times the strength.
        var hit = new HitData();
        hit.m_damage.m_blunt = landingDamage;
        hit.m_point = player.transform.position;
        hit.m_dir = Vector3.down;
        player.Damage(hit);

        if (landingDamage > 1f)
            EffectController.Instance?.ShakeCamera(landingDamage * 0.01f * ConfigManager.CameraShakeStrength.Value);
    }

    internal static void ClearHitDamage(HitData hit)
    {
        if (hit == null)
            return;

        hit.m_damage.m_blunt = 0f;
        hit.m_damage.m_slash = 0f;
        hit.m_damage.m_pierce = 0f;
        hit.m_damage.m_fire = 0f;
        hit.m_damage.m_frost = 0f;
        hit.m_damage.m_lightning = 0f;
        hit.m_damage.m_poison = 0f;
        hit.m_damage.m_spirit = 0f;
        hit.m_damage.m_chop = 0f;
        hit.m_damage.m_pickaxe = 0f;
        hit.m_staggerMultiplier = 0f;
        hit.m_pushForce = 0f;
    }
}
