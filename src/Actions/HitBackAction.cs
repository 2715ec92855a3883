/*
 * Pushes the source warrior backwards along x at a speed that falls linearly to zero. Warriors it
 * shoves are carried along through a HitBackComp. The action ends when the source stops fighting,
 * when the chain can't be extended or moved, or when the duration runs out.
 */
using VALRORIO.Utils;

namespace VALRORIO.Actions
{
    public class HitBackAction : WeaponAction
    {
        // parameters 
        internal bool leftDirection;
        internal float distance;

        internal float backSpeed = 16.0f;
        private float acceleration;
        private int initialV;

        private HitBackComp hitbackComp;

        protected override void StartInternal()
        {
            base.StartInternal();

            // The start speed is twice backSpeed and falls linearly to zero, so the average speed
            // is backSpeed and the push covers distance. For example, distance 8 at backSpeed 16
            // gives 0.5 s.
            Duration = distance / backSpeed;
            this.initialV = ToFakeSpeed((leftDirection ? -backSpeed : backSpeed) * 2);
            this.speedXFake = initialV;
            this.acceleration = (float)-this.initialV / this.durationFrame;

            this.hitbackComp = new HitBackComp(leftDirection, bullet);
            this.hitbackComp.AddTarget(source);
        }

        protected override void OnFinished()
        {
            hitbackComp.ReleaseAll();
            hitbackComp = null;

            base.OnFinished();
        }

        protected override void UpdateInternal()
        {       		
            base.UpdateInternal();
			
			if (!source.IsFighting)
            {
                Finish();
            }
			else
			{
				// This is the speed at the current frame, in fake units per frame, reduced by
				// acceleration for each elapsed frame.
				speedXFake = initialV + BattleMath.SafeRound(acceleration * accumulatedFrame);
				float dis = ToActualPosition(BattleMath.SafeRound(speedXFake + 0.5f * acceleration * BattleManager.FixedFrameTime));
				
				// The chain is rebuilt from the source every frame, so warriors no longer touching
				// are released by Move.
				hitbackComp.PrepareMove();
				if (!hitbackComp.AddTarget(source) || !hitbackComp.Move(dis))
				{
					Finish();
					return;
				}
			}
        }

    } 
}
