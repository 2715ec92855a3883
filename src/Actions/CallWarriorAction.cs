/*
 * Pooled action that, when run, asks the source's army to add ghost warriors from its four stored
 * values; finishing zeroes them for the next use.
 */
using VALRORIO.Configs;

namespace VALRORIO.Actions
{
	public class CallWarriorAction : WarAction 
	{
		internal int ghostType;
		internal int ghostLevel;
		internal float ghostLife;
		internal int ghostCount;

		protected override void OnFinished ()
		{
			ghostType = 0;
			ghostLevel = 0;
			ghostLife = 0;
			ghostCount = 0;
			base.OnFinished ();
		}
		
		protected override void Execute()
		{
			source.army.AddGhostWarrior(source, ghostType, ghostLevel, ghostLife, ghostCount);
		}
	}
}
