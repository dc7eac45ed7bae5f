/*
 * Drives ride visuals on clients. These are a particle trail at the local rider's feet, a
 * speed-based field of view and roll on the game camera, impact shake, spark bursts, and a lighter
 * trail on remote riders, read from multiplayer state. Update is the per-step entry: it runs
 * particles, then the camera or a camera reset, then the remote trails. Begin and End bracket a
 * ride, and End and CleanupForPlayer undo the temporary field of view. One particle material and
 * one soft round texture are built once and shared by every system, and they are skipped when no
 * shader is found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding;

internal sealed class EffectController
{
    /// <summary>
    /// Set by the constructor, so the instance built last is the one other code reaches.
    /// </summary>
    internal static EffectController Instance { get; private set; }

    private ParticleSystem _localParticles;
    private float _fovOffset;
    /// <summary>
    /// Records whether SetTempFOV is in force, so ResetTempFOV is called only after this controller
    /// set a field of view.
    /// </summary>
    private bool _tempFovActive;
    /// <summary>
    /// Static and built lazily, so every particle system in the process shares one material and one
    /// texture.
    /// </summary>
    private static Material _sharedParticleMaterial;
    private static Texture2D _sharedParticleTexture;

    private readonly Dictionary<int, ParticleSystem> _remoteParticles = new();

    internal EffectController()
    {
        Instance = this;
    }

    internal float CurrentFovOffset => _fovOffset;

    /// <summary>
    /// Builds the shared material ahead of the first ride; does nothing on a dedicated server.
    /// </summary>
    internal static void Prewarm()
    {
        if (Utility.IsDedicatedServer())
            return;

        EnsureSharedParticleMaterial();
    }

    /// <summary>
    /// A freshly made or idle system is stopped with clear here, so the ride starts with no
    /// leftover particles; a system that is already playing is left running.
    /// </summary>
    internal void Begin(Player player)
    {
        EnsureLocalParticles(player);
        if (_localParticles != null && !_localParticles.isPlaying)
            _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    internal void End(Player player)
    {
        // CleanupForPlayer already clears camera effects for a non-null player. This second call
        // covers a null player and does no harm otherwise, because ClearTempFov checks
        // _tempFovActive.
        CleanupForPlayer(player);
        ClearCameraEffects();
    }

    internal bool OwnsObject(GameObject go)
    {
        return go != null && _localParticles != null && go == _localParticles.gameObject;
    }

    /// <summary>
    /// Runs 0.1 s of simulation from a restart, then stops and clears, leaving the system stopped
    /// and empty; does nothing before the local system exists.
    /// </summary>
    internal void WarmSimulate()
    {
        if (_localParticles == null)
            return;

        _localParticles.Simulate(0.1f, true, true);
        _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    internal void CleanupOrphans()
    {
        if (_localParticles != null)
        {
            Object.Destroy(_localParticles.gameObject);
            _localParticles = null;
        }
    }

    /// <summary>
    /// Stops with clear rather than destroying, so the system is kept for the next ride; a null
    /// player returns before anything is touched.
    /// </summary>
    internal void CleanupForPlayer(Player player)
    {
        if (player == null)
            return;

        if (_localParticles != null)
            _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ClearCameraEffects();
    }

    internal void Update(Player player, float speed, float steerX)
    {
        if (player == null || Utility.IsDedicatedServer())
            return;

        // Remote trails are updated on both branches, so turning camera effects off does not stop
        // them.
        UpdateParticles(player, speed);
        if (!ConfigManager.EnableCameraEffects.Value)
        {
            ClearCameraEffects();
            UpdateRemoteEffects();
            return;
        }

        UpdateCamera(player, speed, steerX);
        UpdateRemoteEffects();
    }

    private void UpdateParticles(Player player, float speed)
    {
        if (!ConfigManager.EnableParticles.Value)
        {
            if (_localParticles != null)
                _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }

        // Above speed 1 the trail plays. At or below it, emission stops but particles already
        // emitted live out their lifetime, unlike the StopEmittingAndClear used at ride start and
        // cleanup.
        if (speed > 1f)
        {
            EnsureLocalParticles(player);
            if (_localParticles != null && !_localParticles.isPlaying)
                _localParticles.Play();
        }
        else if (_localParticles != null)
        {
            _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    internal void OnLanding(Player player, float impact)
    {
        if (!Utility.IsLocalPlayer(player))
            return;
        // Landing shake is impact × strength × 0.02; collisions use 0.03 and wildlife 0.04, so
        // equal impacts shake hardest against wildlife.
        ShakeCamera(impact * ConfigManager.CameraShakeStrength.Value * 0.02f);
    }

    internal void OnCollision(Player player, Vector3 point, Vector3 normal, float impact)
    {
        if (Utility.IsLocalPlayer(player))
            ShakeCamera(impact * ConfigManager.CameraShakeStrength.Value * 0.03f);

        if (!ConfigManager.EnableShieldSparks.Value || !ConfigManager.EnableParticles.Value)
            return;

        SpawnBurst(point, normal, new Color(1f, 0.7f, 0.2f), 12);
    }

    internal void OnRemoteCollision(Vector3 point, Vector3 normal, float impact)
    {
        // Remote collisions with impact under 1 make no sparks, and remote hits never shake the
        // local camera.
        if (impact < 1f || Utility.IsDedicatedServer())
            return;

        if (!ConfigManager.EnableShieldSparks.Value || !ConfigManager.EnableParticles.Value)
            return;

        SpawnBurst(point, normal, new Color(1f, 0.7f, 0.2f), 12);
    }

    internal void OnWildlifeImpact(Player player, Vector3 point, Vector3 direction, float impact)
    {
        if (Utility.IsLocalPlayer(player))
            ShakeCamera(impact * ConfigManager.CameraShakeStrength.Value * 0.04f);

        if (!ConfigManager.EnableShieldSparks.Value || !ConfigManager.EnableParticles.Value)
            return;

        SpawnBurst(point, direction, new Color(1f, 0.7f, 0.2f), 18);
    }

    internal void ShakeCamera(float strength)
    {
        // Like the speed wobble, impact shake needs EnableCameraEffects.
        var gameCamera = GameCamera.instance;
        if (gameCamera != null && ConfigManager.EnableCameraEffects.Value)
            gameCamera.m_shakeIntensity += strength;
    }

    private void EnsureLocalParticles(Player player)
    {
        // An existing system is moved under the feet attach point whenever that point differs from
        // its parent. Without an attach point it sits 0.1 up and 0.4 forward from the player's
        // origin.
        if (_localParticles != null)
        {
            var feetAttach = ShieldSledVisual.GetFeetAttach(player);
            var targetParent = feetAttach != null ? feetAttach : player.transform;
            if (_localParticles.transform.parent != targetParent)
            {
                _localParticles.transform.SetParent(targetParent, false);
                _localParticles.transform.localPosition =
                    feetAttach != null ? Vector3.zero : new Vector3(0f, 0.1f, 0.4f);
            }

            return;
        }

        var attach = ShieldSledVisual.GetFeetAttach(player);
        var go = new GameObject("ShieldSledding_LocalParticles");
        go.transform.SetParent(attach != null ? attach : player.transform, false);
        go.transform.localPosition = attach != null ? Vector3.zero : new Vector3(0f, 0.1f, 0.4f);

        _localParticles = go.AddComponent<ParticleSystem>();
        var main = _localParticles.main;
        main.startLifetime = 0.45f;
        main.startSpeed = 1.5f;
        main.startSize = 0.08f;
        main.maxParticles = 48;
        // World simulation space leaves emitted particles where they were born, so they trail
        // behind the moving rider.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startColor = new Color(0.92f, 0.96f, 1f, 0.65f);

        var emission = _localParticles.emission;
        // At 18 per second with a 0.45 s lifetime, about 8 particles are alive at once, well under
        // the cap of 48.
        emission.rateOverTime = 18f;

        var shape = _localParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 14f;
        shape.radius = 0.15f;

        var colorOverLifetime = _localParticles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.95f, 0.98f, 1f), 0f),
                new GradientColorKey(new Color(0.75f, 0.88f, 1f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0.65f, 0f),
                new GradientAlphaKey(0f, 1f)
            });
        colorOverLifetime.color = gradient;

        ApplyParticleMaterial(_localParticles);
        // New systems start stopped and empty; UpdateParticles starts them once speed exceeds 1.
        _localParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private static Shader FindParticleShader()
    {
        string[] candidates =
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Unlit",
            "Mobile/Particles/Alpha Blended",
            "Particles/Additive",
            "Mobile/Particles/Additive",
            "Sprites/Default",
            "Unlit/Transparent"
        };

        // The first shader found in list order wins. Null means particles keep their default
        // renderer material, because ApplyParticleMaterial then skips them.
        foreach (var name in candidates)
        {
            var shader = Shader.Find(name);
            if (shader != null)
                return shader;
        }

        return null;
    }

    private static Texture2D CreateSoftParticleTexture()
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "ShieldSledding_SoftParticle"
        };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        // Center and radius are both 31.5, so alpha = (1 − d)^1.65 for normalized distance d:
        // about 0.96 at the central pixels, about 0.32 at d = 0.5, and 0 from the inscribed circle
        // outward.
        var center = (size - 1) * 0.5f;
        var radius = center;
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = (x - center) / radius;
                var dy = (y - center) / radius;
                var dist = Mathf.Sqrt(dx * dx + dy * dy);
                var alpha = dist >= 1f ? 0f : Mathf.Pow(1f - dist, 1.65f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        tex.SetPixels(pixels);
        // Passing makeNoLongerReadable as true uploads the pixels and drops the CPU copy, so the
        // texture cannot be edited afterward.
        tex.Apply(false, true);
        return tex;
    }

    private static Material EnsureSharedParticleMaterial()
    {
        if (_sharedParticleMaterial != null)
            return _sharedParticleMaterial;

        var shader = FindParticleShader();
        if (shader == null)
            return null;

        if (_sharedParticleTexture == null)
            _sharedParticleTexture = CreateSoftParticleTexture();

        var tint = new Color(0.92f, 0.96f, 1f, 0.55f);
        var mat = new Material(shader)
        {
            name = "ShieldSledding_ParticleMat"
        };
        mat.mainTexture = _sharedParticleTexture;
        // Each property is set only when the found shader has it, because the candidate shaders
        // expose different names for texture and tint.
        if (mat.HasProperty("_MainTex"))
            mat.SetTexture("_MainTex", _sharedParticleTexture);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", tint);
        if (mat.HasProperty("_TintColor"))
            mat.SetColor("_TintColor", tint);
        mat.color = tint;

        if (mat.HasProperty("_Mode"))
            mat.SetFloat("_Mode", 2f);
        // Sets standard alpha blending (source alpha over one minus source alpha) with depth
        // writes off and the transparent render queue, so particles fade by the texture's alpha
        // and draw after opaque geometry.
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        _sharedParticleMaterial = mat;
        return _sharedParticleMaterial;
    }

    private static void ApplyParticleMaterial(ParticleSystem particles)
    {
        if (particles == null)
            return;

        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        if (renderer == null)
            return;

        // Needs both the renderer and the shared material; otherwise the system keeps whatever
        // material it had.
        var mat = EnsureSharedParticleMaterial();
        if (mat == null)
            return;

        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = mat;
    }

    private void UpdateCamera(Player player, float speed, float steerX)
    {
        var gameCamera = GameCamera.instance;
        if (gameCamera == null || !Utility.IsLocalPlayer(player))
            return;

        // The FOV widens with speed and reaches SpeedFovIncrease at the shield's speed cap.
        var cap = ShieldSpeedRegistry.GetMaxSpeed(player, ShieldSledController.Instance?.LockedShield);
        // E.g. SpeedFovIncrease 10, speed 15 and a cap of 20 give an offset of 7.5. Any speed at
        // or above the cap gives the full 10, and a cap of zero or less gives none.
        _fovOffset = cap > 0f ? ConfigManager.SpeedFovIncrease.Value * Mathf.Clamp01(speed / cap) : 0f;
        if (_fovOffset > 0f)
        {
            // Reapplied each step from the camera's base m_fov, so the offset never builds up
            // across steps.
            gameCamera.SetTempFOV(gameCamera.m_fov + _fovOffset);
            _tempFovActive = true;
        }
        else
        {
            ClearTempFov(gameCamera);
        }

        // The roll goes on top of the pose the camera set this frame, so it is gone once the ride
        // stops applying it.
        gameCamera.transform.rotation *= Quaternion.Euler(0f, 0f, -steerX * ConfigManager.CameraTiltStrength.Value);
    }

    private void ClearTempFov(GameCamera gameCamera)
    {
        // Calls ResetTempFOV only when this controller set a temporary field of view; the flag is
        // cleared even when no camera exists.
        if (!_tempFovActive)
            return;

        gameCamera?.ResetTempFOV();
        _tempFovActive = false;
    }

    private void ClearCameraEffects()
    {
        _fovOffset = 0f;
        ClearTempFov(GameCamera.instance);
    }

    private void UpdateRemoteEffects()
    {
        var players = Player.GetAllPlayers();
        if (players == null)
            return;

        // Remote players are checked every step. A failed read, a stopped ride, speed under 1 or
        // disabled particles each stop that player's trail; otherwise the trail is created or
        // resumed.
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player == null || player == Player.m_localPlayer)
                continue;

            if (!MultiplayerSync.Instance.TryReadRemoteState(player, out bool sledding, out float speed, out _))
            {
                StopRemote(player);
                continue;
            }

            if (!sledding || speed < 1f || !ConfigManager.EnableParticles.Value)
            {
                StopRemote(player);
                continue;
            }

            EnsureRemoteParticles(player);
        }
    }

    private void EnsureRemoteParticles(Player player)
    {
        // Keyed by instance ID; an existing entry is reused, and a stopped system is played again.
        var id = player.GetInstanceID();
        if (_remoteParticles.TryGetValue(id, out var existing))
        {
            if (existing != null && !existing.isPlaying)
                existing.Play();
            return;
        }

        // New remote trails are lighter than the local one, with 24 particles, and use the default
        // local simulation space, so their particles move with the player. They start playing at
        // once.
        var go = new GameObject("ShieldSledding_RemoteParticles");
        go.transform.SetParent(player.transform, false);
        go.transform.localPosition = new Vector3(0f, 0.1f, 0.4f);

        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startLifetime = 0.4f;
        main.startSpeed = 1.2f;
        main.startSize = 0.08f;
        main.maxParticles = 24;
        main.startColor = new Color(0.95f, 0.98f, 1f, 0.5f);
        ApplyParticleMaterial(ps);
        ps.Play();
        _remoteParticles[id] = ps;
    }

    private void StopRemote(Player player)
    {
        var id = player.GetInstanceID();
        // Stops emission but keeps the entry, so EnsureRemoteParticles can play it again when the
        // player speeds up.
        if (_remoteParticles.TryGetValue(id, out var ps) && ps != null)
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private static void SpawnBurst(Vector3 point, Vector3 normal, Color color, int count)
    {
        if (Utility.IsDedicatedServer())
            return;

        var go = new GameObject("ShieldSledding_SparkBurst");
        go.transform.position = point;
        // The cone points along the surface normal; a normal with squared length of 0.01 or less
        // keeps the default rotation.
        if (normal.sqrMagnitude > 0.01f)
            go.transform.rotation = Quaternion.LookRotation(normal.normalized);

        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.duration = 0.2f;
        main.loop = false;
        main.startLifetime = 0.35f;
        main.startSpeed = 2.5f;
        main.startSize = 0.06f;
        main.startColor = color;
        main.maxParticles = count;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // Emits a single burst of count particles at time zero with no steady emission. The object
        // is destroyed after 1.25 s, which is past the 0.2 s duration plus the 0.35 s lifetime.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 35f;
        shape.radius = 0.05f;

        ApplyParticleMaterial(ps);
        ps.Play();
        Object.Destroy(go, 1.25f);
    }
}
