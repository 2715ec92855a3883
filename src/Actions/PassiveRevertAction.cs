/*
 * Two timed undo actions. RevertAction calls a stored handler. PassiveRevertAction adds flags to
 * the source at Start, then on execute removes them and reverts every passive effect of its spell.
 */
using VALRORIO.Configs;

namespace VALRORIO.Actions
{
	class RevertAction : WarAction
	{
		RunHandler handler;

		public void Start(Warrior source, float duration, RunHandler handler)
		{
			Duration = duration;
			this.handler = handler;
			Start(source);
		}
		protected override void OnFinished ()
		{
			handler = null;
			base.OnFinished ();
		}
		
		protected override void Execute()
		{
			if (handler != null)
				handler();
		}
	}
	
	internal class PassiveRevertAction : WarAction 
	{
		internal SpellConfig config;
		int[] flags;

		public void Start(Warrior source, float duration, int[] flags, SpellConfig config)
		{				
			// The flags are applied at once, before the duration starts, and stay on the source
			// until Execute removes the same array.
			source.AddFlags(flags);
			Duration = duration;
			this.config = config;
			this.flags = flags;
			Start(source);
		}
		
		public int GetSpellType()
		{
			return config.type;
		}
		protected override void OnFinished ()
		{		
			config = null;
			base.OnFinished ();
		}
		
		protected override void Execute()
		{
			source.RemoveFlags(flags);
			foreach (EffectConfig effectConfig in config.Effects)
			{
				effectConfig.RevertExecutePassive(source);
			}
		}
	}
}
