/*
 * Describes one effect of a spell and applies it during battle. An effect is a Modifier kind plus
 * up to three numeric parameters whose meaning depends on the kind, along with rules for whom it
 * targets, when it fires and on whose events. For a passive, ExecutePassive runs it at once,
 * registers a halo, or subscribes a handler to a warrior event, and RevertExecutePassive undoes
 * the same choice. A fired handler checks IsValidPassive. ExecuteBullet then either alters the
 * bullet or selects targets for ExecuteDirect, which dispatches on the kind. Most paths read
 * parentSpell.
 */
using System;
using VALRORIO.Actions;
using System.Collections.Generic;

namespace VALRORIO.Configs
{
    /// <summary>
    /// 技能效果配置
    /// </summary>
    public class EffectConfig
    {
        /// <summary>
        /// Values are explicit, so each kind keeps its number even if members are reordered.
        /// ExecuteBullet, ExecuteDirect and the private helpers read extra0 to extra2 differently
        /// for each kind.
        /// </summary>
        public enum Modifier
        {
            /// <summary>
            /// Applied to the bullet, not to targets: extra0 is an integer key and extra1 the
            /// delta, scaled by rate.
            /// </summary>
            changeTemp = 0,
            /// <summary>
            /// extra0 holds the AbilityType as a number, extra1 the delta and extra2 the duration,
            /// the layout PrepareChangeAttr writes.
            /// </summary>
            changeAttByFix = 1,
            /// <summary>
            /// extra0 is the spell type, extra1 the level, and extra2 is zero or nonzero, as stored
            /// by PrepareAutoUseSkill.
            /// </summary>
            autoUseSkill = 2,
            addPassiveSkill = 3,
            /// <summary>
            /// extra0 is the spell type removed from each target.
            /// </summary>
            removePassiveSkill = 4,
            damage = 5,
            heal = 6,
            /// <summary>
            /// extra0 and extra1 are extra rates added to the parent spell's, and extra2 is the
            /// effect duration; poison uses the same layout.
            /// </summary>
            autoHp = 7,
            poison = 8,
            removeBad = 9,
            /// <summary>
            /// extra0 chooses whose stat is read (0 for the bullet's source, any other value its
            /// target), extra1 the AbilityType read, and extra2 the multiplier.
            /// </summary>
            changeHP = 10,
            /// <summary>
            /// Also changes the bullet: extra0 is an integer key, extra1 an AbilityType, and extra2
            /// the amount scaled by rate.
            /// </summary>
            changeDamage = 11,
            /// <summary>
            /// An extra0 below 10 is a spell kind, otherwise a spell id; extra1 is seconds, applied
            /// negated.
            /// </summary>
            changeCD = 12,
            dispelBad = 13,
            dispelGood = 14,
            /// <summary>
            /// extra0 is the distance and extra1 the speed, both converted with
            /// BattleManager.RealToPath; a speed below 1 becomes 4.
            /// </summary>
            hitBack = 15,
        }
        /// <summary>
        /// 效果修改器注册时机
        /// </summary>
        public enum RegisterMoment
        {
            /// <summary>
            /// 立即执行
            /// </summary>
            direct = 0,
            /// <summary>
            /// 光环持续
            /// </summary>
            halo = 1,
            /// <summary>
            /// 子弹
            /// </summary>
            startBullet = 2,
            /// <summary>
            /// 子弹打中
            /// </summary>
            hitBullet = 3,
            /// <summary>
            /// 子弹伤害之前
            /// </summary>
            beforeDamage = 4,
            /// <summary>
            /// 杀死
            /// </summary>
            killed = 5,
            /// <summary>
            /// 进入下一个处理时间点
            /// </summary>
            nextState = 6,
            /// <summary>
            /// 每秒
            /// </summary>
            perSecond = 7,
            /// <summary>
            /// 没有打中
            /// </summary>
            missed = 8,
            /// <summary>
            /// 使用技能
            /// </summary>
            useSkill = 9
        }
        /// <summary>
        /// 效果修改器注册目标
        /// </summary>
        public enum RegisterTarget
        {
            /// <summary>
            /// The handler runs for every event this warrior raises while fighting.
            /// </summary>
            self = 0,
            /// <summary>
            /// The handler runs only when the event's bullet has this warrior as its source.
            /// </summary>
            source = 1,
            /// <summary>
            /// The handler runs only when the event's bullet has this warrior as its target.
            /// </summary>
            target = 2
        }

