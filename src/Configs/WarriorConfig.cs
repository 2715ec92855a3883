/*
 * Per-type warrior data: base stats with either linear level factors or per-star growth tables,
 * category tests, and spell lists. GetFomula computes one stat for a level and star.
 * GetSpellsConfig resolves the packed type and level pairs in spellsInfo through ConfigsManager,
 * skipping any pair without a config.
 */
using System.Collections.Generic;

namespace VALRORIO.Configs
{
    public class WarriorConfig
    {
        public int type;
        public int upgrade;
        public int masterType;
        public WarriorCategory category;
        public int sex;
        public bool rock;
        public int gridWidth;
        public int gridHeight;
        public float moveSpeed;
        public float hurtRate;

        /// <summary>
        /// Factor0 is the base value in both formula modes, while factor1 is the per-level growth
        /// used only when starConfSupport is false.
        /// </summary>
        public float hpFactor0;
        public float hpFactor1;

        public float physicalArmorFactor0;
        public float physicalArmorFactor1;

        public float magicArmorFactor0;
        public float magicArmorFactor1;

        public float attackFactor0;
        public float attackFactor1;

        public float apFactor0;
        public float apFactor1;

        // >=1.2的增加支持星级加成
        public bool starConfSupport = false;
        public int maxStar = 0;
        /// <summary>
        /// These tables are indexed by star in GetFomula, so each one read must be non-null and
        /// longer than any star passed.
        /// </summary>
        public float[] hpGrow = null;
        public float[] physicalArmorGrow = null;
        public float[] magicArmorGrow = null;
        public float[] attackGrow = null;
        public float[] apGrow = null;


        public float maxEnergy = 1000;

        public Ability[] abilities;
        public int[] teamIds = new int[0];
        public int[] spellsInfo = new int[0];
        public int[] allSpellIds = new int[0];
        public int[] indexSkill;
        // key: 真正技能ID, value: 索引
        public Dictionary<int, int> skillIndexMap = new Dictionary<int, int>();
        // key: 合技ID, value: 索引
        public Dictionary<int, int> compositeIndexMap = new Dictionary<int, int>();
        // key: 合技ID, value: 合技魔器信息
        public Dictionary<int, HeroArtifactConfig> heroArtifactMap = new Dictionary<int, HeroArtifactConfig>();

        /// <summary>
        /// Linear mode: hpFactor0 1000, hpFactor1 50 and level 10 give 1500. Star mode: hpGrow[3]
        /// of 60 at level 10 gives 1600. Any ability type other than these five returns 0.
        /// </summary>
        public float GetFomula(AbilityType type, int level, int star)
        {
            if (starConfSupport)
            {
                switch (type)
                {
                    case AbilityType.hp: return hpFactor0 + hpGrow[star] * level;
                    case AbilityType.attack: return attackFactor0 + attackGrow[star] * level;
                    case AbilityType.ap: return apFactor0 + apGrow[star] * level;
                    case AbilityType.physicalArmor: return physicalArmorFactor0 + physicalArmorGrow[star] * level;
                    case AbilityType.magicArmor: return magicArmorFactor0 + magicArmorGrow[star] * level;
                }
            }
            else
            {
                switch (type)
                {
                    case AbilityType.hp: return hpFactor0 + hpFactor1 * level;
                    case AbilityType.attack: return attackFactor0 + attackFactor1 * level;
                    case AbilityType.ap: return apFactor0 + apFactor1 * level;
                    case AbilityType.physicalArmor: return physicalArmorFactor0 + physicalArmorFactor1 * level;
                    case AbilityType.magicArmor: return magicArmorFactor0 + magicArmorFactor1 * level;
                }
            }
            return 0;
        }

        public bool IsWall
        {
            get { return category == WarriorCategory.Wall; }
        }

        public bool IsSoldier
        {
            get { return category == WarriorCategory.Soldier; }
        }

        /// <summary>
        /// Counts monsters along with soldiers and heroes.
        /// </summary>
        public bool IsSoldierOrHero
        {
            get
            {
                switch (category)
                {
                    case WarriorCategory.Soldier:
                    case WarriorCategory.Hero:
                    case WarriorCategory.Monster:
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Monsters also count as heroes here.
        /// </summary>
        public bool IsHero
        {
            get
            {
                switch (category)
                {
                    case WarriorCategory.Hero:
                    case WarriorCategory.Monster:
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// spellsInfo holds type and level pairs, read two entries at a time, so it needs an even
        /// length. A null array gives an empty result.
        /// </summary>
        public SpellConfig[] GetSpellsConfig()
        {
            if (spellsInfo != null)
            {
                List<SpellConfig> configs = new List<SpellConfig>();
                int length = spellsInfo.Length;
                for (int i = 0; i < length; i += 2)
                {
                    SpellConfig config = ConfigsManager.Instance.GetSpellConfig(spellsInfo[i], spellsInfo[i + 1]);
                    if (config != null)
                    {
                        configs.Add(config);
                    }
                }

                return configs.ToArray();
            }

            return new SpellConfig[0];
        }

        /// <summary>
        /// Returns 0 when the table is null or the index falls outside it.
        /// </summary>
        public int GetSpellIdByIndex(int index)
        {
            if (indexSkill != null && indexSkill.Length > index && index >= 0)
            {
                return indexSkill[index];
            }
            return 0;
        }
    }

    public class HeroArtifactConfig
    {
        public int compositeId;
        public int itemId;
        public int heroSkillId;
        public int itemSkillId;
        public int itemExtraPassiveSkillId;
    }
}
