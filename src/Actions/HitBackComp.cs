/*
 * Moves a chain of warriors together in one direction. Each frame the caller empties the chain
 * with PrepareMove, seeds it with AddTarget, then calls Move. Move checks every chained warrior
 * against the battle area and pulls in same-army warriors touching it from behind. It then shifts
 * all of them or none. An enemy touching from behind blocks the move. Warriors left out of the new
 * chain get a short wait, and ReleaseAll ends the shove for everyone.
 */
using System;
using System.Collections.Generic;
using VALRORIO.Utils;

namespace VALRORIO.Actions
{
    internal class HitBackComp
    {
        public HitBackComp(bool leftDirection, Bullet bullet)
        {
            this.leftDirection = leftDirection;
            this.bullet = bullet;
        }

        internal CompactArray<Warrior> GetTargets()
        {
            return targets;
        }

        internal void PrepareMove()
        {
            // The current chain is saved so that Move can release members that are not re-added
            // this frame. An empty chain leaves previousTargets unchanged.
            if (targets.Count > 0)
            {
                previousTargets.Set(targets);
                targets.Clear();
            }
        }
		
        /// <summary>
        /// Returns true when the target is already chained or was just added. Warriors already in
        /// hitback join without a check. Others join only if the bullet can interrupt them, which
        /// also switches them to hitback. A return of false means a warrior that can't be pushed
        /// blocks the chain.
        /// </summary>
        internal bool AddTarget(Warrior target)
        {
            if (!targets.Contains(target))
            {
                if (target.IsHitBack)
                {
                    targets.Add(target);
                }
                else
                {
                    if (bullet.CanInterrupt(target))
                    {
                        target.SetState(Warrior.State.hitback);
                        targets.Add(target);
                    }
                    else
                    {
                        return false;
                    }   
                }     
            }

            return true;
        }

        internal bool Move(float deltaX)
        {
            // check every target
            bool canMove = true;
            // targets.Count is read again on every pass because CanMove appends warriors touching
            // from behind. Those warriors are checked too, so the chain grows transitively.
            for (int i = 0; i < targets.Count; i++)
            {
                if (!CanMove(targets[i], deltaX))
                {
                    canMove = false;
                    break;
                }
            }
			
			// really move it
			if(canMove)
			{
				for (int i = 0; i < targets.Count; i++)
                {
                    var warrior = targets[i];
                    warrior.TransferTo(warrior.InterpolateX + deltaX, warrior.InterpolateY);
                }
			}

            // This release runs whether or not the move succeeded.
            int count = previousTargets.Count;
            if(count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var warrior = previousTargets[i];
                    if(!targets.Contains(warrior))
                    {
                        Release(warrior);
                    }
                }

                previousTargets.Clear();
            }

            return canMove;
        }

        internal bool AddTouchedBack(Warrior front)
        {
            // list is a reused scratch buffer, so it must be emptied before each query.
            list.Clear();

            front.army.enemy.GetTouchedBackwards(front, leftDirection, list);
            // Any enemy touching from behind in the push direction blocks the push immediately.
            if(list.Count > 0)
            {
                return false;
            }

            front.army.GetTouchedBackwards(front, leftDirection, list);
            for (int i = 0; i < list.Count; i++)
            {
                Warrior item = list[i];
                if (!AddTarget(item))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Also releases the previous frame's chain, which Move has not handed on when the shove
        /// ended before it.
        /// </summary>
        internal void ReleaseAll()
        {
            for (int i = 0; i < targets.Count; i++)
            {
                Release(targets.Get(i));
            }
            for (int i = 0; i < previousTargets.Count; i++)
            {
                Release(previousTargets.Get(i));
            }
            previousTargets.Clear();
        }

        private bool CanMove(Warrior warrior, float deltaX)
        {
            // The shifted position must stay inside the battle area before the warriors behind are
            // considered.
            if(warrior.InBattleArea(deltaX))
            {
                return AddTouchedBack(warrior);
            }
			return false;
        }

        private void Release(Warrior warrior)
        {
            // Only warriors still fighting and still in hitback get the 0.1 s wait; other warriors
            // are left untouched.
            if (warrior.IsFighting && warrior.IsHitBack)
            {
                warrior.StartWait(0.1f);
            }
        }

        /// <summary>
        /// This is the push direction. It is passed to GetTouchedBackwards to find who is behind.
        /// </summary>
        bool leftDirection;
        Bullet bullet;
        List<Warrior> list = new List<Warrior>();
        private CompactArray<Warrior> targets = new CompactArray<Warrior>();
        private CompactArray<Warrior> previousTargets = new CompactArray<Warrior>();
    }
}