        /// <summary>
        /// 目标选择器
        /// </summary>
        public enum TargetSelector
        {
            /// <summary>
            /// The effect's own warrior, kept only while it is fighting.
            /// </summary>
            self = 0,
            /// <summary>
            /// 技能目标（敌方）
            /// </summary>
            target = 1,
            /// <summary>
            /// 技能所有者
            /// </summary>
            source = 2,
            /// <summary>
            /// 敌方随机英雄
            /// </summary>
            enemyRanHero = 3,
            /// <summary>
            /// 敌方所有英雄
            /// </summary>
            enemyAllHero = 4,
            /// <summary>
            /// 敌方最低血量的英雄
            /// </summary>
            enemyWeakHero = 5,
            /// <summary>
            /// 友方最弱的单位
            /// </summary>
            friendWeakHero = 6,
            /// <summary>
            /// 友方除了自己外的所有英雄
            /// </summary>
            friendAllHeroExcludeMe = 7,
            /// <summary>
            /// 友方除了自己外的随机英雄
            /// </summary>
            friendRanHeroExcludeMe = 8,
            /// <summary>
            /// 友方的所有英雄
            /// </summary>
            friendAllHero = 9,
            /// <summary>
            /// 敌方前线的英雄
            /// </summary>
            enemyNearestFront = 10,
        }

        /// <summary>
        /// 效果类型
        /// </summary>
        /// <value></value>
        public Modifier Type
        {
            get { return type; }
        }
        /// <summary>
        /// Parameter slots read by other classes. Their meaning depends on Type, and Initiate may
        /// already have scaled Extra1.
        /// </summary>
        public double Extra0
        {
            get { return extra0; }
        }
        public double Extra1
        {
            get { return extra1; }
        }
        public double Extra2
        {
            get { return extra2; }
        }

        /// <summary>
        /// Assigned only through Initiate, so the scaling step always runs after it changes.
        /// </summary>
        private Modifier type;
        /// <summary>
        /// 目标选择器
        /// </summary>
        public TargetSelector targetSelector = TargetSelector.target;
        /// <summary>
        /// 条件
        /// </summary>
        public Conditions conditions;

        /// <summary>
        /// Stored as double; each kind casts to float or int as it needs.
        /// </summary>
        private double extra0;
        private double extra1;
        private double extra2;

        /// <summary>
        /// 注册目标
        /// </summary>
        public RegisterTarget registerTarget;
        /// <summary>
        /// 注册时机
        /// </summary>
        public RegisterMoment registerMoment;
        /// <summary>
        /// 标记，用于标记一组技能用到的数值
        /// </summary>
        public int[] flags;

        /// <summary>
        /// Not assigned in this class. Halo creation, bullet setup, ChangeAttr, Poison, AutoHp,
        /// hitBack and Fetch's fallback all read it, so it has to be set before the effect runs.
        /// </summary>
        internal SpellConfig parentSpell;

        #region 构造函数
        /// <summary>
        /// Leaves type at changeTemp, the enum's zero value, with all extras 0 until a Prepare
        /// method fills them in.
        /// </summary>
        public EffectConfig()
        {}

        /// <summary>
        /// Each shorter constructor chains down, padding the missing extras with 0.
        /// </summary>
        public EffectConfig(Modifier type)
            : this(type, 0f)
        {}

        public EffectConfig(Modifier type, double extra0)
            : this(type, extra0, 0f)
        {}

        public EffectConfig(Modifier type, double extra0, double extra1)
            : this(type, extra0, extra1, 0f)
        {}

        /// <summary>
        /// Goes through Initiate, so the changeAttByFix scaling also applies to constructed
        /// effects.
        /// </summary>
        public EffectConfig(Modifier type, double extra0, double extra1, double extra2)
        {
            Initiate(type, extra0, extra1, extra2);
        }
        #endregion

