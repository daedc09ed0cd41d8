/*
 * Shares a pink/blue wing cycle among players in a Photon room through leases stored in each
 * player's custom properties. On each call, Tick tracks room changes and decides whether this
 * client hosts or requests the cycle. It publishes or clears its own lease once a second or when
 * that state changes, and on the host it overrides tumble wings for itself and for each player
 * holding a fresh request. A lease holds the room name, the master's actor number and a server
 * timestamp, so it goes stale after a room or host change or after MaxAge milliseconds without a
 * refresh.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
namespace LanvaTor
{
    internal sealed class NativeWingCycle
    {
        const string HostKey = "LanvaTor.NativeHost.v1";
        const string RequestKey = "LanvaTor.NativeCycle.v1";
        /// <summary>
        /// Milliseconds of ServerTimestamp difference; the one-second refresh keeps a live lease
        /// well inside this limit.
        /// </summary>
        const uint MaxAge = 3000;
        Room room;
        bool hostReady, requested, sentHost, sentRequest;
        float nextRefresh;
        internal string Status { get; private set; } = "Host needs GameTools and LanvaTor 1.3.0.";
        internal bool LocalUsesNative => requested;
        internal void Tick(GameToolsBridge tools, bool selected, PlayerAvatar local, List<PlayerAvatar> players) {
            var current = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            // Joining, leaving or switching rooms resets the sent flags and forces an immediate
            // refresh, because leases from the old room no longer match.
            if (current != room) { room = current; sentHost = sentRequest = false; nextRefresh = 0; }
            var player = PhotonNetwork.LocalPlayer;
            var master = PhotonNetwork.MasterClient;
            // The master decides readiness from its own plugin state, while guests can only see
            // the host through its published lease.
            hostReady = room != null && player != null && master != null
                && (PhotonNetwork.IsMasterClient
                    ? tools?.VisualsEnabled == true
                    : HasFreshLease(master, HostKey));
            // A player already showing the plugin's global wings is excluded, so the two systems
            // never drive the same wings.
            bool selectedGlobal = selected && tools?.LocalColor() is { } palette && palette != WingPalette.ModeDefault;
            bool blocked = room != null && !PhotonNetwork.IsMasterClient && GameToolsBridge.HostBlocksGuestWings();
            Status = room == null ? "Join a lobby to share the native cycle."
                : blocked ? "The host has restricted guest wings."
                : !hostReady ? "Host needs GameTools and LanvaTor 1.3.0."
                : selectedGlobal ? "Turn off GameTools Wings Always Active to share."
                : "Native lobby sharing ready.";
            requested = selected && local && hostReady && !blocked && !selectedGlobal;
            if (room == null || player == null || master == null) return;

            bool host = hostReady && PhotonNetwork.IsMasterClient;
            float now = Time.unscaledTime;
            if (now >= nextRefresh || sentHost != host || sentRequest != requested) {
                var update = new Hashtable();
                var lease = new object[] { room.Name, master.ActorNumber, PhotonNetwork.ServerTimestamp };
                // A key is written only if it is being set now, was sent before, or already
                // exists; writing null removes it, so unused keys are never added.
                if (host || sentHost || player.CustomProperties.ContainsKey(HostKey))
                    update[HostKey] = host ? lease : null;
                if (requested || sentRequest || player.CustomProperties.ContainsKey(RequestKey))
                    update[RequestKey] = requested ? lease : null;
                // The sent flags update only when there was nothing to send or the call reported
                // success, so a failed write is retried on the next refresh.
                if (update.Count == 0 ||
                    player.SetCustomProperties(update, null, null)) {
                    sentHost = host;
                    sentRequest = requested;
                }
                nextRefresh = now + 1f;
            }
            if (!host) return;
            // The phase comes from the synchronized PhotonNetwork.Time: 4.0 gives 1.0, which is
            // pink, and 5.0 gives 2.0, which is not, so the color switches every 1.5 seconds.
            bool pink = IsPink(PhotonNetwork.Time);
            if (requested) local.OverrideTumbleWings(pink, 0.35f);
            if (players == null) return;
            foreach (var other in players)
                if (other && other != local && other.photonView && UsesNative(other.photonView.Owner))
                    other.OverrideTumbleWings(pink, 0.35f);
        }
        /// <summary>
        /// Guest requests are ignored while the host blocks guest wings.
        /// </summary>
        internal bool UsesNative(Player owner) => hostReady && owner != null
            && (owner.IsMasterClient || !GameToolsBridge.HostBlocksGuestWings())
            // Authentic GameTools owns that player's globally rendered wings.
            && !GameToolsBridge.PlayerFlag(owner, "GT_WingsAlwaysShow")
            && HasFreshLease(owner, RequestKey);
        internal static bool IsPink(double clock) => clock % 3.0 < 1.5;
        bool HasFreshLease(Player player, string key) => room != null
            && PhotonNetwork.MasterClient != null
            && player.CustomProperties.TryGetValue(key, out var value)
            && value is object[] { Length: 3 } lease
            && lease[0] is string roomName && roomName == room.Name
            && lease[1] is int host && host == PhotonNetwork.MasterClient.ActorNumber
            && lease[2] is int stamp && IsFresh(PhotonNetwork.ServerTimestamp, stamp);
        /// <summary>
        /// The unsigned cast tolerates wraparound: a now of int.MinValue+100 and a stamp of
        /// int.MaxValue-100 give 201, which is fresh, while a stamp 1 ms in the future gives
        /// 4294967295, which is stale.
        /// </summary>
        internal static bool IsFresh(int now, int stamp) => unchecked((uint)(now - stamp)) <= MaxAge;

        /// <summary>Removes this client's lease before deactivation or reset.</summary>
        internal void Stop() {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            // Requests are transient. Normal room cleanup removes them when a
            // guest disconnects; host leases are removed here because the host
            // normally remains connected when the feature is turned off.
            if (sentHost || sentRequest)
                PhotonNetwork.LocalPlayer.SetCustomProperties(
                    new Hashtable { { HostKey, null }, { RequestKey, null } }, null, null);
        }
    }
}
