namespace SeeFight3D.Player
{
    /// <summary>The host's part: hands the command line to the stand-in engine's player loop,
    /// which loads the first scene "Boot".</summary>
    public static class Program
    {
        public static int Main(string[] args) => UnityStandIn.Player.Run(args);
    }
}
