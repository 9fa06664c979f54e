/*
 * Keeps fixed per-element tables and two lookups over them. AtomicInfos has one AtomicWeightInfo
 * per element, in atomic-number order from 1 to 118 with no gaps, so atomic number Z sits at index
 * Z - 1. Both radius arrays start with a placeholder, so there Z sits at index Z. AtomicWeightInfo
 * reads its radius properties back through GetCovalentRadius and GetVanDerWaalsRadius, so the
 * atomic number is the only link between the weight table and the radius tables, and both layouts
 * must keep these offsets.
 */
namespace Pelrenia.Objects.Atoms
{
    /// <summary>
    /// Static field initializers run in text order, so AtomicInfos is built while CovalentRadii and
    /// VanDerWaalsRadii are still null. This works because the AtomicWeightInfo constructor only
    /// stores its arguments. If it ever read CovalentRadius or VanDerWaalsRadius during this
    /// initialization, the lookup would reach a null array and throw. readonly on these public
    /// arrays fixes only the references, so any code can overwrite a slot and change what every
    /// later lookup and every AtomicWeightInfo radius returns.
    /// </summary>
    public static class AtomicWeight
    {
        /// <summary>
        /// The bound is the array's own length, so the accepted range follows the table. With 119
        /// entries, atomic numbers 1 to 118 are read, while 0, negatives and 119 upward give 0f.
        /// Every slot from 1 to 118 is non-zero, so a 0f result means the number was out of range.
        /// The short argument is widened to int for indexing and comparison.
        /// </summary>
        public static float GetCovalentRadius(short atomicNumber)
        {
            // Example: 6 passes both tests and reads 0.73f. 119 fails because 119 >= 119. 0 is
            // rejected here rather than read from the placeholder, though both give 0f.
            if (atomicNumber < 1 || atomicNumber >= CovalentRadii.Length)
                return 0f;

            // CovalentRadius on AtomicWeightInfo calls this on every read, so nothing is cached.
            // The Og row, with AtomicNumber 118, reads CovalentRadii[118] and gets 1.50f.
            return CovalentRadii[atomicNumber];
        }

        /// <summary>
        /// Follows the same rules as GetCovalentRadius, but is bounded by its own array. Every slot
        /// from 1 to 118 is non-zero here too, and slots 104 through 118 all hold 1.00f. Example:
        /// 26 reads 1.26f, 104 reads 1.00f and 119 gives 0f.
        /// </summary>
        public static float GetVanDerWaalsRadius(short atomicNumber)
        {
            // The check reads VanDerWaalsRadii.Length, not the covalent table's length, so the two
            // arrays may differ in size without either lookup reading past its own end.
            if (atomicNumber < 1 || atomicNumber >= VanDerWaalsRadii.Length)
                return 0f;

            // The atomic number is used as the index directly, with no offset, unlike AtomicInfos,
            // where the index is one less.
            return VanDerWaalsRadii[atomicNumber];
        }

