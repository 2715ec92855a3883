/*
 * Holds the game's loaded configuration tables in one process-wide instance and answers lookups
 * over them. A loader hands every table to Initiate. Initiate keeps the given collections by
 * reference and builds a category-to-warrior-type index from each warrior's first level entry;
 * until then the fields are null. Level-indexed tables are read through GetItem, which clamps a
 * too-high level to the last entry. Threshold tables (monster spells, glyph sets) pick the entry
 * with the largest key not above the request. The four combat curves are answered by Query, a
 * binary search with linear interpolation over key-sorted points.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using VALRORIO.Actions;

namespace VALRORIO.Configs
{
    public class ConfigsManager
    {
         #region 配置信息管理
        // 静态工厂方法  
        private static readonly ConfigsManager instance = new ConfigsManager();
        /// <summary>
        /// Single shared instance, created by the static initializer. Every caller sees the same
        /// tables, so a second Initiate call replaces them for all callers.
        /// </summary>
        public static ConfigsManager Instance
        {
            get { return instance; }
        }

        // 私有构造函数  
        private ConfigsManager()
        {}

        /// <summary>
        /// 缩放
        /// </summary>
        public const float scale = 0.0001f;
        /// <summary>
        /// 数值转换成缩放数值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static float ValueToScale(float value)
        {
            // Multiplies by scale, so a stored value of 2500 becomes 0.25. GetGlyphAffixConfig
            // uses this for scale ability types.
            return value * scale;
        }

        /// <summary>
        /// 数值配置版本
        /// </summary>
        /// <value></value>
        public int VersionId
        {
            // Written only by Initiate; stays 0 until the first call.
            get; private set;
        }

        // 存放各个英雄等级配置
        private Dictionary<int, WarriorConfig[]> warriorConfigs;
        // 怪物技能id和等级的映射
        private Dictionary<int, SortedDictionary<int, int[]>> monsterSpellConfigs;
        // 存放各技能等级配置
        private Dictionary<int, SpellConfig[]> spellConfigs;
        // 装备配置
        private Dictionary<int, EquipConfig> equipConfigs;
        // 宝石配置
        private Dictionary<int, AttachmentConfig[]> gemConfigs;
        // 神器配置
        private Dictionary<int, ArtifactConfig> artifactConfigs;
        // 科技数值
        private Dictionary<int, float[]> techConfigs;
        // 符文配置
        private Dictionary<int, RuneConfig[]> runeConfigs;
        // 专精配置
        private Dictionary<int, Ability[][]> masterConfigs;
        // 符文基础属性配置
        private Dictionary<int, AttachmentConfig> glyphBaseConfigs;
        // 符文创建集合类型映射
        private Dictionary<int, int> glyphSetMapping;
        // 符文创建属性类型映射
        private Dictionary<int, AbilityType> glyphAffixMapping;
        // 符文集合属性配置
        private Dictionary<int, SortedDictionary<int, AttachmentConfig>> glyphSetConfigs;

        // 战士类型分类
        private Dictionary<WarriorCategory, List<int>> categories;

        // 战斗数值
        // 每个英雄的命中率数据
        private KeyValuePair<float, float>[] shootQueries;
        // 每个英雄的闪避率数据
        private KeyValuePair<float, float>[] missQueries;
        // 每个英雄的暴击伤害数据
        private KeyValuePair<float, float>[] criticalQueries;
        // 每个英雄的顽强数据
        private KeyValuePair<float, float>[] tenacityQueries;

        /// <summary>
        /// Returns the stored dictionary itself, so edits made by a caller are seen by every later
        /// lookup.
        /// </summary>
        public Dictionary<int, WarriorConfig[]> GetWarriorConfigs()
        {
            return warriorConfigs;
        }

        /// <summary>
        /// 获取战士的类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public WarriorCategory GetWarriorCategory(int type)
        {
            // Level 0 is the first entry of the type's array. Initiate groups types by the
            // category at that same index.
            var t = GetWarriorConfig(type, 0);
            if (t != null)
            {
                return t.category;
            }
            else
            {
                // Unknown types, or calls before any warrior table is loaded, fall back to
                // Soldier.
                return WarriorCategory.Soldier;
            }
        }

        /// <summary>
        /// 按分类查找战士
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public List<int> GetWarriorsByCategory(WarriorCategory category)
        {
            List<int> ids;
            // On a missing category TryGetValue leaves ids null, so callers get null rather than
            // an empty list. A found list is the one held in categories, shared with later calls.
            categories.TryGetValue(category, out ids);
            return ids;
        }

        public int GetWallType()
        {
            // Takes the first type that Initiate recorded under Wall.
            return GetWarriorsByCategory(WarriorCategory.Wall)[0];
        }


        public Dictionary<int, SpellConfig[]> GetSpellConfigs()
        {
            return spellConfigs;
        }

        public Dictionary<int, EquipConfig> GetEquipConfigs()
        {
            return equipConfigs;
        }

        public Dictionary<int, AttachmentConfig[]> GetGemConfigs()
        {
            return gemConfigs;
        }

        /// <summary>
        /// Picks the ability list for the highest level threshold not above level. The
        /// SortedDictionary enumerates keys in ascending order, so the loop can stop at the first
        /// larger key. With thresholds {1: A, 5: B}, level 3 gives A and level 7 gives B. Level 0
        /// gives null, as does an unknown gid.
        /// </summary>
        public int[] GetMonsterSpell(int gid, int level)
        {
            SortedDictionary<int, int[]> dict;
            this.monsterSpellConfigs.TryGetValue(gid, out dict);
            if (dict == null)
            {
                return null;
            }
            else
            {
                int[] value = null;
                foreach (KeyValuePair<int, int[]> item in dict)
                {
                    if (level < item.Key)
                    {
                        break;
                    }
                    value = item.Value;
                }
                return value;
            }
        }

        public Dictionary<int, float[]> GetTechConfigs()
        {
            return techConfigs;
        }

        /// <summary>
        /// Must run before the lookups: most of them call methods on these fields directly, while
        /// GetItem and GetItems return default or null instead. The passed collections are kept,
        /// not copied, so SetSpellConfig writes into the caller's spell dictionary.
        /// </summary>
        public void Initiate(int versionId,
            Dictionary<int, WarriorConfig[]> warriorConfigs,
            Dictionary<int, SpellConfig[]> spellConfigs,
            Dictionary<int, EquipConfig> equipConfigs,
            Dictionary<int, AttachmentConfig[]> gemConfigs,
            Dictionary<int, ArtifactConfig> artifactConfigs,
            Dictionary<int, float[]> techConfigs,
            KeyValuePair<float, float>[] shootQueries,
            KeyValuePair<float, float>[] missQueries,
            KeyValuePair<float, float>[] criticalQueries,
            KeyValuePair<float, float>[] tenacityQueries,
            Dictionary<int, SortedDictionary<int, int[]>> monsterSpellConfigs,
            Dictionary<int, RuneConfig[]> runeConfigs,
            Dictionary<int, Ability[][]> masterConfigs,
            Dictionary<int, AttachmentConfig> glyphBaseConfigs,
            Dictionary<int, int> glyphSetMapping,
            Dictionary<int, AbilityType> glyphAffixMapping,
            Dictionary<int, SortedDictionary<int, AttachmentConfig>> glyphSetConfigs
            )
        {
            this.VersionId = versionId;
            this.warriorConfigs = warriorConfigs;
            this.spellConfigs = spellConfigs;
            this.equipConfigs = equipConfigs;
            this.gemConfigs = gemConfigs;
            this.artifactConfigs = artifactConfigs;
            this.techConfigs = techConfigs;
            this.shootQueries = shootQueries;
            this.missQueries = missQueries;
            this.criticalQueries = criticalQueries;
            this.tenacityQueries = tenacityQueries;
            this.monsterSpellConfigs = monsterSpellConfigs;
            this.runeConfigs = runeConfigs;
            this.masterConfigs = masterConfigs;
            this.glyphBaseConfigs = glyphBaseConfigs;
            this.glyphSetMapping = glyphSetMapping;
            this.glyphAffixMapping = glyphAffixMapping;
            this.glyphSetConfigs = glyphSetConfigs;

            // Rebuilt on every call, so categories follow the latest warrior table. Each type's
            // array needs at least one entry, since its category is read from index 0.
            this.categories = new Dictionary<WarriorCategory, List<int>>();
            foreach (var item in warriorConfigs)
            {
                List<int> ids;
                var category = item.Value[0].category;
                this.categories.TryGetValue(category, out ids);
                // The first type seen for a category creates its list; later types of that
                // category append to it.
                if (ids == null)
                {
                    ids = new List<int>();
                    this.categories[category] = ids;
                }
                ids.Add(item.Key);
            }
        }

        /// <summary>
        /// 获取英雄的等级配置
        /// </summary>
        /// <param name="type"></param>
        /// <param name="upgrade"></param>
        /// <returns></returns>
        public WarriorConfig GetHeroConfig(int type, int upgrade)
        {
            // Reads the same warrior table as GetWarriorConfig, with the same clamping of an
            // out-of-range upgrade to the top level.
            return GetItem(warriorConfigs, type, upgrade);
        }

        public WarriorConfig GetWarriorConfig(int type, int level)
        {
            return GetItem(warriorConfigs, type, level);
        }

        /// <summary>
        /// Returns the whole level array, or null for an unknown type. It calls TryGetValue on the
        /// table directly, so Initiate must have run.
        /// </summary>
        public WarriorConfig[] GetWarriorLevelConfgis(int type)
        {
            WarriorConfig[] configs;
            warriorConfigs.TryGetValue(type, out configs);
            return configs;
        }

        public SpellConfig GetSpellConfig(int spellType, int level)
        {
            return GetItem(spellConfigs, spellType, level);
        }

        /// <summary>
        /// Returns the stored array itself, or null when the type or the whole table is missing.
        /// </summary>
        public SpellConfig[] GetSpellConfigs(int spellType)
        {
            return GetItems(spellConfigs, spellType);
        }

        /// <summary>
        /// The slot is chosen by the config's own type and level fields.
        /// </summary>
        public void SetSpellConfig(SpellConfig spellConfig)
        {
            var key = spellConfig.type;
            var level = spellConfig.level;
            SpellConfig[] configs;
            spellConfigs.TryGetValue(key, out configs);
            // A missing or empty entry becomes an array up to this level, every slot holding this
            // config. Because GetItem clamps the index, every level then resolves to this config,
            // and a later, higher level lands in its own slot.
            if (configs == null || configs.Length == 0)
            {
                configs = new SpellConfig[level + 1];
                Array.Fill(configs, spellConfig);
                spellConfigs[key] = configs;
            }
            else if (configs.Length <= level)
            {
                // Growing case: earlier levels are copied over, and every new slot from the old
                // length up to level gets this config. With two stored levels and level 4, the new
                // array has five slots, and slots 2, 3 and 4 all hold the new config.
                var tmp = new SpellConfig[level + 1];
                Array.Copy(configs, tmp, configs.Length);
                for (int i = configs.Length; i < tmp.Length; i++)
                {
                    tmp[i] = spellConfig;
                }
                spellConfigs[key] = tmp;
            }
            else
            {
                // In-range level: only this slot changes, inside the existing array, so lower and
                // higher levels keep their configs.
                configs[level] = spellConfig;
            }
        }

        /// <summary>
        /// Unknown types report quality 0.
        /// </summary>
        public int GetEquipQuality(int type)
        {
            EquipConfig configs;
            if (equipConfigs.TryGetValue(type, out configs))
            {
                return configs.quality;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取装备配置
        /// </summary>
        /// <param name="type"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        public AttachmentConfig GetEquipConfig(int type, int level)
        {
            EquipConfig configs;
            if (equipConfigs.TryGetValue(type, out configs))
            {
                // Level handling is left to EquipConfig.getAttachment; this method only resolves
                // the type and returns null when it is unknown.
                return configs.getAttachment(level);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取符文品质配置
        /// </summary>
        /// <param name="type"></param>
        /// <param name="quality"></param>
        /// <returns></returns>
        public RuneConfig GetRuneConfig(int type, int quality)
        {
            RuneConfig[] configs;
            if (runeConfigs.TryGetValue(type, out configs))
            {
                // Quality is a direct index. A quality past the end yields null rather than being
                // clamped as GetItem would.
                return quality < configs.Length ? configs[quality] : null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取专精配置
        /// </summary>
        /// <param name="masterType"></param>
        /// <param name="masterLevel"></param>
        /// <returns></returns>
        public Ability[] GetMasterConfig(int masterType, int masterLevel)
        {
            Ability[][] configs = null;
            if (masterConfigs.TryGetValue(masterType, out configs))
            {
                // Same indexing as GetRuneConfig: a masterLevel past the last row gives null.
                return masterLevel < configs.Length ? configs[masterLevel] : null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取符文基础属性
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public AttachmentConfig GetGlyphBaseConfig(int type)
        {
            // Plain lookup: null when the type has no base config.
            AttachmentConfig config;
            if (glyphBaseConfigs.TryGetValue(type, out config))
            {
                return config;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取符文属性词条属性
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public AttachmentConfig GetGlyphAffixConfig(int type, int value)
        {
            // Builds a new single-ability AttachmentConfig on every call. For a scale ability type
            // the raw value is multiplied by scale, so 2500 becomes 0.25. Other types keep the
            // value as a float, so 2500 stays 2500.
            AbilityType at;
            if (glyphAffixMapping.TryGetValue(type, out at))
            {
                var abilities = new Ability[1];
                var v = Ability.IsScaleAbilityType(at) ? ValueToScale(value) : value;
                abilities[0] = new Ability(at, v);
                var config = new AttachmentConfig();
                config.Initiate(type, abilities);
                return config;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取符文的集合类型
        /// </summary>
        /// <param name="glyphType"></param>
        /// <returns></returns>
        public int GetGlyphSetType(int glyphType)
        {
            int type = 0;
            // Both branches give 0 for an unmapped glyph type, so callers cannot tell "no set"
            // apart from a set type of 0.
            if (glyphSetMapping.TryGetValue(glyphType, out type))
            {
                return type;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取符文集合属性
        /// </summary>
        /// <param name="glyphSetType"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public AttachmentConfig GetGlyphSetConfig(int glyphSetType, int count)
        {
            // Returns the bonus for the largest piece-count threshold that count reaches. With
            // thresholds {2: X, 4: Y}, count 3 gives X and count 5 gives Y. Count 1 gives null
            // because no threshold is met, as does an unknown set type.
            SortedDictionary<int, AttachmentConfig> configs;
            if (glyphSetConfigs.TryGetValue(glyphSetType, out configs))
            {
                AttachmentConfig ret = null;
                foreach (var item in configs)
                {
                    if (count >= item.Key)
                    {
                        ret = item.Value;
                    }
                    else
                    {
                        break;
                    }
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// 获取神器配置
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public ArtifactConfig GetArtifactConfig(int type)
        {
            // Uses the indexer, so an unknown type raises KeyNotFoundException instead of
            // returning null like the other lookups.
            return artifactConfigs[type];
        }

        /// <summary>
        /// 获取宝石配置
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public AttachmentConfig GetGemConfig(int type)
        {
            // Gems use only the first entry of their array; the level is fixed at 0.
            return GetItem(gemConfigs, type, 0);
        }

        /// <summary>
        /// 获取科技数值
        /// </summary>
        /// <param name="type"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        public float GetTech(int type, int level)
        {
            // Clamped like the other level tables. An unknown type or a missing table yields 0f,
            // the default float.
            return GetItem(techConfigs, type, level);
        }

        /// <summary>
        /// 获取指定命中率下的实际闪避概率
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public float QueryShoot(float key)
        {
            // All four curve queries share Query, and each expects its points sorted by ascending
            // key.
            return Query(shootQueries, key);
        }

        /// <summary>
        /// 获取指定闪避率下的实际命中概率
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public float QueryMiss(float key)
        {
            return Query(missQueries, key);
        }

        /// <summary>
        /// 获取指定暴击下的暴击伤害倍数
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public float QueryCritical(float key)
        {
            return Query(criticalQueries, key);
        }

        /// <summary>
        /// 获取指定顽强下的暴击概率衰减比值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public float QueryTenacity(float key)
        {
            return Query(tenacityQueries, key);
        }
        #endregion

        #region 查询计算
        /// <summary>
        /// Binary search narrows i and j until they are adjacent, and an exact key match returns
        /// its value. Otherwise the value is interpolated linearly between points i and i+1. With
        /// points (0,0), (10,1), (20,3), key 15 ends with i=1 and gives 1 + 2 × 5/10 = 2. Key 25
        /// ends with i=2, the last index, and returns 3.
        /// </summary>
        private float Query(KeyValuePair<float, float>[] queries, float key)
        {
            // 使用折半法查找数据
            int i = 0;
            int j = queries.Length;
            while (j - i > 1)
            {
                var p = (i + j) / 2;
                var kv = queries[p];
                if (kv.Key > key)
                {
                    j = p;
                }
                else if (kv.Key < key)
                {
                    i = p;
                }
                else
                {
                    return kv.Value;
                }
            }
            // Past the last key there is no next point, so the last value is held flat. A
            // single-point array also lands here and always returns that point's value.
            if (i == queries.Length - 1) // 走到最后了，取最末的值
            {
                return queries[i].Value;
            }
            else // 插值
            {
                // A key below the first point also reaches this branch with i = 0, so it extends
                // the first segment's line downwards instead of clamping.
                var iValue = queries[i].Value;
                var jValue = queries[i + 1].Value;
                var iKey = queries[i].Key;
                var jKey = queries[i + 1].Key;
                return iValue + (jValue - iValue) * (key - iKey) / (jKey - iKey);
            }
        }
        #endregion

        /// <summary>
        /// Shared lookup for level arrays. A null dictionary or unknown type gives default(T). A
        /// level at or past the end is clamped to the last entry, so an array of 3 asked for level
        /// 5 returns index 2.
        /// </summary>
        private static T GetItem<T>(Dictionary<int, T[]> dictionary, int type, int level)
        {
            if (dictionary != null)
            {
                T[] value;
                dictionary.TryGetValue(type, out value);
                if (value != null)
                {
                    if (level >= value.Length)
                    {
                        level = value.Length - 1;
                    }
                    return value[level];
                }
            }
            return default(T);
        }

        /// <summary>
        /// Same as GetItem without indexing: the whole array, or null when the table or type is
        /// missing.
        /// </summary>
        private static T[] GetItems<T>(Dictionary<int, T[]> dictionary, int type)
        {
            T[] value = null;
            if (dictionary != null)
            {
                dictionary.TryGetValue(type, out value);
            }
            return value;
        }
    }

    /// <summary>
    /// Pairs a type id with its ability list. Equip, gem and glyph lookups return this shape, and
    /// GetGlyphAffixConfig fills one through Initiate.
    /// </summary>
    public class AttachmentConfig
    {
        public int type;
        public Ability[] abilities;

        public void Initiate(int type, Ability[] abilities)
        {
            this.type = type;
            this.abilities = abilities;
        }
    }

    /// <summary>
    /// spellType and maxLevel stay 0 until Initiate sets them.
    /// </summary>
    public class ArtifactConfig
    {
        public int type;
        public int quality;
        public int spellType = 0;
        public int maxLevel = 0;
        public void Initiate(int type, int quality, int spellType, int maxLevel)
        {
            this.type = type;
            this.quality = quality;
            this.spellType = spellType;
            this.maxLevel = maxLevel;
        }
    }

    /// <summary>
    /// One quality tier of a rune type; GetRuneConfig indexes each type's array by quality.
    /// </summary>
    public class RuneConfig
    {
        public int type;
        public int quality;
        public Ability[] abilities;
        public RuneConfig(int type, int quality, Ability[] abilities)
        {
            this.type = type;
            this.quality = quality;
            this.abilities = abilities;
        }
    }

}
