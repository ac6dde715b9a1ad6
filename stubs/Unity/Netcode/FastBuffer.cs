// Stand-in for Unity's Netcode package: FastBufferWriter/FastBufferReader, which really serialise to bytes as Netcode lays them out.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        sealed class Buf { public byte[] Data; public int Pos, Len, Max; }
        readonly Buf _b;

        /// <summary>
        /// The allocator is ignored, and the buffer is a managed array rather than native memory as
        /// in Netcode.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) size = 0;
            _b = new Buf { Data = new byte[size], Max = maxSize < size ? size : maxSize };
        }

        public bool IsInitialized => _b != null && _b.Data != null;
        public int Position => _b.Pos;
        public int Length => Math.Max(_b.Pos, _b.Len);
        public int Capacity => _b.Data.Length;

        public void Seek(int where) { _b.Len = Length; _b.Pos = Math.Clamp(where, 0, _b.Len); }
        public void Truncate(int where = -1) { if (where < 0) where = _b.Pos; _b.Len = Math.Min(where, Length); if (_b.Pos > _b.Len) _b.Pos = _b.Len; }

        public bool TryBeginWrite(int bytes)
        {
            if (_b.Pos + bytes <= _b.Data.Length) return true;
            if (_b.Pos + bytes > _b.Max) return false;
            int cap = Math.Max(_b.Data.Length, 1);
            while (cap < _b.Pos + bytes) cap *= 2;
            Array.Resize(ref _b.Data, Math.Min(cap, _b.Max));
            return true;
        }

        void Need(int bytes)
        {
            if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer");
        }

        // A string is its length (uint) then each char as two bytes, or one byte with oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            Need(4 + s.Length * (oneByteChars ? 1 : 2));
            Put((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars) _b.Data[_b.Pos++] = (byte)c;
                else Put((ushort)c);
            }
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Need(Marshal.SizeOf<T>());
            Put(value);
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            value ??= Array.Empty<T>();
            Need(4 + value.Length * Marshal.SizeOf<T>());
            Put(value.Length);
            foreach (var v in value) Put(v);
        }

        void Put<T>(T value) where T : unmanaged
        {
            MemoryMarshal.Write(_b.Data.AsSpan(_b.Pos), in value);
            _b.Pos += Marshal.SizeOf<T>();
        }

        public byte[] ToArray()
        {
            var a = new byte[Length];
            Buffer.BlockCopy(_b.Data, 0, a, 0, a.Length);
            return a;
        }

        /// <summary>
        /// Netcode's Dispose frees the native buffer and leaves the writer uninitialized. This one
        /// does nothing, so the writer can still be used afterwards.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] _d;
        int _pos;

        /// <summary>
        /// The allocator is ignored, and the given range is always copied into a new array.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            _d = new byte[length];
            Buffer.BlockCopy(buffer, offset, _d, 0, length);
            _pos = 0;
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        public bool IsInitialized => _d != null;
        public int Length => _d.Length;
        public int Position => _pos;
        public void Seek(int where) => _pos = Math.Clamp(where, 0, _d.Length);

        public bool TryBeginRead(int bytes) => _pos + bytes <= _d.Length;

        void Need(int bytes)
        {
            if (bytes < 0 || !TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        }

        T Take<T>() where T : unmanaged
        {
            var v = MemoryMarshal.Read<T>(_d.AsSpan(_pos));
            _pos += Marshal.SizeOf<T>();
            return v;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            Need(4);
            int n = (int)Take<uint>();
            Need((long)n * (oneByteChars ? 1 : 2) > int.MaxValue ? -1 : n * (oneByteChars ? 1 : 2));
            var chars = new char[n];
            for (int i = 0; i < n; i++) chars[i] = oneByteChars ? (char)_d[_pos++] : (char)Take<ushort>();
            s = new string(chars);
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Need(Marshal.SizeOf<T>());
            value = Take<T>();
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            Need(4);
            int n = Take<int>();
            Need(n < 0 || (long)n * Marshal.SizeOf<T>() > int.MaxValue ? -1 : n * Marshal.SizeOf<T>());
            value = new T[n];
            for (int i = 0; i < n; i++) value[i] = Take<T>();
        }

        /// <summary>
        /// Dispose frees nothing here, unlike Netcode's, which releases the reader's buffer.
        /// </summary>
        public void Dispose() { }
    }
}
