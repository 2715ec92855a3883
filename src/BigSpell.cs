/*
 * Gates a spell on the caster's energy instead of a timer: the cost is the configured cost minus
 * the caster's energyReduce ability, it is recomputed each update, and it is deducted when
 * cooldown starts.
 */
using VALRORIO.Configs;

namespace VALRORIO
{
	public class BigSpell : Spell
	{
		private float energyCost;
		private int spellStatus;
		
		public int Status { get { return spellStatus; } }
		
		/// <summary>
		/// Readiness as a fraction of the cost, e.g. 30 energy against a cost of 60 gives 0.5.
		/// </summary>
		public override float CDRate { get { return spellBehavior.currentEnergy / energyCost; } }
		
		public override float EstimateReadyWaitTime
		{
			get {
				
				// Falls back to the raw config cost if read before PrepareStart or Update has set
				// it.
				if (energyCost == 0f)
					energyCost = config.energyCost;
				
				var left = energyCost - spellBehavior.currentEnergy;
				if (left >= 0)
				{
					if (spellBehavior.energyRestorePerSec > 0)
						return left / spellBehavior.energyRestorePerSec + autoDelay;
					else
						return 100;
				}
				
				return 0;
			}
		}

		internal BigSpell(SpellConfig config, Warrior source) : base(config, source) {}

		public override void PrepareStart()
		{
			energyCost = config.energyCost - source.GetDynamicAbility(AbilityType.energyReduce);
			ResetAutoDelay();
			
			base.PrepareStart();
		}

		public override void StartCoolDown()
		{
			spellBehavior.DeltaEnergy(-energyCost);
			
			base.StartCoolDown();
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);
			
			energyCost = config.energyCost - source.GetDynamicAbility(AbilityType.energyReduce);
			// -1 means not ready, -3 a ban flag is on, -2 no target; otherwise the caster's
			// SpellableStatus.
			spellStatus = -1;
			if (IsReady)
			{
				spellStatus = source.SpellableStatus;
				if (spellStatus > 0)
				{
					if (source.IsAnyFlagOn(config.banFlags))
						spellStatus = -3;
					else if (!HasTarget)
						spellStatus = -2;
				}
			}
		}
	}
}
