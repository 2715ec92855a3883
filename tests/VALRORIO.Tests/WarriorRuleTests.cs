/*
 * Checks single fight rules on tiny fights built from Tables: timeouts and replay, armour,
 * criticals and shields, interrupts and hurt time, healing, poison ticks, called ghosts, halos,
 * knock-backs, through hits, bounces, target priority and rushes. Each test starts a fight and
 * either calls Bullet, effect and spell methods straight or steps the manager in fixed frames with
 * Run. After a direct hit, deltaHpManager.Flush applies the queued hp change before currentHp or
 * the verifier is read.
 */
using System.Collections.Generic;
using VALRORIO.Actions;
using VALRORIO.Configs;
using Xunit;

namespace VALRORIO.Tests
{
    /// <summary>
    /// The rules a fight rests on, each in a fight where nothing walks, so only the test's own
    /// hits and spells change the numbers.
    /// </summary>
    public class WarriorRuleTests
    {
        /// <summary>
        /// Spell type ids beside Tables' 101 to 104; 108 to 110 are used inline.
        /// </summary>
        const int Call = 106, Banner = 107;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from new tables, and
        /// several tests change the shared Stab config in place; zero move speed on each config
        /// keeps every warrior, ghosts included, where it was placed.
        /// </summary>
        public WarriorRuleTests()
        {
            Tables.Initiate();
            foreach (var configs in Tables.Warriors.Values)
            {
                configs[0].moveSpeed = 0;
            }
        }

        /// <summary>
        /// By default a soldier at the left back and a monster at the right back, out of each
        /// other's reach; right may place several monsters, split by ';'. The left warrior's hits
        /// always land.
        /// </summary>
        static BattleManager StartStill(string left = "7,2", string right = "7,2", int leftType = Tables.Soldier)
        {
            // Each place is "column,row"; right is split by ';' first, so "0,2;1,2" gives two
            // monsters on row 2 at columns 0 and 1.
            var leftPlace = left.Split(',');
            var monsters = System.Array.ConvertAll(right.Split(';'), place =>
                Tables.Place(Tables.Monster, float.Parse(place.Split(',')[0]), float.Parse(place.Split(',')[1])));
            var battle = Tables.NewBattle();
            battle.PrepareFight(Tables.Army(Tables.Place(leftType, float.Parse(leftPlace[0]), float.Parse(leftPlace[1]))),
                Tables.Army(monsters), BattleMode.PVE);
            battle.Fight();
            LeftOf(battle).AddEffect(0, AbilityType.shootAbs, 1, 0, null);
            return battle;
        }

        static Warrior LeftOf(BattleManager battle)
        {
            return battle.LeftArmy.warriorsInBattle[0];
        }

        static Warrior RightOf(BattleManager battle)
        {
            return battle.RightArmy.warriorsInBattle[0];
        }

        static void Run(BattleManager battle, float seconds)
        {
            // ToFrame turns the seconds into a count of fixed frames, each a full Update of
            // FixedFrameTime.
            for (int frame = 0; frame < BattleManager.ToFrame(seconds); ++frame)
            {
                battle.Update(BattleManager.FixedFrameTime);
            }
        }

        [Fact]
        public void StalledFightEndsAsATimeoutOnTheSameFrameInItsReplay()
        {
            var fight = StartStill();
            var result = fight.UpdateToEnd();

            // With no one moving and both out of reach, no one dies, and the timeout counts as no
            // left win.
            Assert.True(result.IsTimeout);
            Assert.False(result.LeftWin);
            Assert.True(fight.FightingTotalTime < 60);

            var replay = Tables.NewBattle();
            // Replaying only the recorded playback in a new manager must end in the same timeout
            // on the same frame count.
            Assert.True(replay.ReplayToEnd(result.Playback).IsTimeout);
            Assert.Equal(fight.FrameCount, replay.FrameCount);
        }

