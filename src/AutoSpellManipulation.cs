namespace VALRORIO
{
    /// <summary>
    /// Turns the automatic casting of big spells on or off for one side.
    /// </summary>
    public class AutoSpellManipulation : Manipulation
    {
        private readonly bool isLeft;
        private readonly bool autoSpell;

        public AutoSpellManipulation(bool isLeft, bool autoSpell)
        {
            this.isLeft = isLeft;
            this.autoSpell = autoSpell;
        }

        public override void Execute(BattleManager battleManager)
        {
            GetArmy(battleManager, isLeft).SetAutoSpell(autoSpell);
        }
    }
}
