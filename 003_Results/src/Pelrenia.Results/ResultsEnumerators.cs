namespace Pelrenia.Results
{
    /// <summary>
    /// Container of enumerators for the classes of the results
    /// </summary>
    public class ResultsEnumerators
    {
        #region Datas in 3D of the phases

        /// <summary>
        /// Type of 3D file in the results
        /// </summary>
        public enum Data3DType
        {
            POrientation,
            Size,
            ApparentSize,
            Strain,
            ApparentStrain,
            Displacement,
            Microstructure,
            Profile,
            Other
        }

        #endregion

        public ResultsEnumerators()
        {
        }
    }
}
