/*
 * Replays a recorded battle. Prepare loads both armies with the recorded seed and mode and queues
 * the recorded manipulations, and each Update then hands the manipulations that are due to the
 * battle manager. Prepare must run before Update, because Update uses the battle manager that
 * Prepare stores.
 */
using VALRORIO.Data;
using VALRORIO.Utils;

namespace VALRORIO
{
    class PlaybackPlayer
    {
        private Playback playback;
        private BattleManager battleManager;
        private CompactArray<Manipulation> manipulations = new CompactArray<Manipulation>();

        public PlaybackPlayer(Playback playback)
        {
            this.playback = playback;
        }

        public void Prepare(BattleManager battleManager)
        {
            this.battleManager = battleManager;
            battleManager.LoadArmy(playback.LeftArmy, playback.RightArmy, playback.RandomSeed, playback.Mode);

            this.manipulations.Clear();
            this.manipulations.AddRange(playback.Manipulations);
        }        

        /// <summary>
        /// Posts each queued manipulation whose Frame is at or before frame and stops at the first
        /// later one, so a later entry holds back all entries after it; e.g. frames 3, 5, 9 at
        /// frame 5 post the first two. Null slots are skipped, posted slots are nulled, and Compact
        /// removes them.
        /// </summary>
        public void Update(int frame)
        {
            int count = manipulations.Count;
            for (int i = 0; i < count; i++)
            {
                Manipulation manipulation = manipulations.Get(i);
                if (manipulation != null)
                {
                    if (manipulation.Frame <= frame)
                    {
                        battleManager.PostManipulationInternal(manipulation);
                        manipulations.SetNull(i);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            manipulations.Compact();
        }
    }
}
