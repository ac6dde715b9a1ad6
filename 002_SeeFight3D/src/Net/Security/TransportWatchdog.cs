/*
 * Watches raw data events from a UnityTransport and disconnects any single connection that sends
 * too many bytes, before Netcode handles the messages. Install attaches one instance to the
 * transport's GameObject and subscribes OnEvent, and OnDestroy unsubscribes. For each connection
 * it keeps the current whole-second window, the bytes received in it, and how many consecutive
 * windows ran above SustainedBytes.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace SeeFight3D.Net.Security
{
    /// <summary>
    /// Catches floods at the transport level, before any message is handled.
    ///
    /// A connection is cut off when it delivers more than BurstBytes within one second, or more than SustainedBytes per second
    /// for SustainedSeconds seconds in a row; the other players carry on.
    /// </summary>
    public sealed class TransportWatchdog : MonoBehaviour
    {
        public const int BurstBytes = 512 * 1024;
        public const int SustainedBytes = 96 * 1024;
        public const int SustainedSeconds = 4;

        private UnityTransport _utp;
        private readonly Dictionary<ulong, (float at, int bytes, int sustained)> _rate = new Dictionary<ulong, (float, int, int)>();
        public static int Cut { get; private set; }

        public static void Install(NetworkManager nm)
        {
            var utp = nm != null ? nm.NetworkConfig.NetworkTransport as UnityTransport : null;
            // Repeat calls for the same transport add no second handler.
            if (utp == null || utp.GetComponent<TransportWatchdog>() != null) return;
            var w = utp.gameObject.AddComponent<TransportWatchdog>();
            w._utp = utp;
            utp.OnTransportEvent += w.OnEvent;
        }

        private void OnDestroy() { if (_utp != null) _utp.OnTransportEvent -= OnEvent; }

        private void OnEvent(NetworkEvent type, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            // Dropping the entry on disconnect lets a reused transport id start from zero.
            if (type == NetworkEvent.Disconnect) { _rate.Remove(transportId); return; }
            if (type != NetworkEvent.Data) return;

            float sec = Mathf.Floor(Time.realtimeSinceStartup);
            _rate.TryGetValue(transportId, out var w);
            // The sustained count is settled at the first packet of a new second, judging the last
            // second that saw data. Example: 100 KB in each of seconds 1 to 4 raises it to 1, 2
            // and 3, then to 4 at the first packet of second 5, which is cut.
            if (w.at != sec)
            {
                w.sustained = w.bytes > SustainedBytes ? w.sustained + 1 : 0;
                w = (sec, 0, w.sustained);
            }
            w.bytes += payload.Count;
            _rate[transportId] = w;

            // Either limit is enough: over 512 KB within one second, or four settled seconds above
            // 96 KB.
            if (w.bytes <= BurstBytes && w.sustained < SustainedSeconds) return;
            // The entry is removed before disconnecting, so any later packets under this id start
            // a fresh count.
            _rate.Remove(transportId);
            Cut++;
            Debug.LogWarning($"[SeeFight3D] [Security] transport connection {transportId} flooding ({w.bytes / 1024} KB this second, {w.sustained} s over {SustainedBytes / 1024} KB/s): cut off");
            try { _utp.DisconnectRemoteClient(transportId); }
            catch (Exception ex) { Debug.LogWarning("[SeeFight3D] [Security] cut failed: " + ex.Message); }
        }
    }
}
