namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Marks whether an ADP dependency uses the common random factor U or a correlated U_ij basis.
    /// </summary>
    public enum AdpMarkerKind
    {
        Random,
        Correlated,
        /// <summary>
        /// Aliases share the underlying value, so UStatic equals Random and parsing either name
        /// gives the same value.
        /// </summary>
        Static = Random,
        UStatic = Random,
        StaticCorrelated = Correlated,
        UStaticCorrelated = Correlated
    }
    /// <summary>
    /// Identifies the generated cell geometry function evaluated by a CellFunctionNode.
    /// </summary>
    public enum CellFunctionKind
    {
        Distance,
        Angle,
        BondValence,
        Valence,
        MeanDistance,
        Distortion,
        Coordination,
        GlobalInstability,
        Volume,
        Density,
        /// <summary>
        /// Same-valued aliases: InstabilityIndex equals GlobalInstability.
        /// </summary>
        InstabilityIndex = GlobalInstability,
        ExpectedValence = Valence,
        BondValenceCoordination = Coordination
    }
}
