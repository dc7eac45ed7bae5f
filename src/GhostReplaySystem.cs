/*
 * Records the rider's transform once per call into a shared list, timed from BeginSession. On
 * EndSession it hands a copy of those frames to a new GhostPlayback object, and it keeps at most
 * one ghost alive at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding;

internal static class GhostReplaySystem
{
    private static readonly List<GhostFrame> Frames = new();
    private static GameObject _ghost;
    private static float _sessionStart;

    internal static void BeginSession()
    {
        Frames.Clear();
        _sessionStart = Time.time;
        DestroyGhost();
    }

    internal static void RecordFrame(Player player)
    {
        Frames.Add(new GhostFrame
        {
            Position = player.transform.position,
            Rotation = player.transform.rotation,
            Time = Time.time - _sessionStart
        });
    }

    /// <summary>
    /// Ending a session plays the finished run back before its frames are discarded.
    /// </summary>
    internal static void EndSession()
    {
        SpawnGhostPlayback();
        Frames.Clear();
    }

    private static void SpawnGhostPlayback()
    {
        DestroyGhost();

        _ghost = new GameObject("ShieldSledding_Ghost");
        var playback = _ghost.AddComponent<GhostPlayback>();
        // ToArray copies the list, so clearing Frames right after leaves the ghost's frames
        // intact. An empty session yields a ghost that removes itself on its first Update.
        playback.Initialize(Frames.ToArray());
    }

    private static void DestroyGhost()
    {
        if (_ghost != null)
        {
            Object.Destroy(_ghost);
            _ghost = null;
        }
    }
}
