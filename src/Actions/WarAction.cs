/*
 * Base class for timed battle actions that run frame by frame. Start records the source, runs
 * StartInternal, and registers the action with the source. Each Update counts down delayFrame,
 * checks CanStartAction once when the delay expires, advances with UpdateInternal, calls Execute
 * according to executeType, and finishes when accumulatedFrame reaches durationFrame. Finish first
 * asks PreviewFinish, which subclasses use to keep running instead. OnFinished then resets state
 * and raises OnFinish.
 */
using System.Collections.Generic;
using VALRORIO.Utils;

namespace VALRORIO.Actions
{
    public abstract class WarAction
    {
        public delegate void RunHandler();

        public event RunHandler OnRestart
        {
            add
            {
                onRestart += value;
            }

            remove
            {
                onRestart -= value;
            }
        }

        public event RunHandler OnFinish
        {
            add
            {
                onFinish += value;
            }

            remove
            {
                onFinish -= value;
            }
        }

        public float Progress
        {
            get
            {
                // A zero duration counts as complete, which also avoids dividing by zero.
                if (durationFrame == 0)
                    return 1;

                return accumulatedFrame / (float)durationFrame;
            }
        }

        public Warrior Source
        {
            get
            {
                return source;
            }
        }

        public bool IsFinished
        {
            get
            {
                return isFinished;
            }
        }

        public ExecuteType ExecuteType
        {
            get
            {
                return executeType;
            }
        }

        public Warrior FirstTarget
        {
            get
            {
                return firstTarget;
            }
        }
        
        public int Index { get; set; }

        public float Duration
        {
            get
            {
                return durationFrame / (float)BattleManager.FPS;
            }

            internal set
            {
                SetDurationFrame(BattleManager.ToFrame(value));
            }
        }

        internal void SetDurationFrame(int frame)
        {
            // Zero frames becomes one, so the divisions by durationFrame here and in the weapon
            // subclasses don't meet zero once a duration has been set.
            if (frame == 0)
            {
                durationFrame = 1;
            }
            else
            {
                durationFrame = frame;
            }
        }

        internal void SetDelay(float delay)
        {
            delayFrame = BattleManager.ToFrame(delay);
        }

        public void Start(Warrior source, Warrior target)
        {
            // The targets are replaced rather than appended. A null target leaves the list empty.
            targets.Clear();
            if (target != null)
            {
                targets.Add(target);
            }

            Start(source);
        }

        public void Start(Warrior source, IEnumerable<Warrior> collection)
        {
            targets.Clear();
            if (collection != null)
            {
                targets.AddRange(collection);
            }

            Start(source);
        }
        public void Start(Warrior source)
        {
            this.source = source;
            // StartInternal runs before the source registers the action, so the action is
            // initialised when the source first sees it.
            StartInternal();
            source.AddAction(this);
        }

        protected virtual bool CanStartAction()
        {
            return true;
        }

        protected virtual void StartInternal()
        {
            accumulatedFrame = 0;
            isFinished = false;
            firstTarget = targets.Get(0);
        }

        internal void Finish()
        {
            // When PreviewFinish returns false, OnFinished is skipped and the action keeps
            // running, for example after a bounce.
            if (PreviewFinish())
            {
                OnFinished();
            }
        }

        internal void ClearDuration()
        {
            // A zero duration makes the end check pass on the next Update, so the action finishes
            // then.
            durationFrame = 0;
        }

        protected virtual bool PreviewFinish()
        {
            return true;
        }

        protected virtual void OnFinished()
        {
            delayFrame = 0;
            durationFrame = 0;
            accumulatedFrame = 0;
            // executeType goes back to the default so a reused instance does not inherit an old
            // mode.
            this.executeType = ExecuteType.OnFinished;
            targets.Clear();
            this.firstTarget = null;
            // Handlers run before isFinished is set, so during the callback IsFinished still reads
            // false.
            FireFinished();
            isFinished = true;
        }

        internal void FireFinished()
        {
            if (onFinish != null)
            {
                onFinish();
            }
        }

        protected void Restart()
        {
            // StartInternal runs again without registering with the source a second time.
            StartInternal();
            if (onRestart != null)
            {
                onRestart();
            }
        }

        public void Update(int elapsedFrame)
        {
            if (isFinished)
                return;
            
            // For example, with delayFrame 2 and one frame per update, the counter goes to 1 and
            // then 0 and the action waits. On the third update it reaches -1 and starts. After
            // that the check is not entered again.
            if (delayFrame >= 0)
            {
                delayFrame -= elapsedFrame;
                if (delayFrame >= 0)
                    return;

                if (CanStartAction())
                {
                    source.FireStartAction(this);
                }
                else
                {
                    Finish();
                    return;
                }
            }

            UpdateInternal();

            // UpdateInternal can finish the action, so Execute must not run after that.
            if (isFinished)
                return;

            switch (executeType)
            {
                case ExecuteType.PerSecond:
                    // accumulatedFrame has already been incremented, so the first execution comes
                    // after FPS frames, then after 2·FPS frames, and so on.
                    if (accumulatedFrame % BattleManager.FPS == 0)
                    {
                        Execute();
                    }
                    break;
                case ExecuteType.Always:
                    Execute();
                    break;
            }

            // A negative durationFrame never ends by time.
            if (durationFrame >= 0 && accumulatedFrame >= durationFrame)
            {
                if (executeType == ExecuteType.OnFinished)
                {
                    Execute();
                }

                Finish();
            }
        }

        protected virtual void UpdateInternal()
        {
            ++accumulatedFrame;
        }

        protected virtual void Execute()
        {
        }

        #region Variables

        /// <summary>
        /// These are frames elapsed since the last start or restart.
        /// </summary>
        protected int accumulatedFrame;
        protected int durationFrame;

        internal bool isFinished;

        internal ExecuteType executeType;

        private RunHandler onRestart;
        private RunHandler onFinish;

        internal int delayFrame;

        protected Warrior source;
        protected CompactArray<Warrior> targets = new CompactArray<Warrior>();
        protected Warrior firstTarget;

        #endregion
    }
}
