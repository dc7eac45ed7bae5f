// Stand-in for the game's GameCamera: each Update sets its own pose (behind and above the local player
// along its look direction), then applies camera shake (UpdateCameraShake); a temporary FOV.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_height = 1.8f;
    public float m_fov = 65f;
    public float m_tempFov;
    public bool m_freeFly;
    public bool m_cameraShakeEnabled = true;
    public float m_shakeIntensity;
    public float m_shakeFreq = 10f;
    public float m_shakeMovement = 1f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        float dt = Time.deltaTime;
        Player player = Player.m_localPlayer;
        if (player != null && !m_freeFly)
        {
            Vector3 look = player.GetLookDir();
            Vector3 target = player.transform.position + Vector3.up * m_height;
            transform.position = target - look * m_distance;
            transform.rotation = Quaternion.LookRotation(look);
        }
        UpdateCameraShake(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCameraShake(float dt)
    {
        if (!m_cameraShakeEnabled) return;
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        if (m_shakeIntensity <= 0f) return;
        float phase = Time.time * m_shakeFreq;
        transform.rotation *= Quaternion.Euler(Mathf.Sin(phase) * m_shakeIntensity * m_shakeMovement, Mathf.Cos(phase * 1.3f) * m_shakeIntensity * m_shakeMovement, 0f);
    }

    public void SetTempFOV(float fov) => m_tempFov = fov;
    public void ResetTempFOV() => m_tempFov = 0f;
    public float GetFOV() => m_tempFov > 0f ? m_tempFov : m_fov;
}
