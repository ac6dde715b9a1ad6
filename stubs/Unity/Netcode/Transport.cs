// Stand-in for Unity's Netcode package and its Unity Transport: the transport holds its settings; nothing leaves the process.
using System;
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
        public bool UseWebSockets;
        public int MaxPacketQueueSize = 128;
        public int MaxPayloadSize = 6144;
        public int HeartbeatTimeoutMS = 500;
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;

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

        public override bool StartServer() => true;
        public override bool StartClient() => true;
        public override void DisconnectRemoteClient(ulong clientId) { }
        public override void DisconnectLocalClient() { }
        public override ulong GetCurrentRtt(ulong clientId) => 0;
        public override void Shutdown() { }
    }
}