        /// <summary>
        /// Prepare methods reuse the same object. Each overwrites type and all three extras, so
        /// nothing from an earlier setup survives.
        /// </summary>
        public void PrepareChangeTemp(int type, float delta)
        {
            Initiate(Modifier.changeTemp, type, delta, 0d);
        }

        /// <summary>
        /// 已经缩放处理的属性类型
        /// </summary>
        /// <param name="abilityType"></param>
        /// <param name="delta"></param>
        /// <param name="duration"></param>
        public void PrepareChangeAttr(AbilityType abilityType, float delta, float duration)
        {
            // Stores the ability type in extra0, the delta in extra1 and the duration in extra2.
            Initiate(Modifier.changeAttByFix, (int)abilityType, delta, duration);
        }

        public void PrepareDamage(double attackRate, double apRate, double extraAttack)
        {
            // All-zero rates make Fetch fall back to the parent spell's attackRate, apRate and
            // extraDamage.
            Initiate(Modifier.damage, attackRate, apRate, extraAttack);
        }

        public void PrepareHeal(double attackRate, double apRate, double extraAttack)
        {
            Initiate(Modifier.heal, attackRate, apRate, extraAttack);
        }

        public void PrepareAutoUseSkill(int spellType, int level, bool silent)
        {
            // silent is kept as 1 or 0. AutoUseSpell later passes extra2 == 0, so a false silent
            // becomes true in that call.
            Initiate(Modifier.autoUseSkill, spellType, level, silent ? 1 : 0);
        }

        /// <summary>
        /// Stores the parameters, then rescales extra1, but only for changeAttByFix with a scale
        /// ability type: a delta of 5000 becomes 0.5. The check casts extra0 back to AbilityType,
        /// so extra0 must be assigned before the switch.
        /// </summary>
        private void Initiate(Modifier type, double extra0, double extra1, double extra2)
        {
            this.type = type;
            this.extra0 = extra0;
            this.extra1 = extra1;
            this.extra2 = extra2;

            switch (type)
            {
                case Modifier.changeAttByFix:
                    // 缩放属性类型
                    if (Ability.IsScaleAbilityType((AbilityType)this.extra0))
                    {
                        this.extra1 = this.extra1 * 0.0001;
                    }
                    break;
            }
        }

