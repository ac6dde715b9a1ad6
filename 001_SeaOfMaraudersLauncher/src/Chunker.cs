/*
 * Splits a file into content-defined chunks, each with its offset, size and lowercase hex SHA-256.
 * Of reads up to Max bytes from the current position and lets the Gear rolling hash choose a cut
 * point past the first Min bytes. It then hashes that chunk and moves to its end. The Gear table
 * is built once from a fixed seed, so the same bytes always give the same cut points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SeaOfMarauders.Launcher
{
    /// <summary>
    /// Content defined chunking. A Gear rolling hash picks the cut points, so an
    /// edit in the middle of a file moves only the chunks it touches.
    /// </summary>
    public static class Chunker
    {
        public const int Min = 256 * 1024;
        public const int Max = 4 * 1024 * 1024;
        /// <summary>
        /// A cut needs the low 20 bits of the hash to be zero, about one chance in a million per
        /// byte scanned.
        /// </summary>
        const ulong Mask = (1 << 20) - 1;
        static readonly ulong[] Gear = BuildGear();

        /// <summary>
        /// Runs a fixed counter through a bit mixer for each of the 256 entries, so the table is
        /// identical on every run and machine.
        /// </summary>
        static ulong[] BuildGear()
        {
            var g = new ulong[256];
            ulong c = 0x9E3779B97F4A7C15UL;
            for (int i = 0; i < 256; i++)
            {
                unchecked { c += 0x9E3779B97F4A7C15UL; }
                ulong z = c;
                z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
                z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
                g[i] = z ^ (z >> 31);
            }
            return g;
        }

        public struct Chunk
        {
            public long Offset;
            public int Size;
            public string Sha256;
        }

        public static List<Chunk> Of(string path, Action<long> progress = null)
        {
            var list = new List<Chunk>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                long len = fs.Length, pos = 0;
                var window = new byte[Max];
                using (var sha = SHA256.Create())
                {
                    while (pos < len)
                    {
                        int want = (int)Math.Min(Max, len - pos);
                        fs.Position = pos;
                        int got = 0;
                        // Read may return fewer bytes than asked for, so reading continues until
                        // the window holds want bytes or the stream ends.
                        while (got < want)
                        {
                            int r = fs.Read(window, got, want - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        int n = got;
                        if (got > Min)
                        {
                            ulong h = 0;
                            // Scanning starts at Min, so no chunk is shorter than 256 KiB unless
                            // the file ends first. Because h shifts left once per byte, only the
                            // last 20 bytes affect the masked bits.
                            for (int i = Min; i < got; i++)
                            {
                                h = (h << 1) + Gear[window[i]];
                                if ((h & Mask) == 0) { n = i + 1; break; }
                            }
                        }
                        var hash = sha.ComputeHash(window, 0, n);
                        list.Add(new Chunk { Offset = pos, Size = n, Sha256 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() });
                        // With no cut found, n stays at got, so a 10 MiB file with no match gives
                        // chunks of 4, 4 and 2 MiB.
                        pos += n;
                        if (progress != null) progress(pos);
                    }
                }
            }
            return list;
        }
    }
}