        /// <summary>
        /// The arguments of each row are atomic number, symbol, name, weight, ESD and
        /// electronegativity. No method here searches this array, and indexing it by Z - 1 holds
        /// only while the rows keep atomic-number order without gaps. Whole-number weights (Tc, Pm,
        /// and Po through Og except Th, Pa and U) come with ESD 0f, and ESD is also 0f for some
        /// fractional weights such as H, C and O. The last column is 0f for He, Ne, Ar, Rn and
        /// every row from Lr (103) on. Float literals keep about seven significant digits, so
        /// 208.98040f is stored rounded.
        /// </summary>
        public static readonly AtomicWeightInfo[] AtomicInfos = new AtomicWeightInfo[]
        {
            new AtomicWeightInfo(1, "H", "Hydrogen", 1.008f, 0f, 2.2f),
            new AtomicWeightInfo(2, "He", "Helium", 4.002602f, 0.000002f, 0f),
            new AtomicWeightInfo(3, "Li", "Lithium", 6.94f, 0f, 0.98f),
            new AtomicWeightInfo(4, "Be", "Beryllium", 9.012183f, 0.0000005f, 1.57f),
            new AtomicWeightInfo(5, "B", "Boron", 10.81f, 0f, 2.04f),
            new AtomicWeightInfo(6, "C", "Carbon", 12.011f, 0f, 2.55f),
            new AtomicWeightInfo(7, "N", "Nitrogen", 14.007f, 0f, 3.04f),
            new AtomicWeightInfo(8, "O", "Oxygen", 15.999f, 0f, 3.50f),
            new AtomicWeightInfo(9, "F", "Fluorine", 18.998404f, 0f, 3.98f),
            new AtomicWeightInfo(10, "Ne", "Neon", 20.1797f, 0.0006f, 0f),
            new AtomicWeightInfo(11, "Na", "Sodium", 22.989769f, 0.00000002f, 0.93f),
            new AtomicWeightInfo(12, "Mg", "Magnesium", 24.305f, 0f, 1.31f),
            new AtomicWeightInfo(13, "Al", "Aluminium", 26.981539f, 0.0000003f, 1.61f),
            new AtomicWeightInfo(14, "Si", "Silicon", 28.085f, 0f, 1.90f),
            new AtomicWeightInfo(15, "P", "Phosphorus", 30.973763f, 0.000000005f, 2.19f),
            new AtomicWeightInfo(16, "S", "Sulfur", 32.06f, 0f, 2.58f),
            new AtomicWeightInfo(17, "Cl", "Chlorine", 35.45f, 0f, 3.16f),
            new AtomicWeightInfo(18, "Ar", "Argon", 39.948f, 0.001f, 0f),
            new AtomicWeightInfo(19, "K", "Potassium", 39.0983f, 0.0001f, 0.82f),
            new AtomicWeightInfo(20, "Ca", "Calcium", 40.078f, 0.004f, 1.00f),
            new AtomicWeightInfo(21, "Sc", "Scandium", 44.95591f, 0.000005f, 1.36f),
            new AtomicWeightInfo(22, "Ti", "Titanium", 47.867f, 0.001f, 1.54f),
            new AtomicWeightInfo(23, "V", "Vanadium", 50.9415f, 0.0001f, 1.63f),
            new AtomicWeightInfo(24, "Cr", "Chromium", 51.9961f, 0.0006f, 1.66f),
            new AtomicWeightInfo(25, "Mn", "Manganese", 54.93804f, 0.000002f, 1.55f),
            new AtomicWeightInfo(26, "Fe", "Iron", 55.845f, 0.002f, 1.83f),
            new AtomicWeightInfo(27, "Co", "Cobalt", 58.933193f, 0.000003f, 1.88f),
            new AtomicWeightInfo(28, "Ni", "Nickel", 58.6934f, 0.0004f, 1.91f),
            new AtomicWeightInfo(29, "Cu", "Copper", 63.546f, 0.003f, 1.90f),
            new AtomicWeightInfo(30, "Zn", "Zinc", 65.38f, 0.02f, 1.65f),
            new AtomicWeightInfo(31, "Ga", "Gallium", 69.723f, 0.001f, 1.81f),
            new AtomicWeightInfo(32, "Ge", "Germanium", 72.63f, 0.08f, 2.01f),
            new AtomicWeightInfo(33, "As", "Arsenic", 74.92159f, 0.000006f, 2.18f),
            new AtomicWeightInfo(34, "Se", "Selenium", 78.971f, 0.008f, 2.55f),
            new AtomicWeightInfo(35, "Br", "Bromine", 79.904f, 0f, 2.96f),
            new AtomicWeightInfo(36, "Kr", "Krypton", 83.798f, 0.002f, 3.00f),
            new AtomicWeightInfo(37, "Rb", "Rubidium", 85.4678f, 0.0003f, 0.82f),
            new AtomicWeightInfo(38, "Sr", "Strontium", 87.62f, 0.01f, 0.95f),
            new AtomicWeightInfo(39, "Y", "Yttrium", 88.90584f, 0.00001f, 1.22f),
            new AtomicWeightInfo(40, "Zr", "Zirconium", 91.224f, 0.002f, 1.33f),
            new AtomicWeightInfo(41, "Nb", "Niobium", 92.90637f, 0.00001f, 1.60f),
            new AtomicWeightInfo(42, "Mo", "Molybdenum", 95.95f, 0.01f, 2.16f),
            new AtomicWeightInfo(43, "Tc", "Technetium", 97f, 0f, 1.90f),
            new AtomicWeightInfo(44, "Ru", "Ruthenium", 101.07f, 0.02f, 2.20f),
            new AtomicWeightInfo(45, "Rh", "Rhodium", 102.90549f, 0.00002f, 2.28f),
            new AtomicWeightInfo(46, "Pd", "Palladium", 106.42f, 0.01f, 2.20f),
            new AtomicWeightInfo(47, "Ag", "Silver", 107.8682f, 0.0002f, 1.93f),
            new AtomicWeightInfo(48, "Cd", "Cadmium", 112.414f, 0.004f, 1.69f),
            new AtomicWeightInfo(49, "In", "Indium", 114.818f, 0.001f, 1.78f),
            new AtomicWeightInfo(50, "Sn", "Tin", 118.710f, 0.07f, 1.96f),
            new AtomicWeightInfo(51, "Sb", "Antimony", 121.760f, 0.01f, 2.05f),
            new AtomicWeightInfo(52, "Te", "Tellurium", 127.60f, 0.3f, 2.10f),
            new AtomicWeightInfo(53, "I", "Iodine", 126.90447f, 0.00003f, 2.66f),
            new AtomicWeightInfo(54, "Xe", "Xenon", 131.293f, 0.006f, 2.60f),
            new AtomicWeightInfo(55, "Cs", "Caesium", 132.90546f, 0.00000006f, 0.79f),
            new AtomicWeightInfo(56, "Ba", "Barium", 137.327f, 0.007f, 0.89f),
            new AtomicWeightInfo(57, "La", "Lanthanum", 138.90547f, 0.00007f, 1.10f),
            new AtomicWeightInfo(58, "Ce", "Cerium", 140.116f, 0.001f, 1.12f),
            new AtomicWeightInfo(59, "Pr", "Praseodymium", 140.90765f, 0.00001f, 1.13f),
            new AtomicWeightInfo(60, "Nd", "Neodymium", 144.242f, 0.003f, 1.14f),
            new AtomicWeightInfo(61, "Pm", "Promethium", 145f, 0f, 1.13f),
            new AtomicWeightInfo(62, "Sm", "Samarium", 150.36f, 0.02f, 1.17f),
            new AtomicWeightInfo(63, "Eu", "Europium", 151.964f, 0.001f, 1.20f),
            new AtomicWeightInfo(64, "Gd", "Gadolinium", 157.25f, 0.03f, 1.20f),
            new AtomicWeightInfo(65, "Tb", "Terbium", 158.925f, 0f, 1.20f),
            new AtomicWeightInfo(66, "Dy", "Dysprosium", 162.500f, 0.1f, 1.22f),
            new AtomicWeightInfo(67, "Ho", "Holmium", 164.93033f, 0.000007f, 1.23f),
            new AtomicWeightInfo(68, "Er", "Erbium", 167.259f, 0.003f, 1.24f),
            new AtomicWeightInfo(69, "Tm", "Thulium", 168.93422f, 0.000006f, 1.25f),
            new AtomicWeightInfo(70, "Yb", "Ytterbium", 173.045f, 0.01f, 1.10f),
            new AtomicWeightInfo(71, "Lu", "Lutetium", 174.9668f, 0.0001f, 1.27f),
            new AtomicWeightInfo(72, "Hf", "Hafnium", 178.486f, 0.006f, 1.30f),
            new AtomicWeightInfo(73, "Ta", "Tantalum", 180.94788f, 0.00002f, 1.50f),
            new AtomicWeightInfo(74, "W", "Tungsten", 183.84f, 0.01f, 2.36f),
            new AtomicWeightInfo(75, "Re", "Rhenium", 186.207f, 0.001f, 1.90f),
            new AtomicWeightInfo(76, "Os", "Osmium", 190.23f, 0.03f, 2.20f),
            new AtomicWeightInfo(77, "Ir", "Iridium", 192.217f, 0.002f, 2.20f),
            new AtomicWeightInfo(78, "Pt", "Platinum", 195.084f, 0.009f, 2.28f),
            new AtomicWeightInfo(79, "Au", "Gold", 196.96657f, 0.00004f, 2.54f),
            new AtomicWeightInfo(80, "Hg", "Mercury", 200.592f, 0.003f, 2.00f),
            new AtomicWeightInfo(81, "Tl", "Thallium", 204.38f, 0f, 1.62f),
            new AtomicWeightInfo(82, "Pb", "Lead", 207.2f, 0.1f, 2.33f),
            new AtomicWeightInfo(83, "Bi", "Bismuth", 208.98040f, 0.0001f, 2.02f),
            new AtomicWeightInfo(84, "Po", "Polonium", 209f, 0f, 2.00f),
            new AtomicWeightInfo(85, "At", "Astatine", 210f, 0f, 2.20f),
            new AtomicWeightInfo(86, "Rn", "Radon", 222f, 0f, 0f),
            new AtomicWeightInfo(87, "Fr", "Francium", 223f, 0f, 0.70f),
            new AtomicWeightInfo(88, "Ra", "Radium", 226f, 0f, 0.90f),
            new AtomicWeightInfo(89, "Ac", "Actinium", 227f, 0f, 1.10f),
            new AtomicWeightInfo(90, "Th", "Thorium", 232.0377f, 0.0004f, 1.30f),
            new AtomicWeightInfo(91, "Pa", "Protactinium", 231.03587f, 0.00001f, 1.50f),
            new AtomicWeightInfo(92, "U", "Uranium", 238.02892f, 0.00003f, 1.38f),
            new AtomicWeightInfo(93, "Np", "Neptunium", 237f, 0f, 1.36f),
            new AtomicWeightInfo(94, "Pu", "Plutonium", 244f, 0f, 1.28f),
            new AtomicWeightInfo(95, "Am", "Americium", 243f, 0f, 1.30f),
            new AtomicWeightInfo(96, "Cm", "Curium", 247f, 0f, 1.30f),
            new AtomicWeightInfo(97, "Bk", "Berkelium", 247f, 0f, 1.30f),
            new AtomicWeightInfo(98, "Cf", "Californium", 251f, 0f, 1.30f),
            new AtomicWeightInfo(99, "Es", "Einsteinium", 252f, 0f, 1.30f),
            new AtomicWeightInfo(100, "Fm", "Fermium", 257f, 0f, 1.30f),
            new AtomicWeightInfo(101, "Md", "Mendelevium", 258f, 0f, 1.30f),
            new AtomicWeightInfo(102, "No", "Nobelium", 259f, 0f, 1.30f),
            new AtomicWeightInfo(103, "Lr", "Lawrencium", 262f, 0f, 0f),
            new AtomicWeightInfo(104, "Rf", "Rutherfordium", 267f, 0f, 0f),
            new AtomicWeightInfo(105, "Db", "Dubnium", 270f, 0f, 0f),
            new AtomicWeightInfo(106, "Sg", "Seaborgium", 269f, 0f, 0f),
            new AtomicWeightInfo(107, "Bh", "Bohrium", 270f, 0f, 0f),
            new AtomicWeightInfo(108, "Hs", "Hassium", 270f, 0f, 0f),
            new AtomicWeightInfo(109, "Mt", "Meitnerium", 278f, 0f, 0f),
            new AtomicWeightInfo(110, "Ds", "Darmstadtium", 281f, 0f, 0f),
            new AtomicWeightInfo(111, "Rg", "Roentgenium", 281f, 0f, 0f),
            new AtomicWeightInfo(112, "Cn", "Copernicium", 285f, 0f, 0f),
            new AtomicWeightInfo(113, "Nh", "Nihonium", 286f, 0f, 0f),
            new AtomicWeightInfo(114, "Fl", "Flerovium", 289f, 0f, 0f),
            new AtomicWeightInfo(115, "Mc", "Moscovium", 289f, 0f, 0f),
            new AtomicWeightInfo(116, "Lv", "Livermorium", 293f, 0f, 0f),
            new AtomicWeightInfo(117, "Ts", "Tennessine", 293f, 0f, 0f),
            new AtomicWeightInfo(118, "Og", "Oganesson", 294f, 0f, 0f),
        };

