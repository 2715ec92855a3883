/*
 * Moves a rectangular, grid-occupying agent cell by cell toward a target agent, keeping its cells
 * registered with a PathManager. Run chooses the next step: continue a stored path, step straight
 * toward the target, or, after repeated blocking, book a free slot near the target and fetch a
 * path to it. Update advances the current step with an integer progress counter and produces
 * smooth interpolated centre coordinates. Occupancy moves to the destination when a step starts,
 * so the paint calls for leftTop and nextLeftTop must stay paired. LeftTop is the cell coordinate
 * value, and Node holds a cell's parent, G, H and F = G + H search costs with an open or closed
 * state.
 */
using System.Collections.Generic;
using VALRORIO.Utils;
using System;
namespace VALRORIO.Path
{

    internal class Agent
    {
        /// <summary>
        /// Progress units per step. A step finishes when process reaches 1000, and any remainder
        /// carries into the next step.
        /// </summary>
        const int MaxProcess = 1000;
        /// <summary>
        /// Per-call multiplier in Update: process grows by speed * speedScale * 20 / 3. At speed 10
        /// on a straight step that adds 200, so the step takes 5 calls.
        /// </summary>
        const int FrameProcess = 20;
        /// <summary>
        /// While true, Update returns at once. Initiate sets it, and Update sets it whenever it
        /// cannot start a step.
        /// </summary>
        public bool Locked { set; get; }
        public bool IsRunning { get { return running; } }
        public int speed;
        public float interpolateX;
        public float interpolateY;
        internal int width;
        internal int height;
        /// <summary>
        /// Extra margin in cells added on every side of the width-by-height box, both when painting
        /// and in the Slot bounds.
        /// </summary>
        internal int penaltySize;
        /// <summary>
        /// Extra reach subtracted in GetPathDistance, so the agent counts as in range this many
        /// cells before touching the target.
        /// </summary>
        internal int affectX;
        internal int affectY;
        private bool dead;
        private PathManager manager;
        private bool running;
        private LeftTop leftTop;
        /// <summary>
        /// Destination cell of the step in progress. Its box is the one painted while running is
        /// true.
        /// </summary>
        private LeftTop nextLeftTop;
        private int process;
        /// <summary>
        /// 3 for straight steps and 2 for diagonal ones, set by StartNextStep.
        /// </summary>
        private int speedScale;
        /// <summary>
        /// Slot near the target reserved with the book flag while a path is held.
        /// </summary>
        private LeftTop targetLeftTop;
        private Agent targetAgent;
        public LeftTop LeftTop { get { return leftTop; } }
        public int XDirect { get { return nextLeftTop.left - leftTop.left; } }
        public int YDirect { get { return nextLeftTop.top - leftTop.top; } }
        /// <summary>
        /// While running, occupancy has already moved to nextLeftTop, so these bounds and X and Y
        /// report the destination, padded by penaltySize.
        /// </summary>
        public int SlotLeft { get { return (running ? nextLeftTop.left : leftTop.left) - penaltySize; } }
        public int SlotTop { get { return (running ? nextLeftTop.top : leftTop.top) - penaltySize; } }
        public int SlotRight { get { return (running ? nextLeftTop.left : leftTop.left) + width + penaltySize; } }
        public int SlotBottom { get { return (running ? nextLeftTop.top : leftTop.top) + height + penaltySize; } }
        /// <summary>
        /// Integer half size: a width of 3 gives left + 1.
        /// </summary>
        public int X { get { return (running ? nextLeftTop.left : leftTop.left) + width / 2; } }
        public int Y { get { return (running ? nextLeftTop.top : leftTop.top) + height / 2; } }
        /// <summary>
        /// Cell indices still to walk, with the next step first; manager.GetLeft and GetTop turn
        /// each one into coordinates. A non-empty path means targetLeftTop is booked.
        /// </summary>
        private List<int> path = new List<int>();
        /// <summary>
        /// waitCount starts at 1, so the first blocked straight move in Run already triggers a path
        /// search.
        /// </summary>
        public void Initiate(int left, int top, int width, int height, int penaltySize, int affectX, int affectY, PathManager manager)
        {
            this.leftTop.left = left;
            this.leftTop.top = top;
            this.width = width;
            this.height = height;
            this.penaltySize = penaltySize;
            this.affectX = affectX;
            this.affectY = affectY;
            this.manager = manager;
            this.waitCount = 1;
            InterpolateLeftTop(leftTop.left, leftTop.top);
            Paint(true);
            Locked = true;
        }

