/*
 * Picks one attack timing entry from a spell's list by weighted random choice and exposes that
 * entry's id, total time and do time. The constructor sums the possibility of each entry once, and
 * Reset draws against that sum and moves currentIndex, so the three properties change only after
 * Reset.
 */
using System;
using VALRORIO.Configs;
using VALRORIO.Utils;

namespace VALRORIO
{
    class AttackTimeControll
    {
        private int currentIndex;
        private SpellConfig.AttackTime[] attackTimes;
        /// <summary>
        /// Stays 0 when the single default entry is used or every possibility is 0; Reset then
        /// leaves currentIndex at 0.
        /// </summary>
        private float totalPosibility;
        public float TotalTime
        {
            get { return attackTimes[currentIndex].totalTime; }
        }
        public float DoTime
        {
            get { return attackTimes[currentIndex].doTime; }
        }
        public int Id
        {
            get
            {
                return attackTimes[currentIndex].id;
            }
        }

        public AttackTimeControll(SpellConfig.AttackTime[] attackTimes)
        {
            this.attackTimes = attackTimes;
            if (attackTimes == null || attackTimes.Length < 1)
            {
                this.attackTimes = new SpellConfig.AttackTime[] { new SpellConfig.AttackTime(0.1f, 0.1f) };
            }
            else
            {
                foreach (SpellConfig.AttackTime section in attackTimes)
                {
                    totalPosibility += section.possibility;
                }
            }
        }

        public void Reset(BattleRandom random)
        {
            if (totalPosibility > 0)
            {
                // Weights are subtracted until the draw drops to zero or below; e.g. possibilities
                // 2, 3, 5 and a draw of 4 give 2, then -1, so index 1 is chosen. If the draw never
                // reaches zero, the previous index remains.
                float rand = random.Random(totalPosibility);
                for (int i = 0; i < attackTimes.Length; i++)
                {
                    rand -= attackTimes[i].possibility;
                    if (rand <= 0)
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }
        }
    }
}
