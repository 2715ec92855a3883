/*
 * Runs one side of a battle: it builds its warriors from an ArmyInfo, keeps the list of those
 * still fighting, and answers the targeting queries that spells and warriors make against that
 * list. LoadArmy clears the previous state, fills and sorts the warriors, and sums energy.
 * StartFight and LateStartFight then start each warrior. Each tick, Update runs the warriors,
 * LateUpdate removes the dead and may switch the army to Lose, and UpdateActions finishes pending
 * actions, including those of warriors that have already died. The shared targets list is reused
 * by the random and filtered queries, and halos are kept in step across every warrior, including
 * later arrivals and ghosts.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Data;
using VALRORIO.Utils;
using VALRORIO.Configs;

namespace VALRORIO
{
    /// <summary>
    /// Owns the live warriors of one side and links to the opposing Army through enemy, so queries
    /// such as GetSelfCutEnergy and GetRandomSpellSpot read both sides.
    /// </summary>
    public class Army : Updatable
    {
        /// <summary>
        /// Live roster, in the order of the sorted load plus later arrivals. Dead entries are
        /// nulled and compacted out in LateUpdate, so loops over Items up to Count see no nulls
        /// between ticks.
        /// </summary>
        internal CompactArray<Warrior> warriorsInBattle = new CompactArray<Warrior>();

        internal const float pendingGap = 1; // 停顿时间

        internal bool isLeftSide;

        /// <summary>
        /// Set by LoadArmy. GetSelfCutEnergy and GetRandomSpellSpot read it without a null check,
        /// so they need a loaded army.
        /// </summary>
        internal Army enemy;

        internal BattleManager battleManager;

        /// <summary>
        /// Only heroes still alive. AddWarrior adds them and LateUpdate removes a hero once its
        /// state is dead, so NoHeroLeft becomes true after the last hero dies.
        /// </summary>
        internal CompactArray<Hero> heros;

        internal CompactArray<Warrior> hasActionButDeadWarriors; // 在listItem和actionItem中还存在的warrior

        /// <summary>
        /// Filled by AddToDead, and only for warriors whose CountedToResult is true.
        /// </summary>
        internal List<WarriorInfo> deadWarriors;

        internal CompactArray<Hero> deadHeros;

        /// <summary>
        /// Horizontal edge of this side in real (non-path) units. SetWarriorPosition mirrors grid
        /// columns against it, and GetRandomSpellSpot uses it as one bound of the random X range.
        /// </summary>
        private float wallEdge;

        private ArmyInfo armyInfo;

        private State state = State.Fighting;

        /// <summary>
        /// Sum of the cutEnergy ability over all warriors at load time. The enemy reads it in
        /// GetSelfCutEnergy.
        /// </summary>
        private float cutEnergy;    // 削弱能量

        private float antiCutEnergy;    // 削弱抵抗

        private bool someoneIsMoving = false;

        /// <summary>
        /// Counts only non-dead Soldier, Hero and Monster warriors, so walls and other categories
        /// do not keep the army alive. LateUpdate recounts it every tick while fighting.
        /// </summary>
        private int warriorsCount;

        private CompactArray<Halo> halos;    // 整体buff光环

        /// <summary>
        /// Copied into each hero's spellBehavior when the hero joins, and pushed to all current
        /// heroes by SetAutoSpell.
        /// </summary>
        private bool autoSpell;     // 自动技能

        private int spellInterruptCount = 0;

        /// <summary>
        /// Scratch buffer shared by GetTargets, the random pickers and GetAllHero. Each of them
        /// clears it first, so its content is valid only until the next such call.
        /// </summary>
        private List<Warrior> targets;

        #region properties

        public ArmyInfo ArmyInfo { get { return armyInfo; } }

        public bool NoHeroLeft { get { return heros.IsEmpty; } }

        public Hero FirstHero { get { return heros.First; } }

        public CompactArray<Hero> Heros { get { return heros; } }

        public bool IsLeftSide { get { return isLeftSide; } }

        public List<WarriorInfo> DeadWarriors { get { return deadWarriors; } }

        public CompactArray<Hero> DeadHeros { get { return deadHeros; } }

        public bool SomeoneIsMoving { get { return someoneIsMoving; } }

        public int WarriorsCount { get { return warriorsCount; } }

        public bool IsLost { get { return state == State.Lose; } }

        public BattleManager BattleManager { get { return battleManager; } }

        public float WallEdge { get { return wallEdge; } }

        public bool IsAutoSpell { get { return autoSpell; } }

        public bool IsP { get; set; }

        public int SpellInterruptCount { get { return spellInterruptCount; } }

        /// <summary>
        /// Returns the fighting warrior furthest toward the enemy: the largest x for the left side
        /// and the smallest x for the right side. Ties keep the earlier warrior in the roster. The
        /// first fighting warrior is always taken because maxXWarrior is null, so the initial maxX
        /// of 0 never blocks a match. Returns null if nobody is fighting.
        /// </summary>
        public Warrior GetMostFrontWarrior()
        {
            int maxX = 0;
            Warrior maxXWarrior = null;

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; i++)
            {
                Warrior warrior = itemArray[i];
                if (!warrior.IsFighting)
                {
                    continue;
                }
                if (maxXWarrior == null || (isLeftSide ? (warrior.x > maxX) : (warrior.x < maxX)))
                {
                    maxXWarrior = warrior;
                    maxX = maxXWarrior.x;
                }
            }

            return maxXWarrior;
        }

        /// <summary>
        /// Orders WarriorInfo before creation. The left side sorts by leftGrid minus WidthGrid, the
        /// right side by leftGrid alone, both ascending, with topGrid ascending as the tie-break.
        /// </summary>
        private class CompareWarriorInfo : IComparer<WarriorInfo>
        {
            private bool isLeftSide;

            public CompareWarriorInfo(bool isLeftSide)
            {
                this.isLeftSide = isLeftSide;
            }

            public int Compare(WarriorInfo o1, WarriorInfo o2)
            {
                float dist;
                if (isLeftSide)
                {
                    // Example: A with leftGrid 5 and width 2 gives 3, and B with leftGrid 4 and
                    // width 1 also gives 3. The keys tie, so topGrid decides.
                    dist = (o1.leftGrid - o1.WidthGrid) - (o2.leftGrid - o2.WidthGrid);
                }
                else
                {
                    dist = o1.leftGrid - o2.leftGrid;
                }
                if (dist > 0) return 1;
                else if (dist < 0) return -1;

                dist = o1.topGrid - o2.topGrid;
                if (dist > 0) return 1;
                else if (dist < 0) return -1;

                return 0;
            }
        }

        private CompareWarriorInfo compareWarrior;

        #endregion

        internal BattleRandom Random { get { return battleManager.random; } }

        // 内部函数定义
        delegate bool ValidTarget(Warrior target);
        #region functions

        /// <summary>
        /// Only the non-trivial collections are created here. halos stays null until the first
        /// AddHalo, and warriorsInBattle is created by its field initializer.
        /// </summary>
        public Army(BattleManager battleManager, float wallEdge, bool isLeft)
        {
            this.isLeftSide = isLeft;
            this.battleManager = battleManager;
            this.wallEdge = wallEdge;

            heros = new CompactArray<Hero>();
            hasActionButDeadWarriors = new CompactArray<Warrior>();
            deadWarriors = new List<WarriorInfo>();
            deadHeros = new CompactArray<Hero>();

            targets = new List<Warrior>();

            ghosts = new Dictionary<Warrior, List<Warrior>>();
            // The comparer captures the side once. A given Army instance never changes the sort
            // direction.
            compareWarrior = new CompareWarriorInfo(isLeft);
        }

        /// <summary>
        /// Maps each ghost owner to the ghosts it summoned. LateUpdate uses it to kill all of an
        /// owner's ghosts when the owner dies, and to unlink a ghost from its owner when the ghost
        /// dies.
        /// </summary>
        Dictionary<Warrior, List<Warrior>> ghosts;

        /// <summary>
        /// Resets per-battle state so the instance can be reused by LoadArmy. cutEnergy and
        /// antiCutEnergy are not reset here. LoadArmy zeroes them only when armyInfo is non-null.
        /// </summary>
        internal void Clear()
        {
            armyInfo = null;
            enemy = null;
            halos = null;
            autoSpell = false;
            spellInterruptCount = 0;

            warriorsCount = 0;

            heros.Clear();
            deadWarriors.Clear();
            deadHeros.Clear();
            targets.Clear();
            ghosts.Clear();
            ClearActions();
        }

        /// <summary>
        /// Drops pending actions for both live and dead-with-actions warriors, then empties both
        /// lists. After this call the roster is empty.
        /// </summary>
        public void ClearActions()
        {
            if (hasActionButDeadWarriors.Count > 0)
            {
                hasActionButDeadWarriors.Foreach(warrior =>
                {
                    if (warrior != null)
                    {
                        warrior.ClearActions();
                    }
                });
                hasActionButDeadWarriors.Clear();
            }

            if (warriorsInBattle.Count > 0)
            {
                warriorsInBattle.Foreach(warrior =>
                {
                    if (warrior != null)
                    {
                        warrior.ClearActions();
                    }
                });
                warriorsInBattle.Clear();
            }
        }

        /// <summary>
        /// 重新加载部队
        /// </summary>
        /// <param name="armyInfo"></param>
        /// <param name="enemy"></param>
        public void LoadArmy(ArmyInfo armyInfo, Army enemy, bool isP)
        {
            // Clear runs first, so a reload never mixes warriors or ghosts from the previous
            // battle.
            Clear();
            IsP = isP;
            this.enemy = enemy;
            this.armyInfo = armyInfo;
            
            if (armyInfo != null)
            {
                FillWarriors(armyInfo.AllWarriors);
                // Taken right after filling, so every loaded warrior counts, walls included, until
                // the first LateUpdate recounts by category.
                warriorsCount = warriorsInBattle.Count;

                // energy effect
                cutEnergy = 0;
                antiCutEnergy = 0;
                // Example: three warriors with cutEnergy 5, 0 and 10 give cutEnergy 15.
                // antiCutEnergy is summed the same way.
                for (int i = 0; i < warriorsCount; ++i)
                {
                    var warrior = warriorsInBattle[i];
                    cutEnergy += warrior.GetDynamicAbility(AbilityType.cutEnergy);
                    antiCutEnergy += warrior.GetDynamicAbility(AbilityType.antiCutEnergy);
                }
            }
        }

        /// <summary>
        /// 取得科技段
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public TechSegment GetTechSegment(int index)
        {
            // Returns null for a missing army, missing segments or an out-of-range index, instead
            // of throwing.
            if (armyInfo != null && armyInfo.TechSegments != null)
            {
                if (index >= 0 && index < armyInfo.TechSegments.Length)
                {
                    return armyInfo.TechSegments[index];
                }
            }
            return null;
        }

        /// <summary>
        /// 开始战斗
        /// </summary>
        internal void StartFight()
        {
            // Starts only warriors already in the roster. Warriors added later go through
            // WalkInBattle, which starts them itself.
            warriorsInBattle.Foreach(warrior =>
            {
                warrior.StartFight();
            });

            state = State.Fighting;
        }

        /// <summary>
        /// 开始战斗
        /// </summary>
        internal void LateStartFight()
        {
            // Second start pass, run after StartFight has reached every warrior, so per-warrior
            // late setup can see the whole started roster.
            warriorsInBattle.Foreach(warrior =>
            {
                warrior.LateStartFight();
            });
        }

        /// <summary>
        /// 获得自己的能量
        /// </summary>
        /// <returns></returns>
        public float GetSelfCutEnergy()
        {
            // The enemy's total cut energy reduced by this army's resistance, floored at zero.
            // Example: an enemy with 30 against resistance 12 gives 18, and an enemy with 10
            // against 12 gives 0.
            var ret = enemy.cutEnergy - antiCutEnergy;
            if (ret < 0)
            {
                ret = 0;
            }
            return ret;
        }
        
        /// <summary>
        /// 取得指定英雄
        /// </summary>
        /// <param name="heroType"></param>
        /// <returns></returns>
        public Hero GetHero(int heroType)
        {
            // Linear scan over living heroes. Returns the first whose Type matches, or null.
            var count = heros.Count;
            for (int i = 0; i < count; ++i)
            {
                var hero = heros.Get(i);
                if (hero.Type == heroType)
                {
                    return hero;
                }
            }
            return null;
        }

        /// <summary>
        /// 检查是否敌方
        /// </summary>
        /// <param name="warrior"></param>
        public bool IsEnemy(Warrior warrior)
        {
            return isLeftSide != warrior.isLeftSide;
        }

        /// <summary>
        /// 加入幽灵
        /// </summary>
        /// <param name="owner"></param>
        public void AddGhostWarrior(Warrior owner, int type, int level, float life, int count)
        {
            // Reuses the owner's existing ghost list, or creates and registers one, so repeated
            // summons by one owner accumulate.
            List<Warrior> warriors;
            ghosts.TryGetValue(owner, out warriors);
            if (warriors == null)
            {
                warriors = new List<Warrior>();
                ghosts[owner] = warriors;
            }
            var ghostConfig = ConfigsManager.Instance.GetWarriorConfig(type, level);
            var height = ghostConfig.gridHeight;
            // Centers the column of ghosts on the owner's vertical middle. Example: owner topGrid
            // 2 and HeightGrid 2 give a center of 3. Three ghosts of height 1 then start at 3 -
            // 1.5 = 1.5 and stack at 1.5, 2.5 and 3.5.
            var top = owner.warriorInfo.topGrid + owner.warriorInfo.HeightGrid * 0.5f;
            var startTop = top - height * count * 0.5f;
            // Clamped only at the top. A column that starts at 0 can extend below the owner's
            // span.
            if (startTop < 0) startTop = 0;
            for (int i = 0; i < count; ++i)
            {
                // Ghosts carry no tech segment (techIndex -1). leftGrid 0 is only a placeholder,
                // because the horizontal position is overwritten from the owner just below.
                var ghost = WarriorInfo.Create(type, level, 0, 0, 0);
                ghost.leftGrid = 0;
                ghost.topGrid = startTop;
                ghost.techIndex = -1;

                var ghostWarrior = CreateWarrior(ghost, true);
                ghostWarrior.SetGhost(owner, life);
                // Places the ghost flush against the owner's front edge: the owner's right edge
                // for the left side, which advances toward larger x, and the owner's left edge for
                // the right side.
                if (isLeftSide)
                {
                    ghostWarrior.SetLeft(owner.right);
                }
                else
                {
                    ghostWarrior.SetRight(owner.left);
                }
                // Only ghosts that WalkInBattle accepts are recorded. AddWarrior as shown returns
                // true, so each ghost enters the roster, starts fighting immediately and is
                // tracked under its owner.
                if (WalkInBattle(ghostWarrior) != null)
                {
                    warriors.Add(ghostWarrior);
                }
                // Advances by the created info's HeightGrid, while the centering above used the
                // config's gridHeight.
                startTop += ghost.HeightGrid;
            }
        }

        /// <summary>
        /// Converts a grid cell to path coordinates, mirrored so that column 0 is each side's own
        /// front line. Left side: GridColumns - 1 - left + wallEdge, so with 10 columns and
        /// wallEdge 0, column 2 maps to 7. Right side: wallEdge - (GridColumns - left), so with
        /// wallEdge 20, column 2 maps to 12.
        /// </summary>
        public void SetWarriorPosition(Warrior warrior, float left, float top)
        {
            if (isLeftSide)
            {
                warrior.SetLeft(BattleManager.RealToPathX(battleManager.GridColumns - 1 - left + wallEdge));
            }
            else
            {
                warrior.SetLeft(BattleManager.RealToPathX(wallEdge - (battleManager.GridColumns - left)));
            }
            warrior.SetTop(BattleManager.RealToPathY(top));
        }

        /// <summary>
        /// Sets the final state and notifies every warrior still in the roster. Once state is not
        /// Fighting, Update and LateUpdate stop processing warriors.
        /// </summary>
        public void Win()
        {
            state = State.Win;
            warriorsInBattle.Foreach(warrior => warrior.Win());
        }

        public void Lose()
        {
            state = State.Lose;
            warriorsInBattle.Foreach(warrior => warrior.Lose());
        }

        /// <summary>
        /// Without an ArmyInfo or a constraint checker, the army always passes.
        /// </summary>
        internal bool PassConstrains()
        {
            if (armyInfo != null && armyInfo.ConstrainChecker != null)
            {
                return armyInfo.ConstrainChecker.Pass(this);
            }
            return true;
        }

        /// <summary>
        /// A failed constraint asks the battle manager to finish in favor of the other side.
        /// Warriors are updated only while the state is Fighting.
        /// </summary>
        public virtual void Update()
        {
            if (!PassConstrains())
            {
                battleManager.Finish(!isLeftSide, true);
            }
            if (state == State.Fighting)
            {
                var count = warriorsInBattle.Count;
                var itemArray = warriorsInBattle.Items;
                for (int i = 0; i < count; ++i)
                {
                    var warrior = itemArray[i];
                    warrior.Update();
                }
            }
        }

        /// <summary>
        /// update warriorInfo
        /// </summary>
        internal void LateUpdate()
        {
            // Bookkeeping after all warriors have updated. It starts dying for warriors at zero
            // HP, collects the dead, tears down ghost links and recounts the counted categories.
            // Both counters are rebuilt from scratch on each call.
            if (state == State.Fighting)
            {
                warriorsCount = 0;
                someoneIsMoving = false;
                var hasDead = false;
                var count = warriorsInBattle.Count;
                var itemArray = warriorsInBattle.Items;
                for (int i = 0; i < count; ++i)
                {
                    var warrior = itemArray[i];
                    if(warrior.currentHp <= 0)
                    {
                        // Starting to die does not make the state dead at once, so such a warrior
                        // can still be counted below in this tick and removed on a later tick.
                        warrior.StartDie();
                    }
                    var cat = warrior.Category;
                    var st = warrior.WarriorState;

                    if (st == Warrior.State.dead)
                    {
                        hasDead = true;
                        // A dead warrior whose actions have not finished moves to
                        // hasActionButDeadWarriors, so UpdateActions can still complete them after
                        // removal from the roster.
                        if (warrior.HasActions)
                        {
                            hasActionButDeadWarriors.Add(warrior);
                        }
                        if (warrior.IsHero)
                        {
                            heros.Remove(warrior as Hero);
                        }
                        List<Warrior> warriors;
                        ghosts.TryGetValue(warrior, out warriors);
                        // When an owner dies, each of its ghosts starts dying and the list is
                        // emptied. The dictionary entry for the owner stays.
                        if (warriors != null && warriors.Count > 0)
                        {
                            foreach (var item in warriors)
                            {
                                item.StartDie();
                            }
                            warriors.Clear();
                        }
                        // A dead ghost is unlinked from its owner so the owner's later death does
                        // not touch it again.
                        if (warrior.IsGhost)
                        {
                            ghosts.TryGetValue(warrior.GhostOwner, out warriors);
                            if (warriors != null)
                            {
                                warriors.Remove(warrior);
                            }
                        }
                        continue;
                    }

                    switch (cat)
                    {
                        case WarriorCategory.Soldier:
                        case WarriorCategory.Hero:
                        case WarriorCategory.Monster:
                            ++warriorsCount;

                            // calculate
                            if (!someoneIsMoving)
                            {
                                someoneIsMoving = warrior.IsMoving;
                            }
                            break;
                    }
                }
                // Removal happens in a second pass so the first loop's indices stay valid. Dead
                // slots are nulled, then Compact closes the gaps.
                if (hasDead)
                {
                    itemArray = warriorsInBattle.Items;
                    for (int i = 0; i < count; ++i)
                    {
                        var warrior = itemArray[i];
                        if (warrior.IsDead)
                        {
                            warriorsInBattle.SetNull(i);
                        }
                    }
                    warriorsInBattle.Compact();
                }
                // An army with no living Soldier, Hero or Monster loses, even if walls or other
                // categories remain.
                if (warriorsCount == 0)
                {
                    state = State.Lose;
                }
            }
        }

        /// <summary>
        /// Runs actions for every live warrior, then for dead warriors with leftover actions. A
        /// dead warrior leaves that list as soon as its UpdateActions returns true.
        /// </summary>
        public void UpdateActions()
        {
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                itemArray[i].UpdateActions();
            }

            count = hasActionButDeadWarriors.Count;
            itemArray = hasActionButDeadWarriors.Items;
            for (int i = 0; i < count; ++i)
            {
                if (itemArray[i].UpdateActions())
                {
                    hasActionButDeadWarriors.SetNull(i);
                }
            }
            hasActionButDeadWarriors.Compact();
        }

        /// <summary>
        /// 找出当前某点之下的战士
        /// </summary>
        /// <returns></returns>
        public Warrior HitTest(float x, float y)
        {
            // Returns the first warrior in roster order whose HitTest accepts the point, so
            // overlapping warriors resolve to the earlier one.
            if (warriorsInBattle != null)
            {
                var count = warriorsInBattle.Count;
                var itemArray = warriorsInBattle.Items;
                for (int i = 0; i < count; ++i)
                {
                    var warrior = itemArray[i];
                    if (warrior.HitTest(x, y))
                    {
                        return warrior;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a new list of warriors that centerWarrior accepts as valid targets and that lie
        /// inside its round range of the given radius.
        /// </summary>
        public List<Warrior> GetRoundWarriors(Warrior centerWarrior, int radius)
        {
            var warriors = new List<Warrior>();

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (centerWarrior.IsTargetValid(warrior) && centerWarrior.IsTargetInRoundRange(warrior, radius))
                {
                    warriors.Add(warrior);
                }
            }
            return warriors;
        }

        /// <summary>
        /// 是否有正前端的盟友
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public bool HasFrontFriends(Warrior source)
        {
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (source.IsTargetValid(warrior) && source.IsFriendStraightfront(warrior)) return true;
            }

            return false;
        }

        /// <summary>
        /// 找出在后面盟友战士
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public List<Warrior> GetBackwardFriends(Warrior source, int minDistanceX)
        {
            var warriors = new List<Warrior>();

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (source.IsTargetValid(warrior) && source.IsFriendStraightBack(warrior))
                {
                    var distanceX = source.GetDistanceX(warrior);
                    if (distanceX <= minDistanceX)
                    {
                        warriors.Add(warrior);
                    }
                }
            }

            return warriors;
        }

        /// <summary>
        /// Appends to the caller's list, which is not cleared here, every valid warrior that source
        /// touches from behind in the given direction.
        /// </summary>
        public void GetTouchedBackwards(Warrior source, bool leftDirection, List<Warrior> backs)
        {
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (source.IsTargetValid(warrior) && source.IsTouchedBack(warrior, leftDirection))
                {
                    backs.Add(warrior);
                }
            }
        }
        /// <summary>
        /// Mirror of GetTouchedBackwards: the test is reversed, so it collects warriors that have
        /// source touching their back.
        /// </summary>
        public void GetTouchedFront(Warrior source, bool leftDirection, List<Warrior> fronts)
        {
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (source.IsTargetValid(warrior) && warrior.IsTouchedBack(source, leftDirection))
                {
                    fronts.Add(warrior);
                }
            }
        }

        /// <summary>
        /// 随机取得一个范围内战士
        /// </summary>
        public Warrior GetRandomRoundWarrior(Warrior centerWarrior, int radius, bool preferNoWall)
        {
            // With preferNoWall, walls are kept out of the random pool. The last wall seen is
            // returned only if no other warrior qualified.
            Warrior wall = null;

            targets.Clear();
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (centerWarrior.IsTargetValid(warrior))
                {
                    if (centerWarrior.IsTargetInRoundRange(warrior, radius))
                    {
                        if (preferNoWall && warrior.IsWall)
                        {
                            wall = warrior;
                        }
                        else targets.Add(warrior);
                    }
                }
            }

            // Picks uniformly from targets through the battle's random source. Returns null when
            // nothing and no wall matched.
            return GetRandomTarget() ?? wall;
        }

        /// <summary>
        /// 随机返回一个英雄
        /// </summary>
        /// <returns></returns>
        public Warrior GetRandomHero()
        {
            return GetRandomHero(null);
        }


        /// <summary>
        /// 随机返回一个英雄
        /// </summary>
        /// <param name="excludeHero"></param>
        /// <returns></returns>
        public Warrior GetRandomHero(Warrior excludeHero)
        {
            // Collects fighting heroes other than excludeHero, then picks one at random. Passing
            // null excludes nobody, because roster entries are never null here.
            targets.Clear();
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var hero = itemArray[i];
                if (hero != excludeHero)
                {
                    if (hero.IsHero && hero.IsFighting)
                    {
                        targets.Add(hero);
                    }
                }
            }

            return GetRandomTarget();
        }

        Warrior GetRandomTarget()
        {
            Warrior target = null;

            int count = targets.Count;
            if (count > 0)
            {
                // RandomInt(count) supplies the index. Using the battle's random source keeps the
                // picks on the battle's own random sequence.
                target = targets[battleManager.random.RandomInt(count)];
            }

            return target;
        }

        /// <summary>
        /// 返回一个血量最弱的战士
        /// </summary>
        /// <returns></returns>
        public Warrior GetWeakHero()
        {
            // Lowest currentHp among fighting heroes. Ties keep the earlier hero in the roster.
            // Returns null if none is fighting.
            Warrior warrior = null;
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var hero = itemArray[i];
                if (hero.IsHero && hero.IsFighting)
                {
                    if (warrior == null) warrior = hero;
                    else if (hero.currentHp < warrior.currentHp)
                    {
                        warrior = hero;
                    }
                }
            }

            return warrior;
        }

        public Warrior[] GetAllHero()
        {
            targets.Clear();

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var hero = itemArray[i];

                if (hero.IsHero && hero.IsFighting)
                {
                    targets.Add(hero);
                }
            }

            // ToArray returns a new array, so later calls that clear targets do not change the
            // returned result.
            return targets.ToArray();
        }

        public Warrior[] GetAllHero(Warrior excludeHero)
        {
            targets.Clear();

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var hero = itemArray[i];

                if (hero != excludeHero && hero.IsHero && hero.IsFighting)
                {
                    targets.Add(hero);
                }
            }

            return targets.ToArray();
        }

        /// <summary>
        /// Rocks are never targets. Walls are targetable only by spells whose kind is 0.
        /// </summary>
        public static bool IsPossibleTarget(Warrior source, Warrior possibleTarget, SpellConfig spellConfig)
        {
            return possibleTarget != null && possibleTarget.IsFighting &&
                !possibleTarget.config.rock &&
                (spellConfig.kind == 0 || !possibleTarget.IsWall); // 墙壁只能受针对全体的法术攻击
        }

        /// <summary>
        /// 返回距离最短的战士
        /// </summary>
        /// <returns></returns>
        public Warrior GetNearestTarget(Warrior source)
        {
            // Returns the nearest fighting non-wall warrior by a measure that depends on whether
            // source belongs to this army.
            int minDist = 0;
            Warrior nearByTarget = null;

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var possibleTarget = itemArray[i];
                if (possibleTarget.IsWall || !possibleTarget.IsFighting) continue;

                int dist;
                // Friendly case: same-Type friends are skipped, and distance is signed along
                // source's advance direction. Only friends strictly ahead count. Example:
                // left-side source at x 10 with a friend at x 6 gives -4, so that friend is
                // skipped.
                if (source.army == this)
                {
                    if (source.Type == possibleTarget.Type) continue;
                    dist = possibleTarget.x - source.x;
                    if (!source.isLeftSide)
                    {
                        dist = -dist;
                    }
                    if (dist <= 0) continue;    // 盟友在我后面，不提供加血技能
                }
                else
                {
                    // Enemy case uses path distance with no direction restriction.
                    dist = source.GetPathDistance(possibleTarget);
                }
                if (nearByTarget == null || dist < minDist)
                {
                    nearByTarget = possibleTarget;
                    minDist = dist;
                }
            }

            return nearByTarget;
        }

        /// <summary>
        /// 返回距离最近的英雄
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public Warrior GetNearestHero(Warrior source)
        {
            int minDist = 0;
            Warrior nearByHero = null;

            // Searches only the living heroes list, not the whole roster.
            var count = heros.Count;
            for (int i = 0; i < count; ++i)
            {
                var possibleTarget = heros.Get(i);

                if (possibleTarget.IsFighting)
                {
                    var dist = source.GetPathDistance(possibleTarget);
                    if (nearByHero == null || dist < minDist)
                    {
                        nearByHero = possibleTarget;
                        minDist = dist;
                    }
                }
            }

            return nearByHero;
        }

        /// <summary>
        /// 最近的士兵
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public Warrior GetNearestSoldier(Warrior source)
        {
            int minDist = 0;
            Warrior nearBySoldier = null;

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var possibleTarget = itemArray[i];

                // Soldier here means any fighting warrior that is neither a hero nor a wall.
                if (!possibleTarget.IsHero && !possibleTarget.IsWall && possibleTarget.IsFighting)
                {
                    var dist = source.GetPathDistance(possibleTarget);
                    if (nearBySoldier == null || dist < minDist)
                    {
                        nearBySoldier = possibleTarget;
                        minDist = dist;
                    }
                }
            }

            return nearBySoldier;
        }

        /// <summary>
        /// 返回距离最近的正前战士
        /// </summary>
        /// <param name="source"></param>
        /// <param name="spellConfig"></param>
        /// <returns></returns>
        public Warrior GetNearestFrontTarget(Warrior source, SpellConfig spellConfig)
        {
            // Returns the nearest possible target, other than source, whose vertical span overlaps
            // source's, measured by horizontal distance.
            if (warriorsCount <= 0) return null;
            int minDistance = 0;
            Warrior nearByTarget = null;

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var possibleTarget = itemArray[i];
                if (source == possibleTarget) continue;
                if (!IsPossibleTarget(source, possibleTarget, spellConfig)) continue;
                if (!source.IsYIntersect(possibleTarget)) continue;

                var dist = source.GetDistanceX(possibleTarget);
                if (nearByTarget == null || dist < minDistance)
                {
                    nearByTarget = possibleTarget;
                    minDistance = dist;
                }
            }

            return nearByTarget;
        }

        /// <summary>
        /// 是否在正前方范围，不包含自己
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="attackRangeX"></param>
        /// <param name="attackRangeY"></param>
        /// <returns></returns>
        public static bool IsInFrontArea(Warrior source, Warrior target, int attackRangeX, int attackRangeY)
        {
            // Widens source's vertical span by attackRangeY on both sides and requires overlap
            // with the target's span.
            var heightY0 = source.top - attackRangeY;
            var heightY1 = source.bottom + attackRangeY;
            if (heightY0 < target.bottom && heightY1 > target.top)
            {
                // For a friend, same-Type warriors are excluded. The friend must be at or ahead of
                // source, and its near edge within attackRangeX of source's front edge. Example:
                // left-side source with right edge 10 and range 3 reaches a friend whose left edge
                // is 13, but not one at 14.
                if (source.isLeftSide == target.isLeftSide)
                {
                    if (source.Type == target.Type) return false;
                    if (source.isLeftSide)
                    {
                        return target.x - source.x >= 0 && !(source.right + attackRangeX < target.left);
                    }
                    else
                    {
                        return target.x - source.x <= 0 && !(source.left - attackRangeX > target.right);
                    }
                }
                else
                {
                    // For an enemy, only the horizontal distance against attackRangeX matters,
                    // inclusive.
                    return source.GetDistanceX(target) <= attackRangeX;
                }
            }
            return false;
        }

        public static bool IsInRoundArea(Warrior source, Warrior possibleTarget, int distanceX, int distanceY)
        {
            // The X bound is inclusive and the Y bound strict, so a target exactly distanceY away
            // vertically is outside.
            return (possibleTarget.GetDistanceX(source) <= distanceX) &&
                   (possibleTarget.GetDistanceY(source) < distanceY);
        }

        internal void SpellInterrupt()
        {
            // Only counted here. The count is exposed through SpellInterruptCount.
            ++spellInterruptCount;
        }

        internal bool GetRandomSpellSpot(out int targetX, out int targetY, Warrior source, SpellConfig spellConfig)
        {
            // Asks for at most one filtered target and aims at its position. Returns true only in
            // that case.
            var targets = GetTraceRandomTargets(source, spellConfig, 1);
            if (targets != null && targets.Length > 0)
            {
                targetX = targets[0].x;
                targetY = targets[0].y;
                return true;
            }
            else
            {
                // With no target, it picks a random spot horizontally between this army's wall
                // edge and the enemy's, vertically over the grid rows, converted to path units,
                // and returns false.
                var left = WallEdge;
                var right = enemy.WallEdge;
                targetX = BattleManager.RealToPathX(left + battleManager.random.Random(right - left));
                targetY = BattleManager.RealToPathY(battleManager.random.Random(battleManager.GridRows));
                return false;
            }
        }

        internal Warrior[] GetRushFrontTargets(Warrior source, SpellConfig spellConfig)
        {
            // For an around-position spell the configured width is halved, since it spans both
            // sides of source. Example: width 6 gives a reach of 3.
            var attackRangeX = spellConfig.affectWidth;
            var attackRangeY = spellConfig.affectHeight;

            if (spellConfig.targetPosition == SpellConfig.TargetPosition.arround)
            {
                attackRangeX /= 2;
            }

            // maxCount is 0 and filtering is off, so every matching warrior is returned, or null
            // if none matches.
            return GetTargets(source, spellConfig, 0, (Warrior target) =>
            {
                return source != target && IsInFrontArea(source, target, attackRangeX, attackRangeY);
            }, false);
        }

        public Warrior[] GetFrontTargets(Warrior source, SpellConfig spellConfig, int maxCount)
        {
            var attackRangeX = spellConfig.affectWidth;
            var attackRangeY = spellConfig.affectHeight;

            return GetTargets(source, spellConfig, maxCount, (Warrior target) =>
            {
                return source != target && IsInFrontArea(source, target, attackRangeX, attackRangeY);
            });
        }

        public Warrior[] GetMostFrontTargets(Warrior source, SpellConfig spellConfig, int maxCount)
        {
            // Captured before the lambda so each candidate is compared against source's vertical
            // center and half height as they stand at query time.
            var sourceY = source.Y;
            var sourceHalfHeight = source.halfHeight;
            return GetTargets(source, spellConfig, maxCount, (Warrior target) =>
            {
                return source != target && target.IsYIntersect(sourceY, sourceHalfHeight);
            });
        }


        public Warrior[] GetTraceRandomTargets(Warrior source, SpellConfig spellConfig, int maxCount)
        {
            // No geometric predicate: every possible target goes to spellConfig.Filter, which
            // applies maxCount.
            return GetTargets(source, spellConfig, maxCount, null);
        }

        internal Warrior[] GetRoundTargets(Warrior source, SpellConfig spellConfig, int maxCount)
        {
            var distanceX = spellConfig.affectWidth;
            var distanceY = spellConfig.affectHeight;
            return GetTargets(source, spellConfig, maxCount, (Warrior target) =>
            {
                return Army.IsInRoundArea(source, target, distanceX, distanceY);
            });
        }

        internal Warrior[] GetParabolaTargets(Warrior source, SpellConfig spellConfig, int maxCount)
        {
            int targetX, targetY;
            var distanceX = spellConfig.affectWidth;
            var distanceY = spellConfig.affectHeight;
            // The impact point comes from the spell config. Targets are then tested against that
            // point, not against source.
            spellConfig.GetParabolaPosition(source, out targetX, out targetY);
            return GetTargets(source, spellConfig, maxCount, (Warrior target) =>
            {
                return target.GetDistanceX(targetX) <= distanceX && target.GetDistanceY(targetY) < distanceY;
            });
        }

        internal Warrior[] GetAOETargets(Warrior source, int centerX, int centerY, int aoeWidth, int aoeHeight, SpellConfig spellConfig)
        {
            // The AOE box is centered on the given point, so each half-extent is half the size,
            // rounded down by integer division. Both bounds are inclusive here, unlike
            // IsInRoundArea.
            var distanceX = aoeWidth / 2;
            var distanceY = aoeHeight / 2;
            return GetTargets(source, spellConfig, 0, (Warrior target) =>
            {
                return target.GetDistanceX(centerX) <= distanceX && target.GetDistanceY(centerY) <= distanceY;
            }, false);
        }

        /// <summary>
        /// 取得有效的目标
        /// </summary>
        /// <param name="source"></param>
        /// <param name="spellConfig"></param>
        /// <param name="maxCount"></param>
        /// <param name="validTarget"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private Warrior[] GetTargets(Warrior source, SpellConfig spellConfig, int maxCount, ValidTarget validTarget, bool filter = true)
        {
            if (warriorsCount <= 0) return null;

            targets.Clear();

            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var possibleTarget = itemArray[i];
                if (IsPossibleTarget(source, possibleTarget, spellConfig))
                {
                    if (validTarget == null || validTarget(possibleTarget))
                    {
                        targets.Add(possibleTarget);
                    }
                }
            }
            if (filter)
            {
                return spellConfig.Filter(source, targets, maxCount);
            }
            else
            {
                if (targets.Count > 0)
                {
                    return targets.ToArray();
                }
                else return null;
            }
        }

        /// <summary>
        /// Records only warriors that count toward the result. For those, it also withdraws every
        /// halo they own from the army and lists dead heroes separately.
        /// </summary>
        public void AddToDead(Warrior deadWarrior)
        {
            if (deadWarrior.CountedToResult)
            {
                deadWarriors.Add(deadWarrior.warriorInfo);

                RemoveHalo(deadWarrior);

                if (deadWarrior.IsHero)
                {
                    deadHeros.Add(deadWarrior as Hero);
                }
            }
        }

        #endregion

        #region private functions

        /// <summary>
        /// Adds a warrior mid-battle and runs both start passes for it right away, since the
        /// army-wide StartFight has already happened.
        /// </summary>
        protected Warrior WalkInBattle(Warrior warrior)
        {
            if (AddWarrior(warrior))
            {
                warrior.StartFight();
                warrior.LateStartFight();
                return warrior;
            }
            return null;
        }

        /// <summary>
        /// Applies the army's active halos to the newcomer before it is announced and rostered, so
        /// it joins already buffed. Heroes inherit the current autoSpell setting.
        /// </summary>
        private bool AddWarrior(Warrior warrior)
        {
            if (halos != null)
            {
                halos.Foreach(warrior.AddHalo);
            }
            battleManager.FireAddWarrior(warrior);
            if (warrior.IsHero)
            {
                var hero = warrior as Hero;
                hero.spellBehavior.autoSpell = autoSpell;
                heros.Add(hero);
            }
            warriorsInBattle.Add(warrior);
            warrior.StartIdle();
            return true;
        }

        internal void SetAutoSpell(bool autoSpell)
        {
            this.autoSpell = autoSpell;
            heros.Foreach(hero => hero.spellBehavior.autoSpell = autoSpell);
        }

        /// <summary>
        /// Ignores a halo already active. Otherwise it applies the halo to currently fighting
        /// warriors only; later arrivals receive it through AddWarrior.
        /// </summary>
        internal void AddHalo(Halo halo)
        {
            if (halos == null)
            {
                halos = new CompactArray<Halo>();
            }
            if (halos.Contains(halo)) return;
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (warrior.IsFighting)
                {
                    warrior.AddHalo(halo);
                }
            }
            halos.Add(halo);
        }

        internal void RemoveHalo(Warrior owner, EffectConfig effectConfig)
        {
            if (halos != null)
            {
                // Matching halos are stripped from the warriors, then their slots are nulled and
                // compacted after the loop, so the iteration indices stay stable.
                halos.Foreach((halo, index) =>
                {
                    if (halo.getOwner() == owner && halo.getEffectConfig() == effectConfig)
                    {
                        RemoveHalo(halo);
                        halos.SetNull(index);
                    }
                });
                halos.Compact();
            }
        }

        private void RemoveHalo(Warrior owner)
        {
            if (halos != null)
            {
                halos.Foreach((halo, index) =>
                {
                    if (halo.getOwner() == owner)
                    {
                        RemoveHalo(halo);
                        halos.SetNull(index);
                    }
                });
                halos.Compact();
            }
        }

        /// <summary>
        /// Removes the halo only from warriors still fighting. The army's halos list is updated by
        /// the callers.
        /// </summary>
        private void RemoveHalo(Halo halo)
        {
            var count = warriorsInBattle.Count;
            var itemArray = warriorsInBattle.Items;
            for (int i = 0; i < count; ++i)
            {
                var warrior = itemArray[i];
                if (warrior.IsFighting)
                {
                    warrior.RemoveHalo(halo);
                }
            }
        }

        /// <summary>
        /// Normalizes walls to a one-column strip of full grid height at column GridColumns, which
        /// SetWarriorPosition maps to just outside the side's edge. Non-wall infos at leftGrid
        /// MaxColumns - 1 or beyond are dropped. The rest are sorted with compareWarrior before
        /// creation, which fixes the roster order.
        /// </summary>
        private void FillWarriors(IEnumerable<WarriorInfo> warriors)
        {
            if (warriors != null)
            {
                var filteredWarriors = new List<WarriorInfo>();
                foreach (var warriorInfo in warriors)
                {
                    if (warriorInfo.IsWall)
                    {
                        warriorInfo.leftGrid = battleManager.GridColumns;
                        warriorInfo.topGrid = 0;
                        // These assignments write into the info's config object, not into a local
                        // copy.
                        warriorInfo.config.gridWidth = 1;
                        warriorInfo.config.gridHeight = battleManager.GridRows;
                        filteredWarriors.Add(warriorInfo);
                    }
                    else if (warriorInfo.leftGrid < BattleManager.MaxColumns - 1)
                    {
                        filteredWarriors.Add(warriorInfo);
                    }
                }
                filteredWarriors.Sort(compareWarrior);
                foreach (var warriorInfo in filteredWarriors)
                {
                    var warrior = CreateWarrior(warriorInfo, false);
                    // Initial warriors are only added and set idle. StartFight and LateStartFight
                    // start them later for the whole army.
                    AddWarrior(warrior);
                }
            }
        }

        private Warrior CreateWarrior(WarriorInfo warriorInfo, bool ghost)
        {
            // Each warrior gets a fresh id from the battle manager and is bound to this army
            // before its grid cell is converted to a path position.
            var warrior = ArmyHelper.CreateWarrior(warriorInfo, armyInfo, battleManager.AllocateWarriorId(), ghost);
            warrior.Army = this;
            SetWarriorPosition(warrior, warriorInfo.leftGrid, warriorInfo.topGrid);
            return warrior;
        }

        #endregion

        /// <summary>
        /// Fighting is the initial state. Win and Lose are set by Win and Lose, and LateUpdate also
        /// sets Lose when no counted warriors remain.
        /// </summary>
        private enum State
        {
            Fighting,
            Win,
            Lose,
        }
    }
}
