using System.Collections.Generic;
using System.Linq;

namespace VALRORIO.Data
{
    /// <summary>
    /// One side as the caller hands it in: its units, an optional checker of the battle's
    /// constraints and its tech segments.
    /// </summary>
    public class ArmyInfo
    {
        public List<WarriorInfo> AllWarriors = new List<WarriorInfo>();
        public IConstrainChecker ConstrainChecker;
        public TechSegment[] TechSegments;

        /// <summary>
        /// Heroes and monsters, as WarriorConfig.IsHero counts them.
        /// </summary>
        public int GetHeroCount()
        {
            return AllWarriors.Count(info => info.config.IsHero);
        }

        public int GetSoldierCount()
        {
            return AllWarriors.Count(info => info.config.IsSoldier);
        }
    }
}
