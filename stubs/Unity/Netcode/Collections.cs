// Stand-in for Unity's Collections package: Allocator and the FixedString types (UTF-8, capacity-limited, truncating as a player build does).
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    internal static class FixedText
    {
        // Cuts s to at most max UTF-8 bytes without splitting a character.
        public static string Fit(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= max) return s;
            int bytes = 0, i = 0;
            while (i < s.Length)
            {
                int n = char.IsSurrogatePair(s, i) ? 2 : 1;
                int b = Encoding.UTF8.GetByteCount(s.AsSpan(i, n));
                if (bytes + b > max) break;
                bytes += b; i += n;
            }
            return s.Substring(0, i);
        }
        public static int Bytes(string s) => string.IsNullOrEmpty(s) ? 0 : Encoding.UTF8.GetByteCount(s);
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        readonly string _s;
        /// <summary>
        /// With Unity's collections checks enabled, its constructor throws ArgumentException for
        /// text that does not fit. This stub always cuts the text, so 31 ASCII characters keep
        /// their first 29. The same holds for the larger sizes below.
        /// </summary>
        public FixedString32Bytes(string source) { _s = FixedText.Fit(source, UTF8MaxLengthInBytes); }
        public int Length => FixedText.Bytes(_s);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;
        public string Value => ToString();
        public override string ToString() => _s ?? "";
        public bool Equals(FixedString32Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString32Bytes f && Equals(f);
        /// <summary>
        /// The hash is the .NET string hash, not Unity's hash over the UTF-8 bytes, so the two give
        /// different numbers for the same text. The same holds for the larger sizes below.
        /// </summary>
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        readonly string _s;
        public FixedString64Bytes(string source) { _s = FixedText.Fit(source, UTF8MaxLengthInBytes); }
        public int Length => FixedText.Bytes(_s);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;
        public string Value => ToString();
        public override string ToString() => _s ?? "";
        public bool Equals(FixedString64Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        readonly string _s;
        public FixedString128Bytes(string source) { _s = FixedText.Fit(source, UTF8MaxLengthInBytes); }
        public int Length => FixedText.Bytes(_s);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;
        public string Value => ToString();
        public override string ToString() => _s ?? "";
        public bool Equals(FixedString128Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        public const int UTF8MaxLengthInBytes = 509;
        readonly string _s;
        public FixedString512Bytes(string source) { _s = FixedText.Fit(source, UTF8MaxLengthInBytes); }
        public int Length => FixedText.Bytes(_s);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;
        public string Value => ToString();
        public override string ToString() => _s ?? "";
        public bool Equals(FixedString512Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString512Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
    }

    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>
    {
        public const int UTF8MaxLengthInBytes = 4093;
        readonly string _s;
        public FixedString4096Bytes(string source) { _s = FixedText.Fit(source, UTF8MaxLengthInBytes); }
        public int Length => FixedText.Bytes(_s);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;
        public string Value => ToString();
        public override string ToString() => _s ?? "";
        public bool Equals(FixedString4096Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString4096Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString4096Bytes a, FixedString4096Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString4096Bytes a, FixedString4096Bytes b) => !a.Equals(b);
        public static implicit operator FixedString4096Bytes(string s) => new FixedString4096Bytes(s);
    }
}
