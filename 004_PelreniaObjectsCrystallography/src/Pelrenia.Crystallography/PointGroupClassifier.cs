/*
 * Names the point group of a list of 3×3 integer rotation matrices. It tallies each matrix's
 * rotation type, then chooses among the groups of the list's size by which types occur.
 */
namespace Pelrenia.Crystallography;

/// <summary>The crystallographic point group (Hermann-Mauguin symbol) of a set of distinct rotations.</summary>
public static class PointGroupClassifier
{
    public static string Classify(List<int[,]> rotations)
    {
        int n = rotations.Count;
        var count = new Dictionary<int, int>();
        foreach (var r in rotations)
        {
            int det = r[0, 0] * (r[1, 1] * r[2, 2] - r[1, 2] * r[2, 1]) - r[0, 1] * (r[1, 0] * r[2, 2] - r[1, 2] * r[2, 0]) + r[0, 2] * (r[1, 0] * r[2, 1] - r[1, 1] * r[2, 0]);
            // det times trace is the trace of the proper part, which fixes the order, and the sign
            // of det marks improper types. The mirror diag(1, 1, -1) has det -1 and trace 1, so -1
            // maps to 2 and its type is -2.
            int type = det * ((det * (r[0, 0] + r[1, 1] + r[2, 2])) switch { 3 => 1, -1 => 2, 0 => 3, 1 => 4, _ => 6 });
            count[type] = count.GetValueOrDefault(type) + 1;
        }
        bool Has(int t) => count.ContainsKey(t);
        bool proper = !Has(-1) && !Has(-2) && !Has(-3) && !Has(-4) && !Has(-6);
        // The list length is taken as the group order, so duplicate matrices change the result;
        // twelve operations with eight three-folds give 23.
        return n switch
        {
            1 => "1",
            2 => Has(-1) ? "-1" : Has(2) ? "2" : "m",
            3 => "3",
            4 => Has(4) ? "4" : Has(-4) ? "-4" : Has(-1) ? "2/m" : proper ? "222" : "mm2",
            6 => Has(6) ? "6" : Has(-6) ? "-6" : Has(-1) ? "-3" : proper ? "32" : "3m",
            8 => Has(-1) ? (Has(4) ? "4/m" : "mmm") : Has(-4) ? "-42m" : proper ? "422" : "4mm",
            12 => count.GetValueOrDefault(3) == 8 ? "23" : Has(-1) ? (Has(6) ? "6/m" : "-3m") : Has(-6) ? "-6m2" : proper ? "622" : "6mm",
            16 => "4/mmm",
            24 => Has(6) ? "6/mmm" : Has(-1) ? "m-3" : proper ? "432" : "-43m",
            48 => "m-3m",
            _ => throw new ArgumentException($"{n} rotations do not form a crystallographic point group."),
        };
    }
}
