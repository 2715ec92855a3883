/*
 * Fires a projectile at its first target. On arrival it does not finish but continues in a
 * straight line past the enemy wall. From then on it hits each warrior of the target army it
 * passes over once. PreviewFinish performs the switch: it retargets the flight, rebases the frame
 * counters and raises OnStartThrough with the warrior passed through. UpdateInternal does the
 * per-frame hit scan once firstTarget has been cleared.
 */
using System;
using System.Collections.Generic;

namespace VALRORIO.Actions
{
    public class TraceThroughWeaponAction : TraceWeaponAction
    {
        public event StartThroughDelegate OnStartThrough
        {
            add
            {
                onStartThrough += value;
            }

            remove
            {
                onStartThrough -= value;
            }
        }

        public override float TargetScreenX
        {
            get
            {
                // During the first leg the aim follows the first target. After the switch it is
                // the through point at the current height.
                if (firstTarget != null)
                    return firstTarget.ScreenX;

                return source.battleManager.PathToScreenX(throughTargetX);
            }
        }

        public override float TargetScreenY
        {
            get
            {
                if (firstTarget != null)
                    return firstTarget.ScreenY;

                return source.battleManager.PathToScreenY(ToActualPosition(yFake));
            }
        }

        protected override void StartInternal()
        {
            base.StartInternal();

            targetArmy = null;
            warriorsHited.Clear();
        }

        protected override bool PreviewFinish()
        {
            if (firstTarget != null)
            {
                targetArmy = firstTarget.army;
                float from = BattleManager.RealToPathX(source.army.WallEdge);
                float to = BattleManager.RealToPathX(source.army.enemy.WallEdge);

                // The through point lies 10% of the wall-to-wall distance beyond the enemy wall.
                // For example, walls at 0 and 50 give 55.
                throughTargetX = to + (to - from) * 0.1f;
                int fakeTargetX = ToFakePosition(throughTargetX);
                int df = fakeTargetX - xFake;
                if(df > 0)
                {
                    SpeedX = speed;
                }
                else
                {
                    SpeedX = -speed;
                }

                // Frames are counted from the original launch point at the new speed, so Progress
                // carries on rather than jumping. For example, from 0 at xFake 20000 with
                // speedXFake 500, accumulatedFrame is 40. A target at 55000 then gives a duration
                // of 110.
                int fakeSourceX = ToFakePosition(sourceX);
                accumulatedFrame = (xFake - fakeSourceX) / speedXFake;
                SetDurationFrame((fakeTargetX - fakeSourceX) / speedXFake);

                SpeedY = 0;

                // The warrior passed through is recorded so the scan does not hit it again.
                warriorsHited.Add(firstTarget);
                targets.Clear();

                // firstTarget is cleared before the event is raised, so the next PreviewFinish
                // returns true and the action can end. A copy is kept for the handler.
                Warrior firstTargetCopy = firstTarget;
                firstTarget = null;
                if (onStartThrough != null)
                {
                    onStartThrough(firstTargetCopy);
                }

                // Returning false skips OnFinished, so the projectile keeps flying.
                return false;
            }

            return true;
        }

        protected override void UpdateInternal()
        {
            base.UpdateInternal();

            if (firstTarget == null)
            {
                targets.Clear();
                // The box has zero width and height, placed at the projectile's truncated path
                // position.
                Warrior[] AOETargets = targetArmy.GetAOETargets(source, ToActualPositionInt(this.xFake), ToActualPositionInt(this.yFake), 0, 0, spellConfig);
                if (AOETargets != null)
                {
                    foreach (var item in AOETargets)
                    {
                        if(TryToHit(item))
                        {
                            targets.Add(item);
                        }
                    }
                    // Execute runs only when the query returned an array. The base Execute does
                    // nothing when targets is empty.
                    Execute();
                }
            }
        }

        private bool TryToHit(Warrior target)
        {
            if (!warriorsHited.Contains(target))
            {
                warriorsHited.Add(target);
                return true;
            }

            return false;
        }

        private StartThroughDelegate onStartThrough;
        List<Warrior> warriorsHited = new List<Warrior>();

        float throughTargetX;
        Army targetArmy;

        public delegate void StartThroughDelegate(Warrior throughFrom);
    }
}
