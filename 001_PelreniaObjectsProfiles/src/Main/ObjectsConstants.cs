namespace Pelrenia.Main
{
    /// <summary>
    /// Constants shared by the objects of the script.
    /// </summary>
    public static class ObjectsConstants
    {
        /// <summary>
        /// Names of the spaces a profile is calculated in (the "Space" property): real space and Fourier space.
        /// </summary>
        public static readonly string[] Spaces = ["Real", "Fft"];
    }
}
