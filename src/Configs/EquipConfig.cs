namespace VALRORIO.Configs
{
    /// <summary>
    /// One equipment type: its quality and its bonuses at each level.
    /// </summary>
    public class EquipConfig
    {
        public int quality;
        public AttachmentConfig[] attachments;

        /// <summary>
        /// A level past the end gives the last entry.
        /// </summary>
        public AttachmentConfig getAttachment(int level)
        {
            return attachments[level < attachments.Length ? level : attachments.Length - 1];
        }
    }
}
