namespace Pelrenia.Results.ResultsEnumerators
{
    // Container of enumerators for the classes of the results
        #region Datas in 3D of the phases

        /// <summary>
        /// Type of 3D file in the results
        /// </summary>
        public enum Data3DType
        {
            /// <summary>
            /// Only the kinds up to Other have values of their own. The aliases below reuse those
            /// values, so comparisons and switch statements treat each alias as its kind.
            /// </summary>
            POrientation,
            Size,
            ApparentSize,
            Strain,
            ApparentStrain,
            Displacement,
            Microstructure,
            Profile,
            Other,
            // Names the profile and orientation objects use for the kinds above
            Real = Size, CrystalShape = Size, DomainSize = Size, Shape = Size, SizeMaxFilled = Size,
            /// <summary>
            /// Two names with one value cannot both be case labels in the same switch.
            /// </summary>
            Apparent = ApparentSize, DiffractogramShown = ApparentSize, RmsStrain = Strain, RmsDisplacement = Displacement,
            SphericalFunction = POrientation, Theoretical = POrientation
        }

        #endregion
}
