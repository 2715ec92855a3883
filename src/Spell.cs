/*
 * Runs one spell of a warrior: a cooldown cycle from idle to coolDown to ready, and a cast in two
 * steps. Trigger resolves the spell that should actually fire through the branch conditions; that
 * spell's TriggerInternal picks an attack timing and starts the attack on the source, and the
 * outer spell then restarts its cooldown and raises Trigged. ExecuteAttack later applies the
 * effect by execute type, using the trace targets and the attackX and attackY values stored during
 * the trigger step.
 */
using VALRORIO.Utils;
using VALRORIO.Configs;
using VALRORIO.Actions;

namespace VALRORIO
{
    public class Spell
    {
        /// <summary>
        /// Negative results mark a failed trigger; a successful trigger returns 1, so callers test
        /// for a result above 0.
        /// </summary>
        public const int FailUnknown = -1;
        public const int FailNoTarget = -2;
        public const int FailSilent = -3;
        public const int FailFaint = -4;
        public const int FailStone = -5;

        protected enum State
        {
            idle,
            coolDown,
            ready,
        }

        public event Warrior.RunHandler Trigged
        {
            add
            {
                trigged += value;
            }
            remove
            {
                trigged -= value;
            }
        }
        /// <summary>
        /// Invoked only from Trigger, after a successful cast and the cooldown restart.
        /// </summary>
        private Warrior.RunHandler trigged;

        /// <summary>
        /// Seconds left before SpellBehavior casts the big spell automatically; it is counted down
        /// there only while the spell is ready and the warrior can spell.
        /// </summary>
        internal float autoDelay;
        public Warrior source;
        public SpellConfig config;
        /// <summary>
        /// Passed to TriggerPassive; a value above 0 schedules a revert action for that duration,
        /// while 0 schedules no revert.
        /// </summary>
        internal float passiveDuration;
        internal SpellBehavior spellBehavior;
        protected State state = State.idle;
        /// <summary>
        /// Counts up from initialCD toward config.coolDownTime; the spell becomes ready once it
        /// reaches that time.
        /// </summary>
        private float currentCDTime;
        private BranchSpell[] branchSpells;

        public bool IsIdle
        {
            get { return state == State.idle; }
        }
        public bool IsCoolDown
        {
            get { return state == State.coolDown; }
        }
        internal bool IsPossible
        {
            // Each read makes a new RandomBoolean call on the source's random, so two reads can
            // disagree.
            get { return source.Random.RandomBoolean(config.triggerPossibility); }
        }
        internal bool IsReady
        {
            get { return state == State.ready; }
        }
        public virtual float CDRate
        {
            get
            {
                // Fraction of the cooldown that has passed, clamped to 0..1; e.g. 4 of 10 seconds
                // gives 0.4, and 12 of 10 gives 1.
                float value = this.currentCDTime / config.coolDownTime;
                if (value < 0)
                {
                    return 0;
                }
                else if (value > 1)
                {
                    return 1;
                }
                return value;
            }
        }
        public float CoolDownTimeLeft
        {
            get
            {
                // Remaining seconds, floored at 0; e.g. a cooldown of 10 with 12 elapsed gives 0
                // rather than -2.
                float value = config.coolDownTime - this.currentCDTime;
                if (value < 0)
                {
                    value = 0;
                }
                return value;
            }
        }
        public virtual float EstimateReadyWaitTime
        {
            get
            {
                return CoolDownTimeLeft;
            }
        }
        public int Type
        {
            get
            {
                return config.type;
            }
        }
        public int Level
        {
            get
            {
                return config.level;
            }
        }

        public bool IsAttackToLaunch
        {
            get
            {
                return config.triggerType == SpellConfig.TriggerType.attackToLaunch;
            }
        }
        public bool IsTapToLaunch
        {
            get
            {
                return config.triggerType == SpellConfig.TriggerType.tapToLaunch;
            }
        }
        public bool IsPassive
        {
            get
            {
                return config.triggerType == SpellConfig.TriggerType.passive;
            }
        }
        public SpellConfig.TriggerType TriggerType
        {
            get { return config.triggerType; }
        }

        /// <summary>
        /// Grid position the attack aims at; set by SetTraceTargets, by the trace search in
        /// InitiativeTrigger and by FindAOETarget, then read by StartAttack and the AOE action.
        /// </summary>
        private int attackX;
        private int attackY;

