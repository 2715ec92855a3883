/*
 * Runs a two-army battle in fixed 50 FPS frames and converts between its engine, screen, world and
 * path-grid coordinates. PrepareFight seeds the shared random source and loads both armies through
 * LoadArmy, which sets the state to Ready; PrepareReplay hands that preparation to a
 * PlaybackPlayer. Fight moves Ready to Fighting. Update then turns real elapsed time into whole
 * frames and steps the armies, queued manipulations, path simulator and finish checks in a fixed
 * order. Finish ends the battle by throwing FinishException, which Update catches to leave its
 * frame loop, and each manipulation run by ExecuteManipulations is stamped with its frame and
 * recorded into the playback.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Utils;
using VALRORIO.Data;
using VALRORIO.Actions;
using VALRORIO.Path;

namespace VALRORIO
{
    public class BattleManager
    {
        /// <summary>
        /// The state is Unknown until the first LoadArmy, which sets Ready. Fight moves Ready to
        /// Fighting, and Finish or JumpToFinsh set Finished.
        /// </summary>
        public enum State
        {
            Unknown,
            Ready,
            Fighting,
            Finished,
        }

        public delegate void RunHandler();
        public delegate void WarriorHandler(Warrior warrior);
        public event WarriorHandler OnAddWarrior;
        public event RunHandler OnStart;
        public event RunHandler OnFinish;
        public event RunHandler OnJumpToEnd;
        public event RunHandler OnFreezingStart;
        public event RunHandler OnFreezingEnd;

        /// <summary>
        /// The simulation step is fixed: every frame advances 1/50 s, or 0.02 s, whatever rate the
        /// caller updates at.
        /// </summary>
        public const int FPS = 50;
        public const float FixedFrameTime = 1f / FPS;
        /// <summary>
        /// Each grid cell is 4 path cells across, as used by RealToPath and by the PathManager size
        /// in LoadArmy.
        /// </summary>
        public const int GridToPathScale = 4;

        State state = State.Unknown;
        internal BattleRandom random = new BattleRandom();
        internal ActionsPool actionsPool = new ActionsPool();
        internal DeltaHpManager deltaHpManager = new DeltaHpManager();
        /// <summary>
        /// This is a nesting count of freeze requests, and only PVE battles change it. While it is
        /// above zero, frames still pass but army actions are not updated.
        /// </summary>
        internal int freeze = 0;
        /// <summary>
        /// Manipulations wait here until the next ExecuteManipulations, which records and runs them
        /// in posting order.
        /// </summary>
        List<Manipulation> manipulations = new List<Manipulation>();
        bool failedByConstrain = false;
        float previousUpdatedTime = 0;
        /// <summary>
        /// This holds the fraction of a frame left over from one Update, which is added to the next
        /// call's elapsed time.
        /// </summary>
        float timeNotCounted = 0;
        /// <summary>
        /// Seconds of fighting left before a timeout is posted; 3600 s is 180000 frames at 50 FPS.
        /// </summary>
        float timeupLeftTime = 3600;
        int initialRandomSeed = 0;
        int frameCount = 0;
        int freezingFrameCount = 0;
        readonly int gridRows;
        readonly int gridColumns;
        readonly int gridCenterGap;
        readonly int maxColumns;
        float gridSize;
        float marginLeft;
        float marginTop;
        float marginRight;
        float left;
        float right;
        float top;
        float bottom;
        Army[] armies;
        PlaybackRecorder playbackRecorder;
        PlaybackPlayer playbackPlayer;
        BattleResult result;
        bool revertShow;
        int warriorId;
        PathManager simulator;
        FinishVerifier finishVerifier;

        /// <summary>
        /// Rounds a duration in seconds to whole frames, so 0.3 s gives 15 frames.
        /// </summary>
        public static int ToFrame(float duration)
        {
            return BattleMath.SafeRound(duration * FPS);
        }

        /// <summary>
        /// right and bottom hold the field's width and height in screen units, so one engine unit
        /// is one grid cell. With gridSize 10, 8 columns a side and a gap of 2, right is 180; with
        /// marginLeft 20, marginRight becomes 200.
        /// </summary>
        public BattleManager(float gridSize, int gridRows, int gridColumns, int gridCenterGap, float marginTop, float marginLeft)
        {
            this.gridSize = gridSize;
            this.gridRows = gridRows;
            this.gridColumns = gridColumns;
            this.gridCenterGap = gridCenterGap;

            left = 0;
            right = (gridColumns * 2 + gridCenterGap) * gridSize;
            top = 0;
            bottom = gridRows * gridSize;

            this.marginLeft = marginLeft;
            this.marginRight = marginLeft + right;
            this.marginTop = marginTop;

            // The column count never drops below 100, and it also sizes the path grid in LoadArmy.
            maxColumns = Math.Max(100, gridColumns * 2 + gridCenterGap);

            armies = new Army[2];
            armies[0] = new Army(this, 0, true);
            // The second army is given the full field width in columns, 2 × gridColumns +
            // gridCenterGap, where the first army is given 0.
            armies[1] =  new Army(this, gridColumns * 2 + gridCenterGap, false);
        }

        public int GridRows
        {
            get { return gridRows; }
        }

        public int GridColumns
        {
            get { return gridColumns; }
        }

        public int GridCenterGap
        {
            get { return gridCenterGap; }
        }

        public float GridSize
        {
            get { return gridSize; }
        }

        public int MaxColumns
        {
            get { return maxColumns; }
        }

        public BattleMode BattleMode
        {
            get;
            private set;
        }

        /// <summary>
        /// This is the army drawn on the left, swapped when revertShow was set by PrepareReplay.
        /// </summary>
        public Army ShowingLeftArmy
        {
            get { return revertShow ? RightArmy : LeftArmy; }
        }

        public Army LeftArmy
        {
            get { return armies[0]; }
        }

        public Army RightArmy
        {
            get { return armies[1]; }
        }

        public Hero LeftFirstHero
        {
            get { return LeftArmy.FirstHero; }
        }

        /// <summary>
        /// A battle counts as a replay only while the player is set; Finish and JumpToFinsh clear
        /// it.
        /// </summary>
        public bool IsReplay
        {
            get { return playbackPlayer != null; }
        }

        public int FrameCount
        {
            get { return frameCount; }
        }

        /// <summary>
        /// Frozen frames are left out, so 500 frames of which 100 were frozen give 8 s.
        /// </summary>
        public float FightingTotalTime
        {
            get { return (frameCount - freezingFrameCount) * FixedFrameTime; }
        }

        public int InitialRandomSeed
        {
            get { return initialRandomSeed; }
        }

        public bool IsFighting
        {
            get { return state == State.Fighting; }
        }

        public bool IsReady
        {
            get { return state == State.Ready; }
        }

        public bool IsFinished
        {
            get { return state == State.Finished; }
        }

        public bool FailedByConstrain
        {
            get { return failedByConstrain; }
        }

        public BattleResult Result
        {
            get { return result; }
        }

        public float PreviousUpdatedTime
        {
            get { return previousUpdatedTime; }
        }

        public float MarginLeft
        {
            get { return marginLeft; }
        }

        public float MarginRight
        {
            get { return marginRight; }
        }

        public float MarginTop
        {
            get { return marginTop; }
        }

        public float ScreenCenterX
        {
            get { return marginLeft + 0.5f * right; }
        }

        public float ScreenCenterY
        {
            get { return marginTop + bottom * 0.5f; }
        }

        public float WorldCenterX
        {
            get { return marginLeft + 0.5f * right; }
        }

        /// <summary>
        /// World Z runs opposite to engine Y, so the centre lies below marginTop, matching
        /// EngineToWorldZ.
        /// </summary>
        public float WorldCenterZ
        {
            get { return marginTop - bottom * 0.5f; }
        }

        public bool IsRevertShow
        {
            get { return revertShow; }
        }

        public int RandomCount
        {
            get { return random.Count; }
        }

        public float RandomLastValue
        {
            get { return random.LastValue; }
        }

        public int RandomSeed
        {
            get { return random.GetRandomSeed(); }
        }

        public bool IsFreezing
        {
            get { return freeze > 0; }
        }

        public State GetState()
        {
            return state;
        }

        internal int MinPathX
        {
            get { return 0; }
        }

        /// <summary>
        /// This is valid only after LoadArmy has created the path simulator.
        /// </summary>
        internal int MaxPathX
        {
            get
            {
                return simulator.Columns - 1;
            }
        }

        /// <summary>
        /// Only the first of several nested requests raises OnFreezingStart. In PVP the request is
        /// ignored.
        /// </summary>
        internal void RequestStartFreeze()
        {
            if(BattleMode == BattleMode.PVE)
            {
                ++freeze;
                if(freeze == 1)
                {
                    if (OnFreezingStart != null)
                    {
                        OnFreezingStart();
                    }
                }
            }
        }

        /// <summary>
        /// The count is clamped at zero, and OnFreezingEnd is raised whenever the count is zero
        /// after the decrement. In PVP the request is ignored.
        /// </summary>
        internal void RequestStopFreeze()
        {
            if(BattleMode == BattleMode.PVE)
            {
                --freeze;
                if(freeze < 0)
                {
                    freeze = 0;
                }
                if(freeze == 0)
                {
                    if(OnFreezingEnd != null)
                    {
                        OnFreezingEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Null army info leaves the manager untouched. The seed comes from ResetRandomSeed and
        /// reaches the recorder through LoadArmy. playbackPlayer is cleared before the auto-spell
        /// manipulations are posted, because PostManipulation drops them while it is set. They run
        /// and are recorded on the first frame.
        /// </summary>
        public void PrepareFight(ArmyInfo leftArmy, ArmyInfo rightArmy, BattleMode mode)
        {
            if(leftArmy == null || rightArmy == null)
            {
                return;
            }
            revertShow = false;
            playbackPlayer = null;
            LoadArmy(leftArmy, rightArmy, random.ResetRandomSeed(), mode);
            switch(mode)
            {
                case BattleMode.PVE:
                    PostManipulation(new AutoSpellManipulation(false, true));
                    break;
                case BattleMode.PVP:
                    PostManipulation(new AutoSpellManipulation(false, true));
                    PostManipulation(new AutoSpellManipulation(true, true));
                    break;
            }
        }

        public void PrepareReplay(Playback playback, bool revertShow)
        {
            this.revertShow = revertShow;
            playbackPlayer = new PlaybackPlayer(playback);
            playbackPlayer.Prepare(this);
        }

        /// <summary>
        /// StartFight runs on both armies before the state becomes Fighting, and LateStartFight
        /// runs after, so only LateStartFight sees IsFighting as true. In any state other than
        /// Ready this does nothing. The timeout clock is reset here for each fight.
        /// </summary>
        public void Fight()
        {
            if(state != State.Ready)
            {
                return;
            }

            timeupLeftTime = 3600;
            foreach(var i in armies)
            {
                i.StartFight();
            }
            state = State.Fighting;
            foreach(var i in armies)
            {
                i.LateStartFight();
            }
            if(OnStart != null)
            {
                OnStart();
            }
        }

        public Hero GetLeftHero(int heroType)
        {
            return LeftArmy.GetHero(heroType);
        }

        /// <summary>
        /// The first army is tested first, so where warriors of both armies overlap the point, its
        /// warrior is returned.
        /// </summary>
        public Warrior HitTestInScreen(float screenX, float screenY)
        {
            var x = ScreenToEngineX(screenX);
            var y = ScreenToEngineY(screenY);
            foreach(var i in armies)
            {
                var warrior = i.HitTest(x, y);
                if(warrior != null)
                {
                    return warrior;
                }
            }
            return null;
        }

        public void Update(float elapsedTime)
        {
            float newElapsedTime = timeNotCounted + elapsedTime;
            // With nothing carried over and 0.05 s elapsed, this gives 2 frames and leaves 0.01 s
            // for the next call. With less than one frame of time, no frame runs.
            int frames = (int)(newElapsedTime / FixedFrameTime);
            try
            {
                for(int _ = 0; _ < frames; _++)
                {
                    // Frames left after a finish are skipped, though Finish normally leaves the
                    // loop through its exception first.
                    if(state != State.Fighting)
                    {
                        continue;
                    }
                    // Within a frame the order is: actions (skipped while frozen), army updates,
                    // HP delta flush, late updates, the replay player, then manipulations. Input
                    // posted during a frame therefore acts after the armies have moved.
                    if(freeze == 0)
                    {
                        armies[0].UpdateActions();
                        armies[1].UpdateActions();
                    }
                    armies[0].Update();
                    armies[1].Update();
                    deltaHpManager.Flush();
                    armies[0].LateUpdate();
                    armies[1].LateUpdate();
                    if(playbackPlayer != null)
                    {
                        playbackPlayer.Update(frameCount);
                    }
                    ExecuteManipulations();
                    // A loss by the first army is checked first. The winner passed is the opposite
                    // of the losing army's side flag.
                    if(armies[0].IsLost)
                    {
                        Finish(!armies[0].IsLeftSide, false);
                    }
                    else if(armies[1].IsLost)
                    {
                        Finish(!armies[1].IsLeftSide, false);
                    }
                    // Frames counted while frozen are kept apart so that FightingTotalTime can
                    // leave them out.
                    ++frameCount;
                    if(freeze > 0)
                    {
                        ++freezingFrameCount;
                    }
                    else
                    {
                        // The path simulator and finish verifier only step on frames that are not
                        // frozen.
                        simulator.Update();
                        // A fight that has stalled ends as a timeout, on the same frame in a replay.
                        finishVerifier.Update();
                        if(finishVerifier.CanFinish)
                        {
                            Finish(false, true, false);
                        }
                    }
                    // The clock still runs while frozen. Once it is below zero, a
                    // TimeoutManipulation is posted on every frame and runs at the next frame's
                    // ExecuteManipulations.
                    timeupLeftTime -= FixedFrameTime;
                    if(timeupLeftTime < 0)
                    {
                        PostManipulationInternal(new TimeoutManipulation());
                    }
                }
            }
            catch(FinishException)
            {
                // Finish throws to leave the frame loop. Here pending actions are dropped, and a
                // running freeze is ended, raising OnFreezingEnd once.
                armies[0].ClearActions();
                armies[1].ClearActions();
                if(freeze > 0)
                {
                    freeze = 0;
                    if(OnFreezingEnd != null)
                    {
                        OnFreezingEnd();
                    }
                }
            }
            // All frames counted at the start are treated as consumed, even when a finish ended
            // the loop early, so time after a finish is not carried over.
            previousUpdatedTime = FixedFrameTime * frames;
            timeNotCounted = newElapsedTime - previousUpdatedTime;
        }

        /// <summary>
        /// Ends at once with no winner: pending manipulations run and are recorded, both armies
        /// lose, and the result receives the playback through InitiateJump. Unlike Finish, it
        /// throws nothing and raises OnJumpToEnd instead of OnFinish.
        /// </summary>
        public void JumpToFinsh()
        {
            if(state == State.Finished)
            {
                return;
            }

            ExecuteManipulations();
            state = State.Finished;

            foreach(var i in armies)
            {
                i.Lose();
            }
            playbackPlayer = null;
            result.InitiateJump(playbackRecorder.GetPlayback());
            if(OnJumpToEnd != null)
            {
                OnJumpToEnd();
            }
        }

        public void Finish(bool leftWin, bool failedByConstrain = false)
        {
            Finish(leftWin, false, failedByConstrain);
        }

        /// <summary>
        /// This acts only while Fighting, and then always throws FinishException after OnFinish.
        /// Update catches it, but a call from elsewhere receives it.
        /// </summary>
        public void Finish(bool leftWin, bool isTimeout, bool failedByConstrain)
        {
            if(state == State.Fighting)
            {
                state = State.Finished;

                // rightWin is fixed before the constraint check, so a left win that fails
                // PassConstrains makes both armies lose.
                bool rightWin = !leftWin;
                if(leftWin && !LeftArmy.PassConstrains())
                {
                    leftWin = false;
                    failedByConstrain = true;
                }

                this.failedByConstrain = failedByConstrain;
                foreach(var i in armies)
                {
                    if(i.IsLeftSide)
                    {
                        if(leftWin)
                        {
                            i.Win();
                        }
                        else
                        {
                            i.Lose();
                        }
                    }
                    else
                    {
                        if(rightWin)
                        {
                            i.Win();
                        }
                        else
                        {
                            i.Lose();
                        }
                    }
                }
                // The replay player is dropped before the result takes the recorded playback and
                // the dead-warrior lists of both armies.
                playbackPlayer = null;
                result.Initiate(leftWin, isTimeout, playbackRecorder.GetPlayback(), LeftArmy.deadWarriors, RightArmy.deadWarriors);

                if(OnFinish != null)
                {
                    OnFinish();
                }
                throw new FinishException();
            }
        }

        /// <summary>
        /// This is ignored while a replay player is set. PostManipulationInternal queues in every
        /// case.
        /// </summary>
        public void PostManipulation(Manipulation manipulation)
        {
            if(playbackPlayer == null)
            {
                manipulations.Add(manipulation);
            }
        }

        internal void PostManipulationInternal(Manipulation manipulation)
        {
            manipulations.Add(manipulation);
        }

        /// <summary>
        /// Runs a whole battle with no frame pacing by the caller: prepare, start, then step to the
        /// end.
        /// </summary>
        public BattleResult FightToEnd(ArmyInfo leftArmyConfig, ArmyInfo rightArmyConfig, BattleMode mode)
        {
            PrepareFight(leftArmyConfig, rightArmyConfig, mode);
            Fight();
            return UpdateToEnd();
        }

        public BattleResult ReplayToEnd(Playback playback)
        {
            PrepareReplay(playback, false);
            Fight();
            return UpdateToEnd();
        }

        public float EngineToScreenSize(float engineSize)
        {
            return engineSize * gridSize;
        }

        /// <summary>
        /// Mirrors the field when revertShow is set. With marginLeft 20, marginRight 200 and
        /// gridSize 10, engine x 3 maps to 50, or to 170 when mirrored.
        /// </summary>
        public float EngineToScreenX(float engineX)
        {
            if(revertShow)
            {
                return marginRight - engineX * gridSize;
            }
            else
            {
                return marginLeft + engineX * gridSize;
            }
        }

        internal float PathToScreenX(float pathX)
        {
            return EngineToScreenX(PathToRealX(pathX));
        }

        internal float PathToScreenY(float pathY)
        {
            return EngineToScreenY(PathToRealY(pathY));
        }

        internal float PathToWorldX(float pathX)
        {
            return EngineToWorldX(PathToRealX(pathX));
        }

        internal float PathToWorldZ(float pathY)
        {
            return EngineToWorldZ(PathToRealY(pathY));
        }

        public float EngineToScreenY(float engineY)
        {
            return marginTop + engineY * gridSize;
        }

        /// <summary>
        /// This is the inverse of EngineToScreenX and mirrors the same way.
        /// </summary>
        public float ScreenToEngineX(float screenX)
        {
            if(revertShow)
            {
                return -(screenX - marginRight) / gridSize;
            }
            else
            {
                return (screenX - marginLeft) / gridSize;
            }
        }

        public float ScreenToEngineY(float screenY)
        {
            return (screenY - marginTop) / gridSize;
        }

        public float EngineToWorldX(float engineX)
        {
            if(revertShow)
            {
                return marginRight - engineX * gridSize;
            }
            else
            {
                return marginLeft + engineX * gridSize;
            }
        }

        public float EngineToWorldZ(float engineY)
        {
            return marginTop - engineY * gridSize;
        }

        /// <summary>
        /// Directions are only flipped; no margin or scale applies to them.
        /// </summary>
        public float EngineToWorldDirX(float engineDirX)
        {
            return revertShow ? -engineDirX : engineDirX;
        }

        public float EngineToWorldDirZ(float engineDirY)
        {
            return -engineDirY;
        }

        /// <summary>
        /// Ids start at 0 in each battle, because Clear resets the counter.
        /// </summary>
        public int AllocateWarriorId()
        {
            return warriorId++;
        }

        /// <summary>
        /// result is null only before the first LoadArmy, since Clear always creates a new one.
        /// </summary>
        public Playback GetPlayback()
        {
            if(result != null)
            {
                return result.Playback;
            }
            return null;
        }

        /// <summary>
        /// The random source is seeded before Clear, which leaves it alone. The path grid gets
        /// gridRows × 4 + 2 rows, one spare row at each edge that the +1 in RealToPathY skips, and
        /// MaxColumns × 4 columns; 5 grid rows give 22. Clear must run before the simulator,
        /// verifier and recorder are replaced.
        /// </summary>
        internal void LoadArmy(ArmyInfo leftArmyConfig, ArmyInfo rightArmyConfig, int randomSeed, BattleMode mode)
        {
            state = State.Ready;
            BattleMode = mode;
            initialRandomSeed = randomSeed;
            random.SetRandomSeed(randomSeed);
            Clear();
            simulator = new PathManager(gridRows * GridToPathScale + 2, MaxColumns * GridToPathScale);
            finishVerifier = new FinishVerifier(LeftArmy, RightArmy);
            playbackRecorder = new PlaybackRecorder();
            playbackRecorder.Start(leftArmyConfig, rightArmyConfig, randomSeed, mode);

            // In PVP both armies get true. In PVE the flag follows IsRevertShow, and the two flags
            // always differ.
            bool leftIsLeft = false;
            bool rightIsLeft = false;
            switch(mode)
            {
                case BattleMode.PVP:
                    leftIsLeft = rightIsLeft = true;
                    break;
                case BattleMode.PVE:
                    leftIsLeft = !IsRevertShow;
                    rightIsLeft = !leftIsLeft;
                    break;
            }
            LeftArmy.LoadArmy(leftArmyConfig, RightArmy, leftIsLeft);
            RightArmy.LoadArmy(rightArmyConfig, LeftArmy, rightIsLeft);
        }

        /// <summary>
        /// Resets per-battle counters, pools, armies and queued manipulations, and starts a new
        /// result. It leaves the random source, state and mode alone, because LoadArmy sets those.
        /// </summary>
        public void Clear()
        {
            failedByConstrain = false;
            previousUpdatedTime = 0;
            timeNotCounted = 0;
            frameCount = 0;
            freezingFrameCount = 0;
            warriorId = 0;
            freeze = 0;
            deltaHpManager.Clear();
            actionsPool.Clear();
            foreach(var i in armies)
            {
                i.Clear();
            }
            manipulations.Clear();
            result = new BattleResult();
        }

        /// <summary>
        /// Converts engine units to path cells with rounding, so 2.5 becomes 10. The Y forms shift
        /// by one row: 2.5 becomes 11, and PathToRealY(11) gives back 2.5.
        /// </summary>
        internal static int RealToPath(float value)
        {
            return BattleMath.SafeRound(value * GridToPathScale);
        }

        internal static int RealToPathX(float value)
        {
            return RealToPath(value);
        }

        internal static int RealToPathY(float value)
        {
            return RealToPath(value) + 1;
        }

        internal static float PathToReal(float value)
        {
            return value / GridToPathScale;
        }

        internal static float PathToRealX(float value)
        {
            return PathToReal(value);
        }

        internal static float PathToRealY(float value)
        {
            return PathToReal(value - 1);
        }

        /// <summary>
        /// Shrinks the rectangle by one path cell on each side and passes that offset along. Left
        /// 8, top 4, 8 by 8 becomes 9, 5, 6 by 6.
        /// </summary>
        internal Agent AddAgent(int left, int top, int width, int height, int affectX, int affectY)
        {
            int offset = 1;
            return simulator.AddAgent(left + offset, top + offset, width - offset * 2, height - offset * 2, offset, affectX, affectY);
        }

        void ExecuteManipulations()
        {
            // Only the manipulations queued when the call starts are run, and the whole list is
            // cleared afterwards. Each one is stamped with the current frame and recorded before
            // it executes.
            int count = manipulations.Count;
            if(count > 0)
            {
                for(int i = 0; i < count; ++i)
                {
                    var manipulation = manipulations[i];
                    manipulation.Frame = frameCount;
                    playbackRecorder.Record(manipulation);
                    manipulation.Execute(this);
                }
                manipulations.Clear();
            }
        }

        internal void FireAddWarrior(Warrior warrior)
        {
            if(OnAddWarrior != null)
            {
                OnAddWarrior(warrior);
            }
        }

        /// <summary>
        /// Feeds 5 s, or 250 frames, per call until the battle is no longer Fighting. A battle
        /// that Fight did not start returns at once, with no result of its own.
        /// </summary>
        public BattleResult UpdateToEnd()
        {
            while(true)
            {
                Update(5);
                if(!IsFighting)
                {
                    break;
                }
            }
            return result;
        }
    }
}
