using System;
using System.Collections.Generic;
using VALRORIO.Actions;
using VALRORIO.Configs;
using VALRORIO.Data;
using VALRORIO.Path;
using VALRORIO.Utils;

namespace VALRORIO
{
    /// <summary>
    /// One unit on the field. Places are in path units (four to a grid unit); time runs in frames of
    /// 1/50 s. It is placed idle, fights from StartFight on, and ends dead, won or lost.
    /// </summary>
    public class Warrior
    {
        public enum State
        {
            idle,
            fight,
            move,
            attack,
            wait,
            hitback,
            rushing,
            win,
            lose,
            dead,
        }

        public delegate void RunHandler();
        public delegate void WarriorHandler(Warrior self);
        public delegate void BulletHandler(Warrior self, Bullet bullet);
        public delegate void ActionHandler(Warrior self, WarAction action);
        public delegate void DeltaHpHandler(Warrior self, Warrior source, int spellType, float delta, DamageType damageType);

        internal event BulletHandler OnStartBullet;
        internal event BulletHandler OnHitBullet;
        internal event BulletHandler OnBeforeDamage;
        internal event BulletHandler OnKilled;
        internal event BulletHandler OnMiss;
        internal event WarriorHandler OnNextState;
        internal event WarriorHandler OnPerSecond;
        internal event WarriorHandler OnTriggerSpell;

        /// <summary>
        /// For the view: an action of this warrior (a shot, a rush) leaves its delay and starts.
        /// </summary>
        public event ActionHandler OnStartAction;

        /// <summary>
        /// For the view: the damage a hit would do before armour, criticals and shields.
        /// </summary>
        public event DeltaHpHandler OnTheoryDamage;

        /// <summary>
        /// Armour lowers damage by armour / (armour + ArmorBase): 100 armour halves it.
        /// </summary>
        const float ArmorBase = 100;

        public readonly WarriorConfig config;
        public readonly WarriorInfo warriorInfo;
        internal Army army;
        internal bool isLeftSide;
        internal BattleManager battleManager;
        internal SpellBehavior spellBehavior;
        internal Bullet tempBullet = new Bullet();
        internal float sortWeight;
        /// <summary>
        /// HP gained (positive) or lost (negative) since FinishVerifier last set it to zero.
        /// </summary>
        internal float deltaHpVerifier;
        public float currentHp;
        public float maxHp;

        private readonly int id;
        private readonly int width;
        private readonly int height;
        private int positionLeft;
        private int positionTop;
        private Agent agent;
        private State state = State.idle;
        private GhostBehaviour ghostBehaviour;
        private float[] abilities = new float[(int)AbilityType.v19 + 1];
        private Effect[] effects = new Effect[(int)AbilityType.v19 + 1];
        private Dictionary<int, int> flags = new Dictionary<int, int>();
        private CompactArray<WarAction> actions = new CompactArray<WarAction>();
        /// <summary>
        /// HP queued through the DeltaHpManager this frame and not yet applied by its Flush.
        /// </summary>
        private float pendingDeltaHp;
        private int perSecondFrame;
        private bool attackIsSpell;
        private bool attackExecuted;
        private int attackFrame;
        private int attackDoFrame;
        private int attackTotalFrame;
        private bool freezeRequested;
        private int waitCount;

        internal Warrior(int id, WarriorInfo warriorInfo)
        {
            this.id = id;
            this.warriorInfo = warriorInfo;
            this.config = warriorInfo.config;
            width = BattleManager.RealToPath(config.gridWidth);
            height = BattleManager.RealToPath(config.gridHeight);
            // Spells reach the behaviour through their source while they are built.
            spellBehavior = new SpellBehavior(this);
            spellBehavior.SetConfigs(config.GetSpellsConfig());
        }

        #region identity

        public int Id { get { return id; } }

        public int Type { get { return config.type; } }

        public WarriorCategory Category { get { return config.category; } }

        public bool IsHero { get { return config.IsHero; } }

        public bool IsSoldier { get { return config.IsSoldier; } }

        public bool IsSoldierOrHero { get { return config.IsSoldierOrHero; } }

        public bool IsWall { get { return config.IsWall; } }

