/*
 * Decides when a battle may end by watching both armies for stillness and hidden HP loss. Update
 * adds one fixed frame of time each tick. The CanFinish getter changes state on every read and
 * drives the phases. Any movement restarts the clock, and more than 5 of stillness opens a verify
 * window that snapshots warrior counts and zeroes each warrior's deltaHpVerifier. After more than
 * 30 further, the battle may finish if the counts are unchanged and no warrior went below -20.
 */
using System;
using VALRORIO.Utils;

namespace VALRORIO
{
	public class FinishException : Exception
	{

	}

	internal class FinishVerifier : Updatable
	{
		// 当战斗条件满足，经过5秒缓冲后，开始验证战斗是否结束
		private bool waitingVerify;
		private float accumulatedTime;
		private int leftWarriorCount;
		private int rightWarriorCount;
		private Army leftArmy;
		private Army rightArmy;

		public FinishVerifier(Army leftArmy, Army rightArmy)
		{
			this.leftArmy = leftArmy;
			this.rightArmy = rightArmy;
		}

		public bool CanFinish
		{
			get
			{
				if (leftArmy.SomeoneIsMoving || rightArmy.SomeoneIsMoving)
				{
					accumulatedTime = 0;
					if (waitingVerify)
					{
						waitingVerify = false;
					}
				}
				else
				{
					if (waitingVerify)
					{
						if (accumulatedTime > 30f)
						{
							if (leftArmy.WarriorsCount == leftWarriorCount &&
								rightArmy.WarriorsCount == rightWarriorCount)
							{
								if (VerifyArmy(leftArmy) && VerifyArmy(rightArmy))
								{
									return true;
								}
							}

							// A failed check snapshots again and opens a new 30 window instead of
							// returning to the stillness phase.
							Reset();
						}
					}
					else
					{
						if (accumulatedTime > 5f)
						{
							waitingVerify = true;
							Reset();
						}
					}
				}

				return false;
			}
		}

		public void Update()
		{
			accumulatedTime += BattleManager.FixedFrameTime;
		}
		
		private void Reset()
		{
			accumulatedTime = 0;
			leftWarriorCount = leftArmy.WarriorsCount;
			rightWarriorCount = rightArmy.WarriorsCount;
			Reset(leftArmy);
			Reset(rightArmy);
		}

		private bool VerifyArmy(Army army)
		{
			var warriorsInBattle = army.warriorsInBattle;
			int count = warriorsInBattle.Count;
			var items = warriorsInBattle.Items;
			for (int i = 0; i < count; ++i)
			{
				Warrior warrior = items[i];
				if (warrior.deltaHpVerifier < -20f)
				{
					return false;
				}
			}
			return true;
		}

		private void Reset(Army army)
		{
			var warriorsInBattle = army.warriorsInBattle;
			int count = warriorsInBattle.Count;
			var items = warriorsInBattle.Items;
			for (int i = 0; i < count; ++i)
			{
				Warrior warrior = items[i];
				warrior.deltaHpVerifier = 0;
			}
		}
	}
}
