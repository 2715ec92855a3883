using System;
using System.Collections.Generic;
namespace VALRORIO.Path
{

    /// <summary>
    /// The grid the agents occupy. Index of a cell is top * Columns + left. Every agent paints its
    /// rectangle widened by its penalty on every side; cells outside the grid are never painted or
    /// passed.
    /// </summary>
    internal class PathManager
    {
        const int StraightCost = 10;
        const int DiagonalCost = 14;
        /// <summary>
        /// A* gives up after expanding this many nodes, so a blocked search never runs long.
        /// </summary>
        const int MaxClosedNodes = 4000;
        static readonly int[] neighbourX = { -1, 0, 1, -1, 1, -1, 0, 1 };
        static readonly int[] neighbourY = { -1, -1, -1, 0, 0, 1, 1, 1 };

        private readonly int rows;
        private readonly int columns;
        /// <summary>
        /// Counts per cell, so overlapping penalty margins of several agents unpaint correctly.
        /// </summary>
        private readonly int[] occupied;
        private readonly int[] booked;
        private readonly Node[] nodes;
        private readonly List<int> touchedNodes = new List<int>();
        private readonly List<OpenEntry> openHeap = new List<OpenEntry>();
        private readonly List<Agent> agents = new List<Agent>();
        private readonly HashSet<Agent> heldAgents = new HashSet<Agent>();
        /// <summary>
        /// Destination booked by each agent, recorded when GetPath succeeds (Agent books it right
        /// after) and dropped when the matching booking is unpainted.
        /// </summary>
        private readonly Dictionary<Agent, LeftTop> bookings = new Dictionary<Agent, LeftTop>();

        public int Columns { get { return columns; } }

        public PathManager(int rows, int columns)
        {
            this.rows = rows;
            this.columns = columns;
            this.occupied = new int[rows * columns];
            this.booked = new int[rows * columns];
            this.nodes = new Node[rows * columns];
        }

        public Agent AddAgent(int left, int top, int width, int height, int penalty, int affectX, int affectY)
        {
            var agent = new Agent();
            // The agent is held before Initiate so its first paint already counts as its own.
            agents.Add(agent);
            heldAgents.Add(agent);
            agent.Initiate(left, top, width, height, penalty, affectX, affectY, this);
            return agent;
        }

        public bool RemoveAgent(Agent agent)
        {
            if (!heldAgents.Remove(agent)) return false;
            agents.Remove(agent);
            return true;
        }

