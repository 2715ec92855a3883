/*
 * Runs whole fights through BattleManager. The constructor reloads Tables, each test makes a
 * battle with Tables.NewBattle, and calls go PrepareFight, then Fight, then fixed-frame Update
 * steps or UpdateToEnd. FightToEnd and ReplayToEnd combine those steps in one call. Handlers on
 * OnAddWarrior, OnFreezingStart and spell Trigged are attached before the fight is prepared, so
 * they see every warrior and every cast. The Playback in a result drives a second battle, which
 * must reach the same frame count and the same deaths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VALRORIO.Configs;
using VALRORIO.Data;
using Xunit;

namespace VALRORIO.Tests
{
    /// <summary>
    /// Whole fights driven through BattleManager the way a caller drives them.
    /// </summary>
    public class FightTests
    {
        public FightTests()
        {
            Tables.Initiate();
        }

        /// <summary>
        /// Reads warriorsInBattle.Items only up to Count for each side, then keeps the warriors
        /// still fighting.
        /// </summary>
        static List<Warrior> Fighting(BattleManager battle)
        {
            return battle.LeftArmy.warriorsInBattle.Items.Take(battle.LeftArmy.warriorsInBattle.Count)
                .Concat(battle.RightArmy.warriorsInBattle.Items.Take(battle.RightArmy.warriorsInBattle.Count))
                .Where(warrior => warrior.IsFighting).ToList();
        }

        /// <summary>
        /// A PVE fight with the left side's big spells on auto too, as the example runs it.
        /// </summary>
        static BattleResult FightPve(BattleManager battle, ArmyInfo left, ArmyInfo right)
        {
            battle.PrepareFight(left, right, BattleMode.PVE);
            // The manipulation is posted between PrepareFight and Fight, so it applies from the
            // first frame.
            battle.PostManipulation(new AutoSpellManipulation(true, true));
            battle.Fight();
            return battle.UpdateToEnd();
        }

        static List<int> Types(List<WarriorInfo> dead)
        {
            return dead.ConvertAll(info => info.type);
        }

        [Fact]
        public void PveFightEndsWithAWinnerBeforeTheTimeout()
        {
            var battle = Tables.NewBattle();
            var result = FightPve(battle, Tables.LeftArmy(), Tables.RightArmy());

            Assert.True(battle.IsFinished);
            Assert.False(result.IsTimeout);
            Assert.True(battle.FightingTotalTime < 120);
            // The losing side is rebuilt fresh so its non-wall warriors can be counted. Each of
            // them must appear among the dead.
            var loserDead = result.LeftWin ? result.RightDeadWarriors : result.LeftDeadWarriors;
            var loser = result.LeftWin ? Tables.RightArmy() : Tables.LeftArmy();
            Assert.Equal(loser.AllWarriors.Count(info => !info.IsWall), loserDead.Count);
        }

        [Fact]
        public async Task FightToEndWithoutAnArmyReturnsWithoutAResult()
        {
            var battle = Tables.NewBattle();
            // The run gets 5 seconds, so a hang fails the test instead of blocking it. A null left
            // army must return a null result.
            var run = Task.Run(() => battle.FightToEnd(null, Tables.RightArmy(), BattleMode.PVE));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            Assert.Null(await run);
        }

        [Fact]
        public void ReplayEndsLikeTheFight()
        {
            var fight = Tables.NewBattle();
            var result = FightPve(fight, Tables.LeftArmy(), Tables.RightArmy());

            var replay = Tables.NewBattle();
            // A fresh battle fed only the Playback must end on the same frame with the same deaths
            // in the same order.
            var replayed = replay.ReplayToEnd(result.Playback);

            Assert.Equal(result.LeftWin, replayed.LeftWin);
            Assert.Equal(fight.FrameCount, replay.FrameCount);
            Assert.Equal(Types(result.LeftDeadWarriors), Types(replayed.LeftDeadWarriors));
            Assert.Equal(Types(result.RightDeadWarriors), Types(replayed.RightDeadWarriors));
        }

        [Fact]
        public void WarriorsWalkTowardEachOtherWithoutOverlapping()
        {
            var battle = Tables.NewBattle();
            battle.PrepareFight(Tables.LeftArmy(), Tables.RightArmy(), BattleMode.PVE);
            battle.Fight();
            // Each warrior's starting x is recorded so it can be compared after 100 frames.
            var start = Fighting(battle).ToDictionary(warrior => warrior, warrior => warrior.x);

            for (int frame = 0; frame < 100; ++frame)
            {
                battle.Update(BattleManager.FixedFrameTime);
                var warriors = Fighting(battle);
                foreach (var a in warriors)
                {
                    foreach (var b in warriors)
                    {
                        // Two boxes overlap unless one lies fully to the left of, right of, above
                        // or below the other. Edges that only touch still pass because the checks
                        // use >=.
                        Assert.True(a == b || a.left >= b.right || b.left >= a.right || a.top >= b.bottom || b.top >= a.bottom);
                    }
                }
            }

            // Left-side warriors move toward larger x, and monsters move toward smaller x.
            Assert.True(battle.LeftArmy.Heros.First.x > start[battle.LeftArmy.Heros.First]);
            Assert.Contains(start.Keys, warrior => warrior.IsSoldier && warrior.x > start[warrior]);
            Assert.Contains(start.Keys, warrior => warrior.Category == WarriorCategory.Monster && warrior.x < start[warrior]);
        }

        [Fact]
        public void BigSpellsAreCastOnAutoAndFreezeOnlyPve()
        {
            int freezes = 0;
            var pve = Tables.NewBattle();
            pve.OnFreezingStart += () => ++freezes;
            FightPve(pve, Tables.LeftArmy(), Tables.RightArmy());
            Assert.True(freezes > 0);
            Assert.False(pve.IsFreezing);
            // Frames spent frozen do not add to FightingTotalTime, so the total stays below frames
            // times FixedFrameTime.
            Assert.True(pve.FightingTotalTime < pve.FrameCount * BattleManager.FixedFrameTime);

            var casts = new Dictionary<bool, int> { { true, 0 }, { false, 0 } };
            var pvp = Tables.NewBattle();
            // Each big spell's Trigged event counts casts for the side its warrior is on. A hero
            // is added to the right army so both sides have a big spell to cast.
            pvp.OnAddWarrior += warrior =>
            {
                if (warrior.spellBehavior.bigSpell != null)
                {
                    warrior.spellBehavior.bigSpell.Trigged += () => ++casts[warrior.isLeftSide];
                }
            };
            pvp.OnFreezingStart += () => Assert.Fail("PVP never freezes");
            var rightWithHero = Tables.RightArmy();
            rightWithHero.AllWarriors.Add(Tables.Place(Tables.Hero, 4, 2));
            pvp.FightToEnd(Tables.LeftArmy(), rightWithHero, BattleMode.PVP);
            Assert.True(pvp.LeftArmy.IsAutoSpell && pvp.RightArmy.IsAutoSpell);
            Assert.True(casts[true] > 0 && casts[false] > 0);
        }

        [Fact]
        public void TapSpellIsRecordedAndReplayed()
        {
            // Hammer is added as a tap-to-launch spell and put into the hero's spell list. The
            // tables are then loaded again so the battle built next sees the change.
            const int Hammer = 105;
            Tables.AddSpell(Hammer, SpellConfig.TriggerType.tapToLaunch, 5, 8);
            Tables.Warriors[Tables.Hero][0].spellsInfo = new[] { Tables.Slash, 0, Hammer, 0 };
            Tables.Load();
            var taps = new List<int>();
            var fight = Tables.NewBattle();
            fight.OnAddWarrior += warrior => Count(warrior, Hammer, taps);
            fight.PrepareFight(Tables.LeftArmy(), Tables.RightArmy(), BattleMode.PVE);
            fight.Fight();
            // At one second per 50 fixed frames, 1.5 seconds brings the fight to frame 75. The tap
            // is recorded and cast on that same frame, and the replay casts it there again.
            fight.Update(1.5f);
            fight.LeftFirstHero.PostTapSpell(Hammer);
            var result = fight.UpdateToEnd();

            var recorded = result.Playback.Manipulations.OfType<TapSpellManipulation>().Single();
            Assert.Equal(75, recorded.Frame);
            Assert.Equal(new[] { 75 }, taps);

            var replayTaps = new List<int>();
            var replay = Tables.NewBattle();
            replay.OnAddWarrior += warrior => Count(warrior, Hammer, replayTaps);
            var replayed = replay.ReplayToEnd(result.Playback);
            Assert.Equal(taps, replayTaps);
            Assert.Equal(fight.FrameCount, replay.FrameCount);
            Assert.Equal(Types(result.RightDeadWarriors), Types(replayed.RightDeadWarriors));
        }

        /// <summary>
        /// Subscribes to the warrior's spell only if it has that type, and logs the frame of each
        /// cast.
        /// </summary>
        static void Count(Warrior warrior, int spellType, List<int> frames)
        {
            var spell = warrior.spellBehavior.GetSpell(spellType);
            if (spell != null)
            {
                spell.Trigged += () => frames.Add(warrior.battleManager.FrameCount);
            }
        }

        [Fact]
        public void JumpToFinshLosesBothSidesAndRecordsPendingCommands()
        {
            var battle = Tables.NewBattle();
            battle.PrepareFight(Tables.LeftArmy(), Tables.RightArmy(), BattleMode.PVE);
            battle.Fight();
            // Ending the fight right after it starts marks both sides lost, so LeftWin is false.
            // The playback holds exactly one AutoSpellManipulation, and the right army is on auto
            // spell.
            battle.JumpToFinsh();

            Assert.True(battle.IsFinished);
            Assert.False(battle.Result.LeftWin);
            Assert.True(battle.LeftArmy.IsLost && battle.RightArmy.IsLost);
            Assert.Single(battle.Result.Playback.Manipulations.OfType<AutoSpellManipulation>());
            Assert.True(battle.RightArmy.IsAutoSpell);
        }

        [Fact]
        public void BrokenConstraintTurnsALeftWinIntoALoss()
        {
            var left = Tables.LeftArmy();
            // The fight kills all 5 right warriors, but the left makes fewer than 3 interrupts, so
            // the result becomes a loss and FailedByConstrain is set.
            left.ConstrainChecker = new BattleConstrains(new[] { new[] { (int)BattleConstrain.Type.InterruptCount, 3 } });
            var battle = Tables.NewBattle();
            var result = FightPve(battle, left, Tables.RightArmy());

            Assert.False(result.LeftWin);
            Assert.True(battle.FailedByConstrain);
            Assert.Equal(5, result.RightDeadWarriors.Count);
        }

        [Fact]
        public void HitTestInScreenFindsTheWarriorUnderAPoint()
        {
            var battle = Tables.NewBattle();
            battle.PrepareFight(Tables.LeftArmy(), Tables.RightArmy(), BattleMode.PVE);
            battle.Fight();
            var hero = battle.LeftFirstHero;

            // The hero's own screen point hits the hero, and the screen centre hits nothing at the
            // start of the fight.
            Assert.Same(hero, battle.HitTestInScreen(hero.ScreenX, hero.ScreenY));
            Assert.Null(battle.HitTestInScreen(battle.ScreenCenterX, battle.ScreenCenterY));
        }

        [Fact]
        public void EquipmentRaisesAHerosStats()
        {
            // Only the second attachment is given abilities, +40 attack and +300 max HP. The
            // expected totals also include the hero's base stats from Tables.
            Tables.Equips[7] = new EquipConfig { quality = 2, attachments = new[] { new AttachmentConfig(), new AttachmentConfig() } };
            Tables.Equips[7].attachments[1].Initiate(7, new[] { new Ability(AbilityType.attack, 40), new Ability(AbilityType.maxHp, 300) });
            var left = Tables.LeftArmy();
            ((HeroInfo)left.AllWarriors[0]).equips = new[] { ConfigsManager.Instance.GetEquipConfig(7, 5) };
            var battle = Tables.NewBattle();
            battle.PrepareFight(left, Tables.RightArmy(), BattleMode.PVE);
            battle.Fight();

            Assert.Equal(100, battle.LeftFirstHero.GetDynamicAbility(AbilityType.attack));
            Assert.Equal(2800, battle.LeftFirstHero.maxHp);
        }
    }
}
