/*
 * Drives PathManager and its agents through whole frames and direct calls to check pathing: a
 * chaser stops once in reach and stays put, a tall blocker forces a detour, ten agents converging
 * on one target never overlap, agents without a target walk right until blocked, CanPass skips
 * only the caller's own paint and booking, and MoveToNormalPosition breaks a tie by side. Each
 * test builds its own manager, so no test shares path state with another.
 */
using System.Collections.Generic;
using VALRORIO.Path;
using Xunit;

namespace VALRORIO.Tests
{
    public class PathTests
    {
        /// <summary>
        /// Row count for every manager here; the second constructor argument, 80 or 120, is the
        /// width in cells, which is why an agent of width 2 with padding 1 stops at column 77 of
        /// 80.
        /// </summary>
        const int Rows = 22;

        // Agents as BattleManager.AddAgent makes them: a 4x4 unit shrunk to 2x2 with penalty 1.
        static Agent Add(PathManager manager, int left, int top)
        {
            return manager.AddAgent(left, top, 2, 2, 1, 1, 1);
        }

        static void Chase(Agent agent, Agent target)
        {
            // Speed 5 is the one value every moving agent in these tests uses.
            agent.speed = 5;
            agent.SetTarget(target);
        }

        // One frame as the unit code drives it: unlock, Run, then the manager steps every agent.
        static void Frame(PathManager manager, List<Agent> movers)
        {
            foreach (var mover in movers)
            {
                mover.Locked = false;
                mover.Run();
            }
            manager.Update();
        }

        static bool Arrived(Agent agent, Agent target)
        {
            // Both must hold: the agent has stopped running and its path distance to the target is
            // zero, so an agent still easing into place does not count as arrived.
            return !agent.IsRunning && agent.GetPathDistance(target).IsZero;
        }

        static (int, int) At(Agent agent)
        {
            return (agent.LeftTop.left, agent.LeftTop.top);
        }

        static bool Overlap(Agent a, Agent b)
        {
            // Half-open interval test on padded slots: a slot ending at column 14 and one starting
            // at 14 only touch and do not overlap.
            return a.SlotLeft < b.SlotRight && b.SlotLeft < a.SlotRight
                && a.SlotTop < b.SlotBottom && b.SlotTop < a.SlotBottom;
        }

        [Fact]
        public void WalksIntoReachThenStops()
        {
            var manager = new PathManager(Rows, 80);
            var agent = Add(manager, 3, 9);
            var target = Add(manager, 40, 9);
            Chase(agent, target);
            var movers = new List<Agent> { agent };
            // The frame cap ends the loop for an agent that never arrives, so the assertion below
            // fails instead of the test hanging.
            for (int frame = 0; frame < 2000 && !Arrived(agent, target); ++frame)
            {
                Frame(manager, movers);
            }
            Assert.True(Arrived(agent, target));
            var stop = At(agent);
            // Fifty more frames, each unlocking the agent and calling Run, must neither move it
            // nor set it running again.
            for (int frame = 0; frame < 50; ++frame)
            {
                Frame(manager, movers);
            }
            Assert.Equal(stop, At(agent));
            Assert.False(agent.IsRunning);
        }

        [Fact]
        public void BlockerInLineGivesDetour()
        {
            var manager = new PathManager(Rows, 80);
            var agent = Add(manager, 3, 9);
            var target = Add(manager, 40, 9);
            // A tall agent across the straight line (padded rows 4 to 15).
            manager.AddAgent(20, 5, 2, 10, 1, 0, 0);
            Chase(agent, target);
            var movers = new List<Agent> { agent };
            // Set once the agent's top row differs from 9 in any frame, showing it went around the
            // blocker rather than through it.
            var leftRow = false;
            for (int frame = 0; frame < 4000 && !Arrived(agent, target); ++frame)
            {
                Frame(manager, movers);
                leftRow |= agent.LeftTop.top != 9;
            }
            Assert.True(Arrived(agent, target));
            Assert.True(leftRow);
        }

