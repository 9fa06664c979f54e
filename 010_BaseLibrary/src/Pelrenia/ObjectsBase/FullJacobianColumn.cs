namespace Pelrenia;

/// <summary>
/// Probed function-entry column producing $d(FunctionEntry[all equations])/dInput_j$ for every
/// design equation (equatable record, value semantics over its members)
/// </summary>
/// <param name="ColumnIndex">{j} - column position in the equation's input list (0-based)</param>
/// <param name="VariableCount">{V} - variable count of the owning equation (offset key space)</param>
/// <param name="Identifier">{alias.field} - the equation's input identifier whose column this is</param>
/// <param name="Value">{value} - the input's probed value</param>
/// <param name="ColumnByFunction">
/// {(0,0) .. (m-1,V-1)} finite difference of the full entry vector vs index [function][variable]
/// </param>
public sealed record FullJacobianColumn(int ColumnIndex, int VariableCount, string Identifier, double Value, double[][] ColumnByFunction);
