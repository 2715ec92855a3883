/*
 * Declares an update hook and an army-based pass check.
 */
namespace VALRORIO
{
    internal interface Updatable
    {
        void Update();
    }

    public interface IConstrainChecker
    {
        bool Pass(Army army);
    }
}
