/*
 * Carries one spell hit from a source warrior to a target and settles it. Initiate binds the
 * caster and spell, and Execute rolls hit or miss. On a hit, Execute hands the bullet to each
 * effect of the spell, and those effects call back into Heal or Damage. The per-shot modifier
 * fields are zeroed at the start of every Execute and can then be adjusted through ChangeTemp and
 * ChangeDamage while the fire hooks run, so those changes apply only to that shot. Damage also
 * returns life to the source by vamp and reports a theoretical damage figure to targets that
 * listen for it.
 */
using System;
using VALRORIO.Configs;

namespace VALRORIO.Actions
{
	// 飞出去之后的逻辑
	public class Bullet  {
		public Warrior source;
		public Warrior target;
		public SpellConfig spellConfig;
		public DamageType damageType;

		/// <summary>
		/// Per-shot modifiers: all but extraDamageDelta are scale values added inside the formulas
		/// below, while extraDamageDelta is a flat amount added after scaling.
		/// </summary>
		public float shootDelta;
		public float criticalDelta;
		public float missDelta;
		public float tenacityDelta;
		public float damageScaleDelta;
		public float extraDamageDelta;
        public float vampDelta;

		public void Initiate(Warrior source, SpellConfig spellConfig)
		{
			this.source = source;
			this.spellConfig = spellConfig;
		}
		
		/// <summary>
		/// Returns true only when the shot lands. A null or non-fighting target returns false
		/// without firing any hook.
		/// </summary>
		public bool Execute(Warrior target, float rate) {
			if (target != null && target.IsFighting)	{
				this.target = target;
				
				// The reset comes before the start hooks, so anything those hooks change through
				// ChangeTemp counts for this shot and nothing is left over from the last one.
				damageType = DamageType.Normal;
                shootDelta = 0;
                criticalDelta = 0;
                missDelta = 0;
                tenacityDelta = 0;
                damageScaleDelta = 0;
                extraDamageDelta = 0;
                vampDelta = 0;

                source.FireOnStartBullet(this);
                target.FireOnStartBullet(this);

				// The hit chance is a 0.9 base plus bonuses minus the target's miss. For example,
				// Shoot 0.1, extraShoot 0 and Miss 0.2 give 0.8.
				float shoot = 0.9f + source.Shoot + shootDelta + spellConfig.extraShoot - (target.Miss + missDelta);
                bool won =  target.Random.RandomBoolean(shoot);

				// Same-side targets are always hit, and this check wins over immortality. An
				// immortal target on the other side is always missed, whatever the roll.
				if (source.isLeftSide == target.isLeftSide) {
					won = true;
				} else if (target.IsImmortal) {
					won = false;
				}

				if (won) {
                    source.FireOnHitBullet(this);
                    target.FireOnHitBullet(this);
					// The rate is passed unchanged to each effect, which in turn scales Heal or
					// Damage by it.
					foreach (EffectConfig effectConfig in spellConfig.Effects)
					{
						effectConfig.ExecuteBullet(source, this, rate);
					}

					return true;
				} else {
                    target.FireOnMissed(this);
                }
			}
			
			return false;
		}
		
		/// <summary>
		/// Codes 1 to 7 pick the modifier: critical, tenacity, shoot, miss, damage scale, flat
		/// extra damage, vamp. Every code except 6 goes through ValueToScale, and any other code is
		/// ignored.
		/// </summary>
		internal void ChangeTemp(int type, float delta)
		{
			switch (type)
			{
			case 1:
				criticalDelta += ConfigsManager.ValueToScale(delta);
				break;
			case 2:
				tenacityDelta += ConfigsManager.ValueToScale(delta);
				break;
			case 3:
				shootDelta += ConfigsManager.ValueToScale(delta);
				break;
			case 4:
				missDelta += ConfigsManager.ValueToScale(delta);
				break;
			case 5:
				damageScaleDelta += ConfigsManager.ValueToScale(delta);
				break;
			case 6:
				extraDamageDelta += delta;
				break;
            case 7:
                vampDelta += ConfigsManager.ValueToScale(delta);
                break;
			}
		}

        /// <summary>
        /// A fetchType of 0 reads the source and any other value reads the target. For example,
        /// delta 0.1 against a target maxHp of 5000 adds 500 flat damage to this shot.
        /// </summary>
        internal void ChangeDamage(int fetchType, AbilityType abilityType, float delta)
        {
            float extraDamage = 0;

            Warrior warrior = fetchType == 0 ? source : target;
            switch (abilityType)
            {
                case AbilityType.hp:
                    extraDamage = warrior.currentHp;
                    break;
                case AbilityType.maxHp:
                    extraDamage = warrior.maxHp;
                    break;
                default:
                    extraDamage = warrior.GetShowingAbility(abilityType);
                    break;
            }

            extraDamage *= delta;
            extraDamageDelta += extraDamage;
        }

