/*
 * Declares a contract that yields a numeric value from a Bullet.
 */
using VALRORIO.Actions;

namespace VALRORIO.Configs
{
    public interface ParamGetter
    {
        double Get(Bullet bullet);
    }
}
