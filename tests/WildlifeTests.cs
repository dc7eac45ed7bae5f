/*
 * Checks what happens when a sledding rider runs into a creature or a bush. PlaceAhead adds the
 * given component to a new object 15 m down the line, at ground height plus an optional lift. A
 * destroyed object tests false in Unity, so `!boar` and `!bush` mean killed or broken.
 */
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class WildlifeTests : HostTest
{
    private T PlaceAhead<T>(string name, Player rider, float ahead, float lift = 0f) where T : Component
    {
        var go = new GameObject(name);
        float z = rider.transform.position.z + ahead;
        go.transform.position = new Vector3(0f, Host.Ground.GetHeight(0f, z) + lift, z);
        return go.AddComponent<T>();
    }

    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void RidingFastIntoABoarKillsItOnlyWhenUntamedAndEnabled(bool tamed, bool killEnabled, bool dies)
    {
        Player player = Riding();
        ConfigManager.EnableWildlifeImpactKill.Value = killEnabled;
        Character boar = PlaceAhead<Character>("Boar", player, 15f);
        boar.m_tamed = tamed;

        Host.Step(3f);
        // The rider must end at least 2 m past the boar unless the boar was destroyed, so it was
        // not just stopped in front of it.
        Assert.True(player.transform.position.z > boar.transform.position.z + 2f || !boar, "the rider rode past the boar");
        Assert.Equal(dies, !boar);
        // A survivor must also have taken no damage at all.
        if (!dies) Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
    }

    [Theory]
    [InlineData("ShieldBronzeBuckler", true)]
    [InlineData("ShieldWood", false)]
    public void ABushInTheWayBreaksForAThirdTierShieldOnly(string shield, bool breaks)
    {
        Player player = Riding(shield: shield);
        Destructible bush = PlaceAhead<Destructible>("Bush", player, 15f, 0.4f);
        // The bush is given the Default_small layer and a 0.5 m sphere collider, lifted 0.4 m so
        // it sits on the ground.
        bush.gameObject.layer = LayerMask.NameToLayer("Default_small");
        bush.gameObject.AddComponent<SphereCollider>().radius = 0.5f;

        Host.Step(3f);
        // Only the third-tier buckler breaks the bush. The wooden shield leaves it standing, and
        // the rider still has to get past it.
        Assert.Equal(breaks, !bush);
        Assert.True(player.transform.position.z > bush.transform.position.z + 2f || !bush, "the rider rode through the bush");
    }
}
