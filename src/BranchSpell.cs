/*
 * Pairs a condition set with a spell built from a branch config at the parent's spell level, so
 * that Pass can tell the parent spell whether this branch may fire.
 */
using VALRORIO.Configs;
using VALRORIO.Actions;

namespace VALRORIO
{
    class BranchSpell
    {
        public Conditions conditions;
        public Spell spell;

        public bool Pass
        {
            get
            {
                if(!spell.source.IsAnyFlagOn(spell.config.banFlags))
                {
                    // A set ban flag fails the branch first; otherwise the source's shared temp
                    // bullet is re-initialised with this branch spell's config on each read, and
                    // the conditions are tested against it.
                    Bullet bullet = spell.source.tempBullet;
                    bullet.Initiate(spell.source, spell.config);
                    return conditions.Pass(bullet);
                }
                return false;
            }
        }

        public BranchSpell(SpellConfig.BranchSpellConfig config, int spellLevel, Warrior source)
        {
            this.conditions = config.conditions;
            this.spell = Spell.Create(ConfigsManager.Instance.GetSpellConfig(config.spellType, spellLevel), source);
        }
    }
}