        // Covalent radii in Angstroms
        // Index 0 is unused (no element has Z=0)
        public static readonly float[] CovalentRadii = new float[]
        {
            0f,    // 0 - dummy
            0.31f, // 1 H
            0.28f, // 2 He
            1.28f, // 3 Li
            0.96f, // 4 Be
            0.84f, // 5 B
            0.73f, // 6 C
            0.71f, // 7 N
            0.66f, // 8 O
            0.57f, // 9 F
            0.58f, // 10 Ne
            1.66f, // 11 Na
            1.41f, // 12 Mg
            1.21f, // 13 Al
            1.11f, // 14 Si
            1.07f, // 15 P
            1.05f, // 16 S
            1.02f, // 17 Cl
            1.06f, // 18 Ar
            2.03f, // 19 K
            1.76f, // 20 Ca
            1.70f, // 21 Sc
            1.60f, // 22 Ti
            1.53f, // 23 V
            1.39f, // 24 Cr
            1.39f, // 25 Mn
            1.32f, // 26 Fe
            1.26f, // 27 Co
            1.24f, // 28 Ni
            1.32f, // 29 Cu
            1.22f, // 30 Zn
            1.22f, // 31 Ga
            1.20f, // 32 Ge
            1.19f, // 33 As
            1.20f, // 34 Se
            1.20f, // 35 Br
            1.16f, // 36 Kr
            2.20f, // 37 Rb
            1.95f, // 38 Sr
            1.90f, // 39 Y
            1.75f, // 40 Zr
            1.64f, // 41 Nb
            1.54f, // 42 Mo
            1.47f, // 43 Tc
            1.46f, // 44 Ru
            1.42f, // 45 Rh
            1.39f, // 46 Pd
            1.45f, // 47 Ag
            1.44f, // 48 Cd
            1.42f, // 49 In
            1.39f, // 50 Sn
            1.39f, // 51 Sb
            1.38f, // 52 Te
            1.39f, // 53 I
            1.40f, // 54 Xe
            2.44f, // 55 Cs
            2.15f, // 56 Ba
            2.07f, // 57 La
            2.04f, // 58 Ce
            2.03f, // 59 Pr
            2.01f, // 60 Nd
            1.99f, // 61 Pm
            1.98f, // 62 Sm
            1.98f, // 63 Eu
            1.96f, // 64 Gd
            1.94f, // 65 Tb
            1.92f, // 66 Dy
            1.92f, // 67 Ho
            1.89f, // 68 Er
            1.90f, // 69 Tm
            1.87f, // 70 Yb
            1.75f, // 71 Lu
            1.87f, // 72 Hf
            1.70f, // 73 Ta
            1.62f, // 74 W
            1.51f, // 75 Re
            1.44f, // 76 Os
            1.41f, // 77 Ir
            1.36f, // 78 Pt
            1.36f, // 79 Au
            1.32f, // 80 Hg
            1.45f, // 81 Tl
            1.46f, // 82 Pb
            1.48f, // 83 Bi
            1.40f, // 84 Po
            1.50f, // 85 At
            1.50f, // 86 Rn
            2.60f, // 87 Fr
            2.21f, // 88 Ra
            2.15f, // 89 Ac
            2.06f, // 90 Th
            2.00f, // 91 Pa
            1.96f, // 92 U
            1.90f, // 93 Np
            1.87f, // 94 Pu
            1.80f, // 95 Am
            1.69f, // 96 Cm
            1.68f, // 97 Bk
            1.68f, // 98 Cf
            1.65f, // 99 Es
            1.67f, // 100 Fm
            1.73f, // 101 Md
            1.76f, // 102 No
            1.61f, // 103 Lr
            1.57f, // 104 Rf
            1.49f, // 105 Db
            1.43f, // 106 Sg
            1.41f, // 107 Bh
            1.34f, // 108 Hs
            1.29f, // 109 Mt
            1.28f, // 110 Ds
            1.21f, // 111 Rg
            1.22f, // 112 Cn
            1.50f, // 113 Nh
            1.50f, // 114 Fl
            1.50f, // 115 Mc
            1.50f, // 116 Lv
            1.50f, // 117 Ts
            1.50f, // 118 Og
        };

