/*
 * Drives the source warrior toward the enemy side at a constant speed for rushDuration. Enemies in
 * front are shoved through a HitBackComp, and each AOE target is hit at most once per rush. Each
 * frame, UpdateInternal first resolves shoves against the front targets and then moves the source
 * by the same distance. The rush ends when the source stops fighting, when a blocked warrior
 * touches it, or when the next step would leave the battle area. OnFinished returns the source to
 * its normal position and next state and releases shoved warriors.
 */
using System;
using VALRORIO.Configs;
using VALRORIO.Utils;
using System.Collections.Generic;

namespace VALRORIO.Actions
{
    public class RushAction : WeaponAction
    {
        internal float rushDuration;
        internal float rushDistance;
        internal Army targetArmy;

        private HitBackComp hitbackComp;

        protected override void StartInternal()
        {
            base.StartInternal();
            
            // The push runs away from the source, so the direction flag is the opposite of the
            // source's side.
            hitbackComp = new HitBackComp(!source.isLeftSide, bullet);

            warriorsHited.Clear();
            Duration = rushDuration;
            // The rounded Duration is used here. For example, rushDistance 6 over 0.5 s gives 12
            // per second. The speed is negated for right-side sources, which move toward lower x.
            float speedX = rushDistance / Duration;
            SpeedX = source.isLeftSide ? speedX : -speedX;
            source.SetState(Warrior.State.rushing);
        }

        protected override void OnFinished()
        {
            warriorsHited.Clear();
            targetArmy = null;
            rushDistance = rushDuration = 0;

            source.MoveToNormalPosition();
            // The next state starts only if the source is still rushing, so a state set by
            // something else is not overridden.
            if (source.IsFighting && source.IsRushing)
            {
                source.StartNextState();
            }

            hitbackComp.ReleaseAll();
            hitbackComp = null;

            base.OnFinished();
        }

        private Warrior[] GetTargets()
        {
            // For any targeting other than front, the hit box is centred on the source itself. As
            // an example of front targeting, right edge 100 with affectWidth 40 gives x 120.
            int x = source.x;
            int y = source.y;
            switch (spellConfig.targetPosition)
            {
                case SpellConfig.TargetPosition.front:
                    // For front targeting, the hit box is centred half its width in front of the
                    // source's leading edge.
                    x = source.isLeftSide ? (source.right + spellConfig.affectWidth / 2) : (source.left - spellConfig.affectWidth / 2);
                    break;
                default:
                    break;
            }
            return targetArmy.GetAOETargets(source, x, y, spellConfig.affectWidth, spellConfig.affectHeight, spellConfig);
        }

        protected override void Execute()
        {
            // The targets are rebuilt on every Execute. warriorsHited filters out anyone already
            // struck during this rush.
            targets.Clear();
            Warrior[] AOETargets = GetTargets();
            if (AOETargets != null)
            {
                foreach (Warrior item in AOETargets)
                {
                    if (TryToHit(item))
                    {
                        targets.Add(item);
                    }
                }
            }

            base.Execute();
        }

        bool TryToHit(Warrior target)
        {
            if (!warriorsHited.Contains(target))
            {
                warriorsHited.Add(target);
                return true;
            }

            return false;
        }

        protected override void UpdateInternal()
        {            
            base.UpdateInternal();

            if (!source.IsFighting)
            {
                Finish();
                return;
            }
            // This is the signed distance moved this frame, in path units.
            float dis = ToActualPosition(speedXFake);

            Warrior[] frontTargets = source.army.enemy.GetRushFrontTargets(source, spellConfig);
            if(frontTargets != null)
            {
                // Passes repeat until one finds every entry null. Each non-null entry is nulled
                // either because it can't be added or because it was moved, so the loop ends.
                while (true)
                {
                    bool check = true;
                    for (int i = 0; i < frontTargets.Length; i++)
                    {
                        var item = frontTargets[i];
                        if (item != null)
                        {
                            check = false;
                            // Each front warrior is shoved as its own chain. Move releases the
                            // previous chain's members that are not in this one.
                            hitbackComp.PrepareMove();

                            // check front
                            if (!hitbackComp.AddTarget(item))
                            {
                                frontTargets[i] = null;
                                continue;
                            }
                            // A failed shove ends the rush only when IsTouchedBack reports the
                            // blocked warrior touching the source. Otherwise the source keeps
                            // advancing.
                            if (!hitbackComp.Move(dis))
                            {
                                if (source.IsTouchedBack(item, !source.isLeftSide))
                                {
                                    Finish();
                                    return;
                                }
                            }

                            // Everyone moved in this chain is removed from frontTargets so that no
                            // one is shoved twice in one frame.
                            CompactArray<Warrior> list = hitbackComp.GetTargets();
                            for (int j = 0; j < list.Count; j++)
                            {
                                Warrior hitbackTarget = list[j];
                                for (int k = 0; k < frontTargets.Length; k++)
                                {
                                    if (frontTargets[k] == hitbackTarget)
                                    {
                                        frontTargets[k] = null;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (check)
                    {
                        break;
                    }
                }
            }

            // check need to return or end 
            if (source.InBattleArea(dis))
            {
                source.TransferTo(source.InterpolateX + dis, source.InterpolateY);
            }
            else
            {
                Finish();
            }
        }

        /// <summary>
        /// These are the warriors already damaged this rush. The list is cleared at start and on
        /// finish.
        /// </summary>
        List<Warrior> warriorsHited = new List<Warrior>();
    }
}