        /// <summary>
        /// Reset in every TriggerInternal call, which decides what AttackId, AttackTotalTime and
        /// AttackDoTime report for that cast.
        /// </summary>
        private AttackTimeControll attackTimeControll;
        public int AttackId
        {
            get { return attackTimeControll.Id; }
        }
        public float AttackTotalTime
        {
            get { return attackTimeControll.TotalTime; }
        }
        public float AttackDoTime
        {
            get
            {
                return attackTimeControll.DoTime;
            }
        }

        private Warrior[] traceTargets;
        public Warrior[] TraceTargets
        {
            get
            {
                return traceTargets;
            }
        }

        public Army TargetArmy
        {
            get { return config.GetTargetArmy(source); }
        }

        public void SetTraceTargets(Warrior[] targets)
        {
            // Given targets take precedence; a null or empty list falls back to the config's own
            // trace search, and the position of the first target becomes the aim point.
            traceTargets = targets;
            if(traceTargets == null || traceTargets.Length == 0)
            {
                traceTargets = config.FindTraceTargets(source);
            }
            if(traceTargets != null)
            {
                attackX = traceTargets[0].x;
                attackY = traceTargets[0].y;
            }
        }

        public bool HasTraceTargets
        {
            get
            {
                // Trace branches are tried first and count only when their conditions pass and
                // their own search finds targets; otherwise the answer depends on this spell being
                // a trace spell with targets.
                if(branchSpells != null)
                {
                    foreach(BranchSpell branchSpell in branchSpells)
                    {
                        if(branchSpell.spell.config.executeType == SpellConfig.SpellExecuteType.trace)
                        {
                            if(branchSpell.Pass && branchSpell.spell.config.FindTraceTargets(source) != null)
                            {
                                return true;
                            }
                        }
                    }
                }
                if (config.executeType == SpellConfig.SpellExecuteType.trace)
                {
                    return config.FindTraceTargets(source) != null;
                }
                return false;
            }
        }

        public bool ValidState
        {
            get
            {
                // The source must be able to spell with none of the ban flags on, but a source
                // that is already spelling counts as valid whatever its flags.
                if (source.SpellableStatus > 0 &&
                    !source.IsAnyFlagOn(config.banFlags))
                {
                    return true;
                }
                else if (source.IsSpelling)
                {
                    return true;
                }
                return false;
            }
        }

        internal static Spell Create(SpellConfig config, Warrior source)
        {
            // Configs with the big-spell trigger type get the BigSpell subclass, and every spell
            // uses the spell behavior of its source.
            Spell spell = config.triggerType == SpellConfig.TriggerType.bigSpell ? new BigSpell(config, source) : new Spell(config, source);
            spell.spellBehavior = source.spellBehavior;
            return spell;
        }

        internal Spell(SpellConfig config, Warrior source)
        {
            this.config = config;
            this.source = source;
            // Starting at initialCD lets PrepareStart put the spell straight into ready when
            // initialCD is at least the cooldown time.
            this.currentCDTime = config.initialCD;

            this.attackTimeControll = new AttackTimeControll(config.attackTimes);

            // Each branch spell is built at this spell's level for the same source, and it is not
            // part of the behavior's spell list.
            if (config.branchs != null && config.branchs.Length > 0)
            {
                branchSpells = new BranchSpell[config.branchs.Length];
                for (int i = 0; i < branchSpells.Length; i++)
                {
                    branchSpells[i] = new BranchSpell(config.branchs[i], config.level,source);
                }
            }
        }

        public virtual void PrepareStart()
        {
            // A full cooldown at start makes the spell ready; anything less keeps counting from
            // the current value.
            if (this.CDRate >= 1)
            {
                SetReady();
            }
            else
            {
                this.state = State.coolDown;
            }
        }

        public virtual void StartCoolDown()
        {
            // The cooldown counts again from 0, and the source is told that a spell was cast.
            this.currentCDTime = 0;
            this.state = State.coolDown;
            source.FireOnTriggerSpell();
        }

        public void SetIdle()
        {
            this.state = State.idle;
        }

        public void SetReady()
        {
            // Pinning the timer to the full cooldown keeps CDRate at 1 and CoolDownTimeLeft at 0.
            this.currentCDTime = config.coolDownTime;
            this.state = State.ready;
        }

