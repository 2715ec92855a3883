/*
 * A warrior that also carries equipment, gem and glyph attachments and can post tap-spell
 * requests. The attachment arrays are set at construction from the hero info and can be replaced
 * later through SetEquips. UpdateAbilities adds the abilities of every attachment on top of what
 * the base warrior computes.
 */
using VALRORIO.Configs;
using VALRORIO.Data;

namespace VALRORIO
{
    // 用于管理一名英雄的显示及战斗
    public class Hero : Warrior
    {
        public AttachmentConfig[] Equips
        {
            get { return equips; }
        }
        public AttachmentConfig[] Gems
        {
            get { return gems; }
        }
        public AttachmentConfig[] Glyphs
        {
            get { return glyphs; }
        }

        private AttachmentConfig[] equips = new AttachmentConfig[0];
        private AttachmentConfig[] gems = new AttachmentConfig[0];
        private AttachmentConfig[] glyphs = new AttachmentConfig[0];

        internal Hero(int id, HeroInfo heroInfo) : base(id, heroInfo)
        {
            SetEquips(heroInfo.GetEquips(), heroInfo.GetGems(), heroInfo.GetGlyphs());
        }

        public void SetEquips(AttachmentConfig[] equips, AttachmentConfig[] gems, AttachmentConfig[] glyphs)
        {
            // Null is stored as an empty array, so the arrays read by the properties and by
            // UpdateAbilities are not null after this call.
            this.equips = equips == null ? new AttachmentConfig[0] : equips;
            this.gems = gems == null ? new AttachmentConfig[0] : gems;
            this.glyphs = glyphs == null ? new AttachmentConfig[0] : glyphs;
        }

        public void PostTapSpell(int spellType)
        {
            // The request goes to the battle manager as a manipulation carrying the side, the hero
            // type and the spell type, instead of casting the spell here.
            battleManager.PostManipulation(new TapSpellManipulation(isLeftSide, Type, spellType));
        }


        internal override void UpdateAbilities()
        {
            // Base abilities come first; the abilities of each attachment are then applied through
            // DeltaAbilities, in the order equips, gems, glyphs.
            base.UpdateAbilities();
            if (equips != null)
            {
                foreach (AttachmentConfig eq in equips)
                {
                    DeltaAbilities(eq.abilities);
                }
            }
            if (gems != null)
            {
                foreach (AttachmentConfig gem in gems)
                {
                    DeltaAbilities(gem.abilities);
                }
            }
            if (glyphs != null)
            {
                foreach (AttachmentConfig gly in glyphs)
                {
                    DeltaAbilities(gly.abilities);
                }
            }
        }
    }
}
