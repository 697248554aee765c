/*
 * Computes a whole-number molecular mass by summing each element's tabulated mass times its count
 * in a formula string; a blank formula or any symbol missing from the table gives 0.
 */
namespace LibraryEditor2.Core;

public static class Formula
{
    static readonly Dictionary<string, int> Mass = new()
    {
        ["H"] = 1, ["D"] = 2, ["C"] = 12, ["N"] = 14, ["O"] = 16, ["F"] = 19, ["Na"] = 23, ["Mg"] = 24, ["Al"] = 27, ["Si"] = 28, ["P"] = 31, ["S"] = 32, ["Cl"] = 35, ["K"] = 39, ["Ca"] = 40, ["Ti"] = 48, ["Cr"] = 52, ["Mn"] = 55, ["Fe"] = 56, ["Co"] = 59, ["Ni"] = 58, ["Cu"] = 63, ["Zn"] = 64, ["Ge"] = 74, ["As"] = 75, ["Se"] = 80, ["Br"] = 79, ["Sn"] = 120, ["Sb"] = 121, ["I"] = 127, ["Hg"] = 202, ["Pb"] = 208, ["B"] = 11, ["Li"] = 7
    };
    public static double NominalMass(string formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) return 0;
        double mass = 0; int i = 0;
        while (i < formula.Length)
        {
            // Characters that cannot start an element symbol, such as spaces, brackets or stray
            // lowercase letters, are skipped without adding mass.
            if (!char.IsUpper(formula[i])) { i++; continue; }
            int s = i++; while (i < formula.Length && char.IsLower(formula[i])) i++;
            string el = formula[s..i]; int d = i; while (i < formula.Length && char.IsDigit(formula[i])) i++;
            // A symbol with no digits after it counts once; "CH4" gives 12 + 1×4 = 16.
            int count = i > d ? int.Parse(formula[d..i]) : 1;
            if (!Mass.TryGetValue(el, out int em)) return 0;
            mass += em * count;
        }
        return mass;
    }
}