        public void DeltaCDTime(float delta)
        {
            // Time can be added in any state; e.g. a cooldown of 5 at 4.9 plus 0.2 gives 5.1,
            // CDRate reaches 1, and SetReady pins the timer to 5. A large delta can also make an
            // idle spell ready.
            this.currentCDTime += delta;
            if (this.CDRate >= 1)
            {
                SetReady();
            }
        }

        // 大招自动释放用
        internal void ResetAutoDelay()
        {
            // Draws a fresh delay between 0.4 and 0.8 from the source's battle random.
            this.autoDelay = source.Random.Random(0.4f, 0.8f);
        }

        public virtual void Update(float elapsedTime)
        {
            // Only a spell that is cooling down advances; idle and ready spells ignore elapsed
            // time.
            switch (state)
            {
                case State.coolDown:
                    DeltaCDTime(elapsedTime);
                    break;
            }
        }

        // 执行附身的平砍，执行设计来说可以带来更多可能。需要配置执行方式
        internal bool ExecuteAttack()
        {
            // A banned spell returns false before anything runs and keeps its trace targets.
            // Passive configs apply their passive effects, and others dispatch on the execute
            // type; a trace spell without targets does nothing yet still counts as cast. Any auto
            // spell of the config is tried afterwards.
            if (!source.IsAnyFlagOn(config.banFlags))
            {
                if (config.IsPassive)
                {
                    TriggerPassive(source, config, passiveDuration);
                }
                else
                {
                    switch (config.executeType)
                    {
                        case SpellConfig.SpellExecuteType.trace:
                            if (traceTargets != null && traceTargets.Length > 0)
                            {
                                config.StartTraceAction(source, traceTargets);
                            }
                            break;
                        case SpellConfig.SpellExecuteType.call:
                            config.StartCallAction(source);
                            break;
                        case SpellConfig.SpellExecuteType.rush:
                            config.StartRushAction(source);
                            break;
                        case SpellConfig.SpellExecuteType.aoe:
                            // Uses the aim point left by the last FindAOETarget call or trace
                            // search.
                            config.StartAOEAction(source, attackX, attackY);
                            break;
                    }
                }
                config.TryTriggerAutoSpell(source);
            }
            else
            {
                return false;
            }

            // Clearing the targets makes the next trace trigger search again, unless
            // SetTraceTargets supplies new ones first.
            traceTargets = null;
            // 实际触发了一个技能
            return true;
        }

        internal bool FindAOETarget(Warrior source)
        {
            // The out arguments overwrite attackX and attackY on every call, also when no target
            // is found.
            return config.FindAOETarget(source, out  attackX, out attackY) != null;
        }

        internal Spell GetActualSpell()
        {
            // Resolution is recursive: the first branch whose conditions pass and whose own spell
            // resolves wins. A banned branch resolves to null and the next branch is tried, and if
            // no branch wins this spell fires itself. Null means this spell is banned.
            if (!source.IsAnyFlagOn(config.banFlags))
            {
                if (branchSpells != null)
                {
                    foreach (BranchSpell branchSpell in branchSpells)
                    {
                        if(branchSpell.Pass)
                        {
                            Spell actualSpell = branchSpell.spell.GetActualSpell();
                            if (actualSpell != null)
                            {
                                return actualSpell;
                            }
                        }
                    }
                }
                return this;
            }
            return null;
        }

        private int TriggerInternal()
        {
            // The timing entry is chosen before StartAttack, so the attack reads the timing of
            // this cast.
            attackTimeControll.Reset(source.Random);
            switch (config.triggerType)
            {
                // Big and tap spells start the attack as a spell, attack-launched spells as a
                // plain attack, and passives apply at once; a trigger type not listed here also
                // returns 1.
                case SpellConfig.TriggerType.bigSpell:
                case SpellConfig.TriggerType.tapToLaunch:
                    if (!InitiativeTrigger(true))
                    {
                        return FailNoTarget;
                    }
                    break;
                case SpellConfig.TriggerType.attackToLaunch:
                    if (!InitiativeTrigger(false))
                    {
                        return FailNoTarget;
                    }
                    break;
                case SpellConfig.TriggerType.passive:
                    TriggerPassive(source, config, passiveDuration);
                    break;
            }
            return 1;
        }

