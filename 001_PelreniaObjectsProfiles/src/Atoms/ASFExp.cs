/*
 * Immutable record holding one energy point, with its F1 and F2 values, for an atomic number.
 */
namespace Pelrenia.Objects.Atoms
{
    public class ASFExpInfo
    {
        public int AtomicNumber { get; private set; }
        public double E { get; private set; }
        public double F1 { get; private set; }
        public double F2 { get; private set; }

        public ASFExpInfo(int index, double energy, double f1, double f2)
        {
            AtomicNumber = index;
            E = energy;
            F1 = f1;
            F2 = f2;
        }
    }
}
