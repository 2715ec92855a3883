namespace VALRORIO.Data
{
    /// <summary>
    /// What a replay needs: the two armies, the seed, the mode and every manipulation stamped with
    /// its frame.
    /// </summary>
    public class Playback
    {
        public int Version { get; set; }
        public int ConfigVersion { get; set; }
        public int RandomSeed { get; set; }
        public BattleMode Mode { get; set; }
        public ArmyInfo LeftArmy { get; set; }
        public ArmyInfo RightArmy { get; set; }
        public Manipulation[] Manipulations { get; set; }
    }
}
