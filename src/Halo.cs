/*
 * Holds the owner, spell config and effect config of an aura. Buff applies the effect to a target
 * through the owner's temp bullet, and Debuff undoes only fixed attribute changes. Equals treats
 * two halos with the same three fields as equal.
 */
using System;
using VALRORIO.Configs;
using VALRORIO.Actions;

namespace VALRORIO
{
    class Halo
    {
        private Warrior owner;
        private SpellConfig spellConfig;
        private EffectConfig effectConfig;
        public Halo(Warrior owner, SpellConfig spellConfig, EffectConfig effectConfig)
        {
            this.owner = owner;
            this.spellConfig = spellConfig;
            this.effectConfig = effectConfig;
        }

        public Warrior getOwner()
        {
            return owner;
        }

        public EffectConfig getEffectConfig()
        {
            return effectConfig;
        }

        public override bool Equals(Object obj)
        {
            if (this == obj)
            {
                return true;
            }
            Halo halo = obj as Halo;
            if (halo != null)
            {
                // Compares owner and both configs with ==, so equality follows those types' ==
                // rather than the contents of the configs.
                return halo.owner == owner && halo.spellConfig == spellConfig && halo.effectConfig == effectConfig;
            }
            return false;
        }

        public void Buff(Warrior target)
        {
            Bullet bullet = owner.tempBullet;
            bullet.Initiate(owner, spellConfig);
            // The effect is applied with scale 1f, which matches the factor Debuff uses to revert
            // it.
            effectConfig.ExecuteDirect(bullet, owner, target, 1f);
        }

        public void Debuff(Warrior target)
        {
            EffectConfig.Modifier type = effectConfig.Type;
            // Effects of any other modifier type are left in place by Debuff.
            if (type == EffectConfig.Modifier.changeAttByFix)
            {
                target.RevertChangeAttr(effectConfig, 1f);
            }
        }

        public int GetSpellType()
        {
            return spellConfig.type;
        }
    }
}
