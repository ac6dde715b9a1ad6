namespace SeeFight3D.Npc
{
    /// <summary>
    /// Hull the NPC sails with.
    /// </summary>
    public enum NpcHull { Light, Heavy, Merchant }
}
