/*
 * The player actions that can be given keys, grouped roughly as camera, combat, menus, and panels.
 */
namespace SeeFight3D.UI.Settings
{
    /// <summary>
    /// The 30 rebindable actions.
    /// </summary>
    public enum Bind
    {
        /// <summary>
        /// Values follow declaration order, so PanUp is 0 and Equipment is 29.
        /// </summary>
        PanUp, PanDown, PanLeft, PanRight, ToTheShip, CycleTarget, StopShip,
        Fire, Attack, CancelAttack, Board,
        AmmoMenu, HarpoonMenu, ItemMenu, BonusMapMenu, BuffMenu, MaterialMenu,
        Repair, Captain, Shipyard, Foundry, SeaChart, Talk,
        Settings, Crew, Rank, Guild, Logbook, Quests, Equipment
    }
}
