/*
 * Manages the spells of one warrior. SetConfigs builds them and picks out the big spell and the
 * default attack spell, PrepareStart sets them up at battle start, and Update restores energy each
 * frame, may cast the big spell automatically and advances cooldowns. TryTriggerByAttack and
 * TapToLaunchSpell are the other trigger paths, and both return Spell result codes. SetEnergy
 * keeps energy between 0 and maxEnergy.
 */
using VALRORIO.Configs;

namespace VALRORIO
{
    // 技能行为集合
    class SpellBehavior
    {
        /// <summary>
        /// Starts empty, so lookups and updates before SetConfigs simply find nothing.
        /// </summary>
        internal Spell[] spells = new Spell[0];
        /// <summary>
        /// When true, Update casts the big spell by itself once it is ready.
        /// </summary>
        internal bool autoSpell;
        // 大招与特殊技能不同，所有的大招都要保存
        internal BigSpell bigSpell;
        internal float currentEnergy;
        internal float energyRestorePerSec;
        /// <summary>
        /// Read once from the warrior config in the constructor.
        /// </summary>
        private float maxEnergy;
        private Spell defaultSpell;
        private readonly Warrior warrior;

        public Spell DefaultSpell
        {
            get { return defaultSpell;}
        }
        public float EnergyRate
        {
            // For example, 30 of 100 energy gives 0.3.
            get { return currentEnergy / maxEnergy; }
        }

        public SpellBehavior(Warrior warrior)
        {
            this.warrior = warrior;
            maxEnergy = warrior.config.maxEnergy;
        }

        public void SetConfigs(SpellConfig[] configs)
        {
            // Null or empty configs leave the current spells as they are. If several configs
            // create a BigSpell, the last one is kept; the default spell is the first spell
            // launched by attack.
            if (configs != null && configs.Length > 0)
            {
                this.defaultSpell = null;
                this.bigSpell = null;
                spells = new Spell[configs.Length];
                for (int i = 0; i < spells.Length; i++)
                {
                    SpellConfig config = configs[i];
                    Spell spell = Spell.Create(config, warrior);
                    spells[i] = spell;
                    BigSpell bigSpell = spell as BigSpell;
                    if (bigSpell != null)
                    {
                        this.bigSpell = bigSpell;
                    } else if (defaultSpell == null && spell.IsAttackToLaunch)
                    {
                        defaultSpell = spell;
                    }
                }
            }
        }

        public Army DefaultTargetArmy
        {
            get {
                if (defaultSpell != null)
                {
                    return defaultSpell.TargetArmy;
                }
                else
                {
                    // With no default spell, the enemy army is used.
                    return warrior.army.enemy;
                }
            }
        }

        internal void OnInitiated()
        {
            // Set straight from the energy ability rather than through SetEnergy, so no clamp is
            // applied here.
            this.currentEnergy = warrior.GetDynamicAbility(AbilityType.energy);
        }

        internal Spell GetSpellByIndex(int index)
        {
            if (index >= spells.Length || index < 0)
            {
                return null;
            }
            return spells[index];
        }

        internal Spell GetSpell(int spellType)
        {
            foreach (Spell spell in spells)
            {
                if (spell.Type == spellType)
                {
                    return spell;
                }
            }
            return null;
        }

        // 技能模块的初始化入口
        internal void PrepareStart()
        {
            // A positive server energy overrides the current value, with clamping; 0 or less keeps
            // the current value.
            if(warrior.warriorInfo.serverEnergy > 0)
            {
                SetEnergy(warrior.warriorInfo.serverEnergy);
            }
            for (int i = 0; i < spells.Length; i++)
            {
                Spell spell = spells[i];
                spell.PrepareStart();
                switch (spell.config.triggerType)
                {
                    case SpellConfig.TriggerType.passive:
                        // Passive spells fire right away, and through Trigger this also starts
                        // their cooldown.
                        spell.Trigger();
                        break;
                }
            }
        }