        #region 被动
        /// <summary>
        /// Attaches this effect to one warrior according to registerMoment. direct runs once at
        /// rate 1 through a freshly set up tempBullet, and halo hands a Halo to the army. The other
        /// moments subscribe a handler that fires each time the event is raised. A second call
        /// subscribes again, so calls pair one-to-one with RevertExecutePassive.
        /// </summary>
        internal void ExecutePassive(Warrior self)
        {
            switch (registerMoment)
            {
                case RegisterMoment.direct:
                    // tempBullet is reused, so Initiate overwrites whatever it held from a
                    // previous effect.
                    Bullet bullet = self.tempBullet;
                    bullet.Initiate(self, this.parentSpell);
                    ExecuteDirect(bullet, self, SelectTarget(self, bullet), 1);
                    break;
                case RegisterMoment.halo:
                    // 加入光环列表
                    self.army.AddHalo(new Halo(self, this.parentSpell, this));
                    break;
                case RegisterMoment.startBullet:
                    // Handlers are delegates bound to this instance, so the matching -= in
                    // RevertExecutePassive removes exactly this subscription.
                    self.OnStartBullet += OnPassive;
                    break;
                case RegisterMoment.hitBullet:
                    self.OnHitBullet += OnPassive;
                    break;
                case RegisterMoment.beforeDamage:
                    self.OnBeforeDamage += OnPassive;
                    break;
                case RegisterMoment.killed:
                    self.OnKilled += OnPassive;
                    break;
                case RegisterMoment.missed:
                    self.OnMiss += OnPassive;
                    break;
                case RegisterMoment.nextState:
                    // These events carry no bullet, so OnPassiveFromOwnSpell builds one from this
                    // effect's own spell.
                    self.OnNextState += OnPassiveFromOwnSpell;
                    break;
                case RegisterMoment.perSecond:
                    self.OnPerSecond += OnPassiveFromOwnSpell;
                    break;
                case RegisterMoment.useSkill:
                    // useSkill builds the bullet from the spell the warrior is currently casting,
                    // not from parentSpell.
                    self.OnTriggerSpell += OnPassiveFromCurrentSpell;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Mirror of ExecutePassive: direct has nothing to undo, halo is removed by warrior and
        /// effect, and each handler is unsubscribed from the same event.
        /// </summary>
        internal void RevertExecutePassive(Warrior self)
        {
            switch (registerMoment)
            {
                case RegisterMoment.direct:
                    break;
                case RegisterMoment.halo:
                    // 从光环列表中移除
                    self.army.RemoveHalo(self, this);
                    break;
                case RegisterMoment.startBullet:
                    self.OnStartBullet -= OnPassive;
                    break;
                case RegisterMoment.hitBullet:
                    self.OnHitBullet -= OnPassive;
                    break;
                case RegisterMoment.beforeDamage:
                    self.OnBeforeDamage -= OnPassive;
                    break;
                case RegisterMoment.killed:
                    self.OnKilled -= OnPassive;
                    break;
                case RegisterMoment.missed:
                    self.OnMiss -= OnPassive;
                    break;
                case RegisterMoment.nextState:
                    self.OnNextState -= OnPassiveFromOwnSpell;
                    break;
                case RegisterMoment.perSecond:
                    self.OnPerSecond -= OnPassiveFromOwnSpell;
                    break;
                case RegisterMoment.useSkill:
                    self.OnTriggerSpell -= OnPassiveFromCurrentSpell;
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region 执行效果修改器
        /// <summary>
        /// 执行Bullet类型的效果修改器
        /// </summary>
        /// <param name="bullet"></param>
        /// <param name="rate"></param>
        internal void ExecuteBullet(Warrior self, Bullet bullet, float rate)
        {
            // Checks run in order: no bullet, a wall target for anything but damage, then failed
            // conditions; any of them skips the effect. changeTemp and changeDamage then act on
            // the bullet with their amount scaled by rate, so extra1 0.2 at rate 0.5 gives a delta
            // of 0.1. Every other kind selects targets and goes to ExecuteDirect.
            if (bullet == null)
            {
                return;
            }
            if (bullet.target != null && bullet.target.IsWall && type != Modifier.damage)
            {
                // 属性增益技能不能触发给墙
                return;
            }
            if (this.conditions != null && !this.conditions.Pass(bullet))
            {
                // 不满足条件
                return;
            }
            switch (type)
            {
                case Modifier.changeTemp:
                    bullet.ChangeTemp((int)extra0, (float)extra1 * rate);
                    break;
                case Modifier.changeDamage:
                    bullet.ChangeDamage((int)extra0, (AbilityType)(int)extra1, (float)extra2 * rate);
                    break;
                default:
                    // SelectTarget may return null, which ExecuteDirect treats as no targets.
                    ExecuteDirect(bullet, self, SelectTarget(self, bullet), rate);
                    break;
            }
        }

        internal void ExecuteDirect(Bullet bullet, Warrior source, Warrior target, float rate)
        {
            // ConvertTargets turns a null or non-fighting target into null, which then means no
            // targets.
            ExecuteDirect(bullet, source, ConvertTargets(target), rate);
        }

        /// <summary>
        /// 执行直接效果修改器
        /// </summary>
        /// <param name="bullet"></param>
        /// <param name="targets"></param>
        /// <param name="rate"></param>
        internal void ExecuteDirect(Bullet bullet, Warrior source, Warrior[] targets, float rate)
        {
            // With an empty array every per-target loop does nothing; ChangeHP and AddPassiveSpell
            // also return early on it.
            if (targets == null)
            {
                targets = new Warrior[0];
            }
            switch (type)
            {
                case Modifier.changeAttByFix:
                    foreach (var target in targets)
                    {
                        target.ChangeAttr(source, parentSpell.type, this, rate);
                    }
                    break;
                case Modifier.autoUseSkill:
                    // AutoUseSpell receives the selected targets but discards them for the self
                    // selector.
                    AutoUseSpell(source, targets);
                    break;
                case Modifier.addPassiveSkill:
                    AddPassiveSpell(targets);
                    break;
                case Modifier.removePassiveSkill:
                    RemovePassiveSkill(targets);
                    break;
                case Modifier.dispelBad:
                    foreach (var target in targets)
                    {
                        target.Dispel(true);
                    }
                    break;
                case Modifier.dispelGood:
                    foreach (var target in targets)
                    {
                        target.Dispel(false);
                    }
                    break;
                case Modifier.hitBack:
                    float back = BattleManager.RealToPath((float)this.Extra0);
                    float backSpeed = (float)this.Extra1;
                    // An unset or fractional speed such as 0 or 0.5 is replaced by 4 before
                    // conversion to path units.
                    if (backSpeed < 1)
                    {
                        backSpeed = 4;
                    }
                    float actionSpeed = BattleManager.RealToPath(backSpeed);
                    foreach (var target in targets)
                    {
                        // Only a fighting target that is not already being knocked back, and that
                        // the bullet may interrupt, gets a new action. This kind calls
                        // bullet.CanInterrupt, so it requires a bullet.
                        if (target.IsFighting && !target.IsHitBack && bullet.CanInterrupt(target))
                        {
                            // Taken from the target's action pool. leftDirection is true when the
                            // target's x is less than the source's.
                            var action = target.ActionsPool.Allocate<HitBackAction>();
                            action.leftDirection = target.x < source.x;
                            action.distance = back;
                            action.backSpeed = actionSpeed;
                            action.spellConfig = this.parentSpell;
                            action.Start(target);
                        }
                    }
                    break;
                case Modifier.heal:
                    foreach (var target in targets)
                    {
                        // Heal and damage amounts are worked out by the bullet, which receives
                        // this effect and the rate.
                        bullet.Heal(this, target, rate);
                    }
                    break;
                case Modifier.poison:
                    foreach (var target in targets)
                    {
                        Poison(source, target, rate);
                    }
                    break;
                case Modifier.autoHp:
                    foreach (var target in targets)
                    {
                        AutoHp(source, target, rate);
                    }
                    break;
                case Modifier.damage:
                    foreach (var target in targets)
                    {
                        bullet.Damage(this, target, rate);
                    }
                    break;
                case Modifier.changeHP:
                    // ChangeHP reads the stat once and applies the same amount to every target.
                    ChangeHP(bullet, targets, rate);
                    break;
                case Modifier.changeCD:
                    foreach (var target in targets)
                    {
                        ChangeCD(target, rate);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Rates come from the three extras, but when all three are zero the parent spell's values
        /// are used instead. Any nonzero extra keeps the extras as they are: (0, 0.5, 0) yields
        /// attackRate 0, apRate 0.5 and extraDamage 0.
        /// </summary>
        internal void Fetch(out float attackRate, out float apRate, out float extraDamage)
        {
            attackRate = (float)extra0;
            apRate = (float)extra1;
            extraDamage = (float)extra2;
            if (attackRate == 0 && apRate == 0 && extraDamage == 0)
            {
                attackRate = parentSpell.attackRate;
                apRate = parentSpell.apRate;
                extraDamage = parentSpell.extraDamage;
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Matches the events that carry a bullet; a passive trigger always runs at rate 1.
        /// </summary>
        private void OnPassive(Warrior self, Bullet bullet)
        {
            if (IsValidPassive(self, bullet))
            {
                ExecuteBullet(self, bullet, 1);
            }
        }

        /// <summary>
        /// For bulletless events (nextState, perSecond), the tempBullet is set up for parentSpell
        /// and goes through the same checks.
        /// </summary>
        private void OnPassiveFromOwnSpell(Warrior self)
        {
            var bullet = self.tempBullet;
            bullet.Initiate(self, this.parentSpell);
            OnPassive(self, bullet);
        }

        private void OnPassiveFromCurrentSpell(Warrior self)
        {
            var bullet = self.tempBullet;
            // Reads CurrentSpell.config, so the bullet carries the spell being triggered rather
            // than this effect's own.
            bullet.Initiate(self, self.CurrentSpell.config);
            OnPassive(self, bullet);
        }

        /// <summary>
        /// A passive fires only while the warrior is fighting, and then as registerTarget decides.
        /// Any exception during the check, such as a missing bullet in the source or target case,
        /// counts as not valid.
        /// </summary>
        private bool IsValidPassive(Warrior self, Bullet bullet)
        {
            bool valid = false;
            try
            {
                // 暂时没有下或者还没出现在战场中则不处理状态
                if (self.IsFighting)
                {
                    switch (registerTarget)
                    {
                        case RegisterTarget.self:
                            // 自己触发
                            valid = true;
                            break;
                        case RegisterTarget.source:
                            // 施法者触发
                            valid = bullet.source == self;
                            break;
                        case RegisterTarget.target:
                            // 目标触发
                            valid = bullet.target == self;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Resolves targetSelector to an array. Single-warrior selectors go through ConvertTargets
        /// and so drop null or non-fighting picks, while the all-hero selectors return the army's
        /// arrays as given. Any exception, such as a null bullet for target or source, leaves the
        /// result null.
        /// </summary>
        private Warrior[] SelectTarget(Warrior self, Bullet bullet)
        {
            Warrior[] targets = null;
            try
            {
                switch (targetSelector)
                {
                    case TargetSelector.self:
                        targets = ConvertTargets(self);
                        break;
                    // 技能目标（敌方）
                    case TargetSelector.target:
                        targets = ConvertTargets(bullet.target);
                        break;
                    // 技能所有者
                    case TargetSelector.source:
                        targets = ConvertTargets(bullet.source);
                        break;
                    // 敌方随机英雄
                    case TargetSelector.enemyRanHero:
                        // Enemy selectors go through self.army.enemy and friend selectors through
                        // self.army; the ExcludeMe variants pass self.
                        targets = ConvertTargets(self.army.enemy.GetRandomHero());
                        break;
                    // 敌方所有英雄
                    case TargetSelector.enemyAllHero:
                        targets = self.army.enemy.GetAllHero();
                        break;
                    // 敌方最低血量的英雄
                    case TargetSelector.enemyWeakHero:
                        targets = ConvertTargets(self.army.enemy.GetWeakHero());
                        break;
                    // 友方最弱的单位
                    case TargetSelector.friendWeakHero:
                        targets = ConvertTargets(self.army.GetWeakHero());
                        break;
                    // 友方除了自己外的所有英雄
                    case TargetSelector.friendAllHeroExcludeMe:
                        targets = self.army.GetAllHero(self);
                        break;
                    // 友方除了自己外的随机英雄
                    case TargetSelector.friendRanHeroExcludeMe:
                        targets = ConvertTargets(self.army.GetRandomHero(self));
                        break;
                    case TargetSelector.friendAllHero:
                        targets = self.army.GetAllHero();
                        break;
                    // 敌方前线的英雄
                    case TargetSelector.enemyNearestFront:
                        targets = ConvertTargets(self.army.enemy.GetNearestFrontTarget(self, this.parentSpell));
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                targets = null;
            }
            return targets;
        }

        /// <summary>
        /// Wraps one fighting warrior in a one-element array. Null, or a warrior not fighting,
        /// gives null, which ExecuteDirect reads as no targets.
        /// </summary>
        internal static Warrior[] ConvertTargets(Warrior target)
        {
            if (target != null && target.IsFighting)
            {
                return new Warrior[]{target};
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// extra0 and extra1 are extra rates passed along with the parent spell's own rates, and
        /// extra2 is the duration. The amount from source.GetPoison is scaled by rate and added as
        /// a poison effect keyed by the parent spell type, with this effect's flags. Zero or
        /// negative amounts add nothing.
        /// </summary>
        private void Poison(Warrior source, Warrior target, float rate)
        {
            if (target == null || !target.IsFighting) return;
            float extraAttackRate = (float)extra0;
            float extraApRate = (float)extra1;
            float time = (float)extra2;
            float damage = source.GetPoison(target, parentSpell.attackType, parentSpell.attackRate, parentSpell.apRate, parentSpell.extraDamage, extraAttackRate, extraApRate) * rate;
            if (damage > 0)
            {
                target.AddEffect(this.parentSpell.type, AbilityType.poison, damage, time, flags);
            }
        }

        /// <summary>
        /// Same layout as Poison, but using GetAutoHp and adding an autoHp effect; no attack type
        /// is passed.
        /// </summary>
        private void AutoHp(Warrior source, Warrior target, float rate)
        {
            if (target == null || !target.IsFighting) return;
            float extraAttackRate = (float)extra0;
            float extraApRate = (float)extra1;
            float time = (float)extra2;
            float damage = source.GetAutoHp(target, parentSpell.attackRate, parentSpell.apRate, parentSpell.extraDamage, extraAttackRate, extraApRate) * rate;
            if (damage > 0)
            {
                target.AddEffect(this.parentSpell.type, AbilityType.autoHp, damage, time, flags);
            }
        }

        private void ChangeCD(Warrior target, float rate)
        {
            if (target == null || !target.IsFighting) return;
            // extra1 is negated before scaling, so extra1 2 at rate 0.5 passes -1 second to
            // DeltaCDTime.
            float second = -(float)extra1 * rate;
            int spellType = (int)extra0 ;
            // Values below 10 match every spell whose config kind equals the value. 10 and above
            // name one spell, found with GetSpell and skipped if the target lacks it.
            if (spellType < 10)
            {
                // 具体的技能类型
                foreach (var spell in target.spellBehavior.spells)
                {
                    if (spell.config.kind == spellType)
                    {
                        spell.DeltaCDTime(second);
                    }
                }
            }
            else
            {
                // 技能编号
                var spell = target.spellBehavior.GetSpell(spellType);
                if (spell != null)
                {
                    spell.DeltaCDTime(second);
                }
            }
        }

        /// <summary>
        /// The self selector drops the targets, and the source and target selectors set
        /// useToTarget. extra0 and extra1 give the spell type and level, and extra2 == 0 gives the
        /// final flag.
        /// </summary>
        private void AutoUseSpell(Warrior source, Warrior[] targets)
        {
            if (this.targetSelector == TargetSelector.self)
            {
                targets = null;
            }
            var useToTarget = this.targetSelector == TargetSelector.source || this.targetSelector == TargetSelector.target;
            SpellConfig.AutoUseSpell(source, targets, useToTarget, (int)extra0, (int)extra1, 0, extra2 == 0);
        }

        /// <summary>
        /// 添加被控技能
        /// </summary>
        /// <param name="targets"></param>
        private void AddPassiveSpell(Warrior[] targets)
        {
            if (targets == null || targets.Length == 0)
            {
                return;
            }
            // The spell comes from ConfigsManager by type extra0 and level extra1, so a level past
            // the table is clamped to its top entry. An unknown type gives null and nothing is
            // added. extra2 goes to TriggerPassive as a float.
            var spellConfig = ConfigsManager.Instance.GetSpellConfig((int)extra0, (int)extra1);
            if (spellConfig != null)
            {
                foreach (var target in targets)
                {
                    Spell.TriggerPassive(target, spellConfig, (float)extra2, flags);
                }
            }
        }

        private void RemovePassiveSkill(IEnumerable<Warrior> targets)
        {
            var spellType = (int)extra0;
            // targets is never null here, since ExecuteDirect replaces null with an empty array.
            foreach (var target in targets)
            {
                target.RemovePassiveSpell(spellType);
            }
        }

        private void ChangeHP(Bullet bullet, Warrior[] targets, float rate)
        {
            if (targets == null || targets.Length == 0)
            {
                return;
            }
            float hp = 0;
            // An extra0 of 0 reads the bullet's source; any other value reads its target.
            var statOwner = extra0 == 0 ? bullet.source : bullet.target;
            var abilityType = (AbilityType)(int)extra1;
            switch (abilityType)
            {
                case AbilityType.hp:
                    hp = statOwner.currentHp;
                    break;
                case AbilityType.maxHp:
                    hp = statOwner.maxHp;
                    break;
                default:
                    hp = statOwner.GetShowingAbility(abilityType);
                    break;
            }
            // With extra1 maxHp, extra2 0.1, rate 1 and a stat owner with maxHp 1000, the amount
            // is 100. It is passed as is to each target's DeltaHp, credited to the bullet's source
            // and the parent spell.
            hp = hp * rate * (float)extra2;
            foreach (var target in targets)
            {
                target.DeltaHp(bullet.source, this.parentSpell.type, hp, DamageType.Normal);
            }
        }
        #endregion
    }
}
