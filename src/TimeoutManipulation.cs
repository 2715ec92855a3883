namespace VALRORIO
{
    /// <summary>
    /// Ends the fight as a timeout; the left side loses.
    /// </summary>
    public class TimeoutManipulation : Manipulation
    {
        public override void Execute(BattleManager battleManager)
        {
            battleManager.Finish(false, true, false);
        }
    }
}
