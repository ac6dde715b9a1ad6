// Stand-in for Unity's Netcode package and its Unity Transport: TCP on this machine, one length-prefixed frame a message,
// so every delivery arrives reliably and in order. Socket threads queue what they read; Pump raises it on the main thread.
// A listening server also holds the UDP port of its number, as Unity's transport owns it. With UseEncryption the stream
// is TLS (SslStream, standing in for DTLS): the server shows the certificate it was given, the client accepts only the
// pinned certificate (or one it issued) under the common name it was given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);
        public event TransportEventDelegate OnTransportEvent;
        public virtual ulong ServerClientId => 0;

        protected void InvokeOnTransportEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime)
            => OnTransportEvent?.Invoke(eventType, clientId, payload, receiveTime);
        internal void RaiseTransportEvent(NetworkEvent eventType, ulong clientId, float receiveTime)
            => InvokeOnTransportEvent(eventType, clientId, new ArraySegment<byte>(Array.Empty<byte>()), receiveTime);

        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = string.Empty };
        public bool UseEncryption;
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;

        internal string ServerCertificate, ServerPrivateKey, ServerCommonName, ClientCaCertificate;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress ?? ipv4Address };
        }

        public void SetServerSecrets(string serverCertificate, string serverPrivateKey)
        {
            ServerCertificate = serverCertificate;
            ServerPrivateKey = serverPrivateKey;
        }

        public void SetClientSecrets(string serverCommonName, string caCertificate = null)
        {
            ServerCommonName = serverCommonName;
            ClientCaCertificate = caCertificate;
        }

        TcpListener m_Listener;
        UdpClient m_Port;
        readonly ConcurrentDictionary<ulong, (TcpClient tcp, Stream stream)> m_Connections = new ConcurrentDictionary<ulong, (TcpClient, Stream)>();
        readonly ConcurrentQueue<(NetworkEvent type, ulong id, byte[] data)> m_Events = new ConcurrentQueue<(NetworkEvent, ulong, byte[])>();
        long m_NextId;
        volatile int m_Session;
        internal readonly Dictionary<ulong, ulong> Rtt = new Dictionary<ulong, ulong>();

        public override bool StartServer()
        {
            string bind = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            try
            {
                var ip = IPAddress.TryParse(bind, out var a) ? a : IPAddress.Loopback;
                m_Port = new UdpClient(new IPEndPoint(ip, ConnectionData.Port));
                m_Listener = new TcpListener(ip, ConnectionData.Port);
                m_Listener.Start();
            }
            catch (Exception e) { Debug.LogError($"[UTP] Listen on {bind}:{ConnectionData.Port} failed: {e.Message}"); m_Port?.Dispose(); m_Port = null; m_Listener = null; return false; }
            int session = ++m_Session;
            var listener = m_Listener;
            new Thread(() =>
            {
                while (m_Session == session)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Open((ulong)Interlocked.Increment(ref m_NextId), c, session)) { IsBackground = true, Name = "UTP read" }.Start();
                }
            }) { IsBackground = true, Name = "UTP accept" }.Start();
            return true;
        }

        // Tries the server every ConnectTimeoutMS, MaxConnectAttempts times (a failed handshake is a failed try); the
        // connection is the server's id 0.
        public override bool StartClient()
        {
            int session = ++m_Session;
            string host = ConnectionData.Address; ushort port = ConnectionData.Port;
            int attempts = Math.Max(1, MaxConnectAttempts), wait = Math.Max(50, ConnectTimeoutMS);
            new Thread(() =>
            {
                for (int i = 0; i < attempts && m_Session == session; i++)
                {
                    var c = new TcpClient { NoDelay = true };
                    try
                    {
                        var stream = c.ConnectAsync(host, port).Wait(wait) && c.Connected && m_Session == session ? Secure(c, false) : null;
                        if (stream != null) { Open(ServerClientId, c, session, stream); return; }
                    }
                    catch { }
                    c.Dispose();
                    Thread.Sleep(wait);
                }
                if (m_Session == session) m_Events.Enqueue((NetworkEvent.Disconnect, ServerClientId, null));
            }) { IsBackground = true, Name = "UTP connect" }.Start();
            return true;
        }

        // The connection's stream: plain, or TLS when encryption is on (null when the handshake fails).
        Stream Secure(TcpClient c, bool server)
        {
            if (!UseEncryption) return c.GetStream();
            var ssl = new SslStream(c.GetStream(), false, (sender, cert, chain, errors) => server || Pinned(cert, errors));
            c.ReceiveTimeout = c.SendTimeout = 5000;
            try
            {
                if (server) ssl.AuthenticateAsServer(X509Certificate2.CreateFromPem(ServerCertificate, ServerPrivateKey));
                else ssl.AuthenticateAsClient(ServerCommonName);
            }
            catch (Exception e) { Debug.LogWarning("[UTP] TLS handshake failed: " + e.Message); ssl.Dispose(); return null; }
            c.ReceiveTimeout = c.SendTimeout = 0;
            return ssl;
        }

        // The server's certificate must carry the common name and be the pinned certificate or issued by it.
        bool Pinned(X509Certificate cert, SslPolicyErrors errors)
        {
            if (cert == null || (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0) return false;
            var pin = X509Certificate2.CreateFromPem(ClientCaCertificate);
            var shown = new X509Certificate2(cert);
            if (shown.RawData.AsSpan().SequenceEqual(pin.RawData)) return true;
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(pin);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(shown);
            }
        }

        void Open(ulong id, TcpClient c, int session, Stream stream = null)
        {
            c.NoDelay = true;
            stream = stream ?? Secure(c, true);
            if (stream == null || m_Session != session) { c.Dispose(); return; }
            m_Connections[id] = (c, stream);
            m_Events.Enqueue((NetworkEvent.Connect, id, null));
            new Thread(() =>
            {
                var input = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        int n = input.ReadInt32();
                        m_Events.Enqueue((NetworkEvent.Data, id, input.ReadBytes(n)));
                    }
                }
                catch { }
                if (m_Connections.TryRemove(id, out _)) { c.Dispose(); if (m_Session == session) m_Events.Enqueue((NetworkEvent.Disconnect, id, null)); }
            }) { IsBackground = true, Name = "UTP read " + id }.Start();
        }

        public void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            if (!m_Connections.TryGetValue(clientId, out var c)) return;
            try
            {
                lock (c.tcp)
                {
                    c.stream.Write(BitConverter.GetBytes(payload.Count), 0, 4);
                    c.stream.Write(payload.Array, payload.Offset, payload.Count);
                }
            }
            catch (Exception) { Close(clientId); m_Events.Enqueue((NetworkEvent.Disconnect, clientId, null)); }
        }

        // Raises what the socket threads read, in order, on the caller's (main) thread.
        internal void Pump()
        {
            while (m_Events.TryDequeue(out var e))
                InvokeOnTransportEvent(e.type, e.id, new ArraySegment<byte>(e.data ?? Array.Empty<byte>()), Time.realtimeSinceStartup);
        }

        bool Close(ulong id)
        {
            if (!m_Connections.TryRemove(id, out var c)) return false;
            try { c.tcp.Client.Shutdown(SocketShutdown.Both); } catch { }
            c.tcp.Dispose();
            return true;
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (Close(clientId)) m_Events.Enqueue((NetworkEvent.Disconnect, clientId, null));
        }
        public override void DisconnectLocalClient() => Close(ServerClientId);
        /// <summary>
        /// Gives only what something has stored in Rtt, and 0 for a client with no entry, whereas
        /// Unity Transport measures the round trip on the connection itself.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId) => Rtt.TryGetValue(clientId, out var ms) ? ms : 0;

        public override void Shutdown()
        {
            m_Session++;
            try { m_Listener?.Stop(); } catch { }
            m_Listener = null;
            m_Port?.Dispose(); m_Port = null;
            foreach (var id in new List<ulong>(m_Connections.Keys)) Close(id);
            while (m_Events.TryDequeue(out _)) { }
            Rtt.Clear();
        }
    }
}
