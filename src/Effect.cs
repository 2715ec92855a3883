/*
 * Holds the stacked status entries of one ability type on a warrior and keeps value as the sum of
 * the entry values. Add and Remove keep the owner's flags in step with the entries: each entry's
 * flags are added when it is stored and removed when it expires or is taken out. Update ages the
 * entries by frames and reports when none are left, so the caller can drop the effect.
 */
using System;
using VALRORIO.Utils;

namespace VALRORIO
{
    public class Effect
    {
        internal readonly AbilityType type;
        internal CompactArray<StatusDuration> durations = new CompactArray<StatusDuration>();
        internal float value;

        public AbilityType Type
        {
            get { return type; }
        }

        public float Value
        {
            get { return value; }
        }

        public CompactArray<StatusDuration> Durations
        {
            get { return durations; }

        }

        public Effect(AbilityType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Stat types count as bad only while the summed value is negative. Poison, faint and stone
        /// always count as bad, and every other type never does.
        /// </summary>
        public bool IsBad
        {
            get
            {
                switch(type)
                {
                    case AbilityType.hp:
                    case AbilityType.maxHp:
                    case AbilityType.physicalArmor:
                    case AbilityType.magicArmor:
                    case AbilityType.attack:
                    case AbilityType.ap:
                    case AbilityType.realPhysical:
                    case AbilityType.realMagic:
                    case AbilityType.critical:
                    case AbilityType.miss:
                    case AbilityType.shoot:
                    case AbilityType.tenacity:
                    case AbilityType.coolDownScale:
                    case AbilityType.moveSpeedScale:
                    case AbilityType.violenceScale:
                    case AbilityType.vamp:
                    case AbilityType.missAbs:
                    case AbilityType.criticalAbs:
                    case AbilityType.shootAbs:
                    case AbilityType.tenacityAbs:
                        return value < 0;
                    case AbilityType.poison:
                    case AbilityType.faint:
                    case AbilityType.stone:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Expired entries drop their flags and are nulled in place, then compacted in one pass.
        /// The total is recomputed only when Compact returns true. The method returns true once no
        /// entry is left.
        /// </summary>
        public bool Update(Warrior owner, int elapsedFrame)
        {
            int count = durations.Count;
            var items = durations.Items;
            for(int i = 0; i < count; ++i)
            {
                var duration = items[i];
                if(duration.Update(elapsedFrame))
                {
                    owner.RemoveFlags(duration.flags);
                    durations.SetNull(i);
                }
            }
            if(durations.Compact())
            {
                UpdateTotalValue();
            }
            return durations.IsEmpty;
        }

        /// <summary>
        /// The flags go to the owner before the entry is stored, and the total is recomputed on
        /// every add.
        /// </summary>
        public void Add(Warrior owner, int source, float value, float duration, int[] flags)
        {
            owner.AddFlags(flags);
            durations.Add(new StatusDuration(source, value, duration, flags));
            UpdateTotalValue();
        }

        /// <summary>
        /// Removes every entry from source, or only the first one when removeFirst is set, because
        /// the callback then returns true on the first match. If no entry matches, neither the
        /// flags nor the total change.
        /// </summary>
        public void Remove(Warrior owner, int source, bool removeFirst)
        {
            bool removed = false;
            durations.ForeachBreak((StatusDuration data, int index)=>
                {
                    if(data.source == source)
                    {
                        owner.RemoveFlags(data.flags);
                        durations.SetNull(index);
                        removed = true;
                        if(removeFirst)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            if(removed)
            {
                durations.Compact();
                UpdateTotalValue();
            }
        }

        /// <summary>
        /// Absorbs a positive amount from positive entries in order and returns what is left. With
        /// entries 30 and 50, an input of 60 leaves 0 and 20, so Value 20, and returns 0.
        /// Non-positive input is returned unchanged.
        /// </summary>
        public float Sorb(float value)
        {
            if(value > 0)
            {

                int count = durations.Count;
                var items = durations.Items;
                for(int i = 0; i < count; ++i)
                {
                    var item = items[i];
                    // Negative entries are skipped, so they never absorb any of the amount.
                    if(item.value > 0)
                    {
                        var val = item.value < value ? item.value : value;
                        value -= val;
                        item.value -= val;
                        if(value <= 0)
                        {
                            break;
                        }
                    }
                }
                UpdateTotalValue();
            }
            return value;
        }

        /// <summary>
        /// This takes no owner, so flags that the entries added stay on the warrior.
        /// </summary>
        public void Clear()
        {
            value = 0;
            durations.Clear();
        }

        void UpdateTotalValue()
        {
            value = 0;
            int count = durations.Count;
            var items = durations.Items;
            for(int i = 0; i < count; ++i)
            {
                value += items[i].value;
            }
        }
    }
}