        [Fact]
        public void AHitIsLoweredByArmourRaisedByACriticalAndAbsorbedByShields()
        {
            var battle = StartStill();
            var soldier = LeftOf(battle);
            var monster = RightOf(battle);
            var bullet = new Bullet();
            bullet.Initiate(soldier, Tables.Spells[Tables.Stab][0]);
            var damage = Tables.Spells[Tables.Stab][0].Effects[0];
            monster.AddEffect(0, AbilityType.tenacityAbs, 1, 0, null);

            // Attack 30 against armour 20: 30 x 100 / 120.
            bullet.Execute(monster, 1);
            battle.deltaHpManager.Flush();
            // 500 - 25 = 475.
            Assert.Equal(475, monster.currentHp);

            soldier.AddEffect(0, AbilityType.realPhysical, 20, 0, null);
            // With realPhysical 20 the same hit takes 30 instead of 25: 475 to 445.
            bullet.Execute(monster, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(445, monster.currentHp);

            soldier.AddEffect(0, AbilityType.criticalAbs, 2, 0, null);
            soldier.AddEffect(0, AbilityType.violenceScale, 0.5f, 0, null);
            // Damage is called straight with the effect; with criticalAbs 2 and violenceScale 0.5
            // the hit takes 45, 445 to 400.
            bullet.Damage(damage, monster, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(400, monster.currentHp);

            // The 40 shield absorbs 40 of the next 45, so hp drops only 5 and the shield is used
            // up.
            monster.AddEffect(0, AbilityType.shield, 40, 0, null);
            bullet.Damage(damage, monster, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(395, monster.currentHp);
            Assert.Equal(0, monster.GetDynamicAbility(AbilityType.shield));
            // The verifier sums hp actually lost, 25 + 30 + 45 + 5 = 105, leaving out the part the
            // shield took.
            Assert.Equal(-105, monster.deltaHpVerifier);
        }

        [Fact]
        public void AHitThatInterruptsCutsASpellAndHoldsTheTargetForItsHurtDuration()
        {
            var battle = StartStill();
            var soldier = LeftOf(battle);
            var monster = RightOf(battle);
            var stab = Tables.Spells[Tables.Stab][0];
            stab.hurtDuration = 0.5f;
            var bullet = new Bullet();
            bullet.Initiate(soldier, stab);

            // Without interrupt power the hit only hurts.
            monster.StartAttack(monster.spellBehavior.DefaultSpell, true, monster.x, monster.y);
            bullet.Execute(monster, 1);
            Assert.True(monster.IsSpelling);

            stab.interruptPower = 1;
            bullet.Execute(monster, 1);
            Assert.Equal(Warrior.State.wait, monster.WarriorState);
            // The interrupt is counted on the hitter's army, the left one.
            Assert.Equal(1, battle.LeftArmy.SpellInterruptCount);

            // After 0.48 s the 0.5 s hurt duration still holds the monster; 0.04 s more takes it
            // past, and it returns to fight.
            Run(battle, 0.48f);
            Assert.Equal(Warrior.State.wait, monster.WarriorState);
            Run(battle, 0.04f);
            Assert.Equal(Warrior.State.fight, monster.WarriorState);
        }

        [Fact]
        public void HealingWorksOnlyOnTheHurtAndStopsAtMaxHp()
        {
            var battle = StartStill();
            var soldier = LeftOf(battle);
            var heal = new SpellConfig(108, 0) { targetGroup = TargetGroup.self };
            heal.Effects = new[] { new EffectConfig(EffectConfig.Modifier.heal, 0, 0, 50) };
            var bullet = new Bullet();
            bullet.Initiate(soldier, heal);

            // A warrior at full hp gains nothing, and the verifier records no change.
            bullet.Heal(heal.Effects[0], soldier, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(0, soldier.deltaHpVerifier);

            // 200 - 80 = 120; one heal of 50 gives 170, and a second would give 220 but stops at
            // maxHp 200.
            soldier.DeltaHp(soldier, 0, -80, DamageType.Normal);
            battle.deltaHpManager.Flush();
            bullet.Heal(heal.Effects[0], soldier, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(170, soldier.currentHp);
            bullet.Heal(heal.Effects[0], soldier, 1);
            battle.deltaHpManager.Flush();
            Assert.Equal(200, soldier.currentHp);
        }

        [Fact]
        public void PoisonHurtsOnceASecondForItsDuration()
        {
            var battle = StartStill();
            var soldier = LeftOf(battle);
            var monster = RightOf(battle);
            var venom = new SpellConfig(109, 0) { attackRate = 1 };
            venom.Effects = new[] { new EffectConfig(EffectConfig.Modifier.poison, 0, 0, 3) };
            var bullet = new Bullet();
            bullet.Initiate(soldier, venom);
            bullet.Execute(monster, 1);

            // No tick lands before 1 s; the tick at 1 s takes 25, and 4 s more bring two further
            // ticks, 475 to 425, three in all.
            Run(battle, 0.98f);
            Assert.Equal(500, monster.currentHp);
            Run(battle, 0.02f);
            Assert.Equal(475, monster.currentHp);
            Run(battle, 4);
            Assert.Equal(425, monster.currentHp);
        }

        /// <summary>
        /// A hero whose spell calls two soldier ghosts for two seconds.
        /// </summary>
        static BattleManager StartWithGhosts(List<Warrior> ghosts, params int[] spells)
        {
            var call = Tables.AddSpell(Call, SpellConfig.TriggerType.attackToLaunch, 0, 1);
            call.PrepareCall(Tables.Soldier, 0, 2, 2);
            call.coolDownTime = call.initialCD = 100;
            // spellsInfo holds pairs with the spell type at the even index, as AddUnit builds it,
            // so callers pass Call, 0 and so on.
            Tables.Warriors[Tables.Hero][0].spellsInfo = spells;
            // Hands the new spell and the changed hero to ConfigsManager before the fight reads
            // them.
            Tables.Load();
            var battle = Tables.NewBattle();
            // Subscribed before PrepareFight so every warrior added later passes through; only
            // ghosts are kept.
            battle.OnAddWarrior += warrior =>
            {
                if (warrior.IsGhost)
                {
                    ghosts.Add(warrior);
                }
            };
            battle.PrepareFight(Tables.Army(Tables.Place(Tables.Hero, 7, 2), Tables.Place(Tables.Soldier, 7, 0)),
                Tables.Army(Tables.Place(Tables.Monster, 7, 2)), BattleMode.PVE);
            battle.Fight();
            Run(battle, 1);
            return battle;
        }

        [Fact]
        public void CalledGhostsDieWithTheirLifeUncounted()
        {
            var ghosts = new List<Warrior>();
            var battle = StartWithGhosts(ghosts, Call, 0);
            // After the first second both ghosts exist and fight.
            Assert.Equal(2, ghosts.Count);
            Assert.All(ghosts, ghost => Assert.True(ghost.IsFighting));

            Run(battle, 2);
            Assert.All(ghosts, ghost => Assert.True(ghost.IsDead));
            // Ghosts that expire do not enter DeadWarriors.
            Assert.Empty(battle.LeftArmy.DeadWarriors);
        }

        [Fact]
        public void CalledGhostsDieWithTheirOwner()
        {
            var ghosts = new List<Warrior>();
            var battle = StartWithGhosts(ghosts, Call, 0);
            var hero = battle.LeftFirstHero;
            // Taking maxHp from the hero kills it; 0.04 s is enough for it and both ghosts to die.
            hero.DeltaHp(hero, 0, -hero.maxHp, DamageType.Normal);

            Run(battle, 0.04f);
            Assert.True(hero.IsDead);
            Assert.All(ghosts, ghost => Assert.True(ghost.IsDead));
            // Only the hero counts as dead.
            Assert.Single(battle.LeftArmy.DeadWarriors);
        }

        [Fact]
        public void AHaloReachesAWarriorThatJoinsLaterAndLeavesWithItsOwner()
        {
            var banner = new SpellConfig(Banner, 0) { triggerType = SpellConfig.TriggerType.passive };
            var raise = new EffectConfig { registerMoment = EffectConfig.RegisterMoment.halo };
            raise.PrepareChangeAttr(AbilityType.attack, 10, 0);
            banner.Effects = new[] { raise };
            Tables.Spells[Banner] = new[] { banner };
            var ghosts = new List<Warrior>();
            var battle = StartWithGhosts(ghosts, Banner, 0, Call, 0);
            var soldier = LeftOf(battle);

            // The halo adds 10 to attack: the soldier's 30 becomes 40, and the ghosts called later
            // get the same; once the hero dies the soldier drops back to 30.
            Assert.Equal(40, soldier.GetDynamicAbility(AbilityType.attack));
            Assert.All(ghosts, ghost => Assert.Equal(40, ghost.GetDynamicAbility(AbilityType.attack)));

            var hero = battle.LeftFirstHero;
            hero.DeltaHp(hero, 0, -hero.maxHp, DamageType.Normal);
            Run(battle, 0.02f);
            Assert.Equal(30, soldier.GetDynamicAbility(AbilityType.attack));
        }

        [Fact]
        public void AKnockBackPushesTheTargetOffAndItFightsOnFromACell()
        {
            var stab = Tables.Spells[Tables.Stab][0];
            // Reach 3 lets the two front warriors at column 0 meet.
            stab.AffectWidth = 3;
            stab.interruptPower = 1;
            stab.Effects = new[] { new EffectConfig(EffectConfig.Modifier.damage), new EffectConfig(EffectConfig.Modifier.hitBack, 1, 4) };
            var battle = StartStill("0,2", "0,2");
            var monster = RightOf(battle);
            int start = monster.x;
            bool hitBack = false;
            // The stab is ready after its 1 s cooldown and hits 0.3 s into the attack.
            for (int frame = 0; frame < 90; ++frame)
            {
                Run(battle, 0.02f);
                // IsHitBack is sampled every frame, since the push ends before the loop does.
                hitBack |= monster.IsHitBack;
            }

            Assert.True(hitBack);
            // The monster ends four cells further right, its interpolated x equal to its left plus
            // 2.
            Assert.Equal(start + 4, monster.x);
            Assert.Equal(monster.left + 2f, monster.InterpolateX);
            // Either state means it fights on after the push.
            Assert.True(monster.WarriorState == Warrior.State.fight || monster.WarriorState == Warrior.State.attack);
        }

        [Fact]
        public void AKnockBackThatEndsEarlyReleasesTheUnitsItShovedTheFrameBefore()
        {
            var stab = Tables.Spells[Tables.Stab][0];
            stab.interruptPower = 1;
            stab.Effects = new[] { new EffectConfig(EffectConfig.Modifier.hitBack, 1, 4) };
            var battle = StartStill("0,2", "0,2;1,2");
            var front = RightOf(battle);
            var back = battle.RightArmy.warriorsInBattle[1];
            var bullet = new Bullet();
            bullet.Initiate(LeftOf(battle), stab);
            bullet.Execute(front, 1);
            Run(battle, 0.04f);
            // Within 0.04 s the push on the front monster shoves the one behind it at column 1.
            Assert.True(back.IsHitBack);

            // The pushed unit is let go by another push and can no longer be interrupted.
            front.AddEffect(0, AbilityType.steelArmorPower, 5, 0, null);
            front.StartWait(0.1f);
            Run(battle, 0.04f);
            Assert.False(back.IsHitBack);
        }

        [Fact]
        public void AThroughRollOnAWeaponWithoutSpeedHitsAtOnce()
        {
            Tables.Spells[Tables.Stab][0].AffectWidth = 3;
            var battle = StartStill("0,2", "0,2");
            var monster = RightOf(battle);
            // Tables gives Stab no WeaponSpeed, so the through roll must hit at once; 1.5 s covers
            // the 1 s cooldown and the hit at 0.3 s.
            LeftOf(battle).AddEffect(0, AbilityType.throughAttackScale, 1, 0, null);
            Run(battle, 1.5f);
            Assert.True(monster.currentHp < monster.maxHp);
        }

        [Fact]
        public void EachBounceWeakensTheShot()
        {
            var arrow = Tables.Spells[Tables.Stab][0];
            arrow.WeaponSpeed = 8;
            arrow.bounceCount = 1;
            arrow.bouncePower = 0.5f;
            var battle = StartStill("7,2", "0,2;1,2");
            // The trace is started straight at the front monster, from the soldier at column 7
            // with WeaponSpeed 8.
            arrow.StartTraceAction(LeftOf(battle), new[] { RightOf(battle) });
            Run(battle, 3);
            // The first target loses 25; the one bounce at power 0.5 takes 12.5 from the second,
            // leaving 487.5.
            Assert.Equal(475, RightOf(battle).currentHp);
            Assert.Equal(487.5f, battle.RightArmy.warriorsInBattle[1].currentHp);
        }

        [Theory]
        [InlineData(SpellConfig.TargetPriority2.nearest, 0, 7)]
        [InlineData(SpellConfig.TargetPriority2.farthest, 7, 0)]
        public void WeakestHeroPriorityPicksAFullHeroOverANearlyDeadSoldier(SpellConfig.TargetPriority2 order, int soldierColumn, int heroColumn)
        {
            var battle = Tables.NewBattle();
            // Column 0 is the left front and 7 the back, so in each case the secondary order alone
            // would pick the soldier; heroWeakest must still pick the hero.
            battle.PrepareFight(Tables.Army(Tables.Place(Tables.Soldier, soldierColumn, 2), Tables.Place(Tables.Hero, heroColumn, 2)),
                Tables.Army(Tables.Place(Tables.Monster, 0, 2)), BattleMode.PVE);
            battle.Fight();
            var soldier = battle.LeftArmy.GetNearestSoldier(RightOf(battle));
            // The soldier is left at 0.1 hp, far weaker than the full hero.
            soldier.DeltaHp(soldier, 0, -199.9f, DamageType.Normal);
            battle.deltaHpManager.Flush();
            var spell = new SpellConfig(110, 0) { targetPriority = SpellConfig.TargetPriority.heroWeakest, targetPriority2 = order };

            var picked = spell.Filter(RightOf(battle), new List<Warrior> { soldier, battle.LeftFirstHero }, 1);
            Assert.Same(battle.LeftFirstHero, Assert.Single(picked));
        }

        [Fact]
        public void ARushCarriesTheSourceForwardAndShovesTheTarget()
        {
            // Replaces the Stab config with a reach of 1, made a rush by PrepareRush.
            var charge = Tables.AddSpell(Tables.Stab, SpellConfig.TriggerType.attackToLaunch, 1, 1);
            charge.PrepareRush(0.5f, 2);
            charge.interruptPower = 1;
            var battle = StartStill("0,2", "0,2");
            var soldier = LeftOf(battle);
            var monster = RightOf(battle);
            int soldierStart = soldier.x;
            int monsterStart = monster.x;
            bool rushed = false;
            for (int frame = 0; frame < 150; ++frame)
            {
                Run(battle, 0.02f);
                rushed |= soldier.IsRushing;
            }

            Assert.True(rushed);
            // The soldier is carried more than 4 cells forward, the monster is shoved and hurt,
            // and both flags are clear again by the end of the 150 frames.
            Assert.True(soldier.x > soldierStart + 4);
            Assert.True(monster.x > monsterStart);
            Assert.True(monster.currentHp < monster.maxHp);
            Assert.False(soldier.IsRushing || monster.IsHitBack);
        }
    }
}
