namespace VALRORIO.Data
{
    /// <summary>
    /// One segment of an army's tech, handed in with the ArmyInfo and handed out by
    /// Army.GetTechSegment; the battle itself reads nothing from it.
    /// </summary>
    public class TechSegment
    {
    }
}
