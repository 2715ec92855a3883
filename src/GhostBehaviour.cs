/*
 * Counts down a ghost's life in frames, converted by BattleManager, and calls StartDie on the
 * ghost once it reaches zero.
 */
namespace VALRORIO
{
	class GhostBehaviour
	{
		public int lifeFrame;
		public Warrior owner;
		public Warrior ghost;

		public GhostBehaviour(Warrior owner, Warrior ghost, float life)
		{
			this.owner = owner;
			this.ghost = ghost;
			this.lifeFrame = BattleManager.ToFrame(life);
		}

		public void Update(int elapsedFrame)
		{
			lifeFrame -= elapsedFrame;
			if (lifeFrame <= 0)
			{
				ghost.StartDie();
			}
		}
	}
}
