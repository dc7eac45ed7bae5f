using System.Globalization;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class SpeedTests : HostTest
{
    private const string Newest = "[General]\nConfigSchemaVersion = 53\n\n";

    /// <summary>Lets the ride settle, then the speed along the slope over one second.</summary>
    private float TopSpeed(Player player)
    {
        Host.Step(2f);
        Vector3 from = player.transform.position;
        Host.Step(1f);
        return Vector3.Distance(from, player.transform.position);
    }

    [Fact]
    public void TheCapRisesFromSkill0ToSkill100WithBlocking()
    {
        WriteConfig(Newest + "[ShieldCoastSpeeds]\nShieldWood_Skill0 = 6\nShieldWood_Skill100 = 12\n");
        Player player = Riding(25f);

        Assert.Equal(6f, TopSpeed(player), 0.3f);
        player.m_skills.SetSkillLevel(Skills.SkillType.Blocking, 50f);
        Assert.Equal(9f, TopSpeed(player), 0.3f);
        player.m_skills.SetSkillLevel(Skills.SkillType.Blocking, 100f);
        Assert.Equal(12f, TopSpeed(player), 0.3f);
    }

    [Fact]
    public void AShieldAnotherAddOnPutIntoObjectDbIsRegisteredOnAwakeWithItsCustomSpeeds()
    {
        // Its prefab name contains a vanilla one; only the registered name token tells them apart. The game runs
        // under a culture that writes decimals with a comma; the config's decimals are points all the same.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        WriteConfig(Newest + "[ShieldCoastSpeeds]\nCustomModdedSpeeds = ShieldSilverDragon:7.5:7.5\n");
        _ = Host;
        Log.Clear();
        // The world loads again: a new ObjectDB with the vanilla items and the other add-on's shield.
        var go = new GameObject("ObjectDB");
        go.SetActive(false);
        var db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(Host.Db.m_items);
        db.m_items.Add(Host.MakeShield("ShieldSilverDragon", "$item_shield_silverdragon", 400f));
        Object.Destroy(Host.Db.gameObject);
        Host.Db = db;
        go.SetActive(true);
        Assert.Contains(Log, l => l.Contains("ObjectDB has 5 eligible shields and two-handed weapons (1 auto-registered)"));

        Player player = Riding(25f, "ShieldSilverDragon");
        Assert.Equal(7.5f, TopSpeed(player), 0.3f);
    }
}
