/*
 * Tests BattleConstrains.Pass on one side of a PVE battle that Prepare builds from the shared
 * Tables data. Each test turns rows of [type, count] into a constraint set, checks a single army
 * against it, and sometimes changes the army or runs frames between two checks to show when a rule
 * starts failing. The rows constructor and the BattleConstrain constructor are also checked to
 * give the same Data.
 */
using System;
using VALRORIO.Data;
using Xunit;
using static VALRORIO.BattleConstrain.Type;

namespace VALRORIO.Tests
{
    public class BattleConstrainsTests
    {
        // Takes a builder since placing a warrior reads the tables Initiate makes.
        static BattleManager Prepare(Func<ArmyInfo> left)
        {
            Tables.Initiate();
            var battle = Tables.NewBattle();
            battle.PrepareFight(left(), Tables.RightArmy(), BattleMode.PVE);
            return battle;
        }

        /// <summary>
        /// Wraps one rule as a single [type, count] row and builds the set with the rows
        /// constructor, so each check runs through the same path as table data.
        /// </summary>
        static bool Pass(Army army, BattleConstrain.Type type, int count)
        {
            return new BattleConstrains(new[] { new[] { (int)type, count } }).Pass(army);
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void HeroCountAllowsAtMostCountCountingMonsters(int count, bool pass)
        {
            // With a hero and a monster on the left, a limit of 1 fails and 2 passes, so the
            // monster counts toward HeroCount along with the hero.
            var army = Prepare(() => Tables.Army(Tables.Place(Tables.Hero, 1, 2), Tables.Place(Tables.Monster, 1, 0),
                Tables.Place(Tables.Soldier, 0, 0))).LeftArmy;
            Assert.Equal(pass, Pass(army, HeroCount, count));
        }

        [Fact]
        public void SoldierOffFailsWithEvenOneSoldier()
        {
            var battle = Prepare(() => Tables.Army(Tables.Place(Tables.Hero, 1, 2), Tables.Place(Tables.Soldier, 0, 0)));
            Assert.False(Pass(battle.LeftArmy, SoldierOff, 0));
            // The right army from Tables passes, so SoldierOff fails only on an army that holds at
            // least one soldier.
            Assert.True(Pass(battle.RightArmy, SoldierOff, 0));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void HeroCasualtyAllowsAtMostCountDeadHeroes(int count, bool pass)
        {
            var battle = Prepare(Tables.LeftArmy);
            // Adding to deadHeros directly gives exactly one dead hero without running any frames,
            // so count 0 fails and 1 passes.
            battle.LeftArmy.deadHeros.Add(battle.LeftFirstHero);
            Assert.Equal(pass, Pass(battle.LeftArmy, BattleConstrain.Type.HeroCasualty, count));
        }

        [Fact]
        public void TimeoutFailsAtExactlyTheLimit()
        {
            var battle = Prepare(Tables.LeftArmy);
            battle.Fight();
            // IsFighting stops the loop early if the fight ends before frame 49. After one more
            // fixed frame the total time is exactly 1, and a Timeout of 1 then fails, so reaching
            // the limit already counts as a timeout.
            while (battle.FrameCount < 49 && battle.IsFighting)
            {
                battle.Update(BattleManager.FixedFrameTime);
            }
            Assert.True(Pass(battle.LeftArmy, Timeout, 1));
            battle.Update(BattleManager.FixedFrameTime);
            Assert.Equal(1f, battle.FightingTotalTime);
            Assert.False(Pass(battle.LeftArmy, Timeout, 1));
        }

        [Fact]
        public void InterruptCountIsOnlyRequiredOnceFinished()
        {
            var battle = Prepare(Tables.LeftArmy);
            var army = battle.LeftArmy;
            // Before the fight finishes, InterruptCount passes even with no interrupts. Once
            // JumpToFinsh ends the fight, the army needs one SpellInterrupt to pass.
            Assert.True(Pass(army, InterruptCount, 1));
            battle.JumpToFinsh();
            Assert.False(Pass(army, InterruptCount, 1));
            army.SpellInterrupt();
            Assert.True(Pass(army, InterruptCount, 1));
        }

        [Fact]
        public void BothConstructorsExposeTheSameRows()
        {
            var rows = new[] { new[] { (int)Timeout, 60 }, new[] { (int)HeroCount, 2 } };
            var built = new BattleConstrains(new[] { new BattleConstrain(Timeout, 60), new BattleConstrain(HeroCount, 2) });
            Assert.Equal(rows, built.Data);
            Assert.Equal(rows, new BattleConstrains(rows).Data);
            // A null constraint array gives null Data rather than an empty one.
            Assert.Null(new BattleConstrains((BattleConstrain[])null).Data);
        }

        [Fact]
        public void AllConstraintsMustPassAndCheckingStopsAtTheFirstFailure()
        {
            var army = Prepare(Tables.LeftArmy).LeftArmy;
            // An empty row set passes.
            Assert.True(new BattleConstrains(new int[0][]).Pass(army));
            Assert.False(new BattleConstrains(new[] { new[] { (int)HeroCount, 9 }, new[] { (int)SoldierOff, 0 } }).Pass(army));
            // The set reports a failure as soon as SoldierOff fails, so the unknown type 99 after
            // it is never checked. When type 99 is checked on its own, it throws.
            Assert.False(new BattleConstrains(new[] { new[] { (int)SoldierOff, 0 }, new[] { 99, 0 } }).Pass(army));
            Assert.Throws<NullReferenceException>(() => new BattleConstrains(new[] { new[] { 99, 0 } }).Pass(army));
        }
    }
}
