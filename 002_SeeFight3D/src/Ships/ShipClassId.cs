namespace SeeFight3D.Ships
{
    /// <summary>
    /// The seven sailing archetypes.
    /// </summary>
    public enum ShipClassId : byte
    {
        /// <summary>
        /// Backed by a byte; order gives the stored values, so new classes go at the end.
        /// </summary>
        Sloop,
        Cutter,
        Brigantine,
        Frigate,
        Galleon,
        Stormcaller,
        Elite,
    }
}
