/*
 * Tests ConfigsManager.Instance lookups against small tables that the constructor loads through
 * Initiate. xUnit builds a new instance for each test, so each test starts from the same data, and
 * Dispose puts back the standard Tables data. Level tables clamp to their last entry. Threshold
 * tables pick the highest key that is not above the level. The shoot curve interpolates between
 * its points. SetSpellConfig either replaces a level or grows the table.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Configs;
using Xunit;

namespace VALRORIO.Tests
{
    public class ConfigsManagerTests : IDisposable
    {
        static readonly ConfigsManager Configs = ConfigsManager.Instance;
        static readonly WarriorConfig[] Warriors = { new WarriorConfig(), new WarriorConfig(), new WarriorConfig() };
        /// <summary>
        /// These arrays are the expected values. The spell array is cloned before it goes in, so
        /// SetSpellConfig cannot change what the tests compare against.
        /// </summary>
        static readonly SpellConfig[] Spells = { new SpellConfig(7, 0), new SpellConfig(7, 1), new SpellConfig(7, 2) };

        // Puts the standard tables back for the other test classes.
        public void Dispose()
        {
            Tables.Initiate();
        }

        // Each test gets fresh tables: a warrior and a spell with three levels, monster spell
        // thresholds 1, 10 and 20, glyph set thresholds 2, 4 and 6 and a three-point shoot curve.
        public ConfigsManagerTests()
        {
            var shoot = new KeyValuePair<float, float>[] { new(0, 0), new(100, 0.5f), new(200, 0.6f) };
            var monsterSpells = new Dictionary<int, SortedDictionary<int, int[]>>
            {
                [5] = new() { [1] = new[] { 1 }, [10] = new[] { 10 }, [20] = new[] { 20 } },
            };
            var glyphSets = new Dictionary<int, SortedDictionary<int, AttachmentConfig>>
            {
                [3] = new() { [2] = new() { type = 2 }, [4] = new() { type = 4 }, [6] = new() { type = 6 } },
            };
            // The many null arguments are tables these tests never read.
            Configs.Initiate(1, new Dictionary<int, WarriorConfig[]> { [7] = Warriors },
                new Dictionary<int, SpellConfig[]> { [7] = (SpellConfig[])Spells.Clone() }, null, null, null, null,
                shoot, null, null, null, monsterSpells, null, null, null, null, null, glyphSets);
        }

        /// <summary>
        /// Level 1 returns entry 1. Level 3 is past the three entries, so it returns the last one
        /// at index 2.
        /// </summary>
        [Theory]
        [InlineData(1, 1)]
        [InlineData(3, 2)]
        public void LevelPastTheEndGivesTheLastEntry(int level, int index)
        {
            Assert.Same(Warriors[index], Configs.GetWarriorConfig(7, level));
            Assert.Same(Spells[index], Configs.GetSpellConfig(7, level));
        }

        [Fact]
        public void UnknownKeysGiveNull()
        {
            Assert.Null(Configs.GetWarriorConfig(8, 0));
            Assert.Null(Configs.GetSpellConfig(8, 0));
            Assert.Null(Configs.GetMonsterSpell(8, 15));
            Assert.Null(Configs.GetGlyphSetConfig(8, 5));
        }

        /// <summary>
        /// Level 15 takes threshold 10, and level 10 matches its own threshold. Level 0 is below
        /// the lowest threshold of 1, so the lookup gives null, which the test maps to 0.
        /// </summary>
        [Theory]
        [InlineData(15, 10)]
        [InlineData(10, 10)]
        [InlineData(0, 0)]
        public void MonsterSpellUsesHighestThresholdNotAboveLevel(int level, int threshold)
        {
            var spells = Configs.GetMonsterSpell(5, level);
            Assert.Equal(threshold, spells == null ? 0 : spells[0]);
        }

        /// <summary>
        /// Five pieces reach the 4-piece bonus, and four match it exactly. One piece is below the
        /// lowest count of 2, so the lookup gives null.
        /// </summary>
        [Theory]
        [InlineData(5, 4)]
        [InlineData(4, 4)]
        [InlineData(1, 0)]
        public void GlyphSetGivesBonusOfHighestPieceCountReached(int count, int pieces)
        {
            var bonus = Configs.GetGlyphSetConfig(3, count);
            Assert.Equal(pieces, bonus == null ? 0 : bonus.type);
        }

        /// <summary>
        /// The curve points are (0,0), (100,0.5) and (200,0.6). A key of 50 lies halfway along the
        /// first segment, giving 0.25, and 150 gives 0.55. A key of 300 is past the end and stays
        /// at 0.6. A key of -100 extends the first slope of 0.005 to give -0.5. Values are compared
        /// to 4 decimals.
        /// </summary>
        [Theory]
        [InlineData(50, 0.25f)]
        [InlineData(150, 0.55f)]
        [InlineData(300, 0.6f)]
        [InlineData(-100, -0.5f)]
        public void QueryInterpolatesClampsAboveAndExtrapolatesBelow(float key, float value)
        {
            Assert.Equal(value, Configs.QueryShoot(key), 4);
        }

        /// <summary>
        /// Level 3 grows the table to 4 slots and level 5 grows it to 6. The first three entries
        /// stay, and every new slot holds the same new spell.
        /// </summary>
        [Theory]
        [InlineData(3)]
        [InlineData(5)]
        public void SetSpellConfigPastTheEndPadsEveryNewSlot(int level)
        {
            var spell = new SpellConfig(7, level);
            Configs.SetSpellConfig(spell);
            var configs = Configs.GetSpellConfigs(7);
            Assert.Equal(level + 1, configs.Length);
            Assert.Equal(Spells, configs[..3]);
            Assert.All(configs[3..], config => Assert.Same(spell, config));
        }

        /// <summary>
        /// A level inside the table replaces only index 1 and leaves both neighbours as they were.
        /// </summary>
        [Fact]
        public void SetSpellConfigWithinTheTableReplacesOnlyThatLevel()
        {
            var spell = new SpellConfig(7, 1);
            Configs.SetSpellConfig(spell);
            Assert.Equal(new[] { Spells[0], spell, Spells[2] }, Configs.GetSpellConfigs(7));
        }

        [Fact]
        public void SetSpellConfigForMissingOrEmptyEntryServesEveryLevel()
        {
            // Type 9 gets an empty array written straight into the live dictionary, and type 8 has
            // no entry at all.
            Configs.GetSpellConfigs()[9] = new SpellConfig[0];
            foreach (var spell in new[] { new SpellConfig(8, 2), new SpellConfig(9, 2) })
            {
                // The first spell set at level 2 answers levels 0 through 9. Lower levels get
                // padded slots, and higher levels clamp to the last one.
                Configs.SetSpellConfig(spell);
                Assert.Same(spell, Configs.GetSpellConfig(spell.type, 0));
                Assert.Same(spell, Configs.GetSpellConfig(spell.type, 9));

                var higher = new SpellConfig(spell.type, 4);
                // Adding level 4 adds slots after index 2 and keeps the earlier spell at level 2.
                Configs.SetSpellConfig(higher);
                Assert.Same(spell, Configs.GetSpellConfig(spell.type, 2));
                Assert.Same(higher, Configs.GetSpellConfig(spell.type, 4));
            }
        }
    }
}
