namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// Jolly Town's repeatable chores: small tasks that may be taken again
    /// after a cooldown, each paying the same fixed reward.
    /// </summary>
    public static class JollyQuests
    {
        /// <summary>
        /// 14400 s is four hours.
        /// </summary>
        public const long RepeatSeconds = 14400;           // 4 h between takings of one task
        public const int RewardKeys = 1;                    // per taking
        public const int RewardPearls = 25;

        /// kind, narrative name, plain description, target amount.
        public static readonly (string kind, string name, string blurb, int count)[] All =
        {
            ("ship_damage", "Freedom's Wake", "Deal damage to Freedom or Freedom II", 25000),
            ("wreck",       "Salvage Rights", "Harpoon shipwrecks", 3),
        };
    }
}