        [Fact]
        public void ConvergingAgentsNeverOverlap()
        {
            var manager = new PathManager(Rows, 120);
            var target = Add(manager, 60, 9);
            var movers = new List<Agent>();
            // On each side a queue of three on the target's row, one agent above and one below.
            for (int i = 0; i < 3; ++i)
            {
                movers.Add(Add(manager, 15 - i * 5, 9));
                movers.Add(Add(manager, 100 + i * 5, 9));
            }
            // top takes 1 and then 17, so four agents join the six in the queues, ten movers in
            // all.
            for (int top = 1; top < Rows; top += 16)
            {
                movers.Add(Add(manager, 5, top));
                movers.Add(Add(manager, 110, top));
            }
            foreach (var mover in movers)
            {
                Chase(mover, target);
            }
            // The target joins the pairwise check, so no mover may sit on it either.
            var all = new List<Agent>(movers) { target };
            // All 3000 frames run even after everyone settles, and every pair is checked on every
            // frame.
            for (int frame = 0; frame < 3000; ++frame)
            {
                Frame(manager, movers);
                for (int i = 0; i < all.Count; ++i)
                {
                    for (int j = i + 1; j < all.Count; ++j)
                    {
                        Assert.False(Overlap(all[i], all[j]), "frame " + frame + ": agents " + i + " and " + j);
                    }
                }
            }
            // Eight places are in reach (three a side, one above, one below) and all of them fill.
            Assert.Equal(8, movers.FindAll(mover => Arrived(mover, target)).Count);
        }

        [Fact]
        public void NoTargetWalksRightUntilBlocked()
        {
            var manager = new PathManager(Rows, 80);
            var follower = Add(manager, 3, 9);
            var leader = Add(manager, 30, 8);
            follower.speed = 5;
            leader.speed = 5;
            // Only Update is called, never Run; unlocking both before each call lets Update step
            // them again.
            for (int frame = 0; frame < 1500; ++frame)
            {
                follower.Locked = false;
                leader.Locked = false;
                manager.Update();
            }
            // The leader stops at the grid edge, the follower at the leader's padding.
            Assert.Equal((77, 8), At(leader));
            // The leader's padded slot runs from 76 to 80 and the follower's at 73 from 72 to 76,
            // so they touch, and rows 8 and 9 overlap once padded.
            Assert.Equal((73, 9), At(follower));
            // Both end locked after the last Update, although the loop unlocked them before it.
            Assert.True(follower.Locked && leader.Locked);
        }

        [Fact]
        public void CanPassSkipsOnlyOwnPaintAndBooking()
        {
            var manager = new PathManager(Rows, 80);
            var agent = Add(manager, 10, 9);
            var other = Add(manager, 15, 9);
            // Column 11 overlaps the agent's own paint at 10 but only touches the other's padded
            // slot, 14 to 18; at 12 the slot 11 to 15 cuts into it.
            Assert.True(manager.CanPass(agent, new LeftTop(11, 9)));
            Assert.False(manager.CanPass(agent, new LeftTop(12, 9)));
            // Booked as Agent.Run does: GetPath, then paint the slot as a booking.
            var slot = new LeftTop(30, 9);
            var path = new List<int>();
            Assert.True(manager.GetPath(other, slot, ref path));
            manager.Paint(slot, 2, 2, 1, true, true);
            // The booking at 30 is the other agent's own, so it may stand there; the agent's slot
            // at 27, from 26 to 30, cuts into the booked padding from 29 to 33.
            Assert.True(manager.CanPass(other, slot));
            Assert.False(manager.CanPass(agent, new LeftTop(27, 9)));
        }

        [Fact]
        public void MoveToNormalPositionTakesNearestFreeOnPreferredSide()
        {
            var manager = new PathManager(Rows, 80);
            var agent = Add(manager, 10, 9);
            var other = Add(manager, 20, 9);
            // 16 and 24 are both four cells away; the preferred side wins the tie.
            agent.TranslateToLeftTop(20, 9);
            Assert.True(agent.MoveToNormalPosition(true));
            Assert.Equal((16, 9), At(agent));
            agent.TranslateToLeftTop(20, 9);
            Assert.True(agent.MoveToNormalPosition(false));
            Assert.Equal((24, 9), At(agent));
            Assert.False(Overlap(agent, other));
        }
    }
}
