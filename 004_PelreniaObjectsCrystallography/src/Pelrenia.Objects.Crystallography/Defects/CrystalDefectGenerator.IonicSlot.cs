using BaseLibrary.Numbers;
using BaseLibrary.Collections;
using System;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Builds crystalline and ionic defect blocks.  Ionic blocks may contain a cation, an anion and a void.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
    /// <summary>
    /// Occupant of one site in an ionic block: a cation, an anion, or a void.
    /// </summary>
    private enum IonicSlot
    {
        Cation,
        Anion,
        Void
    }
}
