namespace Pelrenia.Objects.Crystallography
{
    /// <summary>Determines whether an element is a metal; non-metals are H, He, the noble gases, the nonmetals and the metalloids</summary>
    public static class MetalElements
    {
        private static readonly HashSet<int> NonMetals = [1, 2, // H, He
            5, 6, 7, 8, 9, 10, // B, C, N, O, F, Ne
            14, 15, 16, 17, 18, // Si, P, S, Cl, Ar
            32, 33, 34, 35, 36, // Ge, As, Se, Br, Kr
            51, 52, 53, 54, // Sb, Te, I, Xe
            85, 86]; // At, Rn

        /// <summary>
        /// Any number outside 1 to 118 is false, as is every number in NonMetals.
        /// </summary>
        public static bool IsMetal(int atomicNumber)
            => atomicNumber is >= 1 and <= 118 && !NonMetals.Contains(atomicNumber);
    }
}
