using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class EffectsTests : HostTest
{
    private static float Roll(GameCamera camera) => Mathf.DeltaAngle(0f, camera.transform.eulerAngles.z);

    [Fact]
    public void TrailAndGeneratedSlideAndWindSoundFollowSpeedAndStopAfterTheRide()
    {
        Player player = Riding(30f);
        ParticleSystem trail = player.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "ShieldSledding_LocalParticles");
        AudioSource[] sources = player.GetComponentsInChildren<AudioSource>();
        AudioSource slide = sources.Single(s => s.clip.name == "ShieldSled_Slide");
        AudioSource wind = sources.Single(s => s.clip.name == "ShieldSled_Wind");
        var samples = new float[slide.clip.samples];
        Assert.True(slide.clip.GetData(samples, 0));
        Assert.Contains(samples, v => v != 0f);

        float slow = ShieldSledController.Instance.CurrentSpeed;
        Assert.InRange(slow, 1.5f, 6f);
        Assert.True(trail.isPlaying);
        Assert.True(slide.isPlaying);
        Assert.False(wind.isPlaying);
        float slowVolume = slide.volume, slowPitch = slide.pitch;

        Host.Step(3f);
        Assert.True(ShieldSledController.Instance.CurrentSpeed > 6f);
        Assert.True(wind.isPlaying);
        Assert.True(wind.volume > 0f);
        Assert.True(slide.volume > slowVolume);
        Assert.True(slide.pitch > slowPitch);

        Host.Tap(KeyCode.Y);
        Host.Step(0.2f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.False(trail && trail.isPlaying);
        Assert.False(slide.isPlaying);
        Assert.False(wind.isPlaying);
    }

    [Fact]
    public void FovRisesWithSpeedAndTheCameraRollsWhenSteeringBothRestoredAfter()
    {
        Player player = Riding(30f);
        GameCamera camera = Host.Camera;
        Host.Hold(KeyCode.D, true);
        Host.Step(0.5f);
        float fov = camera.GetFOV();
        Assert.InRange(fov, camera.m_fov + 0.5f, camera.m_fov + ConfigManager.SpeedFovIncrease.Value);
        Assert.Equal(-ConfigManager.CameraTiltStrength.Value * ShieldSledController.Instance.SteerAxis, Roll(camera), 2);
        Assert.True(Roll(camera) < -1f);
        Host.Hold(KeyCode.D, false);

        Host.Step(2f);
        Assert.True(camera.GetFOV() > fov);

        ConfigManager.EnableCameraEffects.Value = false;
        Host.Step(0.1f);
        Assert.Equal(camera.m_fov, camera.GetFOV());
        ConfigManager.EnableCameraEffects.Value = true;
        Host.Hold(KeyCode.A, true);
        Host.Step(0.5f);
        Assert.True(camera.GetFOV() > camera.m_fov);
        Assert.True(Roll(camera) > 1f);

        Host.Tap(KeyCode.Y);
        Host.Step(0.2f);
        Host.Hold(KeyCode.A, false);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Equal(0f, camera.m_tempFov);
        Assert.Equal(0f, Roll(camera), 3);
    }

    [Fact]
    public void ALandingShakesTheCameraAndSpeedShakeRotatesItOnlyWithCameraShakeOn()
    {
        _ = Host;
        ConfigManager.CameraShakeStrength.Value = 2f;
        Player player = Riding(30f);
        GameCamera camera = Host.Camera;

        // The landing of a sled jump adds to the camera's shake.
        Host.Tap(KeyCode.Space);
        Host.Step(0.5f);
        Assert.False(player.IsOnGround());
        Assert.Equal(0f, camera.m_shakeIntensity);
        float landingShake = 0f;
        for (int i = 0; i < 300 && !player.IsOnGround(); i++) EngineLoop.Frame();
        for (int i = 0; i < 5; i++)
        {
            EngineLoop.Frame();
            landingShake = Mathf.Max(landingShake, camera.m_shakeIntensity);
        }
        Assert.True(landingShake > 0.5f, $"landing shake {landingShake}");

        Host.Step(1f);
        float MaxTilt()
        {
            float max = 0f;
            for (int i = 0; i < 30; i++)
            {
                EngineLoop.Frame();
                max = Mathf.Max(max, Vector3.Angle(camera.transform.forward, player.GetLookDir()));
            }
            return max;
        }
        Assert.True(MaxTilt() > 0.2f);
        camera.m_cameraShakeEnabled = false;
        Assert.True(MaxTilt() < 0.01f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
    }
}