		/// <summary>
		/// Heals only a fighting target that is hurt. The crit roll here ignores tenacity, and a
		/// crit multiplies by the source's violenceScale. The result is scaled by the target's own
		/// healScale and by rate.
		/// </summary>
		internal void Heal(EffectConfig effectConfig, Warrior target, float rate)
		{
			if (target != null && target.IsFighting && target.IsHurt)
			{
				int spellType = spellConfig.type;

				float won = 0.05f + source.Critical + criticalDelta;
				float violence = target.Random.RandomBoolean(won) ? source.GetScale(AbilityType.violenceScale) : 1;

				float atk, ap, extra;
				effectConfig.Fetch(out atk, out ap, out extra);
				float totalDamage = source.GetTotalAttack(atk, ap, extra) * violence * target.GetScale(AbilityType.healScale) * rate;
                target.DeltaHp(source, spellType, totalDamage, DamageType.Normal);
			}
		}
        /// <summary>
        /// The spell is taken from the effect's parentSpell, not from the bullet's own field.
        /// </summary>
        internal void Damage(EffectConfig effectConfig, Warrior target, float rate)
		{
			if (target != null && target.IsFighting)
			{
				SpellConfig spellConfig = effectConfig.parentSpell;
				AttackType attackType = spellConfig.attackType;

				int spellType = spellConfig.type;

                // Crit chance is a 0.05 base plus the source's critical, minus the target's
                // tenacity. For example, 0.05 + 0.2 - 0.1 gives 0.15.
                float won = 0.05f + source.Critical + criticalDelta - (target.Tenacity + tenacityDelta);
				damageType = target.Random.RandomBoolean(won) ? DamageType.Critical : DamageType.Normal;

				float attackResult, apResult, extraDamageResult;
				effectConfig.Fetch(out attackResult, out apResult, out extraDamageResult);

				// The hooks fire after the crit roll, so they see damageType and can still shift
				// the deltas read just below.
				source.FireOnBeforeDamage(this);
				target.FireOnBeforeDamage(this);

				// For example, an add scale of 0.2, a minus scale of 0.1 and a delta of 0 give a
				// factor of 1.1.
				float damageScale = 1 + source.GetDynamicAbility(AbilityType.extraDamageAddScale) -
					target.GetDynamicAbility(AbilityType.extraDamageMinusScale) + damageScaleDelta;
                float extraDamageFix = source.GetDynamicAbility(AbilityType.extraDamageFix) + extraDamageDelta;
				float totalDamage = source.GetDamage(target, attackType, attackResult, apResult, extraDamageResult, damageType) * rate * damageScale + extraDamageFix;
                // The amount source.Damage returns, not the raw figure, is what the lifesteal
                // below is based on.
                totalDamage = source.Damage(spellType, this, target, totalDamage, damageType, spellConfig.hurtDuration);

                if (totalDamage > 0)
                {
                    // Vamp heals the source by dealt damage times vamp times its own healScale,
                    // and only when each step is positive.
                    float vamp = source.GetDynamicAbility(AbilityType.vamp) + vampDelta;
                    if (vamp > 0)
                    {
                        float healScale = source.GetScale(AbilityType.healScale);
                        float heal = totalDamage * vamp * healScale;
                        if (heal > 0)
                        {
                            source.DeltaHp(source, spellType, heal, DamageType.Normal);
                        }
                    }
                }

                if (target.HasTheoryDamageListener())
                {
                    // The theoretical figure uses no target, normal damage and only this shot's
                    // own scale and flat deltas. It is floored at 0, but the real damageType is
                    // still passed on.
                    float theoryTotalDamage = source.GetDamage(null, attackType, attackResult, apResult, extraDamageResult, DamageType.Normal) * rate * (1 + damageScaleDelta) + extraDamageDelta;
                    if (theoryTotalDamage < 0)
                        theoryTotalDamage = 0;
                    target.TheoryDamage(source, spellType, theoryTotalDamage, damageType);
                }
			}
		}

		/// <summary>
		/// Immortal targets can never be interrupted. Otherwise the spell's interrupt power plus
		/// the source's bonus must be strictly greater than the target's current steel armor.
		/// </summary>
		internal bool CanInterrupt(Warrior target)
		{
			if(target.IsImmortal)
                return false;

			float interruptPower = spellConfig.interruptPower + source.GetDynamicAbility(AbilityType.interruptPower);
			return interruptPower > target.CurrentSteelArmorPower;
		}
    }
}
