using System.Collections.Generic;
using VALRORIO.Data;

namespace VALRORIO
{
    /// <summary>
    /// How a fight ended, with the playback that replays it.
    /// </summary>
    public class BattleResult
    {
        public bool LeftWin { get; private set; }
        public bool IsTimeout { get; private set; }
        public Playback Playback { get; private set; }
        public List<WarriorInfo> LeftDeadWarriors { get; private set; }
        public List<WarriorInfo> RightDeadWarriors { get; private set; }

        /// <summary>
        /// The dead are copied, since the armies clear their lists when the next fight loads.
        /// </summary>
        internal void Initiate(bool leftWin, bool isTimeout, Playback playback, List<WarriorInfo> leftDead, List<WarriorInfo> rightDead)
        {
            LeftWin = leftWin;
            IsTimeout = isTimeout;
            Playback = playback;
            LeftDeadWarriors = new List<WarriorInfo>(leftDead);
            RightDeadWarriors = new List<WarriorInfo>(rightDead);
        }

        /// <summary>
        /// A fight jumped to its end: both sides lost, and no one is listed dead.
        /// </summary>
        internal void InitiateJump(Playback playback)
        {
            Playback = playback;
            LeftDeadWarriors = new List<WarriorInfo>();
            RightDeadWarriors = new List<WarriorInfo>();
        }
    }
}
