/*
 * Fills ConfigsManager with small warrior and spell tables, builds two armies, fights one PVE
 * battle with automatic big spells on for the left side, then replays the recorded playback on a
 * fresh BattleManager and prints both outcomes. The tables must be in place before any Place call,
 * since WarriorInfo.Create looks each type up in ConfigsManager.
 */
using System;
using System.Collections.Generic;
using VALRORIO;
using VALRORIO.Configs;
using VALRORIO.Data;

// Fills ConfigsManager with small tables of its own, fights one PVE battle and replays it.
class Program
{
    const int Hero = 1, Soldier = 2, Monster = 3, Wall = 4;
    const int Slash = 101, BigSlash = 102, Stab = 103, Arrow = 104;

    static void Main()
    {
        // Each type maps to a one-element array, so level 0 is the only level defined. The wall
        // has no attack, no speed and no spells.
        var warriors = new Dictionary<int, WarriorConfig[]>
        {
            { Hero, Unit(Hero, WarriorCategory.Hero, 2500, 60, 2, Slash, BigSlash) },
            { Soldier, Unit(Soldier, WarriorCategory.Soldier, 200, 30, 2, Stab) },
            { Monster, Unit(Monster, WarriorCategory.Monster, 500, 35, 1.5f, Arrow) },
            { Wall, Unit(Wall, WarriorCategory.Wall, 3000, 0, 0) },
        };
        warriors[Hero][0].abilities = new[] { new Ability(AbilityType.energyRestorePerSec, 200) };
        var spells = new Dictionary<int, SpellConfig[]>
        {
            { Slash, Spell(Slash, SpellConfig.TriggerType.attackToLaunch, 1, 0.5f, 0) },
            { BigSlash, Spell(BigSlash, SpellConfig.TriggerType.bigSpell, 3, 4, 0) },
            { Stab, Spell(Stab, SpellConfig.TriggerType.attackToLaunch, 1, 0.5f, 0) },
            { Arrow, Spell(Arrow, SpellConfig.TriggerType.attackToLaunch, 1, 3, 8) },
        };
        // Only the big slash is made area-of-effect; its reach of 4 from Spell becomes the width,
        // next to a height of 3.
        spells[BigSlash][0].executeType = SpellConfig.SpellExecuteType.aoe;
        spells[BigSlash][0].AffectHeight = 3;
        var rates = new[] { new KeyValuePair<float, float>(0, 0), new KeyValuePair<float, float>(1000, 0.5f) };
        // The same two-point table goes into all four rate slots; the remaining tables are null.
        ConfigsManager.Instance.Initiate(1, warriors, spells, null, null, null, null, rates, rates, rates, rates,
            null, null, null, null, null, null, null);

        var left = new ArmyInfo();
        left.AllWarriors.Add(Place(Hero, 1, 2));
        // Soldiers stand in column 0 on rows 0, 2 and 4, with the hero at column 1, row 2 between
        // them.
        for (int row = 0; row < 5; row += 2)
        {
            left.AllWarriors.Add(Place(Soldier, 0, row));
        }
        var right = new ArmyInfo();
        for (int row = 0; row < 5; ++row)
        {
            // The monsters zigzag: even rows sit at column 2 and odd rows at column 3.
            right.AllWarriors.Add(Place(Monster, 2 + row % 2, row));
        }
        right.AllWarriors.Add(Place(Wall, 0, 0));

        var battle = NewBattle();
        battle.PrepareFight(left, right, BattleMode.PVE);
        // Posted before Fight, so it is stamped with an early frame and recorded into the
        // playback.
        battle.PostManipulation(new AutoSpellManipulation(true, true));
        battle.Fight();
        var result = battle.UpdateToEnd();
        Print("Fight", battle, result);

        // The replay gets its own manager with the same arguments; the seed, armies and
        // manipulations all come from the playback.
        var replay = NewBattle();
        Print("Replay", replay, replay.ReplayToEnd(result.Playback));
    }

    static BattleManager NewBattle()
    {
        return new BattleManager(1, 5, 8, 2, 0, 0);
    }

    static WarriorConfig[] Unit(int type, WarriorCategory category, float hp, float attack, float moveSpeed, params int[] spells)
    {
        // Two slots per spell with only the even ones set, so Slash and BigSlash give {101, 0,
        // 102, 0}.
        var config = new WarriorConfig
        {
            type = type, category = category, gridWidth = 1, gridHeight = 1, moveSpeed = moveSpeed,
            hpFactor0 = hp, attackFactor0 = attack, physicalArmorFactor0 = 20, spellsInfo = new int[spells.Length * 2],
        };
        for (int i = 0; i < spells.Length; ++i)
        {
            config.spellsInfo[i * 2] = spells[i];
        }
        return new[] { config };
    }

    static SpellConfig[] Spell(int type, SpellConfig.TriggerType trigger, float attackRate, float reach, float weaponSpeed)
    {
        var spell = new SpellConfig(type, 0)
        {
            triggerType = trigger, coolDownTime = 1, attackRate = attackRate, AffectWidth = reach, WeaponSpeed = weaponSpeed,
            attackTimes = new[] { new SpellConfig.AttackTime(0.3f, 0.6f) },
        };
        spell.Effects = new[] { new EffectConfig(EffectConfig.Modifier.damage) };
        return new[] { spell };
    }

    static WarriorInfo Place(int type, float leftGrid, float topGrid)
    {
        var info = WarriorInfo.Create(type, 0, 0, 0, 0);
        info.leftGrid = leftGrid;
        info.topGrid = topGrid;
        return info;
    }

    static void Print(string title, BattleManager battle, BattleResult result)
    {
        // A timeout or a jumped fight leaves LeftWin false, so it prints as a right win.
        Console.WriteLine(title + ": " + (result.LeftWin ? "left" : "right") + " side won");
        Console.WriteLine("  timed out: " + result.IsTimeout);
        Console.WriteLine("  fighting time: " + battle.FightingTotalTime.ToString("0.00") + " s, frames: " + battle.FrameCount);
        Console.WriteLine("  left dead: " + Types(result.LeftDeadWarriors));
        Console.WriteLine("  right dead: " + Types(result.RightDeadWarriors));
    }

    static string Types(List<WarriorInfo> dead)
    {
        return "[" + string.Join(", ", dead.ConvertAll(info => info.type)) + "]";
    }
}
