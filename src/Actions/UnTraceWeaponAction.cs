/*
 * Flies a projectile to the fixed path point (targetX, targetY) rather than to a warrior. Execute
 * hits an area of affectWidth by affectHeight around the projectile's current position in
 * targetArmy. StartInternal sets a straight-line velocity that arrives in 0.2 to 3 seconds. Each
 * warrior is struck at most once per flight. The Screen and World properties convert the point and
 * the area size for display.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Utils;

namespace VALRORIO.Actions
{
    public class UnTraceWeaponAction : WeaponAction
    {
        public float ScreenAffectWidth
        {
            get
            {
                return source.battleManager.EngineToScreenSize(BattleManager.PathToReal(affectWidth));
            }
        }

        public float ScreenAffectHeight
        {
            get
            {
                return source.battleManager.EngineToScreenSize(BattleManager.PathToReal(affectHeight));
            }
        }

        public override float TargetScreenX
        {
            get
            {
                return source.battleManager.PathToScreenX(targetX);
            }
        }

        public override float TargetScreenY
        {
            get
            {
                return source.battleManager.PathToScreenY(targetY);
            }
        }

        public override float TargetWorldX
        {
            get
            {
                return source.battleManager.PathToWorldX(targetX);
            }
        }

        public override float TargetWorldZ
        {
            get
            {
                return source.battleManager.PathToWorldZ(targetY);
            }
        }

        internal int targetX;
        internal int targetY;
        internal Army targetArmy;
        internal int affectWidth;
        internal int affectHeight;

        protected override void StartInternal()
        {            
            base.StartInternal();
            warriorsHited.Clear();

            int dx = ToFakePosition(targetX) - this.xFake;
            int dy = ToFakePosition(targetY) - this.yFake;

            // With speed zero, the duration keeps its previous value and is only clamped below.
            if (speed > 0)
            {
                // The straight-line fake distance is divided by the per-frame fake speed. For
                // example, dx 3000 and dy 4000 give a length of 5000.
                SetDurationFrame(BattleMath.LengthInt(dx, dy) / ToFakeSpeed(speed));
            }

            if (Duration < 0.2f)
            {
                Duration = 0.2f;
            }
            else if (Duration > 3)
            {
                Duration = 3;
            }

            // The velocity is derived from the clamped frame count. Integer division can leave the
            // projectile short by less than one unit per frame: dx 1000 over 3 frames moves 333
            // per frame and ends at 999.
            this.speedXFake = dx / durationFrame;
            this.speedYFake = dy / durationFrame;
        }

        protected override void OnFinished()
        {            
            warriorsHited.Clear();
            // The target fields are zeroed before the base reset so a pooled instance starts
            // clean.
            this.targetX = 0;
            this.targetY = 0;
            this.targetArmy = null;

            base.OnFinished();
        }

        protected override void Execute()
        {
            targets.Clear();
            // Fake coordinates are truncated to whole path units for the area query.
            Warrior[] AOETargets = targetArmy.GetAOETargets(source, ToActualPositionInt(this.xFake), ToActualPositionInt(this.yFake), affectWidth, affectHeight, spellConfig);
            if (AOETargets != null)
            {
                foreach (Warrior item in AOETargets)
                {
                    if(TryToHit(item))
                    {
                        targets.Add(item);
                    }
                }
            }

            base.Execute();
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

        List<Warrior> warriorsHited = new List<Warrior>();
    }
}
