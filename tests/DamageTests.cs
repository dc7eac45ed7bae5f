/*
 * Tests how a hit or a landing is split between shield wear, ending the ride and health loss,
 * depending on the sled state. Each test first puts the player on a slope (OnSlope) or in a ride
 * (Riding). It then sends a CreatureHit either through Damage or through the RPC_Damage handler,
 * and compares health, state and shield durability.
 */
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class DamageTests : HostTest
{
    /// <summary>A creature's hit of the given blunt damage on the player, coming from a Greyling beside it.</summary>
    private HitData CreatureHit(Player player, float damage)
    {
        // The attacker stands 2 m to the player's right at the ground height there, and the hit
        // points left, back toward the player.
        Vector3 at = player.transform.position + Vector3.right * 2f;
        var greyling = new GameObject("Greyling");
        greyling.transform.position = new Vector3(at.x, Host.Ground.GetHeight(at.x, at.z), at.z);
        Character creature = greyling.AddComponent<Character>();
        // m_attacker holds the ZDO uid of a real Character, so the hit traces back to a creature
        // and has the EnemyHit type.
        var hit = new HitData { m_attacker = creature.m_nview.GetZDO().m_uid, m_point = player.transform.position, m_dir = Vector3.left, m_hitType = HitData.HitType.EnemyHit };
        hit.m_damage.m_blunt = damage;
        return hit;
    }

    [Fact]
    public void CreatureHitWhileRidingWearsTheShieldByTheMultiplierInsteadOfHealth()
    {
        Player player = Riding();
        // Setting the threshold to 50 keeps the 20-damage hits below the level that ends the ride
        // (the next test goes above it), so they only wear the shield.
        ConfigManager.CombatHitMinDamage.Value = 50f;
        ItemDrop.ItemData shield = player.GetCurrentBlocker();

        ConfigManager.DamageToDurabilityMultiplier.Value = 0.02f;
        float before = shield.m_durability;
        player.Damage(CreatureHit(player, 20f));
        float firstWear = before - shield.m_durability;

        // The same hit arriving over the network from another peer, at twice the multiplier.
        ConfigManager.DamageToDurabilityMultiplier.Value = 0.04f;
        before = shield.m_durability;
        // Sender id 2 is not the local peer, so this hit takes the RPC path. Doubling the
        // multiplier from 0.02 to 0.04 must double the wear, for example w and then 2w, to 3
        // decimals.
        player.m_nview.HandleRPC(2L, "RPC_Damage", CreatureHit(player, 20f));
        float secondWear = before - shield.m_durability;

        Assert.Equal(100f, player.GetHealth());
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        Assert.True(firstWear > 0.1f, $"wear {firstWear}");
        Assert.Equal(2f * firstWear, secondWear, 3);
    }

    [Fact]
    public void CombatHitEndsTheRideWithAStaggerAndNoHealthLoss()
    {
        Player player = Riding();
        float durability = player.GetCurrentBlocker().m_durability;

        // The damage is 4 above CombatHitMinDamage, so it ends the ride with a stagger, and
        // neither health nor durability changes.
        player.Damage(CreatureHit(player, ConfigManager.CombatHitMinDamage.Value + 4f));

        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.True(player.m_staggerTimer > 0f);
        Assert.Equal(100f, player.GetHealth());
        Assert.Equal(durability, player.GetCurrentBlocker().m_durability);
    }

    [Fact]
    public void HardLandingFromASledJumpCostsHealthWhenAbsorptionIsOff()
    {
        Player player = Riding(30f);
        // With absorption off, the landing's damage goes to health instead of the shield.
        ConfigManager.AbsorbDamageToShield.Value = false;
        Host.Step(1f);
        Host.Tap(KeyCode.Space);
        bool airborne = false, landed = false;
        // The loop runs for at most 300 frames. airborne is set once the player leaves the ground,
        // and landed is set only when ground is seen after that, so only a landing that follows a
        // real flight counts.
        for (int i = 0; i < 300 && !landed; i++)
        {
            EngineLoop.Frame();
            if (!player.IsOnGround()) airborne = true;
            else landed = airborne;
        }
        Host.Step(0.1f);

        Assert.True(landed);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        // Health must end below 99.5 of the 100, which shows the landing cost health while the
        // ride went on.
        Assert.True(player.GetHealth() < 99.5f, $"health {player.GetHealth()}");
    }

    [Fact]
    public void HitWhileIdleCostsHealth()
    {
        Player player = OnSlope(20f);
        float durability = player.GetCurrentBlocker().m_durability;

        // When idle, the whole 20 blunt damage reaches health (100 to 80) and the shield is not
        // worn.
        player.Damage(CreatureHit(player, 20f));

        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Equal(80f, player.GetHealth());
        Assert.Equal(durability, player.GetCurrentBlocker().m_durability);
    }
}
