using System.Text.RegularExpressions;

namespace SuiviSATD.Services;

/// <summary>Recherche tolérante de l'outil.</summary>
internal static class Recherche
{
    /// <summary>
    /// Motif de recherche pour une requête SQL LIKE : sans <c>%</c>, le terme est
    /// recherché en <i>contient</i> ; la saisie volontaire d'un <c>%</c> active
    /// les jokers.
    /// </summary>
    public static string MotifLike(string? terme)
    {
        terme = (terme ?? "").Trim();
        // A term containing % is passed through as typed; otherwise it is wrapped for a contains
        // search. An empty term becomes "%%", which matches every non-null value.
        return terme.Contains('%') ? terme : "%" + terme + "%";
    }

    /// <summary>
    /// Test en mémoire : sans <c>%</c>, contient le terme (sans tenir compte de la
    /// casse) ; avec <c>%</c>, chaque morceau doit se trouver dans l'ordre.
    /// </summary>
    public static bool Correspond(string? champ, string? terme)
    {
        champ ??= "";
        terme = (terme ?? "").Trim();
        // An empty or blank term matches everything, consistent with the "%%" pattern of
        // MotifLike.
        if (terme.Length == 0) return true;
        if (!terme.Contains('%'))
            return champ.Contains(terme, StringComparison.CurrentCultureIgnoreCase);

        // Each piece is escaped and joined by .*, anchored at both ends, so "a%b" requires the
        // whole field to start with a and end with b; a leading or trailing % lifts that anchor.
        string motif = "^" + string.Join(".*", terme.Split('%').Select(Regex.Escape)) + "$";
        return Regex.IsMatch(champ, motif, RegexOptions.IgnoreCase);
    }
}
