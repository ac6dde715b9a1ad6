namespace SeeFight3D.Combat
{
    /// <summary>Daily event reward and PvP admiral prize: chances, durations and the
    /// level-1 crew pools they draw from.</summary>
    public static class CrewRewards
    {
        /// <summary>
        /// Probability as a fraction: 0.35 is a 35% chance.
        /// </summary>
        public const float EventChance = 0.35f;
        public const int EventDays = 2;
        /// <summary>
        /// Shares are fractions of the field: 0.10 is 10% and 0.25 is 25%.
        /// </summary>
        public const float AdmiralMinShare = 0.10f, AdmiralLongShare = 0.25f;
        public const int AdmiralDays = 3, AdmiralLongDays = 7;

        /// <summary>
        /// Every pool id ends in _1, so rewards always grant level 1 of a line.
        /// </summary>
        public static readonly string[] Common = {
            "deck_hands_1", "powder_boys_1", "lookout_1", "sailmaker_1", "helmsman_1", "carpenter_1", "bosun_1" };
        public static readonly string[] Veteran = { "crown_mercenary_1", "seasoned_buccaneer_1", "master_gunner_1" };
    }
}
