using VALRORIO.Configs;

namespace VALRORIO.Data
{
    /// <summary>
    /// A hero or monster with what it wears; a null group means none.
    /// </summary>
    public class HeroInfo : WarriorInfo
    {
        public AttachmentConfig[] equips;
        public AttachmentConfig[] gems;
        public AttachmentConfig[] glyphs;

        public AttachmentConfig[] GetEquips()
        {
            return equips;
        }

        public AttachmentConfig[] GetGems()
        {
            return gems;
        }

        public AttachmentConfig[] GetGlyphs()
        {
            return glyphs;
        }
    }
}
