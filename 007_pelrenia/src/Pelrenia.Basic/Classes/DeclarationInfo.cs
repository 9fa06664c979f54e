using Pelrenia.Enumerators;

namespace Pelrenia.Basic
{
    /// <summary>
    /// One accepted form of a script object: its word, its parameters (type, label, default value) and how many
    /// times they may repeat (0 0: written once; max -1: no limit).
    /// </summary>
    public class DeclarationInfo
    {
        public string Name { get; }

        public int Min { get; }

        public int Max { get; }

        public (ParameterType Type, string Label, string? Default)[] Parameters { get; }

        public DeclarationInfo(string name, int min, int max, (ParameterType Type, string Label, string? Default)[] parameters)
        {
            Name = name;
            Min = min;
            Max = max;
            Parameters = parameters ?? Array.Empty<(ParameterType, string, string?)>();
        }
    }
}
