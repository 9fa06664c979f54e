/*
 * Immutable record holding an absorption value at one energy for an atomic number.
 */
namespace Pelrenia.Objects.Atoms
{
    public class AbsExpInfo
    {
        public int AtomicNumber { get; private set; }
        public double E { get; private set; }
        public double Abs { get; private set; }

        public AbsExpInfo(int index, double energy, double abs)
        {
            AtomicNumber = index;
            E = energy;
            Abs = abs;
        }
    }
}