        public void Remove()
        {
            // Occupancy is cleared only when the manager reports the removal, but the agent is
            // marked dead either way. A dead agent ignores translation calls and is dropped as a
            // target by others.
            if (manager.RemoveAgent(this))
            {
                ClearPaint();
            }
            this.dead = true;
        }

        /// <summary>
        /// Unpaints whichever box is currently registered (the destination while running), drops
        /// the path and its booking, and abandons the step with progress reset to 0.
        /// </summary>
        void ClearPaint()
        {
            if (running)
            {
                PaintNext(false);
            }
            else
            {
                Paint(false);
            }
            ClearPath();
            this.running = false;
            process = 0;
        }
        /// <summary>
        /// Takes centre coordinates and converts them to a top-left cell by subtracting half the
        /// size. It keeps the given float centre as the interpolated position instead of the
        /// cell-derived one.
        /// </summary>
        public void TranslateTo(float x, float y)
        {
            if (dead) return;
            interpolateX = x;
            interpolateY = y;
            TranslateToLeftTop(BattleMath.SafeRound(x - .5f * width), BattleMath.SafeRound(y - .5f * height), false);
        }
        internal void TranslateToLeftTop(int left, int top, bool setInterpolate = true)
        {
            if (dead) return;
            // Same cell: return before ClearPaint so a running step or path is not cancelled.
            if (this.leftTop.left == left && this.leftTop.top == top) return;
            ClearPaint();
            if (setInterpolate)
            {
                interpolateX = left + .5f * width;
                interpolateY = top + .5f * height;
            }
            this.leftTop.left = left;
            this.leftTop.top = top;
            Paint(true);
        }
        internal bool MoveToNormalPosition(bool preferMoveLeft)
        {
            return manager.MoveToNormalPosition(this, preferMoveLeft);
        }

