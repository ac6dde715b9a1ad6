using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SeeFight3D.Net {
    // Content-defined chunking (FastCDC): boundaries fall where a rolling GEAR hash matches
    // a pattern, so an insertion in the middle of a file only changes the chunks around it.
    // Fixed-size chunking cannot do that — one added byte shifts every chunk after it and
    // forces everyone to re-download a pak that is almost entirely unchanged.
    public static class Chunker {
        public struct Chunk {
            public long Offset;
            public int Size;
            public string Sha256;
        }

        public const int Min = 256 * 1024;
        public const int Max = 4 * 1024 * 1024;
        /// <summary>
        /// A boundary needs the low 20 hash bits to be zero, about one chance in 2^20 per byte.
        /// </summary>
        const ulong Mask = (1UL << 20) - 1; // ~1 MiB average chunk

        /// <summary>
        /// Boundaries depend on this table, so changing it moves every chunk and invalidates every
        /// stored hash.
        /// </summary>
        static readonly ulong[] Gear = BuildGear();

        static ulong[] BuildGear() {
            var t = new ulong[256];
            // A SplitMix64 sequence: deterministic, so every machine cuts the same file in the
            // same places.
            ulong x = 0x9E3779B97F4A7C15UL;
            for (int i = 0; i < 256; i++) {
                x += 0x9E3779B97F4A7C15UL;
                ulong z = x;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                t[i] = z ^ (z >> 31);
            }
            return t;
        }

        public static List<Chunk> Of(string path, Action<long> progress = null) {
            var list = new List<Chunk>();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            long total = fs.Length;
            long pos = 0;
            var buf = new byte[Max];
            using var sha = SHA256.Create();
            while (pos < total) {
                // Every pass reads at most Max bytes starting at the current chunk start.
                int window = (int)Math.Min(Max, total - pos);
                fs.Position = pos;
                int n = 0;
                while (n < window) {
                    int r = fs.Read(buf, n, window - n);
                    if (r <= 0) break;
                    n += r;
                }
                int cut = n;
                // Cuts are searched from Min onward, so chunks are never shorter than Min unless
                // they are the last; with no match the chunk runs to Max or the end of the file.
                if (n > Min) {
                    ulong h = 0;
                    for (int i = Min; i < n; i++) {
                        // Shifting left drops older bytes out of the 64-bit hash, so a boundary
                        // depends only on recent content.
                        h = (h << 1) + Gear[buf[i]];
                        if ((h & Mask) == 0) { cut = i + 1; break; }
                    }
                }
                // Hashes cover exactly the chunk's bytes, so identical content gets the same hex
                // digest wherever it sits.
                var hash = sha.ComputeHash(buf, 0, cut);
                list.Add(new Chunk {
                    Offset = pos,
                    Size = cut,
                    Sha256 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant()
                });
                pos += cut;
                progress?.Invoke(pos);
            }
            return list;
        }
    }
}
