// Stand-in for Unity's Netcode package: the messages its peers exchange over the transport and how values are written in them.
using System;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    internal enum Msg : byte { Request, Approved, Disconnect, Spawn, Despawn, Owner, Variable, Transform, Named, Rpc, Ping, Pong }

    internal static class Wire
    {
        public static byte[] Message(Msg type, Action<BinaryWriter> body) => Bytes(w => { w.Write((byte)type); body(w); });

        public static byte[] Bytes(Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) body(w);
            return ms.ToArray();
        }

        // The value types the game sends: primitives, strings, bytes, enums, vectors, FixedStrings and object references.
        // RPC params are not sent: the receiver fills its own.
        public static void Write(BinaryWriter w, Type t, object v)
        {
            if (t.IsEnum) { Write(w, Enum.GetUnderlyingType(t), Convert.ChangeType(v, Enum.GetUnderlyingType(t))); return; }
            switch (v)
            {
                case bool b: w.Write(b); return;
                case byte b: w.Write(b); return;
                case sbyte b: w.Write(b); return;
                case short b: w.Write(b); return;
                case ushort b: w.Write(b); return;
                case int b: w.Write(b); return;
                case uint b: w.Write(b); return;
                case long b: w.Write(b); return;
                case ulong b: w.Write(b); return;
                case float b: w.Write(b); return;
                case double b: w.Write(b); return;
                case char b: w.Write(b); return;
                case Vector2 b: w.Write(b.x); w.Write(b.y); return;
                case Vector3 b: w.Write(b.x); w.Write(b.y); w.Write(b.z); return;
                case Quaternion b: w.Write(b.x); w.Write(b.y); w.Write(b.z); w.Write(b.w); return;
                case NetworkObjectReference b: w.Write(b.NetworkObjectId); return;
                case ServerRpcParams _: case ClientRpcParams _: return;
            }
            if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); return; }
            if (t == typeof(byte[])) { var a = (byte[])v; w.Write(a != null ? a.Length : -1); if (a != null) w.Write(a); return; }
            if (t.Namespace == "Unity.Collections" && t.Name.StartsWith("FixedString")) { w.Write(v?.ToString() ?? ""); return; }
            // Netcode can also send INetworkSerializable types and arrays, but here they reach
            // this throw.
            throw new NotSupportedException($"[Netcode] {t.Name} cannot be sent");
        }

        public static object Read(BinaryReader r, Type t)
        {
            if (t.IsEnum) return Enum.ToObject(t, Read(r, Enum.GetUnderlyingType(t)));
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(byte)) return r.ReadByte();
            if (t == typeof(sbyte)) return r.ReadSByte();
            if (t == typeof(short)) return r.ReadInt16();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(uint)) return r.ReadUInt32();
            if (t == typeof(long)) return r.ReadInt64();
            if (t == typeof(ulong)) return r.ReadUInt64();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(double)) return r.ReadDouble();
            if (t == typeof(char)) return r.ReadChar();
            if (t == typeof(Vector2)) return new Vector2(r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(NetworkObjectReference)) return new NetworkObjectReference { NetworkObjectId = r.ReadUInt64() };
            if (t == typeof(ServerRpcParams) || t == typeof(ClientRpcParams)) return Activator.CreateInstance(t);
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (t == typeof(byte[])) { int n = r.ReadInt32(); return n < 0 ? null : r.ReadBytes(n); }
            if (t.Namespace == "Unity.Collections" && t.Name.StartsWith("FixedString")) return Activator.CreateInstance(t, r.ReadString());
            throw new NotSupportedException($"[Netcode] {t.Name} cannot be received");
        }
    }
}
