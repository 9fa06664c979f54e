/*
 * Declares an empty class with a constructor that does nothing.
 */
namespace Pelrenia.Objects.Atoms
{
    public class AtomBusiness
    {
        public AtomBusiness()
        {
        }
    }
}
