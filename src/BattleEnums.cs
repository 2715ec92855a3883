namespace VALRORIO
{
    /// <summary>
    /// Stat identifiers. The numeric values are fixed and are used as indexes.
    /// </summary>
    public enum AbilityType : int
    {
        hp = 0,
        maxHp = 1,
        physicalArmor = 2,
        magicArmor = 3,
        damageFree = 4,
        attack = 5,
        ap = 6,
        realPhysical = 7, //突袭穿甲
        realMagic = 8,   //魔法穿透
        killToHeal = 9, //击杀生命恢复%
        autoHp = 10,    //生命回复值
        poison = 11,       //毒素
        bloodPower = 12,//吸血
        bloodResistance = 13,//吸血抗性
        critical = 14,  //暴击率
        miss = 15,  //闪避率
        shoot = 16, //精准率
        tenacity = 17,  //坚韧率
        throughAttackScale = 18,   //直线攻击距离
        coolDownScale = 19, //攻击间隔减少
        moveSpeedScale = 20,    //移动速度
        violenceScale = 21, //暴力率
        sturdyScale = 22,   //结实率
        hpScale = 23,   //生命提成
        attackScale = 24,   //攻提成
        apScale = 25,   //能量提成
        physicalArmorScale = 26, //物甲提成
        magicArmorScale = 27,   //法甲提成
        healScale = 28,   //治疗效果 
        hurtScale = 29,   //受伤害状态 
        extraDamageAddScale = 30,   //伤害增加
        extraDamageMinusScale = 31,  //伤害减少
        energyReduceRate = 32, //技能伤害能量减少
        vamp = 33,  //吸血脉冲值
        missAbs = 34,  //闪避X值
        criticalAbs = 35, //暴击X值
        shootAbs = 36,  //精准X值
        tenacityAbs = 37,  //坚韧X值
        extraDamageFix = 38, //伤害固定值增加
        energy = 39,  //能量
        energyRestorePerSec = 40, //每秒回复能量
        energyRestorePerKill = 41,  //击杀回复能量
        energyReduce = 42,  //技能伤害能量减少
        faint = 43,//眩晕
        stone = 44,//石化
        interruptPower = 45,//取消动作
        steelArmorPower = 46,//无视护甲%
        shield = 47,//护盾值
        superShield = 48,//超级护盾值
        immortal = 49,//免疫
        cutEnergy = 50,//减少能量
        antiCutEnergy = 51,//抗减少能量


        v0 = 52, //物理攻击
        v1 = 53, //魔法攻击
        v2 = 54, //生命
        v3 = 55,
        v4 = 56,    //闪避率
        v5 = 57,    //暴击
        v6 = 58,    //精确
        v7 = 59,    //坚韧
        v8 = 60,    //能量
        v9 = 61,    //物理免伤
        v10 = 62,   //魔法免伤
        v11 = 63,   //治疗加成
        v12 = 64,   //受到治疗
        v13 = 65,   //吸血效果
        v14 = 66,   //吸血抵抗
        v15 = 67,   //中毒状态%
        v16 = 68,   //额外伤害(%)
        v17 = 69,   //伤害减免(%)
        v18 = 70,   //回血(1~4)
        v19 = 71,   //自动回蓝

        /// <summary>
        /// Added to a stat identifier when the stat comes from a rune.
        /// </summary>
        runeOffset = 27000000,
    }
    public enum AttackType : int
    {
        physical = 0,
        magic = 1,
    }

    public enum BattleMode : int
    {
        PVE = 0, //pve
        PVP = 1, //pvp
    }

    public enum DamageType : int
    {
        Normal = 0,
        Critical = 1,
    }

    public enum TargetGroup : int
    {
        self = 0,
        enemy = 1,
    }

    public enum WarriorCategory : int
    {
        Soldier = 0,
    Hero = 1,
    Monster = 2,
    Wall = 3,
}

}
namespace VALRORIO.Actions
{
    /// <summary>
    /// Controls when Execute runs: once at the end, once per 50 frames, or every frame.
    /// </summary>
    public enum ExecuteType : int
    {
        OnFinished = 0,
        PerSecond = 1,
        Always=2,
    }
}

namespace VALRORIO.Data
{
    public enum TechTarget : int
    {
        Hero = 0,
        Soldier = 1,
        All = 2,
        Rune = 3,
    }
}
