namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// A mutable struct: each copy holds its own twelve fields, so a field set on a copy does not
    /// reach the original.
    /// </summary>
    internal struct AsymmetricUnitInfo
    {
        /// <summary>Minimum x-coordinate of the asymmetric unit region</summary>
        public double AsymXmin;

        /// <summary>Maximum x-coordinate of the asymmetric unit region</summary>
        public double AsymXmax;

        /// <summary>Minimum y-coordinate of the asymmetric unit region</summary>
        public double AsymYmin;

        /// <summary>Maximum y-coordinate of the asymmetric unit region</summary>
        public double AsymYmax;

        /// <summary>Minimum z-coordinate of the asymmetric unit region</summary>
        public double AsymZmin;

        /// <summary>Maximum z-coordinate of the asymmetric unit region</summary>
        public double AsymZmax;

        public bool AsymBoolXmin;

        public bool AsymBoolXmax;

        public bool AsymBoolYmin;

        public bool AsymBoolYmax;

        public bool AsymBoolZmin;

        public bool AsymBoolZmax;

        /// <summary>
        /// All twelve arguments are positional and share two types, so swapping two bounds or two
        /// flags still compiles; keep the order x, y, z, with min before max.
        /// </summary>
        public AsymmetricUnitInfo(double asymXmin, double asymXmax, double asymYmin, double asymYmax, double asymZmin, double asymZmax, bool asymBoolXmin, bool asymBoolXmax, bool asymBoolYmin, bool asymBoolYmax, bool asymBoolZmin, bool asymBoolZmax)
        {
            this.AsymXmin = asymXmin;
            this.AsymXmax = asymXmax;
            this.AsymYmin = asymYmin;
            this.AsymYmax = asymYmax;
            this.AsymZmin = asymZmin;
            this.AsymZmax = asymZmax;
            this.AsymBoolXmin = asymBoolXmin;
            this.AsymBoolXmax = asymBoolXmax;
            this.AsymBoolYmin = asymBoolYmin;
            this.AsymBoolYmax = asymBoolYmax;
            this.AsymBoolZmin = asymBoolZmin;
            this.AsymBoolZmax = asymBoolZmax;
        }
    }
}
