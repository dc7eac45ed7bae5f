/*
 * Tests the ride's effects: the particle trail, the generated slide and wind sounds, the FOV and
 * camera roll, and the landing camera shake. Each is checked at low speed, after speed builds, and
 * after the ride is ended with Y.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class EffectsTests : HostTest
{
    /// <summary>
    /// DeltaAngle maps an euler z such as 358° to -2°, so a roll to either side can be compared by
    /// its sign.
    /// </summary>
    private static float Roll(GameCamera camera) => Mathf.DeltaAngle(0f, camera.transform.eulerAngles.z);

    [Fact]
    public void TrailAndGeneratedSlideAndWindSoundFollowSpeedAndStopAfterTheRide()
    {
        Player player = Riding(30f);
        ParticleSystem trail = player.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "ShieldSledding_LocalParticles");
        AudioSource[] sources = player.GetComponentsInChildren<AudioSource>();
        AudioSource slide = sources.Single(s => s.clip.name == "ShieldSled_Slide");
        AudioSource wind = sources.Single(s => s.clip.name == "ShieldSled_Wind");
        // The slide clip's samples are read back and at least one must be nonzero, so the
        // generated clip is not silent.
        var samples = new float[slide.clip.samples];
        Assert.True(slide.clip.GetData(samples, 0));
        Assert.Contains(samples, v => v != 0f);

        // Early in a 30° ride the speed lies between 1.5 and 6, which is too slow for wind, so
        // only the trail and the slide play.
        float slow = ShieldSledController.Instance.CurrentSpeed;
        Assert.InRange(slow, 1.5f, 6f);
        Assert.True(trail.isPlaying);
        Assert.True(slide.isPlaying);
        Assert.False(wind.isPlaying);
        float slowVolume = slide.volume, slowPitch = slide.pitch;

        // Three more seconds take the speed above 6. Wind must then play, and the slide's volume
        // and pitch must rise above the values captured at low speed.
        Host.Step(3f);
        Assert.True(ShieldSledController.Instance.CurrentSpeed > 6f);
        Assert.True(wind.isPlaying);
        Assert.True(wind.volume > 0f);
        Assert.True(slide.volume > slowVolume);
        Assert.True(slide.pitch > slowPitch);

        Host.Tap(KeyCode.Y);
        Host.Step(0.2f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        // The left side of `trail &&` is false for a destroyed Unity object, so a trail removed at
        // the end of the ride also passes.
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
        // After half a second the FOV lies between base + 0.5 and base + SpeedFovIncrease, so it
        // has risen only partway; the next step shows it keeps growing with speed.
        Assert.InRange(fov, camera.m_fov + 0.5f, camera.m_fov + ConfigManager.SpeedFovIncrease.Value);
        // Roll equals -CameraTiltStrength × SteerAxis to 2 decimals. Steering right with D
        // therefore rolls the camera to the negative side, by more than 1°.
        Assert.Equal(-ConfigManager.CameraTiltStrength.Value * ShieldSledController.Instance.SteerAxis, Roll(camera), 2);
        Assert.True(Roll(camera) < -1f);
        Host.Hold(KeyCode.D, false);

        Host.Step(2f);
        Assert.True(camera.GetFOV() > fov);

        // With camera effects off, the FOV is back to m_fov within 0.1 s. Turning them back on and
        // steering left with A gives a positive roll.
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
        // After the ride, m_tempFov is zero and the roll is back to 0 to 3 decimals.
        Assert.Equal(0f, camera.m_tempFov);
        Assert.Equal(0f, Roll(camera), 3);
    }

    [Fact]
    public void ALandingShakesTheCameraBeyondTheSpeedWobbleOnlyWithCameraShakeOn()
    {
        _ = Host;
        // A shake strength of 2, set before the ride, makes the landing shake large enough to
        // measure against the speed wobble.
        ConfigManager.CameraShakeStrength.Value = 2f;
        Player player = Riding(30f);
        GameCamera camera = Host.Camera;
        // Gives the largest angle between the camera's forward and the player's look direction
        // over 30 frames.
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
        void JumpAndLand()
        {
            Host.Tap(KeyCode.Space);
            Host.Step(0.5f);
            Assert.False(player.IsOnGround());
            for (int i = 0; i < 300 && !player.IsOnGround(); i++) EngineLoop.Frame();
        }
        // How far the camera is turned beyond what the speed wobble alone gives at the same
        // moment, found by shaking the camera's own pose again with no stored intensity.
        float BeyondSpeedWobble()
        {
            // The shaken pose and the stored intensity are saved. Intensity is cleared, the camera
            // is pointed along the look direction and shaken again with zero time, so only the
            // speed wobble acts. The angle between the two poses is the landing's share, and the
            // intensity is put back afterward.
            Quaternion shaken = camera.transform.rotation;
            float intensity = camera.m_shakeIntensity;
            camera.m_shakeIntensity = 0f;
            camera.transform.rotation = Quaternion.LookRotation(player.GetLookDir());
            camera.UpdateCameraShake(0f);
            camera.m_shakeIntensity = intensity;
            return Quaternion.Angle(shaken, camera.transform.rotation);
        }

        JumpAndLand();
        // The stand-in's physics tick runs after the camera within a frame; the tick after the
        // landing changes the speed the wobble was worked out from, so that frame is left out.
        EngineLoop.Frame();
        float beyond = 0f;
        // Over the five frames after the skipped one, the largest landing share must exceed 0.3°.
        for (int i = 0; i < 5; i++)
        {
            EngineLoop.Frame();
            beyond = Mathf.Max(beyond, BeyondSpeedWobble());
        }
        Assert.True(beyond > 0.3f, $"the landing turns the camera {beyond} degrees beyond the speed wobble");

        Host.Step(2f);
        // Two seconds later the stored intensity has decayed to zero, yet a tilt above 0.2° shows
        // the speed wobble still moves the camera.
        Assert.Equal(0f, camera.m_shakeIntensity);
        Assert.True(MaxTilt() > 0.2f);
        // With the game's camera shake off, and then with the add-on's camera effects off, a
        // landing must tilt the camera less than 0.01°.
        camera.m_cameraShakeEnabled = false;
        JumpAndLand();
        Assert.True(MaxTilt() < 0.01f);
        camera.m_cameraShakeEnabled = true;
        ConfigManager.EnableCameraEffects.Value = false;
        JumpAndLand();
        Assert.True(MaxTilt() < 0.01f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
    }
}
