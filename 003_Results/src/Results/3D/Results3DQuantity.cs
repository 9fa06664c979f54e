namespace Pelrenia.Results
{
    /// <summary>
    /// Physical quantity plotted on 3D results.
    /// </summary>
    public sealed record Results3DQuantity(string Name, string? Unit)
    {
        /// <summary>
        /// Quantity not specified.
        /// </summary>
        public static readonly Results3DQuantity Unknown = new("", null);

        /// <summary>
        /// Pole density, no unit.
        /// </summary>
        public static readonly Results3DQuantity PoleDensity = new("Pole density", null);

        /// <summary>
        /// Crystallite radius, Å.
        /// </summary>
        public static readonly Results3DQuantity CrystalliteRadius = new("Crystallite radius", "Å");

        /// <summary>
        /// Apparent crystallite size, Å.
        /// </summary>
        public static readonly Results3DQuantity ApparentSize = new("Apparent size", "Å");

        /// <summary>
        /// Dimensionless strain.
        /// </summary>
        public static readonly Results3DQuantity Strain = new("Strain", null);

        /// <summary>
        /// RMS strain, dimensionless.
        /// </summary>
        public static readonly Results3DQuantity RmsStrain = new("RMS strain", null);

        /// <summary>
        /// RMS displacement, Å.
        /// </summary>
        public static readonly Results3DQuantity RmsDisplacement = new("RMS displacement", "Å");

        /// <summary>
        /// Axis title: quantity plus unit when known.
        /// </summary>
        public string Title => Unit is null ? Name : $"{Name} ({Unit})";
    }
}
