/*
 * Draws an A4 PDF table of pupils with one row per entry, under a title, a print-date and count
 * line, and a column header that is repeated on each page. ElevesSansResponsable lays the page out
 * by moving a vertical cursor y downwards. Entete and Droite draw into the current XGraphics, and
 * Entete returns the next cursor position. When y passes 60 points above the bottom edge, the
 * current graphics is disposed and Page adds a fresh page. The static constructor sets up a font
 * resolver before any XFont is built.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SuiviSATD.Services;

/// <summary>Génération de la liste des élèves sans responsable légal renseigné.</summary>
internal static class ListePdf
{
    /// <summary>
    /// A4 size in points (595.28 × 841.89). The 42-point margin is used for the top, left and right
    /// edges.
    /// </summary>
    private const double PageL = 595.28, PageH = 841.89, Marge = 42;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly XPen TraitFin = new(XColor.FromArgb(150, 150, 150), 0.6);
    private static readonly XPen TraitNoir = new(XColors.Black, 0.8);

    /// <summary>
    /// Installs PoliceResolver only when no resolver is set yet, so a resolver already configured
    /// elsewhere is kept.
    /// </summary>
    static ListePdf()
    {
        if (PdfSharp.Fonts.GlobalFontSettings.FontResolver is null)
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PoliceResolver();
    }

    public static void ElevesSansResponsable(IReadOnlyList<EleveSansResponsable> liste, string chemin)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Élèves sans responsable légal";
        var titre = new XFont("Arial", 15, XFontStyleEx.Bold);
        var meta = new XFont("Arial", 9);
        var entete = new XFont("Arial", 9, XFontStyleEx.Bold);
        var corps = new XFont("Arial", 9);

        var g = Page(doc);
        double y = Marge;
        g.DrawString("Élèves sans responsable légal", titre, XBrushes.Black, new XPoint(Marge, y), XStringFormats.TopLeft);
        y += 24;
        g.DrawString($"Édité le {DateTime.Now:dd/MM/yyyy} — {liste.Count} élève(s)", meta, XBrushes.Black, new XPoint(Marge, y), XStringFormats.TopLeft);
        y += 26;

        // Column x positions. xDroite is the right edge (595.28 − 42 = 553.28), against which the
        // amounts and the "Total dû" title are right-aligned.
        const double xCode = Marge, xNom = 137, xNb = 432, xDroite = PageL - Marge;
        y = Entete(g, y, xCode, xDroite, xNom, xNb, entete);

        foreach (var e in liste)
        {
            // Each row advances y by 18 points (13 + 5), and a new page starts once y exceeds
            // 841.89 − 60 = 781.89.
            if (y > PageH - 60)
            {
                // The previous page's graphics is released before the next one is created. The
                // last one is disposed after the loop, before Save.
                g.Dispose();
                g = Page(doc);
                y = Marge;
                y = Entete(g, y, xCode, xDroite, xNom, xNb, entete);
            }
            g.DrawString(e.IdTiers, corps, XBrushes.Black, new XPoint(xCode, y), XStringFormats.TopLeft);
            // Names longer than 48 characters are cut to 47 characters plus an ellipsis.
            g.DrawString(Tronquer(e.NomComplet, 48), corps, XBrushes.Black, new XPoint(xNom, y), XStringFormats.TopLeft);
            g.DrawString(e.NbCreances.ToString(), corps, XBrushes.Black, new XPoint(xNb, y), XStringFormats.TopLeft);
            Droite(g, xDroite, y, e.TotalDu.ToString("N2", Fr) + " €", corps);
            y += 13;
            g.DrawLine(TraitFin, xCode, y, xDroite, y);
            y += 5;
        }

        g.Dispose();
        doc.Save(chemin);
    }

    /// <summary>
    /// Draws the four column titles at y and a black rule 15 points lower, then returns y + 21 as
    /// the top of the first row.
    /// </summary>
    private static double Entete(XGraphics g, double y, double x0, double x1, double cEleve, double cNb, XFont f)
    {
        g.DrawString("N° élève", f, XBrushes.Black, new XPoint(x0, y), XStringFormats.TopLeft);
        g.DrawString("Élève", f, XBrushes.Black, new XPoint(cEleve, y), XStringFormats.TopLeft);
        g.DrawString("Créances", f, XBrushes.Black, new XPoint(cNb, y), XStringFormats.TopLeft);
        Droite(g, x1, y, "Total dû", f);
        y += 15;
        g.DrawLine(TraitNoir, x0, y, x1, y);
        return y + 6;
    }

    /// <summary>
    /// Right-aligns s by measuring its width in font f and starting it that many points left of
    /// xDroite.
    /// </summary>
    private static void Droite(XGraphics g, double xDroite, double y, string s, XFont f)
    {
        double w = g.MeasureString(s, f).Width;
        g.DrawString(s, f, XBrushes.Black, new XPoint(xDroite - w, y), XStringFormats.TopLeft);
    }

    /// <summary>
    /// For max 48 and a 60-character name, keeps the first 47 characters and appends "…", giving
    /// 48. Shorter strings are returned unchanged.
    /// </summary>
    private static string Tronquer(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;

    private static XGraphics Page(PdfDocument doc)
    {
        var p = doc.AddPage();
        p.Size = PdfSharp.PageSize.A4;
        return XGraphics.FromPdfPage(p);
    }
}
