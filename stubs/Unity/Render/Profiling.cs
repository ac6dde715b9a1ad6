// Stand-in for the Unity engine: UnityEngine.Profiling and Unity.Profiling (recorders are never valid; memory figures come from the .NET heap).
using System;

namespace UnityEngine.Profiling
{
    /// <summary>
    /// Unity counts these figures from its own native allocators; here they are only the managed
    /// heap's allocated and committed bytes, so they are not comparable with readings from a real
    /// player.
    /// </summary>
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string _name;
        public ProfilerCategory(string categoryName) { _name = categoryName; }
        public string Name => _name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Gui => new ProfilerCategory("GUI");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Particles => new ProfilerCategory("Particles");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    /// No profiler runs in the stand-in: a recorder is never valid.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
