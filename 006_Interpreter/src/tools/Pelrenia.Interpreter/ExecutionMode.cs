namespace Pelrenia.Objects
{
    /// <summary>
    /// What a call of <see cref="IInterpreter.ExecuteTaskAsync"/> does, chosen by a character.
    /// </summary>
    public enum ExecutionMode
    {
        Marathon,
        Walking,
        Step,
        Interpret,
        Reset,
        Derivatives,
        Results,
        PhaseData,
        BackgroundData,
        ReflectionData,
        WhiteRadiationData
    }
}