        // Van der Waals radii in Angstroms
        // Index 0 is unused (no element has Z=0)
        public static readonly float[] VanDerWaalsRadii = new float[]
        {
            0f,    // 0 - dummy
            1.20f, // 1 H
            1.40f, // 2 He
            1.82f, // 3 Li
            1.53f, // 4 Be
            1.92f, // 5 B
            1.70f, // 6 C
            1.55f, // 7 N
            1.52f, // 8 O
            1.47f, // 9 F
            1.54f, // 10 Ne
            2.27f, // 11 Na
            1.73f, // 12 Mg
            1.84f, // 13 Al
            2.10f, // 14 Si
            1.80f, // 15 P
            1.80f, // 16 S
            1.75f, // 17 Cl
            1.88f, // 18 Ar
            2.75f, // 19 K
            2.31f, // 20 Ca
            2.11f, // 21 Sc
            1.95f, // 22 Ti
            1.06f, // 23 V
            1.13f, // 24 Cr
            1.19f, // 25 Mn
            1.26f, // 26 Fe
            1.13f, // 27 Co
            1.63f, // 28 Ni
            1.40f, // 29 Cu
            1.39f, // 30 Zn
            1.87f, // 31 Ga
            2.11f, // 32 Ge
            1.85f, // 33 As
            1.90f, // 34 Se
            1.85f, // 35 Br
            2.02f, // 36 Kr
            3.03f, // 37 Rb
            2.49f, // 38 Sr
            1.61f, // 39 Y
            1.42f, // 40 Zr
            1.33f, // 41 Nb
            1.75f, // 42 Mo
            2.00f, // 43 Tc
            1.20f, // 44 Ru
            1.22f, // 45 Rh
            1.63f, // 46 Pd
            1.72f, // 47 Ag
            1.58f, // 48 Cd
            1.93f, // 49 In
            2.17f, // 50 Sn
            2.06f, // 51 Sb
            2.06f, // 52 Te
            1.98f, // 53 I
            2.16f, // 54 Xe
            3.43f, // 55 Cs
            2.68f, // 56 Ba
            1.83f, // 57 La
            1.86f, // 58 Ce
            1.62f, // 59 Pr
            1.79f, // 60 Nd
            1.76f, // 61 Pm
            1.74f, // 62 Sm
            1.96f, // 63 Eu
            1.69f, // 64 Gd
            1.66f, // 65 Tb
            1.63f, // 66 Dy
            1.61f, // 67 Ho
            1.59f, // 68 Er
            1.57f, // 69 Tm
            1.54f, // 70 Yb
            1.53f, // 71 Lu
            1.40f, // 72 Hf
            1.22f, // 73 Ta
            1.26f, // 74 W
            1.30f, // 75 Re
            1.58f, // 76 Os
            1.22f, // 77 Ir
            1.75f, // 78 Pt
            1.66f, // 79 Au
            1.55f, // 80 Hg
            1.96f, // 81 Tl
            2.02f, // 82 Pb
            2.07f, // 83 Bi
            1.97f, // 84 Po
            2.02f, // 85 At
            2.20f, // 86 Rn
            3.48f, // 87 Fr
            2.83f, // 88 Ra
            2.12f, // 89 Ac
            1.84f, // 90 Th
            1.60f, // 91 Pa
            1.86f, // 92 U
            1.71f, // 93 Np
            1.67f, // 94 Pu
            1.66f, // 95 Am
            1.65f, // 96 Cm
            1.64f, // 97 Bk
            1.63f, // 98 Cf
            1.62f, // 99 Es
            1.61f, // 100 Fm
            1.60f, // 101 Md
            1.59f, // 102 No
            1.58f, // 103 Lr
            1.00f, // 104 Rf
            1.00f, // 105 Db
            1.00f, // 106 Sg
            1.00f, // 107 Bh
            1.00f, // 108 Hs
            1.00f, // 109 Mt
            1.00f, // 110 Ds
            1.00f, // 111 Rg
            1.00f, // 112 Cn
            1.00f, // 113 Nh
            1.00f, // 114 Fl
            1.00f, // 115 Mc
            1.00f, // 116 Lv
            1.00f, // 117 Ts
            1.00f, // 118 Og
        };
    }
}
