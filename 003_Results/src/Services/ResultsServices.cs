/*
 * Decides whether a results phase carries enough crystallographic data to be used: a non-blank
 * label, a cell with six usable parameters, and at least one atom whose type and numeric values
 * are readable. Each check returns false at the first failure, so callers learn only yes or no,
 * never which value failed.
 */
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia.Basic;

namespace Pelrenia.Results;

public class ResultsServices:IResultsServices
{
    public bool HasCompleteCrystallographicInfo(ResultsPhase resultsPhase)
    {
        if (resultsPhase is null)
        {
            return false;
        }
        
        if (resultsPhase.Label.IsNullOrWhiteSpace())
        {
            return false;
        }

        if(resultsPhase.Cell is null)
        {
            return false;
        }
        
        // Each length must be a number greater than zero; NaN fails the first test, and zero or a
        // negative value fails the second.
        if(resultsPhase.Cell.A.Value.IsNaN() || resultsPhase.Cell.A.Value <= 0.0)
        {
            return false;
        }
        
        if(resultsPhase.Cell.B.Value.IsNaN() || resultsPhase.Cell.B.Value <= 0.0)
        {
            return false;
        }
        
        if(resultsPhase.Cell.C.Value.IsNaN() || resultsPhase.Cell.C.Value <= 0.0)
        {
            return false;
        }
        
        // Angles must lie strictly between 0 and 180 degrees, so 0 and 180 themselves are
        // rejected.
        if(resultsPhase.Cell.Alpha.Value.IsNaN() || resultsPhase.Cell.Alpha.Value <= 0.0 || resultsPhase.Cell.Alpha.Value >= 180.0)
        {
            return false;
        }
        
        if(resultsPhase.Cell.Beta.Value.IsNaN() || resultsPhase.Cell.Beta.Value <= 0.0 || resultsPhase.Cell.Beta.Value >= 180.0)
        {
            return false;
        }
        
        if(resultsPhase.Cell.Gamma.Value.IsNaN() || resultsPhase.Cell.Gamma.Value <= 0.0 || resultsPhase.Cell.Gamma.Value >= 180.0)
        {
            return false;
        }

        // An empty atom list fails just like a missing one, so a cell alone never counts as
        // complete.
        if (resultsPhase.Cell.Atoms is null || resultsPhase.Cell.Atoms.Count == 0)
        {
            return false;
        }

        if (resultsPhase.Cell.Atoms is not null)
        {
            for(int atomIndex = 0; atomIndex < resultsPhase.Cell.Atoms.Count; atomIndex++)
            {
                if(resultsPhase.Cell.Atoms[atomIndex] is null)
                {
                    return false;
                }

                // The type must pass Atoms.CheckAtomNameFormat. After that, the coordinates,
                // occupation and Uiso only need to be non-NaN.
                if(Atoms.CheckAtomNameFormat(resultsPhase.Cell.Atoms[atomIndex].Type) == false)
                {
                    return false;
                }

                if (resultsPhase.Cell.Atoms[atomIndex].X.Value.IsNaN())
                {
                    return false;
                }
                
                if (resultsPhase.Cell.Atoms[atomIndex].Y.Value.IsNaN())
                {
                    return false;
                }
                
                if (resultsPhase.Cell.Atoms[atomIndex].Z.Value.IsNaN())
                {
                    return false;
                }

                if (resultsPhase.Cell.Atoms[atomIndex].Occupation.Value.IsNaN())
                {
                    return false;
                }
                
                // No occupation value should be negative

                if (resultsPhase.Cell.Atoms[atomIndex].Occupation.Value < 0.0)
                { 
                    return false;
                }
                
                if (resultsPhase.Cell.Atoms[atomIndex].Uiso.Value.IsNaN())
                {
                    return false;
                }
            }
        }
        
        // This is reached only when every check above has passed for every atom.
        return true;
    }
}
