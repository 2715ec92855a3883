using VALRORIO.Configs;

namespace VALRORIO.Data
{
    /// <summary>
    /// One placed unit as the caller hands it in: its type and level, and its place on its side's
    /// grid in grid units.
    /// </summary>
    public class WarriorInfo
    {
        public int type;
        public int level;
        public int star;
        public WarriorConfig config;
        public float leftGrid;
        public float topGrid;
        public int techIndex;
        public float serverEnergy;

        public int WidthGrid
        {
            get { return config.gridWidth; }
        }

        public int HeightGrid
        {
            get { return config.gridHeight; }
        }

        public bool IsWall
        {
            get { return config.IsWall; }
        }

        /// <summary>
        /// Looks the config up in ConfigsManager. A type whose config is a hero or a monster gets a
        /// HeroInfo, since the army keeps every such unit as a Hero.
        /// </summary>
        public static WarriorInfo Create(int type, int level, int star, int techIndex, int serverEnergy)
        {
            var config = ConfigsManager.Instance.GetWarriorConfig(type, level);
            var info = config.IsHero ? new HeroInfo() : new WarriorInfo();
            info.type = type;
            info.level = level;
            info.star = star;
            info.config = config;
            info.techIndex = techIndex;
            info.serverEnergy = serverEnergy;
            return info;
        }
    }
}