        internal void DeltaEnergy(float delta)
        {
            SetEnergy(currentEnergy + delta);
        }
        private void SetEnergy(float energy)
        {
            this.currentEnergy = energy;
            // For example, with a maximum of 100, 95 plus 10 gives 100, and 5 minus 10 gives 0.
            if (currentEnergy > maxEnergy)
            {
                currentEnergy = maxEnergy;
            }
            else if (currentEnergy < 0)
            {
                currentEnergy = 0;
            }
        }

        // 技能系统的帧更新入口
        internal void Update(float elapsedTime, float coolDownScale)
        {
            // 能量回复
            if (bigSpell != null)
            {
                // The rate is read again each frame, and energy is restored only while the warrior
                // has a big spell.
                this.energyRestorePerSec = warrior.GetDynamicAbility(AbilityType.energyRestorePerSec);
                DeltaEnergy(this.energyRestorePerSec * elapsedTime);
                if (autoSpell && bigSpell.IsReady)
                {
                    if (warrior.SpellableStatus > 0)
                    {
                        // Once autoDelay runs out the big spell is cast. A successful cast draws a
                        // new delay of 0.4 to 0.8 seconds, while a failed cast leaves the delay at
                        // or below 0, so the cast is retried next frame.
                        bigSpell.autoDelay -= elapsedTime;
                        if (bigSpell.autoDelay <= 0)
                        {
                            if (bigSpell.Trigger() > 0)
                            {
                                bigSpell.ResetAutoDelay();
                            }
                        }
                    }
                    else
                    {
                        // While the warrior cannot spell, a delay under 0.4 is drawn again, so
                        // casting resumes at least 0.4 seconds after the block ends.
                        if (bigSpell.autoDelay < 0.4f)
                        {
                            bigSpell.ResetAutoDelay();
                        }
                    }
                }
            }

            // Cooldowns run on scaled time while energy uses raw time; e.g. 0.1 seconds at scale
            // 1.5 advances cooldowns by 0.15 seconds.
            float scaledElapsed = elapsedTime * coolDownScale;
            for (int i = 0; i < spells.Length; i++)
            {
                Spell spell = spells[i];
               
                spell.Update(scaledElapsed);
            }
        }

        internal void SetIdle()
        {
            foreach (Spell spell in spells)
            {
                spell.SetIdle();
            }
        }

        // 尝试触发攻击，没有特殊技能或没触发，则按默认触发
        internal int TryTriggerByAttack(Warrior source)
        {
            // Returns 1 when a spell launched by attack fired, 0 when none fired but the default
            // spell has trace targets, and FailUnknown otherwise.
            if (spells.Length == 0)
            {
                return Spell.FailUnknown;
            }
            if (source.SpellableStatus > 0)
            {
                // Spells are tried from last to first, so later configs win. Because of the
                // short-circuit, IsPossible draws randomness only for ready spells.
                for (int i = spells.Length - 1; i >= 0; i--)
                {
                    Spell spell = spells[i];
                    if(spell.IsAttackToLaunch)
                    {
                        if (spell.IsReady && spell.IsPossible)
                        {
                            if (spell.Trigger() > 0)
                            {
                                return 1;
                            }
                        }
                    }
                }
            }

            if (defaultSpell != null && defaultSpell.HasTraceTargets)
            {
                return 0;
            }

            return Spell.FailUnknown;
        }

        // 主动释放触发，如人工点砸锤之类的
        internal int TapToLaunchSpell(int spellType)
        {
            int status = warrior.SpellableStatus;
            // A status of 0 or below is returned as it is. Otherwise the result is Trigger's
            // result for a ready tap spell of that type, or FailUnknown when that spell is
            // missing, not tap-launched or not ready.
            if (status > 0)
            {
                Spell spell = GetSpell(spellType);
                if (spell != null && spell.IsTapToLaunch)
                {
                    if (spell.IsReady)
                    {
                        return spell.Trigger();
                    }
                }
            }
            else
            {
                return status;
            }
            return Spell.FailUnknown;
        }
    }
}
