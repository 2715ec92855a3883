namespace VALRORIO
{
    /// <summary>
    /// A hero of one side casts one of its tap spells; nothing happens when the hero is gone.
    /// </summary>
    public class TapSpellManipulation : Manipulation
    {
        private readonly bool isLeft;
        private readonly int heroType;
        private readonly int spellType;

        public TapSpellManipulation(bool isLeft, int heroType, int spellType)
        {
            this.isLeft = isLeft;
            this.heroType = heroType;
            this.spellType = spellType;
        }

        public override void Execute(BattleManager battleManager)
        {
            var hero = GetArmy(battleManager, isLeft).GetHero(heroType);
            if (hero != null)
            {
                hero.spellBehavior.TapToLaunchSpell(spellType);
            }
        }
    }
}