        internal int Trigger()
        {
            int result;
            Spell actual = GetActualSpell();
            if(actual == null)
            {
                result = FailSilent;
            }
            else
            {
                // The actual spell does the work, but the cooldown and the Trigged event belong to
                // this spell, so the cooldown of a chosen branch spell is untouched.
                result = actual.TriggerInternal();
                if(result > 0)
                {
                    StartCoolDown();
                    if (trigged != null)
                    {
                        trigged();
                    }
                }
            }
            return result;
        }

        internal static void TriggerPassive(Warrior target, SpellConfig config, float duration, int[] flags = null)
        {
            // The revert is scheduled before the effects run, and a duration of 0 schedules none.
            // The passive part of every effect is then applied to the target.
            if (duration > 0)
            {
                var revertAction = target.ActionsPool.Allocate<PassiveRevertAction>();
                revertAction.Start(target, duration, flags, config);
            }
            foreach (var effect in config.Effects)
            {
                effect.ExecutePassive(target);
            }
        }

        // 是否有攻击目标
        protected bool HasTarget
        {
            get
            {
                // Branches are checked first, as in HasTraceTargets. The aoe case overwrites
                // attackX and attackY as a side effect, and any other execute type always counts
                // as having a target.
                if (branchSpells != null)
                {
                    foreach (BranchSpell branchSpell in branchSpells)
                    {
                        if(branchSpell.Pass && branchSpell.spell.HasTarget)
                        {
                            return true;
                        }
                    }
                }
                switch (config.executeType)
                {
                    case SpellConfig.SpellExecuteType.trace:
                        return config.FindTraceTargets(source) != null;
                    case SpellConfig.SpellExecuteType.aoe:
                        return FindAOETarget(source);
                    case SpellConfig.SpellExecuteType.rush:
                        return config.FindRushTarget(source);
                    default:
                        return true;
                }
            }
        }

        // 主动触发
        private bool InitiativeTrigger(bool isSpell)
        {
            switch (config.executeType)
            {
                case SpellConfig.SpellExecuteType.trace:
                    // 先判断上次目标是否还是攻击对象，主要是索敌的自动攻击
                    Warrior target = null;
                    // Previous targets that are null or no longer fighting are dropped, and the
                    // first one still fighting becomes the main target; e.g. [A out, B, C] gives
                    // invalidCount 1, target B and the new list [B, C]. If none remain, a fresh
                    // search runs.
                    if (traceTargets != null)
                    {
                        int invalidCount = 0;
                        for (int i = 0; i < traceTargets.Length; i++)
                        {
                            Warrior w = traceTargets[i];
                            if(w != null && w.IsFighting)
                            {
                                if (target == null)
                                {
                                    target = w;
                                }
                            }
                            else
                            {
                                traceTargets[i] = null;
                                invalidCount++;
                            }
                        }
                        if(target == null)
                        {
                            traceTargets = null;
                        }
                        else if(invalidCount > 0)
                        {
                            int index = 0;
                            // The size matches because each invalid slot was nulled above, and
                            // every remaining non-null entry is copied in order.
                            Warrior[] newTargets = new Warrior[traceTargets.Length - invalidCount];
                            foreach(var w in traceTargets)
                            {
                                if(w != null)
                                {
                                    newTargets[index++] = w;
                                }
                            }
                            traceTargets = newTargets;
                        }
                    }
                    // Only a fresh search updates attackX and attackY; reused targets keep the aim
                    // point stored earlier.
                    if (traceTargets == null)
                    {
                        traceTargets = config.FindTraceTargets(source);
                        if (traceTargets != null)
                        {
                            attackX = traceTargets[0].x;
                            attackY = traceTargets[0].y;
                        }
                    }
                    if (traceTargets != null)
                    {
                        if (target == null)
                        {
                            target = traceTargets[0];
                        }
                        source.StartAttack(this, isSpell, attackX, attackY, target);
                        return true;
                    }
                    return false;
                case SpellConfig.SpellExecuteType.aoe:
                    if (FindAOETarget(source))
                    {
                        source.StartAttack(this, isSpell, attackX, attackY);
                        return true;
                    }
                    return false;
                case SpellConfig.SpellExecuteType.rush:
                    // A rush search does not move the aim point, so StartAttack gets whatever
                    // attackX and attackY already hold.
                    if (config.FindRushTarget(source))
                    {
                        source.StartAttack(this, isSpell, attackX, attackY);
                        return true;
                    }
                    return false;
                default:
                    // Execute types without a search, such as call, always start the attack.
                    source.StartAttack(this, isSpell, attackX, attackY);
                    return true;
            }
        }
    }
}
