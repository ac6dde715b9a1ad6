// Stand-in for the Unity engine: UnityEngine.Random (seedable, main-thread generator).
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { [SerializeField] internal int s0; [SerializeField] internal int calls; }
        static System.Random s_Rng = new System.Random();
        static int s_Seed = Environment.TickCount, s_Calls;
        static readonly object s_Lock = new object();

        /// <summary>
        /// Unity's State holds the generator's four internal words, but this one holds only the
        /// seed and a count of draws, so setting it reseeds the generator and replays that many
        /// draws.
        /// </summary>
        public static State state
        {
            get { lock (s_Lock) return new State { s0 = s_Seed, calls = s_Calls }; }
            set { lock (s_Lock) { s_Seed = value.s0; s_Rng = new System.Random(s_Seed); s_Calls = 0; for (int i = 0; i < value.calls; i++) Next01(); } }
        }
        static double Next01() { lock (s_Lock) { s_Calls++; return s_Rng.NextDouble(); } }
        public static float value => (float)Next01();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Next01() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive) return minInclusive;
            if (maxExclusive < minInclusive) { int r = (int)Math.Floor(Next01() * (minInclusive - maxExclusive)); return minInclusive - r; }
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + Math.Min(span - 1, (long)Math.Floor(Next01() * span)));
        }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Quaternion rotation => Quaternion.Normalize(new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)));
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            var c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
