/*
 * Draws a multi-page A4 PDF report from a list of SATD summaries with PdfSharp. Generer first
 * works out the headline figures, then calls the section builders in a fixed order: heading block,
 * summary boxes, per-status table, optional per-establishment table, then the detail table. Every
 * drawing step reads and advances the shared vertical cursor held by one EtatPdf, which also
 * switches to a new page and a new XGraphics when content would cross the bottom margin. All
 * tables go through DessinerTable, which repeats the header row after each page break and
 * truncates cell text to its column width.
 */
using System.Globalization;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace SuiviSATD.Services;

/// <summary>
/// Rapport PDF du <b>suivi des SATD</b> : synthèse, répartition par statut,
/// par établissement, puis le détail des titres.
/// </summary>
internal static class RapportPdf
{
    /// <summary>
    /// Page size in PDF points (1/72 inch); every page-break check compares against PageH - Marge,
    /// that is 799.89.
    /// </summary>
    private const double PageL = 595.28; // A4
    private const double PageH = 841.89;
    private const double Marge = 42;
    private const double X0 = Marge;
    private const double X1 = PageL - Marge; // 553.28
    private const double Largeur = X1 - X0;  // 511.28
    /// <summary>
    /// Height of a header row; data and total rows advance by HLigne - 1 = 15, so their separator
    /// sits one point higher.
    /// </summary>
    private const double HLigne = 16;

    /// <summary>
    /// Fixed French culture for the date and the amounts, so the output does not depend on the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly XColor Accent = XColor.FromArgb(0x1A, 0x5F, 0xB4);
    private static readonly XColor GrisFond = XColor.FromArgb(0xF4, 0xF5, 0xF7);
    private static readonly XColor GrisTrait = XColor.FromArgb(0xCE, 0xD0, 0xD5);
    private static readonly XColor TraitLeger = XColor.FromArgb(0xE8, 0xE9, 0xEB);
    private static readonly XBrush Gris = new XSolidBrush(XColor.FromArgb(0x6E, 0x6E, 0x6E));

    /// <summary>
    /// Installs the font resolver only when none is registered yet, so a resolver set elsewhere in
    /// the process is kept.
    /// </summary>
    static RapportPdf()
    {
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new PoliceResolver();
    }