        /// <summary>
        /// Per-axis gap between this box at its current cell and the target's box at its
        /// destination if it is moving, or 0 on an axis where they overlap. With this at left 0 and
        /// width 2 and the target at left 5, the gap is 5 - 2 = 3. With the target at left -4 and
        /// width 3, it is -4 + 3 = -1.
        /// </summary>
        public Int2 GetDistance(Agent targetAgent)
        {
            var targetLeftTop = targetAgent.running ? targetAgent.nextLeftTop : targetAgent.leftTop;
            var left = targetLeftTop.left - this.leftTop.left;
            if (left > 0)
            {
                left -= this.width;
                if (left < 0) left = 0;
            }
            else if (left < 0)
            {
                left += targetAgent.width;
                if (left > 0) left = 0;
            }
            var top = targetLeftTop.top - this.leftTop.top;
            if (top > 0)
            {
                top -= this.height;
                if (top < 0) top = 0;
            }
            else if (top < 0)
            {
                top += targetAgent.height;
                if (top > 0) top = 0;
            }
            return new Int2(left, top);
        }
        /// <summary>
        /// Like GetDistance, but it also subtracts affectX or affectY and both penalty margins,
        /// with one cell less on the vertical axis. Run treats a zero result as in range. With
        /// width 2, affectX 1 and no penalties, a target at left 5 gives 5 - 3 = 2.
        /// </summary>
        public Int2 GetPathDistance(Agent targetAgent)
        {
            var targetLeftTop = targetAgent.running ? targetAgent.nextLeftTop : targetAgent.leftTop;
            var left = targetLeftTop.left - this.leftTop.left;
            if (left > 0)
            {
                left -= this.width + this.affectX + this.penaltySize + targetAgent.penaltySize;
                if (left < 0) left = 0;
            }
            else if (left < 0)
            {
                left += targetAgent.width + this.affectX + this.penaltySize + targetAgent.penaltySize;
                if (left > 0) left = 0;
            }
            var top = targetLeftTop.top - this.leftTop.top;
            if (top > 0)
            {
                top -= this.height + this.affectY + this.penaltySize + targetAgent.penaltySize - 1;
                if (top < 0) top = 0;
            }
            else if (top < 0)
            {
                top += targetAgent.height + this.affectY + this.penaltySize + targetAgent.penaltySize - 1;
                if (top > 0) top = 0;
            }
            return new Int2(left, top);
        }
        public bool HasTarget()
        {
            return targetAgent != null && !targetAgent.dead;
        }
        public void SetTarget(Agent toAgent)
        {
            // A dead target counts as none. Setting the same target again returns early, so the
            // current path survives.
            if (toAgent != null && toAgent.dead) toAgent = null;
            if (targetAgent == toAgent) return;
            ChangeTarget(toAgent);
        }
        void ChangeTarget(Agent targetAgent)
        {
            this.targetAgent = targetAgent;
            ClearPath();
        }
        /// <summary>
        /// Counts blocked straight moves in Run, and a path search happens when it reaches
        /// maxWaitCount. After a failed search it is 0, so the next search comes on the second
        /// later block. After a successful one it is 1, so the next block searches at once.
        /// </summary>
        int waitCount;
        const int maxWaitCount = 2;
        /// <summary>
        /// Returns true when a step is in progress or was started, or when there is no target.
        /// Returns false when already in range or blocked.
        /// </summary>
        public bool Run()
        {
            if (running) return true;
            // 如果没有目标，那么则向右移动
            if (targetAgent == null) return true;
            if (this.path.Count > 0)
            {
                if (manager.CanPass(this, this.path[0]))
                {
                    MoveNextStep();
                    return true;
                }
                else
                {
                    // A blocked next path cell discards the whole path and releases its booking,
                    // falling back to a straight move or a new search.
                    ClearPath();
                }
            }
            var xy = GetPathDistance(this.targetAgent);
            if (xy.IsZero) return false;
            if (manager.MoveStraightTo(this, xy, ref this.nextLeftTop))
            {
                StartNextStep();
                return true;
            }
            else if (++waitCount >= maxWaitCount)
            {
                // Books a free slot near the target first and only then pathfinds to it;
                // Book(true) reserves that slot while the path is walked.
                if (manager.GetAvailableSlot(this, this.targetAgent, ref this.targetLeftTop))
                {
                    if (manager.GetPath(this, this.targetLeftTop, ref this.path))
                    {
                        this.waitCount = 1;
                        Book(true);
                        MoveNextStep();
                        return true;
                    }
                }
                waitCount = 0;
            }
            return false;
        }
        void ClearPath()
        {
            if (this.path.Count > 0)
            {
                Book(false);
                this.path.Clear();
            }
        }

        void MoveNextStep()
        {
            // The index is read before ClearPath runs on the last entry, which also releases the
            // booking.
            var index = this.path[0];
            if (this.path.Count == 1)
            {
                this.ClearPath();
            }
            else
            {
                this.path.RemoveAt(0);
            }
            var top = manager.GetTop(index);
            var left = manager.GetLeft(index);
            this.nextLeftTop.left = left;
            this.nextLeftTop.top = top;
            StartNextStep();
        }

        void StartNextStep()
        {
            // Diagonal steps use scale 2 instead of 3 and so need more calls. At speed 10 a
            // diagonal step adds 400 / 3 = 133 per call and takes 8 calls, against 5 for a
            // straight step.
            this.speedScale = (nextLeftTop.left != leftTop.left && nextLeftTop.top != leftTop.top) ? 2 : 3;
            this.running = true;
            // Occupancy moves to the destination as the step starts, so others see those cells as
            // taken at once. Finish therefore does not repaint.
            Paint(false);
            PaintNext(true);
        }

