/*
 * Describes one battle constraint as a kind plus a count, and builds the matching checker once in
 * the constructor from those two values.
 */
namespace VALRORIO
{
	public class BattleConstrain
	{
		public enum Type
		{
			HeroCount,
			SoldierOff,
			InterruptCount,
			Timeout,
			HeroCasualty,
		}

		public Type type;
		public int count;

		public IConstrainChecker checker;

		public BattleConstrain(Type type, int count)
		{
			this.type = type;
			this.count = count;

			checker = Create(type, count);
		}

		internal static IConstrainChecker Create(Type type, int count)
		{
			switch (type)
			{
				case Type.HeroCount:
					return new HeroCountChecker(count);
				case Type.SoldierOff:
					return new SoldierOffChecker();
				case Type.InterruptCount:
					return new InterruptCountChecker(count);
				case Type.Timeout:
					return new TimeoutChecker(count);
				case Type.HeroCasualty:
					return new HeroCasualty(count);
			}

			// Type values outside the enum, such as ones cast from raw data, yield a null checker.
			return null;
		}
	}
}
