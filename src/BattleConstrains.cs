/*
 * Groups several battle constraints into one checker that passes only when every member checker
 * passes against the given army. Constraints come either from rows of raw integers, each read as a
 * type code followed by a count, or from ready-built constraint objects. Either constructor fills
 * the other representation, so Data and Constrans describe the same constraints.
 */
namespace VALRORIO
{
	public class BattleConstrains : IConstrainChecker
	{
		private BattleConstrain[] constrains;
		private int[][] data;

		public BattleConstrain[] Constrans { get { return constrains; } }
		internal int[][] Data { get { return data; } }

		public BattleConstrains(int[][] data)
		{
			this.data = data;
			constrains = new BattleConstrain[data.Length];
			for (int i = 0; i < data.Length; ++i)
			{
				constrains[i] = new BattleConstrain((BattleConstrain.Type)data[i][0], data[i][1]);
			}
		}

		public BattleConstrains(BattleConstrain[] constrains)
		{
			this.constrains = constrains;

			if (constrains != null)
			{
				data = new int[constrains.Length][];
				for (int i = 0; i < constrains.Length; ++i)
				{
					BattleConstrain item = constrains[i];
					data[i] = new[] { (int)item.type, item.count };
				}
			}
		}

		/// <summary>
		/// Stops at the first failing checker; an empty constraint array passes.
		/// </summary>
		public bool Pass(Army army)
		{
			foreach (BattleConstrain i in constrains)
			{
				if (!i.checker.Pass(army))
				{
					return false;
				}
			}

			return true;
		}
	}

	internal class HeroCountChecker : IConstrainChecker
	{
		private readonly int count;
		public HeroCountChecker(int count)
		{
			this.count = count;
		}

		public bool Pass(Army army)
		{
			return army.ArmyInfo.GetHeroCount() <= count;
		}
	}

	internal class SoldierOffChecker : IConstrainChecker
	{
		public bool Pass(Army army)
		{
			return army.ArmyInfo.GetSoldierCount() == 0;
		}
	}

	internal class InterruptCountChecker : IConstrainChecker
	{
		private readonly int count;
		public InterruptCountChecker(int count)
		{
			this.count = count;
		}

		public bool Pass(Army army)
		{
			if (army.BattleManager.IsFinished)
			{
				// Only judged once the battle has finished, and until then it counts as met, so a
				// requirement of 3 fails only if fewer than 3 interrupts were made by the end.
				return army.SpellInterruptCount >= count;
			}

			return true;
		}
	}

	internal class TimeoutChecker : IConstrainChecker
	{
		private readonly float timeout;
		public TimeoutChecker(float timeout)
		{
			this.timeout = timeout;
		}

		public bool Pass(Army army)
		{
			// Fails as soon as fighting time reaches the limit, including when the two are exactly
			// equal.
			if (timeout <= army.BattleManager.FightingTotalTime)
			{
				return false;
			}

			return true;
		}
	}


	internal class HeroCasualty : IConstrainChecker
	{
		private readonly int count;
		public HeroCasualty(int count)
		{
			this.count = count;
		}

		public bool Pass(Army army)
		{
			return army.DeadHeros.Count <= count;
		}
	}

}
