/*
 * Fires a projectile at its first target. At start it computes a fixed per-frame velocity that
 * reaches the target's position. Before launching after its delay, it replaces a dead target with
 * the first of the spell's trace targets, or finishes if there is none.
 */
using System;

namespace VALRORIO.Actions
{
    public class TraceWeaponAction : WeaponAction
    {
        protected override void StartInternal()
        {
            base.StartInternal();

            CalculateSpeeds();
        }

        protected override bool CanStartAction()
        {
            if (firstTarget.IsDead)
            {
                var targets = spellConfig.FindTraceTargets(this.source);
                if (targets != null)
                {
                    firstTarget = targets[0];
                    this.targets.Clear();
                    this.targets.Add(firstTarget);
                }
            }

            return !firstTarget.IsDead;
        }


        private void CalculateSpeeds()
        {
            int dx = ToFakePosition(firstTarget.x) - xFake;
            int dy = 0;

            // For walls the vertical offset stays zero, so the flight is horizontal.
            if (!firstTarget.IsWall)
            {
                dy = ToFakePosition(firstTarget.y) - yFake;
            }

            // The duration comes from the horizontal distance at the spell speed and is capped at
            // 3 s. The velocity is then recomputed from the capped frame count so the projectile
            // still arrives on the last frame.
            SetDurationFrame(Math.Abs(dx) / WeaponAction.ToFakeSpeed(this.speed));

            if (Duration > 3)
            {
                Duration = 3;
            }

            speedXFake = dx / durationFrame;
            speedYFake = dy / durationFrame;
        }
    }
}
