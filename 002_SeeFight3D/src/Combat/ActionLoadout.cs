namespace SeeFight3D.Combat
{
    /// <summary>
    /// Categories match the ammo, harpoon, item, bonus map, buff and material menu binds.
    /// </summary>
    public enum LoadoutCategory { Ammo, Harpoon, Item, BonusMap, Buff, Material, Ammunition = Ammo, Cannon = Ammo }

    /// <summary>
    /// Click targeting rule for an action: None = any contact, Enemy = pirates/ships,
    /// Ally = a player ship; Self = None, the items that act on their own ship.
    /// </summary>
    public enum ActionTarget { None, Enemy, Ally, Self = None }
}
