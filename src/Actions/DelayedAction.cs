/*
 * Invokes the callbacks registered through Start when the action executes, using the given delay
 * as its Duration; finishing drops every callback so a pooled instance starts clean.
 */
using VALRORIO.Configs;
namespace VALRORIO.Actions
{
	public class DelayedAction : WarAction 
	{
		public delegate void ExecutedDelegate();
		ExecutedDelegate onExecuted;
		
		public event ExecutedDelegate OnExecuted
		{
			add
			{
				onExecuted += value;
			}
			remove
			{
				onExecuted -= value;
			}
		}
		
		public void Start(Warrior source, float delay, ExecutedDelegate onExecuted)
		{
			OnExecuted += onExecuted;
			Duration = delay;
			Start(source, (Warrior)null);
		}
		
		protected override void OnFinished ()
		{
			onExecuted = null;
			base.OnFinished ();
		}
		
		protected override void Execute()
		{
			if (onExecuted != null)
				onExecuted();
		}
	}
}
