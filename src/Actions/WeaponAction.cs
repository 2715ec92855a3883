/*
 * Base for projectile weapon actions. They work in fixed-point fake units: positions are path
 * units times Scale and speeds are fake units per frame, so per-frame movement is integer
 * arithmetic. StartInternal places the projectile at (sourceX, sourceY) and arms the bullet, and
 * UpdateInternal adds the velocity every frame. Execute applies the bullet to each target. For
 * hits on soldiers or heroes it also hits their nearby non-wall friends at half strength.
 * PreviewFinish chains bounces by restarting from the struck warrior toward a new one.
 */
using System;
using VALRORIO.Configs;
using VALRORIO.Utils;

namespace VALRORIO.Actions
{
    public class WeaponAction : WarAction
    {
        public const int Scale = 1000;

        public static int ToFakePosition(float value)
        {
            // The value is rounded by BattleMath.SafeRound. For example, 2.5 path units becomes
            // 2500.
            return BattleMath.SafeRound(value * Scale);
        }

        public static float ToActualPosition(int value)
        {
            return value / (float)Scale;
        }

        public static int ToActualPositionInt(int value)
        {
            // Integer division truncates toward zero: 2999 gives 2 and -2999 gives -2.
            return value / Scale;
        }

        public static int ToFakeSpeed(float value)
        {
            // A speed in path units per second becomes fake units per frame. For example, 12 per
            // second becomes 12000 / FPS, rounded.
            return BattleMath.SafeRound(value * Scale / BattleManager.FPS);
        }

        public static float ToActualSpeed(int value)
        {
            return value * BattleManager.FPS / (float)Scale;
        }

        public float SourceScreenX
        {
            get
            {
                return source.battleManager.PathToScreenX(sourceX);
            }
        }

        public float SourceScreenY
        {
            get
            {
                return source.battleManager.PathToScreenY(sourceY);
            }
        }

        public virtual float TargetScreenX
        {
            get
            {
                // Without a first target the screen position falls back to 0.
                if (firstTarget != null)
                    return firstTarget.ScreenX;

                return 0;
            }
        }

        public virtual float TargetScreenY
        {
            get
            {
                if (firstTarget != null)
                    return firstTarget.ScreenY;

                return 0;
            }
        }

        public virtual float SourceWorldX
        {
            get
            {
                return source.battleManager.PathToWorldX(sourceX);
            }
        }

        public virtual float SourceWorldZ
        {
            get
            {
                return source.battleManager.PathToWorldZ(sourceY);
            }
        }

        public virtual float TargetWorldX
        {
            get
            {
                if (firstTarget != null)
                {
                    return firstTarget.WorldX;
                }

                return 0;
            }
        }

        public virtual float TargetWorldZ
        {
            get
            {
                if (firstTarget != null)
                {
                    return firstTarget.WorldZ;
                }

                return 0;
            }
        }

        public Bullet Bullet
        {
            get
            {
                return bullet;
            }
        }

        internal SpellConfig spellConfig;

        /// <summary>
        /// Bounces done so far; limited by spellConfig.bounceCount.
        /// </summary>
        protected int bouncedCount;
        protected int speedXFake;
        protected int speedYFake;
        protected int xFake;
        protected int yFake;

        internal int sourceX;
        internal int sourceY;
        internal int speed;

        internal Bullet bullet = new Bullet();
        /// <summary>
        /// This is the multiplier passed to the bullet on every hit. It compounds with each bounce.
        /// </summary>
        protected float effectRate = 1;

        public SpellConfig SpellConfig
        {
            get
            {
                return spellConfig;
            }
        }

        protected float SpeedX
        {
            // The setter takes path units per second and stores fake units per frame.
            set
            {
                speedXFake = ToFakeSpeed(value);
            }
        }

        protected float SpeedY
        {
            set
            {
                speedYFake = ToFakeSpeed(value);
            }
        }

        protected override void StartInternal()
		{
            base.StartInternal();

            xFake = ToFakePosition(sourceX);
            yFake = ToFakePosition(sourceY);
            // The velocity is zeroed here. Subclasses set their own velocity after calling this
            // base method.
            SpeedX = SpeedY = 0;

            effectRate = 1;
            bullet.Initiate(source, spellConfig);
        
        }

        protected override bool PreviewFinish()
        {
            // A bounce happens only while the count is below bounceCount, a first target exists,
            // and the hit warrior yields a next target. Returning false keeps the action alive.
            if (bouncedCount < spellConfig.bounceCount && firstTarget != null)
            {
                Warrior nextTarget = firstTarget.GetBouncyTarget(source, spellConfig);
                if (nextTarget != null)
                {
                    Bounce(nextTarget);
                    return false;
                }
            }

            return true;
        }

        protected override void OnFinished()
        {
            bouncedCount = 0;
            sourceX = 0;
            sourceY = 0;
            spellConfig = null;
            speed = 0;
            
            base.OnFinished();
        }

        private void Bounce(Warrior nextTarget)
        {
            bouncedCount++;
            // The struck warrior's position becomes the new launch point. Slot 0 is replaced, so
            // the restart's StartInternal picks nextTarget as firstTarget and subclasses recompute
            // their velocity toward it.
            this.sourceX = firstTarget.x;
            this.sourceY = firstTarget.y;
            this.targets.Set(0, nextTarget);

            // Each bounce multiplies the strength again, so after n bounces the rate is
            // bouncePower raised to the power n. Restart sets the rate back to 1, so it is kept
            // aside over it.
            float rate = effectRate * spellConfig.bouncePower;
            Restart();
            effectRate = rate;
        }
        
        protected override void UpdateInternal()
        {
			base.UpdateInternal();
			
			xFake += speedXFake;
            yFake += speedYFake;
        }

        protected override void Execute()
        {
            // Nothing happens without effects or targets.
            if (spellConfig.Effects != null && !targets.IsEmpty)
            {
                CompactArray<Warrior> splashTargets = null;
                int count = targets.Count;

                for (int i = 0; i < count; i++)
                {
                    Warrior warrior = targets[i];
                    if (bullet.Execute(warrior, this.effectRate))
                    {
                        // Splash follows only a hit for which bullet.Execute returned true, and
                        // only with a positive splashRadius.
                        if (this.spellConfig.splashRadius > 0 && warrior.IsSoldierOrHero)
                        {
                            var splashItems = warrior.GetRoundFriends(this.spellConfig.splashRadius);
                            if (splashItems.Count > 0)
                            {
                                if (splashTargets == null)
                                {
                                    splashTargets = new CompactArray<Warrior>();
                                }
                                foreach (var item in splashItems)
                                {
                                    if (!item.IsWall)
                                    {
                                        // The check stops a friend near two struck warriors from
                                        // being splashed twice.
                                        if (!splashTargets.Contains(item))
                                        {
                                            splashTargets.Add(item);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (splashTargets != null)
                {
                    int splashCount = splashTargets.Count;
                    // The raw backing array is read, bounded by the saved count.
                    Warrior[] rawTargets = splashTargets.Items;
                    for (int i = 0; i < splashCount; i++)
                    {
                        // Splash uses half the current rate. For example, after one bounce with
                        // bouncePower 0.8, direct hits use 0.8 and splash uses 0.4.
                        bullet.Execute(rawTargets[i], this.effectRate * 0.5f);
                    }
                }
            }
        }
    }
}
