using System.Collections.Generic;
using VALRORIO.Configs;
using VALRORIO.Data;

namespace VALRORIO.Tests
{
    /// <summary>
    /// Small balance tables built in code: a hero with a slash and a big spell, a melee soldier, a
    /// ranged monster and a wall. Each Initiate makes new objects, since a fight writes into the
    /// wall's config.
    /// </summary>
    static class Tables
    {
        public const int Hero = 1, Soldier = 2, Monster = 3, Wall = 4;
        public const int Slash = 101, BigSlash = 102, Stab = 103, Arrow = 104;

        public static Dictionary<int, WarriorConfig[]> Warriors;
        public static Dictionary<int, SpellConfig[]> Spells;
        public static Dictionary<int, EquipConfig> Equips;

        public static void Initiate()
        {
            Warriors = new Dictionary<int, WarriorConfig[]>();
            Spells = new Dictionary<int, SpellConfig[]>();
            Equips = new Dictionary<int, EquipConfig>();
            AddUnit(Hero, WarriorCategory.Hero, 2500, 60, 2, Slash, BigSlash).abilities =
                new[] { new Ability(AbilityType.energyRestorePerSec, 200) };
            AddUnit(Soldier, WarriorCategory.Soldier, 200, 30, 2, Stab);
            AddUnit(Monster, WarriorCategory.Monster, 500, 35, 1.5f, Arrow);
            AddUnit(Wall, WarriorCategory.Wall, 3000, 0, 0);
            AddSpell(Slash, SpellConfig.TriggerType.attackToLaunch, 1, 0.5f);
            var bigSlash = AddSpell(BigSlash, SpellConfig.TriggerType.bigSpell, 3, 4);
            bigSlash.executeType = SpellConfig.SpellExecuteType.aoe;
            bigSlash.AffectHeight = 3;
            AddSpell(Stab, SpellConfig.TriggerType.attackToLaunch, 1, 0.5f);
            AddSpell(Arrow, SpellConfig.TriggerType.attackToLaunch, 1, 3).WeaponSpeed = 8;
            Load();
        }

        /// <summary>
        /// Hands the tables to ConfigsManager again, after a test changed or added to them.
        /// </summary>
        public static void Load()
        {
            var rates = new[] { new KeyValuePair<float, float>(0, 0), new KeyValuePair<float, float>(1000, 0.5f) };
            ConfigsManager.Instance.Initiate(1, Warriors, Spells, Equips, null, null, null, rates, rates, rates, rates,
                null, null, null, null, null, null, null);
        }

        public static WarriorConfig AddUnit(int type, WarriorCategory category, float hp, float attack, float moveSpeed, params int[] spells)
        {
            var config = new WarriorConfig
            {
                type = type,
                category = category,
                gridWidth = 1,
                gridHeight = 1,
                moveSpeed = moveSpeed,
                hpFactor0 = hp,
                attackFactor0 = attack,
                physicalArmorFactor0 = 20,
                spellsInfo = new int[spells.Length * 2],
            };
            for (int i = 0; i < spells.Length; ++i)
            {
                config.spellsInfo[i * 2] = spells[i];
            }
            Warriors[type] = new[] { config };
            return config;
        }

        /// <summary>
        /// A trace spell with a 1 s cooldown that hits 0.3 s into a 0.6 s attack, reaching reach
        /// grid units ahead.
        /// </summary>
        public static SpellConfig AddSpell(int type, SpellConfig.TriggerType trigger, float attackRate, float reach)
        {
            var spell = new SpellConfig(type, 0)
            {
                triggerType = trigger,
                coolDownTime = 1,
                attackRate = attackRate,
                AffectWidth = reach,
                attackTimes = new[] { new SpellConfig.AttackTime(0.3f, 0.6f) },
            };
            spell.Effects = new[] { new EffectConfig(EffectConfig.Modifier.damage) };
            Spells[type] = new[] { spell };
            return spell;
        }

        public static WarriorInfo Place(int type, float leftGrid, float topGrid)
        {
            var info = WarriorInfo.Create(type, 0, 0, 0, 0);
            info.leftGrid = leftGrid;
            info.topGrid = topGrid;
            return info;
        }

        public static ArmyInfo Army(params WarriorInfo[] warriors)
        {
            var army = new ArmyInfo();
            army.AllWarriors.AddRange(warriors);
            return army;
        }

        /// <summary>
        /// Grid size 1, 5 rows, 8 columns a side and a gap of 2, margins 10 left and 0 top.
        /// </summary>
        public static BattleManager NewBattle()
        {
            return new BattleManager(1, 5, 8, 2, 0, 10);
        }

        /// <summary>
        /// The example's armies: the hero and three soldiers against five monsters and a wall.
        /// </summary>
        public static ArmyInfo LeftArmy()
        {
            return Army(Place(Hero, 1, 2), Place(Soldier, 0, 0), Place(Soldier, 0, 2), Place(Soldier, 0, 4));
        }

        public static ArmyInfo RightArmy()
        {
            return Army(Place(Monster, 2, 0), Place(Monster, 3, 1), Place(Monster, 2, 2), Place(Monster, 3, 3),
                Place(Monster, 2, 4), Place(Wall, 0, 0));
        }
    }
}