        /// <summary>
        /// When idle it starts a step itself: one cell right when untargeted, the next path cell,
        /// or straight toward the target. It never runs a path search, and any failure sets Locked.
        /// A step started here also advances in the same call.
        /// </summary>
        internal void Update()
        {
            if (Locked) return;
            if (!running)
            {
                if (targetAgent != null && targetAgent.dead)
                {
                    // A target that died is dropped and the agent locks instead of moving on in
                    // this call.
                    ChangeTarget(null);
                    Locked = true;
                    return;
                }
                else if (targetAgent == null)
                {
                    this.nextLeftTop.Set(leftTop.left + 1, leftTop.top);
                    if (manager.CanPass(this, nextLeftTop))
                    {
                        StartNextStep();
                    }
                    else
                    {
                        Locked = true;
                        return;
                    }
                }
                else if (path.Count > 0)
                {
                    if (manager.CanPass(this, path[0]))
                    {
                        MoveNextStep();
                    }
                    else
                    {
                        Locked = true;
                        return;
                    }
                }
                else
                {
                    var xy = GetPathDistance(targetAgent);
                    if (!xy.IsZero && manager.MoveStraightTo(this, xy, ref this.nextLeftTop))
                    {
                        StartNextStep();
                    }
                    else
                    {
                        Locked = true;
                        return;
                    }
                }
            }
            if (running)
            {
                if (process < MaxProcess)
                {
                    // Evaluated left to right in integers: speed 10 diagonal gives 10 * 2 * 20 =
                    // 400, then 400 / 3 = 133.
                    process += speed * speedScale * FrameProcess / 3;
                    var percent = process / (float)MaxProcess;
                    InterpolateLeftTop(leftTop.left + (nextLeftTop.left - leftTop.left) * percent, leftTop.top + (nextLeftTop.top - leftTop.top) * percent);
                    if (process >= MaxProcess)
                    {
                        // Keeps the overshoot as progress for the next step instead of resetting
                        // to 0.
                        process -= MaxProcess;
                        Finish();
                    }
                }
            }
        }

        internal void Paint(bool add)
        {
            manager.Paint(leftTop, width, height, penaltySize, add, false);
        }
        internal void PaintNext(bool add)
        {
            manager.Paint(nextLeftTop, width, height, penaltySize, add, false);
        }

        /// <summary>
        /// Same painting as Paint but on the reserved slot with the book flag, so booked cells are
        /// marked separately from occupied ones.
        /// </summary>
        internal void Book(bool add)
        {
            manager.Paint(targetLeftTop, width, height, penaltySize, add, true);
        }

        void Finish()
        {
            this.running = false;
            // No repaint is needed, since the destination box was painted when the step started
            // and now equals leftTop.
            this.leftTop.Set(nextLeftTop);
        }
        void InterpolateLeftTop(float left, float top)
        {
            interpolateX = left + .5f * width;
            interpolateY = top + .5f * height;
        }
    }
    /// <summary>
    /// Cell coordinate pair. GetDistance is the Manhattan distance: (1,2) to (4,0) gives 3 + 2 = 5.
    /// </summary>
    struct LeftTop
    {
        public int left;
        public int top;
        public bool IsZero
        {
            get
            {
                return this.left == 0 && this.top == 0;
            }
        }
        public LeftTop(int left, int top)
        {
            this.left = left;
            this.top = top;
        }
        public void Set(LeftTop other)
        {
            this.left = other.left;
            this.top = other.top;
        }
        public void Set(int left, int top)
        {
            this.left = left;
            this.top = top;
        }
        public int GetDistance(int left, int top)
        {
            return Math.Abs(this.left - left) + Math.Abs(this.top - top);
        }
        public bool Equals(LeftTop other)
        {
            return this.left == other.left && this.top == other.top;
        }
    }
    /// <summary>
    /// Search record for one cell: G and H costs with F kept equal to their sum, a parent index for
    /// walking a route back, and a Normal, Open or Close state.
    /// </summary>
    struct Node
    {
        public State state;
        public int parentIndex;
        public int F;
        public int H;
        public int G;
        public void Initiate(int parentIndex, int h, int g)
        {
            this.parentIndex = parentIndex;
            this.H = h;
            this.G = g;
            this.F = H + G;
        }
        /// <summary>
        /// Replaces the parent and G but keeps H, then recomputes F.
        /// </summary>
        public void Change(int parentIndex, int g)
        {
            this.parentIndex = parentIndex;
            this.G = g;
            this.F = H + G;
        }
        public void Clear()
        {
            this.state = State.Normal;
            this.parentIndex = 0;
            this.G = 0;
            this.H = 0;
            this.F = 0;
        }
        public string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Parent:"); sb.Append(this.parentIndex); sb.AppendLine();
            sb.Append("F"); sb.Append(this.F); sb.AppendLine();
            sb.Append("G"); sb.Append(this.G); sb.AppendLine();
            sb.Append("H"); sb.Append(this.H); sb.AppendLine();
            return sb.ToString();
        }
        public enum State
        {
            Normal = 0,
            Close = 1,
            Open = 2,
        }
    }
}