        public bool IsGhost { get { return ghostBehaviour != null; } }

        public Warrior GhostOwner { get { return ghostBehaviour != null ? ghostBehaviour.owner : null; } }

        /// <summary>
        /// Ghosts are summoned for a while and never count to the result.
        /// </summary>
        public bool CountedToResult { get { return !IsGhost; } }

        public Army Army
        {
            get { return army; }
            set
            {
                army = value;
                isLeftSide = value.isLeftSide;
                battleManager = value.battleManager;
            }
        }

        internal BattleRandom Random { get { return battleManager.random; } }

        internal ActionsPool ActionsPool { get { return battleManager.actionsPool; } }

        public Spell CurrentSpell { get; private set; }

        /// <summary>
        /// The ghost dies when its life runs out; its owner's death kills it too (Army.LateUpdate).
        /// </summary>
        internal void SetGhost(Warrior owner, float life)
        {
            ghostBehaviour = new GhostBehaviour(owner, this, life);
        }

        #endregion

        #region place

        // The place follows the agent once there is one; its slot is the warrior's whole rectangle.
        public int left { get { return agent != null ? agent.SlotLeft : positionLeft; } }
        public int top { get { return agent != null ? agent.SlotTop : positionTop; } }
        public int right { get { return left + width; } }
        public int bottom { get { return top + height; } }
        public int x { get { return left + width / 2; } }
        public int y { get { return top + height / 2; } }
        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int halfHeight { get { return height / 2; } }

        public float InterpolateX { get { return agent != null ? agent.interpolateX : x; } }
        public float InterpolateY { get { return agent != null ? agent.interpolateY : y; } }
        public float ScreenX { get { return battleManager.PathToScreenX(InterpolateX); } }
        public float ScreenY { get { return battleManager.PathToScreenY(InterpolateY); } }
        public float WorldX { get { return battleManager.PathToWorldX(InterpolateX); } }
        public float WorldZ { get { return battleManager.PathToWorldZ(InterpolateY); } }

        public void SetLeft(int left)
        {
            positionLeft = left;
        }

        public void SetRight(int right)
        {
            positionLeft = right - width;
        }

        public void SetTop(int top)
        {
            positionTop = top;
        }

        /// <summary>
        /// Moves the centre to (x, y) at once, off the grid's cells; MoveToNormalPosition settles it.
        /// </summary>
        internal void TransferTo(float x, float y)
        {
            agent.TranslateTo(x, y);
        }

        internal bool InBattleArea(float deltaX)
        {
            return left + deltaX >= battleManager.MinPathX && right + deltaX <= battleManager.MaxPathX;
        }

        /// <summary>
        /// Settles the agent onto the nearest free cell, first toward its own side.
        /// </summary>
        internal void MoveToNormalPosition()
        {
            agent.MoveToNormalPosition(isLeftSide);
        }

        /// <summary>
        /// The gap between the two rectangles on X; 0 when they overlap there.
        /// </summary>
        public int GetDistanceX(Warrior target)
        {
            return Gap(left, right, target.left, target.right);
        }

        public int GetDistanceX(int pointX)
        {
            return Gap(left, right, pointX, pointX);
        }

        public int GetDistanceY(Warrior target)
        {
            return Gap(top, bottom, target.top, target.bottom);
        }

        public int GetDistanceY(int pointY)
        {
            return Gap(top, bottom, pointY, pointY);
        }

        static int Gap(int from, int to, int otherFrom, int otherTo)
        {
            if (otherFrom > to) return otherFrom - to;
            if (otherTo < from) return from - otherTo;
            return 0;
        }

        /// <summary>
        /// How far the agent still has to walk on both axes before the target is in the reach of
        /// its default spell; 0 when it is.
        /// </summary>
        public int GetPathDistance(Warrior target)
        {
            var gap = agent.GetPathDistance(target.agent);
            return Math.Abs(gap.x) + Math.Abs(gap.y);
        }

