/*
 * Collects the starting data of a battle and every manipulation recorded after Start, and packs
 * them into a Playback on request.
 */
using VALRORIO.Data;
using System.Collections.Generic;

namespace VALRORIO
{
    class PlaybackRecorder
    {
        private Playback playback = new Playback();
        private List<Manipulation> manipulations = new List<Manipulation>();

        public void Start(ArmyInfo leftArmy, ArmyInfo rightArmy, int randomSeed, BattleMode mode)
        {
            // Each Start creates a new Playback stamped with format version 5 and the current
            // config version, and clears the manipulation list, so every battle's record starts
            // empty.
            playback = new Playback();
            playback.Version = 5;
            playback.ConfigVersion = Configs.ConfigsManager.Instance.VersionId;
            playback.RandomSeed = randomSeed;
            playback.Mode = mode;
            playback.LeftArmy = leftArmy;
            playback.RightArmy = rightArmy;
            manipulations.Clear();
        }

        public void Record(Manipulation manipulation)
        {
            manipulations.Add(manipulation);
        }

        public Playback GetPlayback()
        {
            if (playback != null)
            {
                // The list is copied to an array on each call, so later Record calls do not change
                // an array already handed out.
                playback.Manipulations = manipulations.ToArray();
            }
            return playback;
        }
    }
}
