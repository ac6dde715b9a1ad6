using System;

namespace SeaOfMarauders.Launcher
{
    /// <summary>A patching failure whose message is meant for the player as it stands.</summary>
    internal sealed class PatchException : Exception
    {
        public PatchException(string message, Exception inner = null) : base(message, inner) { }
    }
}
