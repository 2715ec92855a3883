/*
 * Checks BattleManager's conversions between engine grid coordinates and screen and world
 * positions, both in the plain layout and in the mirrored one that a replay prepared with
 * PrepareReplay and true produces; horizontal mapping mirrors in that layout, vertical mapping
 * does not.
 */
using Xunit;

namespace VALRORIO.Tests
{
    public class ScreenMappingTests
    {
        /// <summary>
        /// A manager with 8 columns a side, a gap of 2 and marginLeft 10, so the battle is
        /// 18 * gridSize wide. A reverted one replays a short fight with revertShow set.
        /// </summary>
        static BattleManager Manager(float gridSize, float marginTop, bool reverted)
        {
            // Fresh tables for every manager, as the replayed fight writes into them.
            Tables.Initiate();
            var manager = new BattleManager(gridSize, 5, 8, 2, marginTop, 10);
            if (reverted)
            {
                var result = Tables.NewBattle().FightToEnd(Tables.LeftArmy(), Tables.RightArmy(), BattleMode.PVE);
                manager.PrepareReplay(result.Playback, true);
            }
            return manager;
        }

        [Theory]
        [InlineData(false, 1f, 12f)]
        [InlineData(true, 1f, 26f)]
        [InlineData(false, 2f, 14f)]
        [InlineData(true, 2f, 42f)]
        public void EngineXRunsFromLeftMarginOrMirrorsFromRightEdge(bool reverted, float gridSize, float screenX)
        {
            // Plain x is marginLeft plus x times gridSize, 10 + 2 = 12 or 10 + 4 = 14; mirrored it
            // counts back from the right edge, 10 + 18 - 2 = 26 or 10 + 36 - 4 = 42. The margin is
            // never scaled by gridSize.
            var manager = Manager(gridSize, 0, reverted);
            Assert.Equal(screenX, manager.EngineToScreenX(2));
            Assert.Equal(screenX, manager.EngineToWorldX(2));
            Assert.Equal(2f, manager.ScreenToEngineX(screenX));
            // A fractional engine x survives the round trip unchanged.
            Assert.Equal(7.25f, manager.ScreenToEngineX(manager.EngineToScreenX(7.25f)));
            // Directions only change sign in the mirrored layout and are not scaled by gridSize.
            Assert.Equal(reverted ? -1.5f : 1.5f, manager.EngineToWorldDirX(1.5f));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VerticalMappingStartsAtMarginTopAndIgnoresRevert(bool reverted)
        {
            var manager = Manager(2, 3, reverted);
            // 3 + 2 × 2 = 7 in both layouts.
            Assert.Equal(7f, manager.EngineToScreenY(2));
            Assert.Equal(2f, manager.ScreenToEngineY(7));
            Assert.Equal(-1f, manager.EngineToWorldZ(2));
            // Vertical directions are negated and, like horizontal ones, not scaled.
            Assert.Equal(-1.5f, manager.EngineToWorldDirZ(1.5f));
        }
    }
}