        /// <summary>
        /// Steps the agents in the order they were added, so a replay gives the same result.
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < agents.Count; ++i)
            {
                agents[i].Update();
            }
        }

        /// <summary>
        /// Adds or removes one count on every cell of the padded rectangle. Cells outside the grid
        /// are skipped silently (walls stand just outside it).
        /// </summary>
        public void Paint(LeftTop leftTop, int width, int height, int penaltySize, bool add, bool book)
        {
            var left = Math.Max(leftTop.left - penaltySize, 0);
            var top = Math.Max(leftTop.top - penaltySize, 0);
            var right = Math.Min(leftTop.left + width + penaltySize, columns);
            var bottom = Math.Min(leftTop.top + height + penaltySize, rows);
            var cells = book ? booked : occupied;
            var delta = add ? 1 : -1;
            for (int y = top; y < bottom; ++y)
            {
                var row = y * columns;
                for (int x = left; x < right; ++x)
                {
                    cells[row + x] += delta;
                }
            }
            if (book && !add)
            {
                ReleaseBooking(leftTop, width, height, penaltySize);
            }
        }

        void ReleaseBooking(LeftTop leftTop, int width, int height, int penaltySize)
        {
            // Live bookings never share a rectangle (a booking blocks every other agent), so at
            // most one entry matches and the search order does not matter.
            Agent owner = null;
            foreach (var pair in bookings)
            {
                var agent = pair.Key;
                if (pair.Value.Equals(leftTop) && agent.width == width && agent.height == height && agent.penaltySize == penaltySize)
                {
                    owner = agent;
                    break;
                }
            }
            if (owner != null)
            {
                bookings.Remove(owner);
            }
        }

        public bool CanPass(Agent agent, int index)
        {
            if (index < 0 || index >= occupied.Length) return false;
            return CanPass(agent, new LeftTop(GetLeft(index), GetTop(index)));
        }

        /// <summary>
        /// The padded rectangle must lie inside the grid, and no cell of it may be painted or
        /// booked by another agent.
        /// </summary>
        public bool CanPass(Agent agent, LeftTop leftTop)
        {
            var left = leftTop.left - agent.penaltySize;
            var top = leftTop.top - agent.penaltySize;
            var right = leftTop.left + agent.width + agent.penaltySize;
            var bottom = leftTop.top + agent.height + agent.penaltySize;
            if (left < 0 || top < 0 || right > columns || bottom > rows) return false;
            // The agent's own paint is taken off: one count inside its painted slot, when it is
            // held (a removed agent has no paint).
            var held = heldAgents.Contains(agent);
            var slotLeft = agent.SlotLeft;
            var slotTop = agent.SlotTop;
            var slotRight = agent.SlotRight;
            var slotBottom = agent.SlotBottom;
            // Booking rule: booked cells block every agent except the one that booked them, so an
            // agent can walk its own path into its own booked slot while others keep out.
            LeftTop bookedLeftTop;
            var hasBooking = bookings.TryGetValue(agent, out bookedLeftTop);
            var bookLeft = bookedLeftTop.left - agent.penaltySize;
            var bookTop = bookedLeftTop.top - agent.penaltySize;
            var bookRight = bookedLeftTop.left + agent.width + agent.penaltySize;
            var bookBottom = bookedLeftTop.top + agent.height + agent.penaltySize;
            for (int y = top; y < bottom; ++y)
            {
                var row = y * columns;
                for (int x = left; x < right; ++x)
                {
                    var count = occupied[row + x];
                    if (held && x >= slotLeft && x < slotRight && y >= slotTop && y < slotBottom) --count;
                    if (count > 0) return false;
                    count = booked[row + x];
                    if (hasBooking && x >= bookLeft && x < bookRight && y >= bookTop && y < bookBottom) --count;
                    if (count > 0) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One step from the current cell along the signs of gap. A blocked diagonal falls back to
        /// the x step, then the y step. When every try is blocked, next is left on the first try
        /// (so XDirect/YDirect still face the target) and false is returned. A zero gap gives false.
        /// </summary>
        public bool MoveStraightTo(Agent agent, Int2 gap, ref LeftTop next)
        {
            var dx = Math.Sign(gap.x);
            var dy = Math.Sign(gap.y);
            if (dx == 0 && dy == 0) return false;
            var current = agent.LeftTop;
            var first = new LeftTop(current.left + dx, current.top + dy);
            if (CanPass(agent, first))
            {
                next = first;
                return true;
            }
            if (dx != 0 && dy != 0)
            {
                var tryX = new LeftTop(current.left + dx, current.top);
                if (CanPass(agent, tryX))
                {
                    next = tryX;
                    return true;
                }
                var tryY = new LeftTop(current.left, current.top + dy);
                if (CanPass(agent, tryY))
                {
                    next = tryY;
                    return true;
                }
            }
            next = first;
            return false;
        }

        /// <summary>
        /// A free position from which the agent has the target in reach (path distance zero on
        /// both axes). The box scanned is where Agent.GetPathDistance gives zero, kept inside the
        /// grid, top to bottom and left to right; the nearest position to the agent wins and the
        /// first one scanned breaks ties.
        /// </summary>
        public bool GetAvailableSlot(Agent agent, Agent target, ref LeftTop slot)
        {
            // The target's cell, taken at its next cell while it runs, as GetPathDistance does.
            var targetLeft = target.SlotLeft + target.penaltySize;
            var targetTop = target.SlotTop + target.penaltySize;
            var reachX = agent.affectX + agent.penaltySize + target.penaltySize;
            var reachY = agent.affectY + agent.penaltySize + target.penaltySize - 1;
            var minLeft = Math.Max(targetLeft - agent.width - reachX, agent.penaltySize);
            var maxLeft = Math.Min(targetLeft + target.width + reachX, columns - agent.width - agent.penaltySize);
            var minTop = Math.Max(targetTop - agent.height - reachY, agent.penaltySize);
            var maxTop = Math.Min(targetTop + target.height + reachY, rows - agent.height - agent.penaltySize);
            var current = agent.LeftTop;
            var found = false;
            var best = new LeftTop();
            var bestDistance = int.MaxValue;
            for (int top = minTop; top <= maxTop; ++top)
            {
                for (int left = minLeft; left <= maxLeft; ++left)
                {
                    var distance = current.GetDistance(left, top);
                    if (distance >= bestDistance) continue;
                    var candidate = new LeftTop(left, top);
                    if (!CanPass(agent, candidate)) continue;
                    best = candidate;
                    bestDistance = distance;
                    found = true;
                }
            }
            if (found)
            {
                slot = best;
            }
            return found;
        }

        /// <summary>
        /// A* from the agent's current cell to slot over 8 neighbours (10 straight, 14 diagonal,
        /// octile heuristic). The start cell is always walkable; any other cell needs CanPass.
        /// path gets the steps after the current cell up to and including slot.
        /// </summary>
        public bool GetPath(Agent agent, LeftTop slot, ref List<int> path)
        {
            path.Clear();
            var start = agent.LeftTop;
            if (!IsInGrid(start.left, start.top) || !IsInGrid(slot.left, slot.top)) return false;
            if (start.Equals(slot)) return false;
            var startIndex = start.top * columns + start.left;
            var goalIndex = slot.top * columns + slot.left;
            var found = false;
            var closedCount = 0;
            nodes[startIndex].Initiate(startIndex, Heuristic(start.left, start.top, slot), 0);
            nodes[startIndex].state = Node.State.Open;
            touchedNodes.Add(startIndex);
            PushOpen(startIndex);
            while (openHeap.Count > 0)
            {
                var index = PopOpen();
                // Entries left behind by a cheaper reparent point at nodes already closed.
                if (nodes[index].state == Node.State.Close) continue;
                nodes[index].state = Node.State.Close;
                if (index == goalIndex)
                {
                    found = true;
                    break;
                }
                if (++closedCount >= MaxClosedNodes) break;
                var left = GetLeft(index);
                var top = GetTop(index);
                var g = nodes[index].G;
                for (int i = 0; i < neighbourX.Length; ++i)
                {
                    var nextLeft = left + neighbourX[i];
                    var nextTop = top + neighbourY[i];
                    if (!IsInGrid(nextLeft, nextTop)) continue;
                    var nextIndex = nextTop * columns + nextLeft;
                    var state = nodes[nextIndex].state;
                    if (state == Node.State.Close) continue;
                    var nextG = g + (neighbourX[i] != 0 && neighbourY[i] != 0 ? DiagonalCost : StraightCost);
                    if (state == Node.State.Normal)
                    {
                        touchedNodes.Add(nextIndex);
                        if (!CanPass(agent, nextIndex))
                        {
                            // A blocked cell is closed at once so it is tested only once.
                            nodes[nextIndex].state = Node.State.Close;
                            continue;
                        }
                        nodes[nextIndex].Initiate(index, Heuristic(nextLeft, nextTop, slot), nextG);
                        nodes[nextIndex].state = Node.State.Open;
                        PushOpen(nextIndex);
                    }
                    else if (nextG < nodes[nextIndex].G)
                    {
                        nodes[nextIndex].Change(index, nextG);
                        PushOpen(nextIndex);
                    }
                }
            }
            if (found)
            {
                for (int index = goalIndex; index != startIndex; index = nodes[index].parentIndex)
                {
                    path.Add(index);
                }
                path.Reverse();
                bookings[agent] = slot;
            }
            for (int i = 0; i < touchedNodes.Count; ++i)
            {
                nodes[touchedNodes[i]].Clear();
            }
            touchedNodes.Clear();
            openHeap.Clear();
            return found;
        }

        public int GetTop(int index)
        {
            return index / columns;
        }

        public int GetLeft(int index)
        {
            return index % columns;
        }

        /// <summary>
        /// Puts the agent on the nearest free cell of its row: its current cell first, then 1, 2,
        /// 3 ... cells away, alternating sides and starting on the preferred side.
        /// </summary>
        public bool MoveToNormalPosition(Agent agent, bool preferMoveLeft)
        {
            if (!heldAgents.Contains(agent)) return false;
            var current = agent.LeftTop;
            var top = current.top;
            if (top < 0 || top >= rows) return false;
            var first = preferMoveLeft ? -1 : 1;
            // The loop ends once both sides have passed the grid edges.
            for (int offset = 0; current.left - offset >= 0 || current.left + offset < columns; ++offset)
            {
                var nearLeft = current.left + first * offset;
                if (nearLeft >= 0 && nearLeft < columns && CanPass(agent, new LeftTop(nearLeft, top)))
                {
                    return Settle(agent, nearLeft, top);
                }
                var farLeft = current.left - first * offset;
                if (offset > 0 && farLeft >= 0 && farLeft < columns && CanPass(agent, new LeftTop(farLeft, top)))
                {
                    return Settle(agent, farLeft, top);
                }
            }
            return false;
        }

        /// <summary>
        /// TranslateToLeftTop leaves an unchanged cell alone, so the smooth position is put back
        /// onto the cell here as well.
        /// </summary>
        bool Settle(Agent agent, int left, int top)
        {
            agent.TranslateToLeftTop(left, top);
            agent.interpolateX = left + .5f * agent.width;
            agent.interpolateY = top + .5f * agent.height;
            return true;
        }

        bool IsInGrid(int left, int top)
        {
            return left >= 0 && left < columns && top >= 0 && top < rows;
        }

        int Heuristic(int left, int top, LeftTop goal)
        {
            var dx = Math.Abs(left - goal.left);
            var dy = Math.Abs(top - goal.top);
            return StraightCost * Math.Max(dx, dy) + (DiagonalCost - StraightCost) * Math.Min(dx, dy);
        }

        /// <summary>
        /// Open nodes are kept in a binary heap ordered by F, then H, then index, so equal costs
        /// always pop in the same order.
        /// </summary>
        void PushOpen(int index)
        {
            var entry = new OpenEntry(nodes[index].F, nodes[index].H, index);
            openHeap.Add(entry);
            var child = openHeap.Count - 1;
            while (child > 0)
            {
                var parent = (child - 1) / 2;
                if (!openHeap[child].Before(openHeap[parent])) break;
                var swap = openHeap[parent];
                openHeap[parent] = openHeap[child];
                openHeap[child] = swap;
                child = parent;
            }
        }

        int PopOpen()
        {
            var result = openHeap[0].index;
            var last = openHeap.Count - 1;
            openHeap[0] = openHeap[last];
            openHeap.RemoveAt(last);
            var parent = 0;
            while (true)
            {
                var leftChild = parent * 2 + 1;
                if (leftChild >= openHeap.Count) break;
                var smallest = leftChild;
                var rightChild = leftChild + 1;
                if (rightChild < openHeap.Count && openHeap[rightChild].Before(openHeap[leftChild])) smallest = rightChild;
                if (!openHeap[smallest].Before(openHeap[parent])) break;
                var swap = openHeap[parent];
                openHeap[parent] = openHeap[smallest];
                openHeap[smallest] = swap;
                parent = smallest;
            }
            return result;
        }

        struct OpenEntry
        {
            public int f;
            public int h;
            public int index;
            public OpenEntry(int f, int h, int index)
            {
                this.f = f;
                this.h = h;
                this.index = index;
            }
            public bool Before(OpenEntry other)
            {
                if (f != other.f) return f < other.f;
                if (h != other.h) return h < other.h;
                return index < other.index;
            }
        }
    }
}
