using System.Globalization;
using System.Text;
using NPOI.SS.UserModel;

namespace SuiviSATD.Services;

/// <summary>
/// Lecture commune des fichiers d'import. Accepte <c>.csv</c> (séparateur <c>;</c>) et les
/// classeurs <c>.xls</c> / <c>.xlsx</c> (NPOI), sans dépendance à Excel.
/// </summary>
internal static class TableurReader
{
    /// <summary>Charge le tableur sous forme de lignes de cellules textuelles. Chaque
    /// ligne est un tableau de <c>string</c> (cellule vide = chaîne vide). Pour un
    /// classeur, seule la première feuille est lue.</summary>
    public static List<string[]> Lire(string chemin)
        => Path.GetExtension(chemin).ToLowerInvariant() == ".csv"
            ? LireCsv(chemin)
            : LireClasseur(chemin);

    private static List<string[]> LireClasseur(string chemin)
    {
        var lignes = new List<string[]>();
        // FileShare.ReadWrite lets a workbook that is still open in another program be read
        // anyway.
        using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var classeur = WorkbookFactory.Create(flux);
        try
        {
            var feuille = classeur.GetSheetAt(0);
            for (var i = 0; i <= feuille.LastRowNum; i++)
            {
                var ligne = feuille.GetRow(i);
                // A missing row becomes an empty array rather than being skipped, so list index i
                // always matches sheet row i.
                if (ligne is null) { lignes.Add(Array.Empty<string>()); continue; }
                // LastCellNum is one past the last cell index, or negative for a row with no
                // cells; clamping to 0 gives an empty array then.
                var largeur = Math.Max((int)ligne.LastCellNum, 0);
                var cellules = new string[largeur];
                for (var j = 0; j < largeur; j++)
                    cellules[j] = CelluleEnTexte(ligne.GetCell(j));
                lignes.Add(cellules);
            }
        }
        finally
        {
            classeur.Close();
        }
        return lignes;
    }

    /// <summary>Lit une cellule en texte. Les numériques sont ramenés en chaîne ;
    /// les dates au format <c>dd/MM/yyyy</c>.</summary>
    private static string CelluleEnTexte(ICell? cellule)
    {
        if (cellule is null) return "";
        return cellule.CellType switch
        {
            CellType.String => cellule.StringCellValue ?? "",
            CellType.Numeric => NumeriqueEnTexte(cellule),
            CellType.Boolean => cellule.BooleanCellValue ? "1" : "0",
            CellType.Formula => FormuleEnTexte(cellule),
            _ => "",
        };
    }

    private static string NumeriqueEnTexte(ICell cellule)
    {
        if (DateUtil.IsCellDateFormatted(cellule))
            return DateUtil.GetJavaDate(cellule.NumericCellValue).ToString("dd/MM/yyyy");
        // Invariant culture keeps the decimal point whatever the workstation locale, e.g. 1234.5
        // gives "1234.5", not "1234,5".
        return cellule.NumericCellValue.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Une formule est lue d'après le type du résultat mis en cache par Excel.</summary>
    private static string FormuleEnTexte(ICell cellule)
    {
        try
        {
            // Only the result cached in the file is read; nothing is recalculated. Any failure
            // while reading it yields an empty string instead of stopping the import.
            return cellule.CachedFormulaResultType switch
            {
                CellType.String => cellule.StringCellValue ?? "",
                CellType.Numeric => NumeriqueEnTexte(cellule),
                CellType.Boolean => cellule.BooleanCellValue ? "1" : "0",
                _ => "",
            };
        }
        catch { return ""; }
    }

    private static List<string[]> LireCsv(string chemin)
    {
        var lignes = new List<string[]>();
        // Each physical line is parsed on its own, so a quoted field cannot span several lines.
        foreach (var brute in File.ReadAllLines(chemin))
            lignes.Add(DecouperCsv(brute));
        return lignes;
    }

    /// <summary>Découpe une ligne CSV : séparateur <c>;</c>, guillemets CSV respectés
    /// (un guillemet double s'écrit <c>""</c>, un guillemet autour d'un champ sert à
    /// protéger le séparateur). Les champs sont conservés sans <c>Trim</c>.</summary>
    private static string[] DecouperCsv(string ligne)
    {
        var champs = new List<string>();
        var courant = new StringBuilder();
        var entreGuillemets = false;
        for (var i = 0; i < ligne.Length; i++)
        {
            var c = ligne[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote gives one literal quote: "a""b";c splits into a"b
                // and c.
                if (entreGuillemets && i + 1 < ligne.Length && ligne[i + 1] == '"')
                { courant.Append('"'); i++; }
                else
                    entreGuillemets = !entreGuillemets;
            }
            else if (c == ';' && !entreGuillemets)
            {
                champs.Add(courant.ToString());
                courant.Clear();
            }
            else
                courant.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field and "a;" gives
        // two fields.
        champs.Add(courant.ToString());
        return champs.ToArray();
    }
}
