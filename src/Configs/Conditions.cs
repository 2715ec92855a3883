/*
 * Evaluates skill conditions against a Bullet. Several ParamGetter implementations turn facts
 * about the bullet's source and target into doubles, with flags and yes/no checks read as 1 or 0.
 * Condition compares two getters under a chosen comparator with a 0.0001 tolerance. Conditions
 * passes only when every Condition in its array passes.
 */
using System;
using VALRORIO.Configs;
using VALRORIO.Actions;

namespace VALRORIO.Configs
{
    public class TargetSpeFlagGetter : ParamGetter
    {

        private int flag;
        public TargetSpeFlagGetter(int flag)
        {
            this.flag = flag;
        }
         
        /// <summary>
        /// Returns 1 only when the target exists and has the flag set, so a missing target reads as
        /// flag off (0).
        /// </summary>
        public double Get(Bullet bullet)
        {
            if(bullet.target != null)
            {
                return bullet.target.IsFlagOn(this.flag) ? 1:0;
            }
            return 0;
        }
    }
    
    public class SourceSpeFlagGetter : ParamGetter
    {

        private int flag;
        public SourceSpeFlagGetter(int flag)
        {
            this.flag = flag;
        }
         
        public double Get(Bullet bullet)
        {
            if(bullet.source != null)
            {
                return bullet.source.IsFlagOn(this.flag) ? 1:0;
            }
            return 0;
        }
    }

    public class RandomGetter : ParamGetter
    {


        public double Get(Bullet bullet)
        {
            return bullet.source.Random.Random();
        }
    }

    public class IsEnemyGetter : ParamGetter
    {


        /// <summary>
        /// Returns 1 when the two sides differ. If either source or target is null, the pair also
        /// counts as enemies (1).
        /// </summary>
        public double Get(Bullet bullet)
        {
            if (bullet.source != null && bullet.target != null)
            {
                return bullet.source.isLeftSide == bullet.target.isLeftSide ? 0 : 1;
            }
            else return 1;
        }
    }

	public class CanRushGetter : ParamGetter
    {

		private readonly int minDistance;
		/// <summary>
		/// The distance is converted once into path units, so Get can compare it directly with
		/// warrior edges.
		/// </summary>
		public CanRushGetter (float minDistance)
		{
        	this.minDistance = BattleManager.RealToPath(minDistance);	
		}


        /// <summary>
        /// Only a warrior with no friends in front can rush, and the nearest front enemy must lie
        /// farther away than minDistance. Example: a left-side warrior with right edge 10 and
        /// minDistance 3 gets 1 for a target whose left edge is 14, since 14 &gt; 13, and 0 for a
        /// target whose left edge is 13.
        /// </summary>
        public double Get(Bullet bullet)
        {
			if (bullet.source != null) 
			{
				var warrior = bullet.source;
				if (!(warrior.army.HasFrontFriends(warrior))) 
				{
					var target = warrior.army.enemy.GetNearestFrontTarget (warrior, bullet.spellConfig);
					if (target != null) 
					{
						if (warrior.isLeftSide)
							return target.left > warrior.right + minDistance ? 1 : 0;
						else
							return target.right < warrior.left - minDistance ? 1 : 0;
					}
				}
			}
			return 0;
        }
    }

    public class TargetSexGetter : ParamGetter
    {

        public double Get(Bullet bullet)
        {
            return bullet.target.config.sex;
        }
    }

    public class SourceSexGetter : ParamGetter
    {

        public double Get(Bullet bullet)
        {
            return bullet.source.config.sex;
        }
    }

    public class Condition
    {
        public enum Comparator
        {
            equal,
            notEqual,
            bigger,
            smaller,
            biggerEqual,
            smallerEqual
        }

        private ParamGetter left;
        private ParamGetter right;
        private Comparator comparator;

        public Condition(ParamGetter left, ParamGetter right, Comparator comparator)
        {
            this.left = left;
            this.right = right;
            this.comparator = comparator;
        }

        internal bool Pass(Bullet bullet)
        {
            double a = left.Get(bullet);
            double b = right.Get(bullet);
            // Every comparison allows a 0.0001 tolerance. Equal holds when |a-b| ≤ 0.0001, bigger
            // needs a to exceed b by more than 0.0001, and biggerEqual accepts a up to 0.0001
            // below b. With a=1.00005 and b=1, equal and biggerEqual pass but bigger fails.
            switch (comparator)
            {
                case Comparator.equal:
                    {
                        return Math.Abs(a - b) <= 0.0001;
                    }
                case Comparator.notEqual:
                    {
                        return Math.Abs(a - b) >0.0001;
                    }
                case Comparator.bigger:
                    {
                        return (a - b) > 0.0001;
                    }
                case Comparator.smaller:
                    {
                        return (b - a) > 0.0001;
                    }
                case Comparator.biggerEqual:
                    {
                        return (a - b) >= -0.0001;
                    }
                case Comparator.smallerEqual:
                    {
                        return (b - a) >= -0.0001;
                    }
            }
            // Reached only for a comparator value outside the six enum members.
            return false;
        }
    }

    public class Conditions
    {
        public int id;
        public Condition[] conditions;

        /// <summary>
        /// Stops at the first failing condition, so later getters are not read. An empty array
        /// passes.
        /// </summary>
        internal bool Pass(Bullet bullet)
        {
            foreach (Condition c in conditions)
            {

                if (!c.Pass(bullet))
                {
                    return false;
                }

            }
            return true;
        }
    }
}
