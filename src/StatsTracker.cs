using HarmonyLib;
using UnityEngine;

namespace ShieldSledding
{
    // Per-run state inside SledController.
    internal sealed class StatsTracker
    {
        private Vector3 _lastPos;
        /// <summary>
        /// True while airborne; set by a jump or leaving the ground, cleared on landing.
        /// </summary>
        private bool _trackingAir;

        internal void Begin(Player player)
        {
            _lastPos = player != null ? player.transform.position : Vector3.zero;
            _trackingAir = false;
        }

        internal void Update(Player player, float speed)
        {
            if (player == null) return;

            // Position is refreshed every frame whether or not the player is airborne.
            _lastPos = player.transform.position;

            if (!player.IsOnGround())
            {
                if (!_trackingAir)
                {
                    _trackingAir = true;
                }
            }
            else if (_trackingAir)
            {
                // Landed.
                _trackingAir = false;
            }

            // Records one replay frame per update call during a run.
            GhostReplaySystem.RecordFrame(player);
        }

        internal void OnJump(Player player)
        {
            if (player == null) return;
            _trackingAir = true;
        }

        internal void OnLanding(Player player, float impact)
        {
            if (player == null) return;
            // Landing only clears the airborne flag if a jump or takeoff had set it.
            if (_trackingAir)
            {
                _trackingAir = false;
            }
        }

        internal void End(Player player)
        {
        }
    }
}
