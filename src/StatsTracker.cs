/*
 * Gathers per-run statistics: path distance, top speed and longest jump. Begin resets them. Update
 * is called each frame to add distance, track air time from ground checks and pass the frame to
 * the ghost replay. OnJump and OnLanding share the same airborne flag, so a jump is recorded once
 * whichever path ends it. End packs the totals into a timestamped record for the records store and
 * the leaderboard.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding
{
    // Per-run state inside SledController.
    internal sealed class StatsTracker
    {
        private Vector3 _lastPos;
        private Vector3 _takeoffPos;
        private float _distance;
        private float _maxSpeed;
        private float _longestJump;
        private bool _trackingAir;

        /// <summary>
        /// Resets the totals; _takeoffPos is set again before any jump is recorded.
        /// </summary>
        internal void Begin(Player player)
        {
            _lastPos = player != null ? player.transform.position : Vector3.zero;
            _trackingAir = false;
            _distance = 0f;
            _maxSpeed = 0f;
            _longestJump = 0f;
        }

        internal void Update(Player player, float speed)
        {
            if (player == null) return;

            Vector3 pos = player.transform.position;
            // Sums the straight-line distance between frames, including vertical movement.
            _distance += Vector3.Distance(_lastPos, pos);
            _lastPos = pos;
            _maxSpeed = Mathf.Max(_maxSpeed, speed);

            if (!player.IsOnGround())
            {
                if (!_trackingAir)
                {
                    _trackingAir = true;
                    _takeoffPos = pos;
                }
            }
            else if (_trackingAir)
            {
                // Landed.
                _trackingAir = false;
                RecordJump(pos);
            }

            // Runs each frame whether or not the player is airborne.
            GhostReplaySystem.RecordFrame(player);
        }

        internal void OnJump(Player player)
        {
            if (player == null) return;
            _trackingAir = true;
            _takeoffPos = player.transform.position;
        }

        /// <summary>
        /// The impact value is not used; only an ongoing air phase is closed.
        /// </summary>
        internal void OnLanding(Player player, float impact)
        {
            if (player == null) return;
            if (_trackingAir)
            {
                _trackingAir = false;
                RecordJump(player.transform.position);
            }
        }

        /// <summary>
        /// A jump's length is the ground distance from take-off to landing.
        /// </summary>
        private void RecordJump(Vector3 landing)
        {
            // Height is ignored. Take-off at (0,10,0) and landing at (3,2,4) give a 5 m jump.
            Vector3 flat = landing - _takeoffPos;
            flat.y = 0f;
            _longestJump = Mathf.Max(_longestJump, flat.magnitude);
        }

        /// <summary>
        /// Does not reset the totals; Begin does that for the next run.
        /// </summary>
        internal void End(Player player)
        {
            var record = new SledRunRecord
            {
                Distance = _distance,
                MaxSpeed = _maxSpeed,
                LongestJump = _longestJump,
                TimestampUtc = System.DateTime.UtcNow.ToString("o")
            };
            RecordsManager.SaveRun(record);
            LeaderboardManager.Submit(record);
        }
    }
}
