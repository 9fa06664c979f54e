/*
 * Holds one element's atomic number, symbol, name, weight, ESD and electronegativity as read-only
 * values fixed at construction. The two radius properties are not stored; every read looks them up
 * in AtomicWeight by AtomicNumber.
 */
namespace Pelrenia.Objects.Atoms
{
    public class AtomicWeightInfo
    {
        public short AtomicNumber { get; }
        public string Symbol { get; }
        public string Name { get; }
        public float Weigth { get; }
        public float ESD { get; }
        public float Eletronegativity { get; }
        public float CovalentRadius => AtomicWeight.GetCovalentRadius(AtomicNumber);
        public float VanDerWaalsRadius => AtomicWeight.GetVanDerWaalsRadius(AtomicNumber);

        public AtomicWeightInfo(short atomicNumber, string symbol, string name, float weigth, float eSD, float eletronegativity)
        {
            AtomicNumber = atomicNumber;
            Symbol = symbol;
            Name = name;
            Weigth = weigth;
            ESD = eSD;
            Eletronegativity = eletronegativity;
        }
    }
}
