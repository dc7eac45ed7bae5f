using UnityEngine;

namespace ShieldSledding
{
    /// <summary>
    /// Long-lived MonoBehaviour. Owns <see cref="ShieldSledController"/> and polls input.
    /// Also hosts the speedometer HUD as a sibling component.
    /// </summary>
    [DefaultExecutionOrder(32000)] // run late so it can override pose code
    internal sealed class ShieldSledManager : MonoBehaviour
    {
        private ShieldSledController _controller;

        internal static ShieldSledManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            _controller = new ShieldSledController();

            // Sibling MonoBehaviour drawing the corner speed readout. Lives next to
            // the manager so it dies cleanly when this object is destroyed on shutdown.
            gameObject.AddComponent<SpeedometerHud>();
        }

        private void Update()
        {
            // The controller is created in Awake but never updated on a dedicated server or while
            // disabled.
            if (!ConfigManager.EnableShieldSledding.Value || Utility.IsDedicatedServer())
            {
                return;
            }

            _controller.Update();
        }

        private void LateUpdate()
        {
            // Disabled or dedicated server: clear any sled pose state and do nothing else.
            if (!ConfigManager.EnableShieldSledding.Value || Utility.IsDedicatedServer())
            {
                // Runs even when disabled, so turning the option off mid-slide never leaves a
                // player stuck in the sled pose.
                SledPose.StopAll();
                return;
            }

            Player local = Player.m_localPlayer;
            ShieldSledController ctrl = ShieldSledController.Instance;

            // The local player can be absent for several frames, such as at the menu or while
            // loading, so every frame skips it until one exists.
            if (local == null || ctrl == null)
            {
                return;
            }

            // Refresh the pose flag every frame so it reflects the latest state.
            SledPose.SetActive(local, ctrl.IsShieldSledActive);

            // Visuals (aim shield-down same as charging).
            if (ctrl.IsArmed || ctrl.IsSledding)
            {
                ShieldSledVisual.LateUpdate(local);
            }

            // The render pose goes after the visual update so it wins; with execution order 32000
            // this also lands after the game's own late pose code.
            if (ctrl.IsSledding)
            {
                ctrl.ApplyRenderPose(local);
            }

            // Always pump remote avatars too — aim shield-down visual doesn't need sledding.
            ShieldSledVisual.UpdateRemotePlayers();
        }

        private void FixedUpdate()
        {
            if (!ConfigManager.EnableShieldSledding.Value || Utility.IsDedicatedServer())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            ShieldSledController ctrl = ShieldSledController.Instance;

            if (local == null || ctrl == null)
            {
                return;
            }

            // Armed-but-still frames before launch: let slope/slide drive speed.
            if (ctrl.IsArmed && !ctrl.IsSledding)
            {
                // Only in FixedUpdate, so armed momentum advances once per physics step and stays
                // independent of frame rate.
                ctrl.UpdateArmedMomentumFixed(local);
            }
        }

        private void OnDestroy()
        {
            SledPose.StopAll();
            // Only clear the static if it still points here, so a newer instance created first is
            // not wiped out.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
