/*
 * Holds a status effect's source, value and flags with a frame countdown; a non-positive duration
 * makes it never expire.
 */
namespace VALRORIO
{
	public class StatusDuration
	{
		internal int source;
		internal float value;
		internal int durationFrame;
		internal int[] flags;
		private bool infinite;

		public int Source { get { return source; } }
		public float Value { get { return value; } }

		public StatusDuration(int source, float value, float duration, int[] flags)
		{
			this.source = source;
			this.value = value;
			if (duration <= 0)
			{
				infinite = true;
			}
			else
			{
				durationFrame = BattleManager.ToFrame(duration);
			}
			this.flags = flags;
		}

		public bool Update(int elapsedFrame)
		{
			if (!infinite && durationFrame > 0)
			{
				durationFrame -= elapsedFrame;
				// Reports true only on the update that crosses zero; for example, 3 frames less 2,
				// then 2, gives false, then true, then false afterward.
				return durationFrame <= 0;
			}

			return false;
		}
	}
}