    /// <param name="complet">Avec le tableau des montants par établissement.</param>
    public static void Generer(string perimetre, IReadOnlyList<SatdResume> satds,
                               bool complet, string chemin)
    {
        // The whole report is built in memory and written to chemin only by Save at the end, so an
        // exception while drawing writes no file.
        using var doc = new PdfDocument();
        doc.Info.Title = "Rapport SATD — " + perimetre;
        // Creating the state opens the first page and puts the cursor at the top margin.
        var e = new EtatPdf(doc);

        // ---- En-tête : titre, périmètre, date -------------------------------------
        e.G.DrawString("Rapport de suivi des SATD", F(18, true), XBrushes.Black,
                       new XPoint(X0, e.Y), XStringFormats.TopLeft);
        // Fixed advances below each heading line: 27 after the 18-point title, then 16 and 15
        // after the smaller lines. No space check is needed here because they start on a fresh
        // page.
        e.Y += 27;
        e.G.DrawString($"Périmètre : {perimetre}", F(11, true), new XSolidBrush(Accent),
                       new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 16;
        e.G.DrawString($"Édité le {DateTime.Now.ToString("d MMMM yyyy", Fr)}",
                       F(9), Gris, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 15;
        e.G.DrawLine(new XPen(Accent, 1.6), X0, e.Y, X1, e.Y);
        e.Y += 12;

        // ---- Chiffres clés --------------------------------------------------------
        decimal total = satds.Sum(s => s.MontantTotal);
        decimal recouvre = satds.Sum(s => s.Encaisse);
        decimal abandon = satds.Where(s => s.Statut == SatdService.StatutAbandonnee).Sum(s => s.MontantTotal);
        // Rates use decimal division, then Math.Round, which rounds halves to even. Example: total
        // 1 000, recovered 250 and abandoned 200 give taux 25 and apurable 800, so efficacite =
        // round(31.25) = 31. A zero total, or a total equal to the abandoned amount, yields 0
        // instead of dividing by zero.
        int taux = total > 0 ? (int)Math.Round(recouvre / total * 100m) : 0;
        decimal apurable = total - abandon;
        int efficacite = apurable > 0 ? (int)Math.Round(recouvre / apurable * 100m) : 0;

        Titre(e, "Synthèse");
        // The remaining amount passed in is total - recouvre, which is negative when more was
        // recovered than issued.
        Synthese(e, satds.Count, total, recouvre, total - recouvre, taux, efficacite);

        // ---- Répartition par statut ----------------------------------------------
        Titre(e, "Répartition par statut");
        TableauStatuts(e, satds);

        // ---- Par établissement ----------------------------------------------------
        if (complet)
        {
            Titre(e, "Montants par établissement");
            TableauEtablissements(e, satds);
        }

        // ---- Détail ---------------------------------------------------------------
        Titre(e, "Détail des SATD");
        TableauDetail(e, satds);

        // Releases the last page's XGraphics before saving; the graphics of earlier pages are
        // released by NouvellePage.
        e.Disposer();
        doc.Save(chemin);
    }

    private static void Synthese(EtatPdf e, int nb, decimal total, decimal recouvre,
                                 decimal reste, int taux, int efficacite)
    {
        // The boxes are 46 high with 6 of spacing below. Asking for 54 moves the whole row of
        // boxes to a new page rather than letting it cross the bottom margin.
        e.Besoin(54);
        string[] valeurs = { nb.ToString(), EuroCourt(total), EuroCourt(recouvre),
                             EuroCourt(reste), $"{taux} %", $"{efficacite} %" };
        string[] etiq = { "SATD émises", "Montant total", "Recouvré", "Reste à recouvrer",
                          "Taux de recouvrement", "Efficacité" };
        // Six equal boxes separated by five 7-point gaps fill Largeur: (511.28 - 35) / 6 = 79.38
        // points each.
        double h = 46, w = (Largeur - 5 * 7) / 6.0;
        for (int i = 0; i < 6; i++)
        {
            double x = X0 + i * (w + 7);
            e.G.DrawRectangle(new XPen(GrisTrait, .8), x, e.Y, w, h);
            e.G.DrawRectangle(new XSolidBrush(Accent), x, e.Y, w, 3);        // accent de tête
            e.G.DrawString(valeurs[i], F(11.5, true), XBrushes.Black,
                           new XRect(x + 6, e.Y + 9, w - 12, 16), XStringFormats.TopLeft);
            e.G.DrawString(etiq[i], F(7), Gris,
                           new XRect(x + 6, e.Y + 29, w - 12, 12), XStringFormats.TopLeft);
        }
        e.Y += h + 6;
    }

    private static void TableauStatuts(EtatPdf e, IReadOnlyList<SatdResume> satds)
    {
        // Column widths add up to Largeur (204.512 + 81.8048 + 2 × 112.4816 = 511.28), so the last
        // column ends at X1; dr marks the right-aligned numeric columns.
        double[] w = { 204.512, 81.8048, 112.4816, 112.4816 };
        bool[] dr = { false, true, true, true };
        var lignes = new List<string[]>();
        int nb = 0; decimal em = 0, enc = 0;
        // One row per status, in TousStatuts order, including statuses with no SATD, which show 0
        // and 0,00 €. The total row sums only these rows.
        foreach (var st in SatdService.TousStatuts)
        {
            // ceux is a deferred query, so it is enumerated once by Count and once by each of the
            // two Sum calls.
            var ceux = satds.Where(s => s.Statut == st);
            int n = ceux.Count();
            decimal mo = ceux.Sum(s => s.MontantTotal);
            decimal rc = ceux.Sum(s => s.Encaisse);
            nb += n; em += mo; enc += rc;
            lignes.Add(new[] { st, n.ToString(), Euro(mo), Euro(rc) });
        }
        DessinerTable(e, w, dr,
            new[] { "Statut", "Nombre", "Montant émis", "Recouvré" },
            lignes,
            new[] { "Total", nb.ToString(), Euro(em), Euro(enc) }, 8.5);
    }

    private static void TableauEtablissements(EtatPdf e, IReadOnlyList<SatdResume> satds)
    {
        // These widths also total 511.28: 153.384 + 51.128 + 3 × 81.8048 + 61.3536.
        double[] w = { 153.384, 51.128, 81.8048, 81.8048, 81.8048, 61.35360 };
        bool[] dr = { false, true, true, true, true, true };
        // Empty or whitespace establishment names share one labelled group. Groups are ordered by
        // issued amount, largest first, and ties keep their first-appearance order.
        var groupes = satds
            .GroupBy(s => string.IsNullOrWhiteSpace(s.Etablissement) ? "Établissement non renseigné" : s.Etablissement)
            .OrderByDescending(g => g.Sum(s => s.MontantTotal))
            .ToList();
        var lignes = new List<string[]>();
        int nb = 0; decimal em = 0, enc = 0;
        foreach (var g in groupes)
        {
            decimal mo = g.Sum(s => s.MontantTotal);
            decimal rc = g.Sum(s => s.Encaisse);
            // Per-row rate with the same zero guard: an establishment whose issued amount is 0
            // shows 0 %.
            int taux = mo > 0 ? (int)Math.Round(rc / mo * 100m) : 0;
            nb += g.Count(); em += mo; enc += rc;
            lignes.Add(new[] { g.Key, g.Count().ToString(), Euro(mo), Euro(rc),
                               Euro(mo - rc), $"{taux} %" });
        }
        // The total rate comes from the summed amounts, not from an average of the row rates.
        int tauxAlim = em > 0 ? (int)Math.Round(enc / em * 100m) : 0;
        DessinerTable(e, w, dr,
            new[] { "Établissement", "SATD", "Montant émis", "Recouvré", "Reste", "Taux" },
            lignes,
            new[] { "Total", nb.ToString(), Euro(em), Euro(enc), Euro(em - enc), $"{tauxAlim} %" }, 8.5);
    }

    private static void TableauDetail(EtatPdf e, IReadOnlyList<SatdResume> satds)
    {
        // Widths total 511.28; only the two amount columns are right-aligned.
        double[] w = { 69.0228, 79.24840, 74.1356, 74.1356, 61.35360, 61.35360, 92.0304 };
        bool[] dr = { false, false, false, false, true, true, false };
        // Rows are sorted by establishment and then by reference with the default culture-aware
        // string comparison. No total row is passed, so DessinerTable draws none.
        var lignes = satds.OrderBy(s => s.Etablissement).ThenBy(s => s.Reference)
            .Select(s => new[] { s.Reference, s.Etablissement, s.Eleve, s.Debiteur,
                                 Euro(s.MontantTotal), Euro(s.Encaisse), s.Statut }).ToList();
        DessinerTable(e, w, dr,
            new[] { "Référence", "Établissement", "Élève", "Débiteur", "Montant", "Recouvré", "Statut" },
            lignes, null, 8.0);
    }

    // ---- Mise en page ------------------------------------------------------------

    private static void Titre(EtatPdf e, string texte)
    {
        // Asks for 46 points: 30 for this title block (9 + 15 + 6) plus 16 for a header row, so
        // the title and a header row fit together on the page.
        e.Besoin(46);
        e.Y += 9;
        e.G.DrawString(texte, F(11.5, true), XBrushes.Black, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 15;
        e.G.DrawLine(new XPen(GrisTrait, .8), X0, e.Y, X1, e.Y);
        e.Y += 6;
    }

    private static void DessinerTable(EtatPdf e, double[] w, bool[] dr,
                                      string[] entetes, List<string[]> lignes, string[]? total,
                                      double taille = 8.5)
    {
        // The header row is drawn without its own space check; it relies on the Besoin call made
        // by Titre just before.
        EnteteTable(e, w, entetes, dr, taille);
        foreach (var l in lignes)
        {
            // Breaks before any row whose bottom (Y + 15) would pass 799.89, then repeats the
            // header on the new page. Example: at Y = 790 the row would end at 805, so it moves to
            // the next page.
            if (e.Y + HLigne - 1 > PageH - Marge) { e.NouvellePage(); EnteteTable(e, w, entetes, dr, taille); }
            LigneTable(e, w, dr, l, false, taille);
        }
        if (total != null)
        {
            // The total row gets the same check, so it can land alone on a new page under a
            // repeated header.
            if (e.Y + HLigne - 1 > PageH - Marge) { e.NouvellePage(); EnteteTable(e, w, entetes, dr, taille); }
            LigneTable(e, w, dr, total, true, taille);
        }
        // Leaves a 4-point gap between the table and whatever follows.
        e.Y += 4;
    }

    private static void EnteteTable(EtatPdf e, double[] w, string[] entetes, bool[] dr, double taille)
    {
        // Grey band across the full table width, behind the header labels.
        e.G.DrawRectangle(new XSolidBrush(GrisFond), X0, e.Y, Largeur, HLigne);
        var fA = F(taille, true);
        var br = new XSolidBrush(XColor.FromArgb(0x54, 0x57, 0x5C));
        double x = X0;
        for (int i = 0; i < entetes.Length; i++)
        {
            // Each cell is inset 5 points on both sides, which leaves w[i] - 10 for the text; dr
            // chooses right or left alignment per column. Header labels are not truncated.
            e.G.DrawString(entetes[i], fA, br, new XRect(x + 5, e.Y + 3.5, w[i] - 10, 11),
                           dr[i] ? XStringFormats.TopRight : XStringFormats.TopLeft);
            x += w[i];
        }
        e.G.DrawLine(new XPen(GrisTrait, 1), X0, e.Y + HLigne, X1, e.Y + HLigne);
        e.Y += HLigne;
    }

    private static void LigneTable(EtatPdf e, double[] w, bool[] dr,
                                   string[] valeurs, bool total, double taille)
    {
        // The total row gets a light background one point shorter than HLigne, matching its
        // 15-point advance.
        if (total)
            e.G.DrawRectangle(new XSolidBrush(XColor.FromArgb(0xF8, 0xF9, 0xFA)), X0, e.Y, Largeur, HLigne - 1);
        // Bold font only for the total row.
        var fLg = F(taille, total);
        double x = X0;
        for (int i = 0; i < valeurs.Length; i++)
        {
            var rect = new XRect(x + 5, e.Y + 3, w[i] - 10, 11);
            // Cell text is cut to the inner cell width before drawing.
            e.G.DrawString(Tronquer(e, valeurs[i], fLg, w[i] - 10), fLg, XBrushes.Black, rect,
                           dr[i] ? XStringFormats.TopRight : XStringFormats.TopLeft);
            x += w[i];
        }
        e.Y += HLigne - 1;
        // The separator under the total row is darker and thicker than the one under data rows.
        e.G.DrawLine(new XPen(total ? GrisTrait : TraitLeger, total ? .8 : .5), X0, e.Y, X1, e.Y);
    }

    private static string Tronquer(EtatPdf e, string? s, XFont f, double largeurMax)
    {
        s ??= "";
        // Null becomes empty. Empty text, or text that already fits, is returned unchanged with no
        // ellipsis.
        if (s.Length == 0 || e.G.MeasureString(s, f).Width <= largeurMax) return s;
        // Removes one trailing character at a time until the text plus '…' fits, measuring again
        // on each pass. It stops at one character, so a column too narrow for one character plus
        // the ellipsis still gets text wider than the column.
        while (s.Length > 1 && e.G.MeasureString(s + "…", f).Width > largeurMax)
            s = s[..^1];
        return s + "…";
    }

    /// <summary>
    /// Creates a new XFont on every call; the name is resolved through the registered font
    /// resolver.
    /// </summary>
    private static XFont F(double taille, bool gras = false) =>
        new("Arial", taille, gras ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    /// <summary>
    /// Two decimals, French digit grouping and a comma separator, e.g. 1234.5 gives 1 234,50 €.
    /// </summary>
    private static string Euro(decimal m) => m.ToString("N2", Fr) + " €";

    /// <summary>
    /// Rounds to whole euros first (halves to even, so 2.5 gives 2), then formats without decimals;
    /// used in the summary boxes.
    /// </summary>
    private static string EuroCourt(decimal m) => Math.Round(m).ToString("N0", Fr) + " €";

    /// <summary>Gestion des sauts de page : un saut au-delà de la marge basse.</summary>
    private sealed class EtatPdf
    {
        private readonly PdfDocument _doc;
        /// <summary>
        /// Drawing surface of the current page. It is replaced on every page break, so callers read
        /// e.G again after any call that may break the page instead of keeping their own copy.
        /// </summary>
        public XGraphics G = null!;
        /// <summary>
        /// Vertical cursor in points from the top edge; each section adds to it after drawing.
        /// </summary>
        public double Y;

        public EtatPdf(PdfDocument doc) { _doc = doc; NouvellePage(); }

        public void NouvellePage()
        {
            // Disposes the previous page's graphics before creating the next one; on the first
            // call G is still null.
            G?.Dispose();
            var page = _doc.AddPage();
            // A4, matching the PageL and PageH constants used for the layout.
            page.Size = PageSize.A4;
            G = XGraphics.FromPdfPage(page);
            Y = Marge;
        }

        public void Besoin(double hauteur)
        {
            // Breaks only when the requested height would pass the bottom margin. A height larger
            // than a full page still gets a new page and then runs past its margin.
            if (Y + hauteur > PageH - Marge) NouvellePage();
        }

        public void Disposer() => G?.Dispose();
    }
}