        public float GetAbsoluteDistance(Warrior target)
        {
            float dx = target.x - x;
            float dy = target.y - y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public bool IsYIntersect(Warrior target)
        {
            return top < target.bottom && bottom > target.top;
        }

        public bool IsYIntersect(int centerY, int halfHeight)
        {
            return top < centerY + halfHeight && bottom > centerY - halfHeight;
        }

        /// <summary>
        /// The target stands right against this warrior on the side that leftDirection names.
        /// </summary>
        internal bool IsTouchedBack(Warrior target, bool leftDirection)
        {
            return IsYIntersect(target) && GetDistanceX(target) == 0 && (leftDirection ? target.x < x : target.x > x);
        }

        /// <summary>
        /// A friend in the same rows ahead, toward the enemy.
        /// </summary>
        internal bool IsFriendStraightfront(Warrior target)
        {
            return IsYIntersect(target) && (isLeftSide ? target.x > x : target.x < x);
        }

        internal bool IsFriendStraightBack(Warrior target)
        {
            return IsYIntersect(target) && (isLeftSide ? target.x < x : target.x > x);
        }

        internal bool IsTargetValid(Warrior target)
        {
            return target != this && target.IsFighting;
        }

        internal bool IsTargetInRoundRange(Warrior target, int radius)
        {
            int dx = GetDistanceX(target);
            int dy = GetDistanceY(target);
            return dx * dx + dy * dy <= radius * radius;
        }

        /// <summary>
        /// Whether the engine point (x, y) lies on this warrior.
        /// </summary>
        public bool HitTest(float x, float y)
        {
            return x >= BattleManager.PathToRealX(left) && x <= BattleManager.PathToRealX(right) &&
                y >= BattleManager.PathToRealY(top) && y <= BattleManager.PathToRealY(bottom);
        }

        internal List<Warrior> GetRoundFriends(int radius)
        {
            return army.GetRoundWarriors(this, radius);
        }

        /// <summary>
        /// The next unit a bouncing shot goes on to from this one: for a straight bounce the nearest
        /// friend behind it, otherwise any unit around it, walls last.
        /// </summary>
        internal Warrior GetBouncyTarget(Warrior source, SpellConfig spellConfig)
        {
            if (spellConfig.bounceType == SpellConfig.BounceType.straight)
            {
                Warrior nearest = null;
                foreach (var friend in army.GetBackwardFriends(this, spellConfig.bounceRadius))
                {
                    if (nearest == null || GetDistanceX(friend) < GetDistanceX(nearest))
                    {
                        nearest = friend;
                    }
                }
                return nearest;
            }
            return army.GetRandomRoundWarrior(this, spellConfig.bounceRadius, true);
        }

        #endregion

        #region states

        public State WarriorState { get { return state; } }

        /// <summary>
        /// On the field of a battle that is fighting, and alive. A warrior that joins the fight
        /// late fights from the moment its army adds it, so it receives the army's halos.
        /// </summary>
        public bool IsFighting { get { return battleManager.IsFighting && !IsDead; } }

        public bool IsDead { get { return state == State.dead; } }

        public bool IsMoving { get { return agent != null && agent.IsRunning; } }

        public bool IsHitBack { get { return state == State.hitback; } }

        public bool IsRushing { get { return state == State.rushing; } }

        public bool IsSpelling { get { return state == State.attack && attackIsSpell; } }

        /// <summary>
        /// Faint or stone: the warrior may neither act nor walk.
        /// </summary>
        bool IsHeld
        {
            get { return GetDynamicAbility(AbilityType.faint) > 0 || GetDynamicAbility(AbilityType.stone) > 0; }
        }

        /// <summary>
        /// Positive when a spell may start now, a plain attack giving way to it; otherwise why not:
        /// faint, stone, or busy (FailUnknown) with a spell, a wait, a knock-back or a rush.
        /// </summary>
        public int SpellableStatus
        {
            get
            {
                if (GetDynamicAbility(AbilityType.faint) > 0) return Spell.FailFaint;
                if (GetDynamicAbility(AbilityType.stone) > 0) return Spell.FailStone;
                switch (state)
                {
                    case State.fight:
                    case State.move:
                        return 1;
                    case State.attack:
                        return attackIsSpell ? Spell.FailUnknown : 1;
                    default:
                        return Spell.FailUnknown;
                }
            }
        }

        /// <summary>
        /// Leaving an attack also ends the battle freeze that a big spell asked for.
        /// </summary>
        internal void SetState(State state)
        {
            if (freezeRequested)
            {
                freezeRequested = false;
                battleManager.RequestStopFreeze();
            }
            this.state = state;
            StopAgent();
        }

        /// <summary>
        /// Placed on the field: the abilities are built here, as the army reads them before the
        /// fight.
        /// </summary>
        internal void StartIdle()
        {
            state = State.idle;
            UpdateAbilities();
        }

        internal void StartFight()
        {
            if (agent == null)
            {
                var spell = spellBehavior.DefaultSpell;
                agent = battleManager.AddAgent(positionLeft, positionTop, width, height,
                    spell != null ? spell.config.affectWidth : 0, spell != null ? spell.config.affectHeight : 0);
                // A ghost is set down beside its owner, where others may already stand.
                if (IsGhost)
                {
                    MoveToNormalPosition();
                }
            }
            maxHp = GetDynamicAbility(AbilityType.maxHp);
            currentHp = maxHp;
            spellBehavior.OnInitiated();
            spellBehavior.DeltaEnergy(-army.GetSelfCutEnergy());
            state = State.fight;
        }

        internal void LateStartFight()
        {
            spellBehavior.PrepareStart();
        }

        /// <summary>
        /// Runs spell.ExecuteAttack AttackDoTime into the attack and ends it at AttackTotalTime. A
        /// hero's big spell freezes the battle (in PVE) until it ends.
        /// </summary>
        internal void StartAttack(Spell spell, bool isSpell, int x, int y, Warrior target = null)
        {
            SetState(State.attack);
            CurrentSpell = spell;
            attackIsSpell = isSpell;
            attackExecuted = false;
            attackFrame = 0;
            attackDoFrame = BattleManager.ToFrame(spell.AttackDoTime);
            attackTotalFrame = BattleManager.ToFrame(spell.AttackTotalTime);
            if (IsHero && spell is BigSpell)
            {
                freezeRequested = true;
                battleManager.RequestStartFreeze();
            }
        }

        /// <summary>
        /// Holds still for the given seconds, then goes on; a newer wait outlasts an older one.
        /// </summary>
        internal void StartWait(float seconds)
        {
            if (IsHitBack)
            {
                MoveToNormalPosition();
            }
            SetState(State.wait);
            int wait = ++waitCount;
            ActionsPool.Allocate<RevertAction>().Start(this, seconds, () =>
            {
                if (state == State.wait && wait == waitCount)
                {
                    StartNextState();
                }
            });
        }

        /// <summary>
        /// Back to choosing what to do, once an attack, a wait, a knock-back or a rush is over.
        /// </summary>
        internal void StartNextState()
        {
            if (!IsFighting)
            {
                return;
            }
            SetState(State.fight);
            if (OnNextState != null)
            {
                OnNextState(this);
            }
        }

        /// <summary>
        /// Only the first call counts: the agent leaves the grid and the army records the dead.
        /// Actions already in flight still finish.
        /// </summary>
        public void StartDie()
        {
            if (IsDead)
            {
                return;
            }
            End(State.dead);
            if (agent != null)
            {
                agent.Remove();
            }
            army.AddToDead(this);
        }

        internal void Win()
        {
            End(State.win);
        }

        internal void Lose()
        {
            End(State.lose);
        }

        void End(State state)
        {
            if (!IsDead)
            {
                SetState(state);
                spellBehavior.SetIdle();
            }
        }

        /// <summary>
        /// One frame: every second poison, autoHp and OnPerSecond, then the effects tick, then
        /// spells, then what the state does. While a big spell freezes the battle only its caster
        /// goes on.
        /// </summary>
        internal void Update()
        {
            if (!IsFighting || (battleManager.IsFreezing && !freezeRequested))
            {
                return;
            }
            if (++perSecondFrame >= BattleManager.FPS)
            {
                perSecondFrame = 0;
                UpdatePerSecond();
            }
            for (int i = 0; i < effects.Length; ++i)
            {
                if (effects[i] != null)
                {
                    effects[i].Update(this, 1);
                }
            }
            spellBehavior.Update(BattleManager.FixedFrameTime, GetScale(AbilityType.coolDownScale));
            if (ghostBehaviour != null)
            {
                ghostBehaviour.Update(1);
            }
            if (state == State.fight || state == State.move)
            {
                Act();
            }
            else
            {
                // An agent that was mid-step when the state changed stops once the step is done.
                StopAgent();
                if (state == State.attack)
                {
                    UpdateAttack();
                }
            }
        }

        void UpdatePerSecond()
        {
            float poison = GetDynamicAbility(AbilityType.poison);
            if (poison > 0)
            {
                DeltaHp(this, 0, -poison, DamageType.Normal);
            }
            float autoHp = GetDynamicAbility(AbilityType.autoHp);
            if (autoHp > 0 && IsHurt)
            {
                DeltaHp(this, 0, autoHp, DamageType.Normal);
            }
            if (OnPerSecond != null)
            {
                OnPerSecond(this);
            }
        }

        /// <summary>
        /// Attacks what is in reach; with nothing in reach it walks toward its target, unless faint
        /// or stone hold it.
        /// </summary>
        void Act()
        {
            if (IsHeld)
            {
                StopAgent();
                return;
            }
            int result = spellBehavior.TryTriggerByAttack(this);
            if (state == State.attack)
            {
                return;
            }
            if (result < 0)
            {
                MoveToTarget();
            }
            else
            {
                // The default spell's target is in reach and the spell cools down.
                state = State.fight;
                StopAgent();
            }
        }

        /// <summary>
        /// Walks toward the nearest unit of the default spell's target army (heroes first when the
        /// spell prefers heroes), at moveSpeed times moveSpeedScale path units a second.
        /// </summary>
        void MoveToTarget()
        {
            int speed = BattleManager.RealToPath(config.moveSpeed * GetScale(AbilityType.moveSpeedScale));
            var targetArmy = spellBehavior.DefaultTargetArmy;
            Warrior target = null;
            var spell = spellBehavior.DefaultSpell;
            if (spell != null && spell.config.targetPriority != SpellConfig.TargetPriority.random)
            {
                target = targetArmy.GetNearestHero(this);
            }
            if (target == null)
            {
                target = targetArmy.GetNearestTarget(this);
            }
            if (speed <= 0 || target == null)
            {
                state = State.fight;
                StopAgent();
                return;
            }
            state = State.move;
            agent.speed = speed;
            agent.SetTarget(target.agent);
            agent.Locked = false;
            agent.Run();
        }

        /// <summary>
        /// The agent finishes the step it is on and then stays.
        /// </summary>
        void StopAgent()
        {
            if (agent != null && !agent.IsRunning)
            {
                agent.Locked = true;
            }
        }

        void UpdateAttack()
        {
            if (IsHeld)
            {
                StartNextState();
                return;
            }
            ++attackFrame;
            if (!attackExecuted && (attackFrame >= attackDoFrame || attackFrame >= attackTotalFrame))
            {
                attackExecuted = true;
                CurrentSpell.ExecuteAttack();
            }
            if (state == State.attack && attackFrame >= attackTotalFrame)
            {
                StartNextState();
            }
        }

        #endregion

        #region actions

        public bool HasActions { get { return !actions.IsEmpty; } }

        internal void AddAction(WarAction action)
        {
            actions.Add(action);
        }

        /// <summary>
        /// Steps every action one frame and gives the finished ones back to the pool. Returns true
        /// once none is left.
        /// </summary>
        internal bool UpdateActions()
        {
            int count = actions.Count;
            var items = actions.Items;
            for (int i = 0; i < count; ++i)
            {
                var action = items[i];
                action.Update(1);
                if (action.IsFinished)
                {
                    actions.SetNull(i);
                    ActionsPool.Recycle(action);
                }
            }
            actions.Compact();
            return actions.IsEmpty;
        }

        internal void ClearActions()
        {
            actions.Clear();
        }

        internal void FireStartAction(WarAction action)
        {
            if (OnStartAction != null)
            {
                OnStartAction(this, action);
            }
        }

        #endregion

        #region stats

        /// <summary>
        /// Base abilities from the config's formula at the info's level and star (hp gives maxHp),
        /// plus the config's own abilities.
        /// </summary>
        internal virtual void UpdateAbilities()
        {
            Array.Clear(abilities, 0, abilities.Length);
            int level = warriorInfo.level;
            int star = warriorInfo.star;
            abilities[(int)AbilityType.maxHp] = config.GetFomula(AbilityType.hp, level, star);
            abilities[(int)AbilityType.attack] = config.GetFomula(AbilityType.attack, level, star);
            abilities[(int)AbilityType.ap] = config.GetFomula(AbilityType.ap, level, star);
            abilities[(int)AbilityType.physicalArmor] = config.GetFomula(AbilityType.physicalArmor, level, star);
            abilities[(int)AbilityType.magicArmor] = config.GetFomula(AbilityType.magicArmor, level, star);
            DeltaAbilities(config.abilities);
        }

        internal void DeltaAbilities(Ability[] deltas)
        {
            if (deltas != null)
            {
                foreach (var ability in deltas)
                {
                    abilities[(int)ability.type] += ability.value;
                }
            }
        }

        /// <summary>
        /// The base ability plus what the live effects add to it.
        /// </summary>
        public float GetDynamicAbility(AbilityType type)
        {
            var effect = effects[(int)type];
            return abilities[(int)type] + (effect != null ? effect.value : 0);
        }

        /// <summary>
        /// As a player sees it: shoot, miss, critical and tenacity as rates, the rest as they stand.
        /// </summary>
        public float GetShowingAbility(AbilityType type)
        {
            switch (type)
            {
                case AbilityType.shoot: return Shoot;
                case AbilityType.miss: return Miss;
                case AbilityType.critical: return Critical;
                case AbilityType.tenacity: return Tenacity;
                default: return GetDynamicAbility(type);
            }
        }

        /// <summary>
        /// A scale ability as a factor: 1 plus its value.
        /// </summary>
        public float GetScale(AbilityType type)
        {
            return 1 + GetDynamicAbility(type);
        }

        public float HpRate { get { return currentHp / maxHp; } }

        public bool IsHurt { get { return currentHp < maxHp; } }

        public bool IsImmortal { get { return GetDynamicAbility(AbilityType.immortal) > 0; } }

        // The four rates come from ConfigsManager's curves of the rating, plus the flat X values.
        public float Shoot
        {
            get { return ConfigsManager.Instance.QueryShoot(GetDynamicAbility(AbilityType.shoot)) + GetDynamicAbility(AbilityType.shootAbs); }
        }

        public float Miss
        {
            get { return ConfigsManager.Instance.QueryMiss(GetDynamicAbility(AbilityType.miss)) + GetDynamicAbility(AbilityType.missAbs); }
        }

        public float Critical
        {
            get { return ConfigsManager.Instance.QueryCritical(GetDynamicAbility(AbilityType.critical)) + GetDynamicAbility(AbilityType.criticalAbs); }
        }

        public float Tenacity
        {
            get { return ConfigsManager.Instance.QueryTenacity(GetDynamicAbility(AbilityType.tenacity)) + GetDynamicAbility(AbilityType.tenacityAbs); }
        }

        internal float CurrentSteelArmorPower { get { return GetDynamicAbility(AbilityType.steelArmorPower); } }

        #endregion

        #region hits

        /// <summary>
        /// attack x attackRate + ap x apRate + extraDamage.
        /// </summary>
        internal float GetTotalAttack(float attackRate, float apRate, float extraDamage)
        {
            return GetDynamicAbility(AbilityType.attack) * attackRate + GetDynamicAbility(AbilityType.ap) * apRate + extraDamage;
        }

        /// <summary>
        /// The total attack, lowered by the target's armour of the attack's type less this
        /// warrior's real (piercing) value, and raised by violenceScale on a critical. A null
        /// target has no armour.
        /// </summary>
        internal float GetDamage(Warrior target, AttackType attackType, float attackRate, float apRate, float extraDamage, DamageType damageType)
        {
            float damage = GetTotalAttack(attackRate, apRate, extraDamage);
            if (target != null)
            {
                float armor = attackType == AttackType.physical
                    ? target.GetDynamicAbility(AbilityType.physicalArmor) - GetDynamicAbility(AbilityType.realPhysical)
                    : target.GetDynamicAbility(AbilityType.magicArmor) - GetDynamicAbility(AbilityType.realMagic);
                if (armor > 0)
                {
                    damage = damage * ArmorBase / (ArmorBase + armor);
                }
            }
            if (damageType == DamageType.Critical)
            {
                damage *= GetScale(AbilityType.violenceScale);
            }
            return damage;
        }

        /// <summary>
        /// Poison a second: the damage of the spell's rates plus the effect's extra rates.
        /// </summary>
        internal float GetPoison(Warrior target, AttackType attackType, float attackRate, float apRate, float extraDamage, float extraAttackRate, float extraApRate)
        {
            return GetDamage(target, attackType, attackRate + extraAttackRate, apRate + extraApRate, extraDamage, DamageType.Normal);
        }

        /// <summary>
        /// Healing a second: the total attack of the spell's rates plus the effect's extra rates.
        /// </summary>
        internal float GetAutoHp(Warrior target, float attackRate, float apRate, float extraDamage, float extraAttackRate, float extraApRate)
        {
            return GetTotalAttack(attackRate + extraAttackRate, apRate + extraApRate, extraDamage);
        }

        /// <summary>
        /// Deals damage from this warrior to target: shields absorb first, a bullet that can
        /// interrupt holds the target for hurtDuration, and a kill fires OnKilled and gives this
        /// warrior killToHeal (a share of its maxHp) and energyRestorePerKill. Returns what got
        /// past the shields.
        /// </summary>
        internal float Damage(int spellType, Bullet bullet, Warrior target, float damage, DamageType damageType, float hurtDuration)
        {
            damage = target.Sorb(damage);
            if (damage <= 0)
            {
                return 0;
            }
            float hpBefore = target.currentHp + target.pendingDeltaHp;
            target.DeltaHp(this, spellType, -damage, damageType);
            if (hurtDuration > 0 && bullet.CanInterrupt(target))
            {
                target.Hurt(this, hurtDuration);
            }
            if (hpBefore > 0 && hpBefore <= damage)
            {
                if (OnKilled != null)
                {
                    OnKilled(this, bullet);
                }
                float heal = maxHp * GetDynamicAbility(AbilityType.killToHeal);
                if (heal > 0)
                {
                    DeltaHp(this, spellType, heal, DamageType.Normal);
                }
                spellBehavior.DeltaEnergy(GetDynamicAbility(AbilityType.energyRestorePerKill));
            }
            return damage;
        }

        float Sorb(float damage)
        {
            if (effects[(int)AbilityType.shield] != null)
            {
                damage = effects[(int)AbilityType.shield].Sorb(damage);
            }
            if (effects[(int)AbilityType.superShield] != null)
            {
                damage = effects[(int)AbilityType.superShield].Sorb(damage);
            }
            return damage;
        }

        /// <summary>
        /// Cuts what the warrior is doing and holds it; a spell cut before it took effect counts
        /// to the interrupting side. A knock-back or a rush is not cut.
        /// </summary>
        void Hurt(Warrior source, float duration)
        {
            switch (state)
            {
                case State.fight:
                case State.move:
                case State.attack:
                case State.wait:
                    if (IsSpelling && !attackExecuted)
                    {
                        source.army.SpellInterrupt();
                    }
                    StartWait(duration);
                    break;
            }
        }

        /// <summary>
        /// Queues an HP change; BattleManager's DeltaHpManager applies it (FireOnDeltaHp) between
        /// the armies' Update and LateUpdate.
        /// </summary>
        internal void DeltaHp(Warrior source, int spellType, float delta, DamageType damageType)
        {
            pendingDeltaHp += delta;
            battleManager.deltaHpManager.Queue(source, this, spellType, delta, damageType);
        }

        /// <summary>
        /// Applies a change, kept within 0..maxHp, and counts it for the FinishVerifier.
        /// </summary>
        internal void FireOnDeltaHp(Warrior source, int spellType, float delta, DamageType damageType)
        {
            pendingDeltaHp -= delta;
            float hp = Math.Max(0, Math.Min(maxHp, currentHp + delta));
            deltaHpVerifier += hp - currentHp;
            currentHp = hp;
        }

        internal bool HasTheoryDamageListener()
        {
            return OnTheoryDamage != null;
        }

        internal void TheoryDamage(Warrior source, int spellType, float damage, DamageType damageType)
        {
            OnTheoryDamage(this, source, spellType, damage, damageType);
        }

        #endregion

        #region effects and flags

        /// <summary>
        /// Adds a timed entry (a duration of zero or less never ends) to the effect of that type.
        /// </summary>
        internal void AddEffect(int source, AbilityType type, float value, float duration, int[] flags)
        {
            var effect = effects[(int)type];
            if (effect == null)
            {
                effect = effects[(int)type] = new Effect(type);
            }
            effect.Add(this, source, value, duration, flags);
        }

        /// <summary>
        /// changeAttByFix: Extra0 names the ability, Extra1 the change and Extra2 its duration.
        /// </summary>
        internal void ChangeAttr(Warrior source, int spellType, EffectConfig effectConfig, float rate)
        {
            AddEffect(spellType, (AbilityType)(int)effectConfig.Extra0, (float)effectConfig.Extra1 * rate, (float)effectConfig.Extra2, effectConfig.flags);
        }

        /// <summary>
        /// Takes back one change that ChangeAttr made for this effect's spell.
        /// </summary>
        internal void RevertChangeAttr(EffectConfig effectConfig, float rate)
        {
            var effect = effects[(int)effectConfig.Extra0];
            if (effect != null)
            {
                effect.Remove(this, effectConfig.parentSpell.type, true);
            }
        }

        /// <summary>
        /// Clears every harmful effect (bad true) or every helpful one, with their flags.
        /// </summary>
        internal void Dispel(bool bad)
        {
            foreach (var effect in effects)
            {
                if (effect != null && effect.IsBad == bad)
                {
                    effect.durations.Foreach(duration => RemoveFlags(duration.flags));
                    effect.Clear();
                }
            }
        }

        /// <summary>
        /// Ends the timed passives of that spell now: their revert actions run on the next frame.
        /// </summary>
        internal void RemovePassiveSpell(int spellType)
        {
            actions.Foreach(action =>
            {
                var revert = action as PassiveRevertAction;
                if (revert != null && revert.GetSpellType() == spellType)
                {
                    revert.ClearDuration();
                }
            });
        }

        internal void AddFlags(int[] flags)
        {
            if (flags != null)
            {
                foreach (var flag in flags)
                {
                    int count;
                    this.flags.TryGetValue(flag, out count);
                    this.flags[flag] = count + 1;
                }
            }
        }

        internal void RemoveFlags(int[] flags)
        {
            if (flags != null)
            {
                foreach (var flag in flags)
                {
                    int count;
                    if (this.flags.TryGetValue(flag, out count))
                    {
                        this.flags[flag] = count - 1;
                    }
                }
            }
        }

        public bool IsFlagOn(int flag)
        {
            int count;
            return flags.TryGetValue(flag, out count) && count > 0;
        }

        public bool IsAnyFlagOn(int[] flags)
        {
            if (flags != null)
            {
                foreach (var flag in flags)
                {
                    if (IsFlagOn(flag))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal void AddHalo(Halo halo)
        {
            halo.Buff(this);
        }

        internal void RemoveHalo(Halo halo)
        {
            halo.Debuff(this);
        }

        #endregion

        #region events

        internal void FireOnStartBullet(Bullet bullet)
        {
            if (OnStartBullet != null)
            {
                OnStartBullet(this, bullet);
            }
        }

        internal void FireOnHitBullet(Bullet bullet)
        {
            if (OnHitBullet != null)
            {
                OnHitBullet(this, bullet);
            }
        }

        internal void FireOnBeforeDamage(Bullet bullet)
        {
            if (OnBeforeDamage != null)
            {
                OnBeforeDamage(this, bullet);
            }
        }

        internal void FireOnMissed(Bullet bullet)
        {
            if (OnMiss != null)
            {
                OnMiss(this, bullet);
            }
        }

        internal void FireOnTriggerSpell()
        {
            if (OnTriggerSpell != null)
            {
                OnTriggerSpell(this);
            }
        }

        #endregion
    }
}
