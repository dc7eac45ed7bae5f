/*
 * Keeps each player's sledding state (active flag, speed and shield prefab name) in step between
 * peers over two channels: values written to the player's ZDO and an RPC broadcast to everybody.
 * The constructor stores the single instance in Instance, which the static EnsureRegistered uses
 * to attach the RPC handlers once per view. Received states are cached by the view's Unity
 * instance ID. TryReadRemoteState prefers that cache and falls back to the ZDO values.
 * ClearRemoteState drops both the cache entry and the registration mark so a view is registered
 * afresh. Impact RPCs play effects and sound on the other peers.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding;

internal sealed class MultiplayerSync
{
    internal const string ImpactRpc = "ShieldSledding_Impact";
    internal const string StateRpc = "ShieldSledding_State";

    internal static MultiplayerSync? Instance { get; private set; }

    /// <summary>
    /// Instance IDs of views that already have both handlers attached, so each view is registered
    /// once until ClearRemoteState removes it.
    /// </summary>
    private readonly HashSet<int> _registeredViews = new();
    private readonly Dictionary<int, RemoteSledState> _remoteStates = new();
    /// <summary>
    /// Values from the last write, compared in WriteLocalState to skip redundant ZDO writes and
    /// broadcasts.
    /// </summary>
    private float _lastWriteTime;
    private bool _lastActive;
    private float _lastSpeed;
    private string _lastShield = string.Empty;

    internal MultiplayerSync()
    {
        Instance = this;
    }

    internal static void EnsureRegistered(ZNetView? nview)
    {
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        MultiplayerSync? sync = Instance;
        if (sync == null)
        {
            return;
        }

        // The same ID keys _remoteStates and is removed again in ClearRemoteState.
        int viewId = nview.GetInstanceID();
        if (!sync._registeredViews.Add(viewId))
        {
            return;
        }

        nview.Register<Vector3, float>(
            ImpactRpc,
            (sender, point, impact) =>
            {
                // Invoking to Everybody also reaches the sender, so the sending peer's echo is
                // ignored, as are impacts below 1.
                if (impact >= 1f && sender != ZNet.GetUID())
                {
                    EffectController.Instance?.OnRemoteCollision(point, Vector3.up, impact);
                    AudioController.Instance?.PlayImpact(Player.m_localPlayer, impact);
                }
            });

        nview.Register<bool, float, string>(
            StateRpc,
            (sender, active, speed, shieldPrefab) =>
            {
                if (sender == ZNet.GetUID())
                {
                    return;
                }

                // The handler captures sync and viewId from registration, so the latest state for
                // this view overwrites the previous one.
                sync._remoteStates[viewId] = new RemoteSledState
                {
                    Active = active,
                    Speed = speed,
                    ShieldPrefab = shieldPrefab ?? string.Empty
                };
            });
    }

    internal void WriteLocalState(Player player, bool active, float speed)
    {
        if (player == null || !Utility.IsLocalPlayer(player))
        {
            return;
        }

        ZDO? zdo = Utility.GetPlayerZdo(player);
        if (zdo == null)
        {
            return;
        }

        // The pose flag is written only when it differs from the stored value.
        if (zdo.GetBool(ZdoSledPose, false) != active)
        {
            zdo.Set(ZdoSledPose, active);
        }

        string shield = string.Empty;
        ItemDrop.ItemData? equipped = Utility.GetEquippedShield(player);
        // With nothing equipped, the shield held by the sled controller is reported instead.
        ItemDrop.ItemData? shieldItem = equipped ?? ShieldSledController.Instance?.LockedShield;
        if (shieldItem != null)
        {
            shield = Utility.GetShieldPrefabName(shieldItem);
        }

        // A write happens when any value changed or at least 0.1 s passed since the last one. For
        // example, unchanged values at 60 frames per second write about every sixth frame.
        if ((active && Time.time - _lastWriteTime >= 1f) ||
            active != _lastActive ||
            !Mathf.Approximately(speed, _lastSpeed) ||
            shield != _lastShield ||
            Time.time - _lastWriteTime >= 0.1f)
        {
            zdo.Set(ZdoActive, active ? 1 : 0);
            zdo.Set(ZdoSpeed, speed);
            // An empty shield name while active leaves the previous name in the ZDO. The name is
            // cleared only when inactive.
            if (!string.IsNullOrEmpty(shield))
            {
                zdo.Set(ZdoShieldPrefab, shield);
            }
            else if (!active)
            {
                zdo.Set(ZdoShieldPrefab, string.Empty);
            }

            _lastActive = active;
            _lastSpeed = speed;
            _lastShield = shield;
            _lastWriteTime = Time.time;

            BroadcastLocalState(player, active, speed, shield);
        }
    }

    private static void BroadcastLocalState(Player player, bool active, float speed, string shield)
    {
        ZNetView? nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        EnsureRegistered(nview);
        // A null shield is sent as an empty string.
        nview.InvokeRPC(ZNetView.Everybody, StateRpc, active, speed, shield ?? string.Empty);
    }

    internal bool TryReadRemoteState(Player? player, out bool active, out float speed, out string shieldPrefab)
    {
        active = false;
        speed = 0f;
        shieldPrefab = string.Empty;
        if (player == null)
        {
            return false;
        }

        ZNetView? nview = player.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            EnsureRegistered(nview);
            int viewId = nview.GetInstanceID();
            // RPC-received state takes precedence over the ZDO values.
            if (_remoteStates.TryGetValue(viewId, out RemoteSledState state))
            {
                active = state.Active;
                speed = state.Speed;
                shieldPrefab = state.ShieldPrefab ?? string.Empty;
                return true;
            }
        }

        ZDO? zdo = Utility.GetPlayerZdo(player);
        if (zdo == null)
        {
            return false;
        }

        // The active flag is stored as the int 1 or 0.
        active = zdo.GetInt(ZdoActive) != 0;
        speed = zdo.GetFloat(ZdoSpeed);
        shieldPrefab = zdo.GetString(ZdoShieldPrefab, string.Empty);
        return true;
    }

    internal void ClearRemoteState(ZNetView? nview)
    {
        if (nview == null)
        {
            return;
        }

        int viewId = nview.GetInstanceID();
        _remoteStates.Remove(viewId);
        _registeredViews.Remove(viewId);
    }

    internal void UpdateRemotePlayers()
    {
        List<Player>? players = Player.GetAllPlayers();
        if (players == null)
        {
            return;
        }

        for (int i = 0; i < players.Count; i++)
        {
            Player? player = players[i];
            // The local player is skipped because its state is written, not read.
            if (player == null || player == Player.m_localPlayer)
            {
                continue;
            }

            ZNetView? nview = player.GetComponent<ZNetView>();
            EnsureRegistered(nview);
        }

        ShieldSledVisual.UpdateRemotePlayers();
    }

    internal void SendImpactEvent(Player? player, Vector3 point, float impact)
    {
        if (player == null)
        {
            return;
        }

        ZNetView? nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        EnsureRegistered(nview);
        nview.InvokeRPC(ZNetView.Everybody, ImpactRpc, point, impact);
    }

    /// <summary>
    /// Stable hashes give every peer the same ZDO keys.
    /// </summary>
    private static readonly int ZdoActive = "SS_Active".GetStableHashCode();
    private static readonly int ZdoShieldPrefab = "SS_ShieldPrefab".GetStableHashCode();
    private static readonly int ZdoSpeed = "SS_Speed".GetStableHashCode();
    internal static readonly int ZdoSledPose = "SS_CrouchSledPose".GetStableHashCode();

    private struct RemoteSledState
    {
        internal bool Active;
        internal float Speed;
        internal string ShieldPrefab;
    }
}
