using VALRORIO.Data;

namespace VALRORIO.Utils
{
    public static class ArmyHelper
    {
        /// <summary>
        /// A HeroInfo becomes a Hero, any other info a plain Warrior. A ghost is made the same way;
        /// the army marks it with SetGhost afterwards.
        /// </summary>
        public static Warrior CreateWarrior(WarriorInfo warriorInfo, ArmyInfo armyInfo, int id, bool ghost)
        {
            var heroInfo = warriorInfo as HeroInfo;
            if (heroInfo != null)
            {
                return new Hero(id, heroInfo);
            }
            return new Warrior(id, warriorInfo);
        }
    }
}
