namespace VALRORIO
{
    /// <summary>
    /// A command to the battle. BattleManager stamps it with the frame it runs on and records it,
    /// so a replay runs it on the same frame.
    /// </summary>
    public abstract class Manipulation
    {
        public int Frame { get; set; }

        public abstract void Execute(BattleManager battleManager);

        /// <summary>
        /// The army of the side, never the one that IsP names, so a replay shown reverted runs the
        /// same fight.
        /// </summary>
        protected static Army GetArmy(BattleManager battleManager, bool isLeft)
        {
            return isLeft ? battleManager.LeftArmy : battleManager.RightArmy;
        }
    }
}
