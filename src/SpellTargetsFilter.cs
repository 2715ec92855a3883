/*
 * Target selection strategies: each filter gives every candidate a sortWeight, sorts the list in
 * ascending order of it and cuts it to maxCount, so the lowest weights become the chosen targets.
 * When maxCount is not below the candidate count, the list is returned in its given order and no
 * weights are written. The filters reorder and trim the list they receive and change sortWeight on
 * the warriors.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Configs;
using VALRORIO.Data;
using VALRORIO.Utils;

namespace VALRORIO
{
    abstract class SpellTargetsFilter
    {
        public abstract Warrior[] Filter(Warrior source, List<Warrior> targets, SpellConfig.TargetPriority targetPriority, int maxCount);
        /// <summary>
        /// Ascending order by sortWeight, so a lower weight ranks first.
        /// </summary>
        protected int Compare(Warrior w1, Warrior w2)
        {
            float value = w1.sortWeight - w2.sortWeight;
            if(value < 0)
            {
                return -1;
            }
            else if(value == 0)
            {
                return 0;
            }
            return 1;
        }
    }

    // 完全随机索敌，打乱目标，然后取固定数量的目标
    class RandomFilter : SpellTargetsFilter
    {
        public override Warrior[] Filter(Warrior source, List<Warrior> targets, SpellConfig.TargetPriority targetPriority, int maxCount)
        {
            if (maxCount < targets.Count)
            {
                // Count exceeds maxCount here, so a first target exists for any non-negative
                // maxCount; its battle random drives the shuffle.
                BattleRandom random = targets[0].Random;
                foreach (Warrior w in targets)
                {
                    // Weights start from random.Random(0.1f). Hero and heroWeakest add 1000 to
                    // soldiers so heroes rank first, and heroWeakest also adds HpRate times 100,
                    // e.g. 20 for a hero at 0.2 and 90 for one at 0.9.
                    w.sortWeight = random.Random(0.1f);
                    // 优先选择兵或主将
                    switch (targetPriority)
                    {
                        case SpellConfig.TargetPriority.hero:
                            if (w.IsSoldier)
                            {
                                w.sortWeight += 1000.0f;
                            }
                            break;
                        case SpellConfig.TargetPriority.heroWeakest:
                            if (w.IsSoldier)
                            {
                                w.sortWeight += 1000.0f;
                            }
                            w.sortWeight += w.HpRate * 100.0f;
                            break;
                    }
                }
                targets.Sort(Compare);
                // Keeps the first maxCount entries; e.g. 5 candidates with a maxCount of 2 drop
                // the last 3.
                targets.RemoveRange(maxCount, targets.Count - maxCount);
            }
            return targets.ToArray();
        }
    }

    // 最近距离优先
    class NearestFirstFilter : SpellTargetsFilter
    {
        public override Warrior[] Filter(Warrior source, List<Warrior> targets, SpellConfig.TargetPriority targetPriority, int maxCount)
        {
            if (maxCount < targets.Count)
            {
                foreach (Warrior w in targets)
                {
                    w.sortWeight = source.GetAbsoluteDistance(w);
                    WarriorInfo warriorInfo = w.warriorInfo;
                    // The grid terms break distance ties by topGrid, then by leftGrid; e.g.
                    // distance 3, topGrid 2 and leftGrid 1 give 3.021.
                    w.sortWeight += warriorInfo.topGrid * 0.01f + warriorInfo.leftGrid * 0.001f;

                    // 优先选择兵或主将
                    switch (targetPriority)
                    {
                        case SpellConfig.TargetPriority.hero:
                            if (w.IsSoldier)
                            {
                                // The 10000 offset puts soldiers behind heroes under the hero
                                // priority.
                                w.sortWeight += 10000.0f;
                            }
                            break;
                        case SpellConfig.TargetPriority.heroWeakest:
                            // The soldier offset is above the HP term's 10000, so soldiers still
                            // sort after every hero.
                            if (w.IsSoldier)
                            {
                                w.sortWeight += 20000.0f;
                            }
                            // For example, a hero at distance 3 with HpRate 0.5 weighs about 5003,
                            // so the lowest HP ranks first and distance only separates close HP
                            // values.
                            w.sortWeight += w.HpRate * 10000.0f;
                            break;
                    }
                }
                targets.Sort(Compare);
                targets.RemoveRange(maxCount, targets.Count - maxCount);
            }
            return targets.ToArray();
        }
    }

    // 最远距离优先
    class FarthestFirstFilter : SpellTargetsFilter
    {
        public override Warrior[] Filter(Warrior source, List<Warrior> targets, SpellConfig.TargetPriority targetPriority, int maxCount)
        {
            if (maxCount < targets.Count)
            {
                foreach (Warrior w in targets)
                {
                    // The negated distance ranks farther targets first; e.g. distances 5 and 2
                    // give -5 and -2. The grid tie-break and priority offsets match those of
                    // NearestFirstFilter.
                    w.sortWeight = -source.GetAbsoluteDistance(w);
                    WarriorInfo warriorInfo = w.warriorInfo;
                    w.sortWeight += warriorInfo.topGrid * 0.01f + warriorInfo.leftGrid * 0.001f;

                    // 优先选择兵或主将
                    switch (targetPriority)
                    {
                        case SpellConfig.TargetPriority.hero:
                            if (w.IsSoldier)
                            {
                                w.sortWeight += 10000.0f;
                            }
                            break;
                        case SpellConfig.TargetPriority.heroWeakest:
                            if (w.IsSoldier)
                            {
                                w.sortWeight += 20000.0f;
                            }
                            w.sortWeight += w.HpRate * 10000.0f;
                            break;
                    }
                }
                targets.Sort(Compare);
                targets.RemoveRange(maxCount, targets.Count - maxCount);
            }
            return targets.ToArray();
        }
    }
}
