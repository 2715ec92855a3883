/*
 * Pairs an AbilityType with a float amount, and sorts AbilityTypes into scale and non-scale types
 * using a fixed list.
 */
namespace VALRORIO
{
    //角色能力类
    public class Ability
    {
        public AbilityType type;
        public float value;

        /// <summary>
        /// Leaves type at the enum's default and value at 0; both fields are public, so they can be
        /// set after construction.
        /// </summary>
        public Ability()
        {

        }

        public Ability(AbilityType type, float value)
        {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// Needs no instance. It returns true only for the twenty types listed below and false for
        /// every other AbilityType, so a new enum member counts as non-scale until it is added
        /// here.
        /// </summary>
        public static bool IsScaleAbilityType(AbilityType type)
        {
            switch (type)
            {
                case AbilityType.throughAttackScale:
                case AbilityType.coolDownScale:
                case AbilityType.moveSpeedScale:
                case AbilityType.violenceScale:
                case AbilityType.sturdyScale:
                case AbilityType.hpScale:
                case AbilityType.attackScale:
                case AbilityType.apScale:
                case AbilityType.physicalArmorScale:
                case AbilityType.magicArmorScale:
                case AbilityType.healScale:
                case AbilityType.hurtScale:
                case AbilityType.extraDamageAddScale:
                case AbilityType.extraDamageMinusScale:
                case AbilityType.energyReduceRate:
                case AbilityType.vamp:
                case AbilityType.missAbs:
                case AbilityType.criticalAbs:
                case AbilityType.shootAbs:
                case AbilityType.tenacityAbs:
                    return true;
                default:
                    return false;
            }
        }
    }
}
