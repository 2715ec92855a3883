/*
 * Holds one spell's settings for a type and level and turns them into battle actions. The Find
 * methods pick warriors from the army chosen by targetGroup. The Start methods take pooled actions
 * from the source's ActionsPool, fill them from these fields and start them, spacing repeated
 * weapons by weaponRepeatDelayTime after delayTime. The four extra slots are shared: call spells
 * read them as ghost type, level, life and count, rush spells as duration and distance, and
 * parabola targeting as an x and y offset. Setting Effects links each effect back to this spell
 * and records whether any of them deals damage.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Actions;

namespace VALRORIO.Configs
{
    public class SpellConfig
    {
        /// <summary>
        /// The two-argument constructor sets only doTime and totalTime, leaving id and possibility
        /// at 0.
        /// </summary>
        public class AttackTime
        {
            public int id;
            public float totalTime;
            public float doTime;
            public float possibility;

            public AttackTime()
            {
            }

            public AttackTime(float doTime, float totalTime)
            {
                this.doTime = doTime;
                this.totalTime = totalTime;
            }

            public AttackTime(float doTime, float totalTime, int id, float possibility)
            {
                this.doTime = doTime;
                this.totalTime = totalTime;
                this.id = id;
                this.possibility = possibility;
            }
        }

        public class BranchSpellConfig
        {
            public Conditions conditions;
            public int spellType;
        }

        public enum SpellExecuteType
        {
            trace,
            aoe,
            call,
            rush,
        }

        public enum TriggerType
        {
            tapToLaunch,
            attackToLaunch,
            passive,
            bigSpell,
        }

        public enum WeaponRepeatType
        {
            sameSpot,
            random,
            randomOnce,
        }

        public enum BounceType
        {
            straight,
            random,
        }

        public enum TargetPriority
        {
            random,
            hero,
            heroWeakest,
        }

        public enum TargetPriority2
        {
            random,
            nearest,
            farthest,
        }

        public enum TargetPosition
        {
            front,
            random,
            arround,
            mostFront,
            parabola,
        }

        /// <summary>
        /// Single instances shared by every SpellConfig; targetFilter returns one of them according
        /// to targetPriority2.
        /// </summary>
        internal static SpellTargetsFilter randomFilter = new RandomFilter();
        internal static SpellTargetsFilter farthestFirstFilter = new FarthestFirstFilter();
        internal static SpellTargetsFilter nearestFirstFilter = new NearestFirstFilter();

        public int type;

        public int level;

        public float initialCD;

        public float triggerPossibility = 1;

        public TriggerType triggerType;

        public float coolDownTime;

        public float extraShoot;
        
        public AttackType attackType = AttackType.physical;

        public SpellExecuteType executeType = SpellExecuteType.trace;

        /// <summary>
        /// These int fields and the other internal int sizes below are kept in path units. The
        /// float properties of the same names convert to and from real units through BattleManager.
        /// </summary>
        internal int affectWidth;
        internal int affectHeight;

        public TargetPosition targetPosition = TargetPosition.front;
        public TargetPriority targetPriority = TargetPriority.random;
        public TargetPriority2 targetPriority2 = TargetPriority2.random;

        /// <summary>
        /// Default bounce radius of 8, in path units.
        /// </summary>
        internal int bounceRadius = 8;
        public BounceType bounceType = BounceType.straight;
        public float bouncePower = 1;

        internal int weaponSpeed;

        internal int splashRadius;

        public float hurtDuration;

        public int kind;

        public AttackTime[] attackTimes;

        /// <summary>
        /// Number of weapons per cast. With sameSpot, trace targeting looks up a single target and
        /// fires every weapon at it.
        /// </summary>
        public int weaponsCount = 1;
        public WeaponRepeatType weaponRepeatType = WeaponRepeatType.sameSpot;

        // 分支技能配置
        public BranchSpellConfig[] branchs;

        // 是否限定目标组
        public TargetGroup targetGroup = TargetGroup.enemy;

        // 攻击时延时(秒)
        public float delayTime;

        public bool isBad;

        public bool canBeDispeled;

        public int bounceCount;
        
        public float weaponRepeatDelayTime;

        // 技能命中概率修正
        public float attackRate;
        // 技能AP修正
        public float apRate;

        // 技能额外伤害
        public float extraDamage;

        /// <summary>
        /// Shared slots whose meaning depends on the spell kind; see PrepareCall, PrepareRush and
        /// GetParabolaPosition.
        /// </summary>
        public double extra0;
        public double extra1;
        public double extra2;
        public double extra3;

        /// <summary>
        /// Reads extra0 as seconds as it stands, while rushDistance converts extra1 from real to
        /// path units.
        /// </summary>
        internal float rushDuration
        {
            get { return (float)extra0; }
        }

        internal int rushDistance
        {
            get { return BattleManager.RealToPath((float)extra1); }
        }

        public int[] banFlags;

        public float interruptPower;

        public float steelArmorPower;

        public float energyCost = 1000;

        public bool AttackEnemy
        {
            get { return targetGroup == TargetGroup.enemy; }
        }

        // 该技能是否附带伤害属性
        private bool hasDamage;
        /// <summary>
        /// Only the Effects setter sets this, to true, when any effect is a damage modifier; the
        /// setter never sets it back to false.
        /// </summary>
        public bool HasDamage
        {
            get { return hasDamage; }
        }

        public bool IsPassive
        {
            get { return triggerType == TriggerType.passive; }
        }

        public bool IsTapToLaunch
        {
            get { return triggerType == TriggerType.tapToLaunch; }
        }

        /// <summary>
        /// The getter converts the stored path value to real units, and the setter stores the int
        /// that RealToPath returns.
        /// </summary>
        public float AffectWidth
        {
            get { return BattleManager.PathToReal(affectWidth); }
            set { affectWidth = BattleManager.RealToPath(value); }
        }

        public float AffectHeight
        {
            get { return BattleManager.PathToReal(affectHeight); }
            set { affectHeight = BattleManager.RealToPath(value); }
        }

        public float BounceRadius
        {
            get { return BattleManager.PathToReal(bounceRadius); }
            set { bounceRadius = BattleManager.RealToPath(value); }
        }

        public float WeaponSpeed
        {
            get { return BattleManager.PathToReal(weaponSpeed); }
            set { weaponSpeed = BattleManager.RealToPath(value); }
        }

        public float SplashRadius
        {
            get { return BattleManager.PathToReal(splashRadius); }
            set { splashRadius = BattleManager.RealToPath(value); }
        }

        EffectConfig[] effects;
        /// <summary>
        /// Assigning the array points every effect's parentSpell at this spell. A null array just
        /// clears the effects.
        /// </summary>
        public EffectConfig[] Effects
        {
            get { return effects; }
            set
            {
                effects = value;
                if (effects != null)
                {
                    foreach (EffectConfig config in effects)
                    {
                        config.parentSpell = this;
                        if (config.Type == EffectConfig.Modifier.damage)
                        {
                            hasDamage = true;
                        }
                    }
                }
            }
        }

        // 技能自动触发的队友技能类型
        public int autoSpellType;
        // 技能自动触发的队友技能等级
        public int autoSpellLevel;
        // 触发的技能是否为被动技能,若大于0,表示为被动技能
        public float autoSpellDuration;
        // 自动触发队友技能有一定延迟
        public float autoSpellDelay;

        public SpellConfig() { }

        public SpellConfig(int type, int level)
        {
            this.type = type;
            this.level = level;
        }

        /// <summary>
        /// Copies as many leading values as the array holds, up to four, and ignores any beyond the
        /// fourth. For example, [2.5, 6] sets extra0 and extra1 and leaves extra2 and extra3 as
        /// they were.
        /// </summary>
        public void SetExtra(double[] extraArray)
        {
            switch (extraArray.Length)
            {
                case 0:
                    break;
                case 1:
                    extra0 = extraArray[0];
                    break;
                case 2:
                    extra0 = extraArray[0];
                    extra1 = extraArray[1];
                    break;
                case 3:
                    extra0 = extraArray[0];
                    extra1 = extraArray[1];
                    extra2 = extraArray[2];
                    break;
                default:
                {
                    extra0 = extraArray[0];
                    extra1 = extraArray[1];
                    extra2 = extraArray[2];
                    extra3 = extraArray[3];
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses the shared filter instance for targetPriority2, and returns null for any value
        /// outside the enum's three.
        /// </summary>
        internal SpellTargetsFilter targetFilter
        {
            get
            {
                switch (targetPriority2)
                {
                    case TargetPriority2.random: return randomFilter;
                    case TargetPriority2.nearest: return nearestFirstFilter;
                    case TargetPriority2.farthest: return farthestFirstFilter;
                    default: return null;
                }
            }
        }

        public Army GetTargetArmy(Warrior source)
        {
            return GetTargetArmy(source.army);
        }

        /// <summary>
        /// The cast from double truncates toward zero, so 3.9 gives 3.
        /// </summary>
        public int CallGhostType
        {
            get { return (int) extra0; }
        }

        public int CallGhostLevel
        {
            get { return (int) extra1; }
        }

        public float CallGhostLife
        {
            get { return (float) extra2; }
        }

        public int CallGhostCount
        {
            get { return (int) extra3; }
        }

        /// <summary>
        /// Marks the spell as a call spell and overwrites all four extra slots, replacing any rush
        /// or parabola values held there.
        /// </summary>
        public void PrepareCall(int ghostType, int ghostLevel, float ghostLife, int ghostCount)
        {
            executeType = SpellExecuteType.call;
            extra0 = ghostType;
            extra1 = ghostLevel;
            extra2 = ghostLife;
            extra3 = ghostCount;
        }

        /// <summary>
        /// Stores the distance in real units; the rushDistance property converts it when read.
        /// </summary>
        public void PrepareRush(float rushDuration, float rushDistance)
        {
            executeType = SpellExecuteType.rush;
            extra0 = rushDuration;
            extra1 = rushDistance;
        }

        /// <summary>
        /// Only TargetGroup.self picks the caster's own army; every other group picks the enemy
        /// army.
        /// </summary>
        public Army GetTargetArmy(Army selfArmy)
        {
            return targetGroup == TargetGroup.self ? selfArmy : selfArmy.enemy;
        }

        /// <summary>
        /// Returns null when maxCount is 0 or less or the list is empty. Otherwise it sorts by
        /// targetPriority through the chosen filter.
        /// </summary>
        public Warrior[] Filter(Warrior source, List<Warrior> targets, int maxCount)
        {
            if (maxCount <= 0 || targets.Count == 0)
                return null;
            return targetFilter.Filter(source, targets, targetPriority, maxCount);
        }

        /// <summary>
        /// Works only for trace spells. With sameSpot it asks the army for one target, and
        /// otherwise for weaponsCount targets, using the lookup that matches targetPosition.
        /// </summary>
        public Warrior[] FindTraceTargets(Warrior source)
        {
            if (executeType != SpellExecuteType.trace)
                return null;

            Army targetArmy = GetTargetArmy(source.army);
            Warrior[] targets = null;
            var tempCount = weaponRepeatType == WeaponRepeatType.sameSpot ? 1 : weaponsCount;

            switch (targetPosition)
            {
                case TargetPosition.front:
                    targets = targetArmy.GetFrontTargets(source, this, tempCount);
                    break;
                case TargetPosition.random:
                    targets = targetArmy.GetTraceRandomTargets(source, this, tempCount);
                    break;
                case TargetPosition.arround:
                    targets = targetArmy.GetRoundTargets(source, this, tempCount);
                    break;
                case TargetPosition.mostFront:
                    targets = targetArmy.GetMostFrontTargets(source, this, tempCount);
                    break;
                case TargetPosition.parabola:
                    targets = targetArmy.GetParabolaTargets(source, this, tempCount);
                    break;
            }

            if (targets == null || targets.Length == 0)
            {
                return null;
            }

            // Pads a short list by cycling through it so every weapon has a target. For example,
            // five weapons and targets [A, B] become A, B, A, B, A. randomOnce keeps the shorter
            // list instead.
            if (targets.Length != 0 && targets.Length < weaponsCount &&
                weaponRepeatType != WeaponRepeatType.randomOnce)
            {
                Warrior[] alltargets = new Warrior[weaponsCount];
                for (int i = 0, j = 0; i < weaponsCount; i++)
                {
                    alltargets[i] = targets[j++];
                    if (j == targets.Length)
                    {
                        j = 0;
                    }
                }

                targets = alltargets;
            }

            return targets;
        }

        /// <summary>
        /// Starts one weapon action per target entry, rolling throughThroughAttack separately for
        /// each. Delays grow from delayTime by weaponRepeatDelayTime, so 0.2 and 0.1 give 0.2, 0.3
        /// and 0.4. A total of 0 or less leaves the action's delay unset.
        /// </summary>
        internal void StartTraceAction(Warrior source, Warrior[] targets)
        {
            float delay = delayTime;
            int index = 0;
            foreach (Warrior target in targets)
            {
                var through = source.GetDynamicAbility(AbilityType.throughAttackScale);
                bool bThrough = source.Random.RandomBoolean(through);
                WarAction action = CreateTraceAction(source, bThrough);
                action.Index = index++;
                if (delay > 0)
                {
                    action.SetDelay(delay);
                }

                action.Start(source, target);
                delay += weaponRepeatDelayTime;
            }
        }

        /// <summary>
        /// Copies the ghost values from the extra slots into a pooled CallWarriorAction and always
        /// sets the delay, even when it is 0.
        /// </summary>
        internal void StartCallAction(Warrior source)
        {
            var action = source.ActionsPool.Allocate<CallWarriorAction>();
            action.SetDelay(delayTime);
            action.ghostType = CallGhostType;
            action.ghostLevel = CallGhostLevel;
            action.ghostLife = CallGhostLife;
            action.ghostCount = CallGhostCount;
            action.Start(source);
        }

        /// <summary>
        /// Records the caster's starting position and the target army so the rush action can work
        /// from them once it starts.
        /// </summary>
        internal void StartRushAction(Warrior source)
        {
            var action = source.ActionsPool.Allocate<RushAction>();
            action.SetDelay(delayTime);
            action.sourceX = source.X;
            action.sourceY = source.Y;
            action.spellConfig = this;
            action.rushDuration = rushDuration;
            action.rushDistance = rushDistance;
            action.targetArmy = GetTargetArmy(source.army);
            action.Start(source);
        }

        /// <summary>
        /// The x offset points forward: it is added for left-side warriors and subtracted for
        /// right-side ones. The y offset is always added.
        /// </summary>
        internal void GetParabolaPosition(Warrior source, out int targetX, out int targetY)
        {
            int actx = BattleManager.RealToPath((float)extra0);
            int acty = BattleManager.RealToPath((float)extra1);
            targetX = source.isLeftSide ? source.x + actx : source.x - actx;
            targetY = source.y + acty;
        }

        /// <summary>
        /// Widens the search box by rushDistance. Front centres the box half its width beyond the
        /// caster's leading edge, and arround half its width ahead of the caster's centre. Any
        /// other position keeps the caster's own point. The result is true when the area search
        /// finds targets.
        /// </summary>
        internal bool FindRushTarget(Warrior source)
        {
            int x = source.x;
            int y = source.y;
            int width = affectWidth + rushDistance;
            int height = affectHeight;
            switch (targetPosition)
            {
                case TargetPosition.front:
                    x = source.isLeftSide ? source.right + width / 2 : source.left - width / 2; break;
                case TargetPosition.arround:
                    x = source.isLeftSide ? source.x + width / 2 : source.x - width / 2; break;
            }

            return GetTargetArmy(source.army).GetAOETargets(source, x, y, width, height, this) != null;
        }

        /// <summary>
        /// Fills targetX and targetY with the area's centre in path units. A null return means
        /// there is nothing to hit.
        /// </summary>
        internal Warrior[] FindAOETarget(Warrior source, out int targetX, out int targetY)
        {
            targetX = source.x;
            targetY = source.y;
            switch (targetPosition)
            {
                case TargetPosition.front:
                    targetX = source.isLeftSide ? source.right + affectWidth / 2 : source.left - affectWidth / 2;break;
                case TargetPosition.arround:
                    break;
                case TargetPosition.parabola:
                    GetParabolaPosition(source, out targetX, out targetY);
                    break;
                case TargetPosition.mostFront:
                {
                    Warrior[] mostFrontTargets =
                        GetTargetArmy(source.army).GetMostFrontTargets(source, this, 1);
                    if (mostFrontTargets != null && mostFrontTargets.Length > 0)
                    {
                        targetX = mostFrontTargets[0].x;
                        return mostFrontTargets;
                    }

                    return null;
                }
                case TargetPosition.random:
                    // A random spell needs a free spot from the army; if none is found, the spell
                    // has no target.
                    if (!GetTargetArmy(source.army).GetRandomSpellSpot(out targetX, out targetY, source, this))
                    {
                        return null;
                    }
                    break;
            }


            return GetTargetArmy(source.army).GetAOETargets(source, targetX, targetY, affectWidth, affectHeight, this);
        }

        /// <summary>
        /// Starts weaponsCount untraced area actions. Front ignores attackX and attackY and builds
        /// each weapon from the caster's edge. Random keeps the given spot for the first weapon
        /// and, for random and randomOnce repeats, draws a new spot for each later one. A null
        /// action is skipped without advancing the delay.
        /// </summary>
        internal void StartAOEAction(Warrior source, int attackX, int attackY)
        {
            float delay = delayTime;
            for (int i = 0; i < weaponsCount; ++i)
            {
                UnTraceWeaponAction action = null;
                switch (targetPosition)
                {
                    case TargetPosition.front: action = StartFrontAOEAction(source); break;
                    case TargetPosition.random:
                    {
                        if (i != 0)
                        {
                            switch (weaponRepeatType)
                            {
                                case WeaponRepeatType.random:
                                case WeaponRepeatType.randomOnce:
                                    GetTargetArmy(source.army).GetRandomSpellSpot(out attackX, out attackY, source, this);
                                    break;
                            }
                        }

                        action = CreateUnTrace(source, source.X, source.Y, attackX, attackY, affectWidth, affectHeight);
                    }
                        break;
                    case TargetPosition.arround:
                    case TargetPosition.mostFront:
                    case TargetPosition.parabola:
                        action = CreateUnTrace(source, source.X, source.Y, attackX, attackY, affectWidth, affectHeight);
                        break;
                }

                if (action != null)
                {
                    if (delay > 0)
                    {
                        action.SetDelay(delay);
                    }

                    action.Start(source);
                    delay += weaponRepeatDelayTime;
                }
            }
        }

        /// <summary>
        /// An autoSpellType of 0 means no follow-up spell. A positive autoSpellDelay schedules the
        /// cast through a pooled DelayedAction, whose lambda reads the auto fields only when it
        /// runs.
        /// </summary>
        internal void TryTriggerAutoSpell(Warrior source)
        {
            if (autoSpellType != 0)
            {
                if (autoSpellDelay > 0f)
                {
                    var action = source.ActionsPool.Allocate<DelayedAction>();
                    action.Start(source, autoSpellDelay, () =>
                    {
                        AutoUseSpell(source, null, false, autoSpellType, autoSpellLevel, autoSpellDuration, true);
                    });
                }
                else
                {
                    AutoUseSpell(source, null, false, autoSpellType, autoSpellLevel, autoSpellDuration, true);
                }
            }
        }

        /// <summary>
        /// Does nothing when no config exists for the type and level, or when GetActualSpell
        /// returns null.
        /// </summary>
        internal static void AutoUseSpell(Warrior source, Warrior[] targets, bool aoeFromTargets,
            int spellType, int spellLevel, float passiveDuration, bool silent)
        {
            SpellConfig spellConfig = ConfigsManager.Instance.GetSpellConfig(spellType, spellLevel);

            if (spellConfig != null)
            {
                Spell spell = Spell.Create(spellConfig, source);
                spell = spell.GetActualSpell();
                if (spell == null)
                    return;

                ExecuteAutoUseSpell(spell, targets, aoeFromTargets, passiveDuration, silent);
            }
        }

        /// <summary>
        /// Trace spells take the given targets, which may be null. In silent mode an AOE spell
        /// first needs an area, found around the first target when aoeFromTargets is set and around
        /// the caster otherwise, and then attacks directly. Non-silent mode goes through Trigger.
        /// </summary>
        private static void ExecuteAutoUseSpell(Spell spell, Warrior[] targets, bool aoeFromTargets, float passiveDuration, bool silent)
        {
            bool isAOE = spell.config.executeType == SpellExecuteType.aoe;
            bool isTrace = spell.config.executeType == SpellExecuteType.trace;
            if (isTrace)
                spell.SetTraceTargets(targets);
            spell.passiveDuration = passiveDuration;
            spell.SetReady();
            if (silent)
            {
                if (isAOE)
                {
                    Warrior aoeSource = aoeFromTargets && targets.Length > 0 ? targets[0] : spell.source;
                    if (!spell.FindAOETarget(aoeSource))
                        return;
                }
                spell.ExecuteAttack();
            }
            else
            {
                spell.Trigger();
            }
        }

        /// <summary>
        /// A moving weapon is one unit wide and flies affectWidth from the caster's leading edge,
        /// acting all along the way. A still weapon first raises the stored affectWidth to at least
        /// 2, then is centred half that width ahead and acts when finished. For example, right edge
        /// 100 and width 10 give 105 on the left side.
        /// </summary>
        private UnTraceWeaponAction StartFrontAOEAction(Warrior source)
        {
            int targetX, width;
            ExecuteType executeType;
            int sourceX = source.isLeftSide ? source.right : source.left;
            if (weaponSpeed > 0)
            {
                width = 1;
                targetX = sourceX + (source.isLeftSide ? affectWidth : -affectWidth);
                executeType = ExecuteType.Always;
            }
            else
            {
                if (affectWidth < 2)
                    affectWidth = 2;
                width = affectWidth;
                targetX = sourceX = sourceX + (width / 2) * (source.isLeftSide ? 1 : -1);// half left circle
                executeType = ExecuteType.OnFinished;
            }

            UnTraceWeaponAction action = CreateUnTrace(source, sourceX, source.Y, targetX, source.Y, width, affectHeight);
            action.executeType = executeType;
            return action;
        }

        /// <summary>
        /// The affectWidth and affectHeight parameters hide the fields of the same names, so
        /// callers choose the size. Speed always comes from the config.
        /// </summary>
        private UnTraceWeaponAction CreateUnTrace(Warrior source, int sourceX, int sourceY, int targetX, int targetY, int affectWidth, int affectHeight)
        {
            UnTraceWeaponAction action = source.ActionsPool.Allocate<UnTraceWeaponAction>();
            action.sourceX = sourceX;
            action.sourceY = sourceY;
            action.targetX = targetX;
            action.targetY = targetY;
            action.affectWidth = affectWidth;
            action.affectHeight = affectHeight;
            action.speed = weaponSpeed;
            action.targetArmy = GetTargetArmy(source.army);
            action.spellConfig = this;
            return action;
        }

        /// <summary>
        /// A moving weapon with a through roll becomes a TraceThroughWeaponAction, any zero-speed
        /// weapon a plain WeaponAction, and otherwise a TraceWeaponAction. Each starts from the
        /// caster's current position.
        /// </summary>
        private WeaponAction CreateTraceAction(Warrior source, bool through)
        {
            WeaponAction action = null;
            // A weapon without speed hits at once, so it cannot fly through.
            if (through && weaponSpeed != 0)
            {
                var tra = source.ActionsPool.Allocate<TraceThroughWeaponAction>();
                tra.speed = weaponSpeed;
                action = tra;
            }
            else if (weaponSpeed == 0)
            {
                action = source.ActionsPool.Allocate<WeaponAction>();
            }
            else
            {
                var tra = source.ActionsPool.Allocate<TraceWeaponAction>();
                tra.speed = weaponSpeed;
                action = tra;
            }

            action.sourceX = source.X;
            action.sourceY = source.Y;
            action.spellConfig = this;
            return action;
        }
    }
}
