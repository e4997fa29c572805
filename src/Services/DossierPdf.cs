/*
 * Two entry points each build one A4 PDF from a SATD and its related lists, then save it to the
 * given path. Both create an Etat, which opens the first page and holds the current graphics
 * context and a vertical cursor Y in points. Each section helper draws at Y and moves Y down, so
 * the order of the calls sets the layout. Before drawing, the helpers call Besoin, or run their
 * own check, to start a new page when the content would pass BasPage. Disposer must run before
 * Save. The static constructor sets up the font resolver before any XFont is built.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace SuiviSATD.Services;

/// <summary>
/// Documents récapitulatifs d'une SATD au format PDF (PdfSharp) :
/// - « Liste des encaissements » : parties et liste des encaissements, avec totaux et reste à recouvrer.
/// - « Dossier » : tout le dossier consolidé (parties, créances, encaissements, recommandés, courriers,
///   commentaire), sections vides intégrées.
/// Charte graphique : bleu d'accent 1A5FB4, Arial, tableaux à en-tête sobre et filets fins.
/// </summary>
internal static class DossierPdf
{
    // --- Page A4 portrait (points PDF) ---
    private const double PageL = 595.28;
    /// <summary>
    /// The two page dimensions are A4 in PDF points (1/72 inch).
    /// </summary>
    private const double PageH = 841.89;
    private const double Marge = 42;
    private const double X0 = Marge;              // marge gauche
    private const double X1 = PageL - Marge;      // marge droite
    private const double Largeur = X1 - X0;       // 511,28
    /// <summary>
    /// Lowest Y that content may reach: 841.89 − 42 = 799.89.
    /// </summary>
    private const double BasPage = PageH - Marge; // limite de contenu
    /// <summary>
    /// Fixed French culture, so the edition date shows French month names whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    // #1A5FB4 : accent bleu de la charte.
    private static readonly XColor Accent = XColor.FromArgb(26, 95, 180);
    /// <summary>
    /// Light grey used as the background of table headers.
    /// </summary>
    private static readonly XColor GrisFond = XColor.FromArgb(244, 245, 247);
    /// <summary>
    /// Mid grey used for section underlines, the header bottom rule and the rule under total rows.
    /// </summary>
    private static readonly XColor GrisTrait = XColor.FromArgb(206, 208, 213);
    private static readonly XColor TraitLeger = XColor.FromArgb(232, 233, 235);
    private static readonly XBrush Gris = new XSolidBrush(XColor.FromArgb(110, 110, 110));

    /// <summary>
    /// The static constructor runs before any static member is first used, so the resolver is in
    /// place before F creates its first XFont.
    /// </summary>
    static DossierPdf()
    {
        // A resolver that is already registered is kept, because PdfSharp's font resolver is
        // process-wide.
        if (GlobalFontSettings.FontResolver is null)
        {
            GlobalFontSettings.FontResolver = new PoliceResolver();
        }
    }

    // ------------------------------------------------------------------
    // Point d'entrée
    // ------------------------------------------------------------------

    /// <summary>
    /// Liste des encaissements : titre, parties, tableau des encaissements (validés et annulés),
    /// total encaissé, reste à recouvrer et taux de recouvrement.
    /// </summary>
    public static void Encaissements(Satd satd, IReadOnlyList<SatdCreance> creances,
        IReadOnlyList<Encaissement> encaissements, string chemin)
    {
        using PdfDocument document = new();
        // The em dash and the accents are Unicode, which the PDF Info title can hold.
        document.Info.Title = "Encaissements — SATD " + satd.Reference;
        // Creating Etat also adds the first page and sets Y to the top margin.
        Etat e = new(document);

        EnTete(e, "Liste des encaissements", satd);
        BlocParties(e, satd, complet: false);
        // The balance needs the total of the creances even though this document draws no creances
        // table.
        SectionEncaissements(e, encaissements, TotalCreances(creances));

        // Releases the graphics context of the last page before the document is written.
        e.Disposer();
        document.Save(chemin);
    }

    /// <summary>
    /// Dossier : titre, toutes les parties, créances (avec total), encaissements (avec total et reste
    /// à recouvrer), recommandés, courriers générés, commentaire. Sections vides intégrées.
    /// </summary>
    public static void Dossier(Satd satd, IReadOnlyList<SatdCreance> creances, IReadOnlyList<Encaissement> encaissements,
        IReadOnlyList<CourrierGenere> courriers, string commentaire, string chemin)
    {
        using PdfDocument document = new();
        // The document title is set in the PDF metadata, not drawn on the page.
        document.Info.Title = "Dossier — SATD " + satd.Reference;
        Etat e = new(document);

        // The sections are drawn top to bottom in this order, and each one continues from the Y
        // left by the one before.
        EnTete(e, "Dossier de SATD", satd);
        BlocParties(e, satd, complet: true);
        SectionCreances(e, creances);
        SectionEncaissements(e, encaissements, TotalCreances(creances));
        SectionRecommandes(e, satd);
        SectionCourriers(e, courriers);
        SectionCommentaire(e, commentaire);

        // The last page's graphics context is disposed here because NouvellePage only disposes the
        // previous ones.
        e.Disposer();
        document.Save(chemin);
    }

    // ------------------------------------------------------------------
    // Sections
    // ------------------------------------------------------------------

    private static void EnTete(Etat e, string titre, Satd satd)
    {
        // This runs on a fresh first page, so it checks no space. The header uses 26 + 16 + 15 +
        // 12 = 69 pt, which takes Y from 42 to 111.
        e.Gfx.DrawString(titre, F(18, bold: true), XBrushes.Black, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 26;
        e.Gfx.DrawString("SATD " + satd.Reference, F(11, bold: true), new XSolidBrush(Accent),
            new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 16;
        // The runs of spaces act as column gaps on a single line. The creation date goes through
        // Date, so an ISO or French value comes out as dd/MM/yyyy.
        e.Gfx.DrawString($"Statut : {satd.Statut}          Créée le {Date(satd.DateCreation)}          " +
                         $"Édité le {DateTime.Now.ToString("d MMMM yyyy", Fr)}",
            F(9), Gris, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 15;
        e.Gfx.DrawLine(new XPen(Accent, 1.6), X0, e.Y, X1, e.Y);
        e.Y += 12;
    }

    /// <summary>
    /// When complet is false, the accounting-office lines are left out, as in the collections list.
    /// </summary>
    private static void BlocParties(Etat e, Satd satd, bool complet)
    {
        Titre(e, "Parties");
        // The Op@le number is added in parentheses only when it is not empty.
        Ligne(e, "Établissement", satd.EtabIntitule
                                  + (satd.EtabNumeroOpale.Length > 0 ? "   (N° Op@le " + satd.EtabNumeroOpale + ")" : ""));
        Ligne(e, "Élève", satd.EleveNomComplet);
        // Joindre skips blank parts, so a missing civility gives no leading space.
        Ligne(e, "Débiteur", Joindre([satd.DebCivilite, satd.DebiteurNomComplet]));
        Ligne(e, "Adresse", Joindre([satd.DebAdresse1, satd.DebAdresse2, satd.DebAdresse3,
            satd.DebCodePostal, satd.DebVille]));
        // " à " is placed between the two only when both date and place are present. Otherwise
        // they are concatenated, which gives whichever one exists or an empty string. Vide then
        // turns an empty string into "—".
        string naissance = satd.DebDateNaissance.Length > 0 && satd.DebLieuNaissance.Length > 0
            ? satd.DebDateNaissance + " à " + satd.DebLieuNaissance
            : satd.DebDateNaissance + satd.DebLieuNaissance;
        Ligne(e, "Naissance", Vide(naissance));
        // An empty type gives a fixed placeholder. Any value other than "BANQUE" is shown as an
        // employer.
        Ligne(e, "Tiers détenteur", satd.TdType.Length == 0
            ? "Non défini — à déterminer via la DDFIP"
            : (satd.TdType == "BANQUE" ? "Banque — " : "Employeur — ") + satd.TdIntitule);
        // The IBAN row is drawn only when there is an IBAN, so this block varies in height.
        if (satd.TdIban.Length > 0)
        {
            Ligne(e, "IBAN du tiers", satd.TdIban);
        }
        if (complet)
        {
            Ligne(e, "Agence comptable", satd.AcIntitule);
            if (satd.AcNomComptable.Length > 0) Ligne(e, "Comptable", satd.AcNomComptable);
        }
        e.Y += 4;
    }

    /// <summary>
    /// The four column widths add up to the full text width (0.40 + 0.24 + 0.16 + 0.20 = 1). Only
    /// the amount column is right-aligned.
    /// </summary>
    private static void SectionCreances(Etat e, IReadOnlyList<SatdCreance> creances)
    {
        Titre(e, "Créances");
        double[] w = [Largeur * 0.40, Largeur * 0.24, Largeur * 0.16, Largeur * 0.20];
        bool[] droite = [false, false, false, true];
        var lignes = creances.Select(c => new[]
        {
            c.Intitule, c.Reference, Date(c.DateCreance), Montant.Formater(c.Montant),
        }).ToList();
        // With no creances, a sentence replaces the table and no total row is drawn.
        if (lignes.Count == 0)
        {
            Paragraphe(e, "Aucune créance.");
            return;
        }
        Table(e, w, droite, ["Intitulé", "Référence", "Date", "Montant dû"], lignes,
            ["Total dû", "", "", Montant.Formater(TotalCreances(creances))]);
    }

    /// <summary>
    /// totalDu comes from the creances. The summary line is drawn even when there are no
    /// collections.
    /// </summary>
    private static void SectionEncaissements(Etat e, IReadOnlyList<Encaissement> encaissements, decimal totalDu)
    {
        Titre(e, "Encaissements");
        double[] w = [Largeur * 0.20, Largeur * 0.22, Largeur * 0.20, Largeur * 0.38];
        bool[] droite = [false, false, true, false];
        // Only valid collections are counted. Cancelled ones are still listed in the table but add
        // nothing to the total.
        decimal encaisse = encaissements.Where(x => x.EstValide).Sum(x => x.Montant);
        if (encaissements.Count == 0)
        {
            Paragraphe(e, "Aucun encaissement enregistré.");
        }
        else
        {
            var lignes = encaissements.Select(x => new[]
            {
                Date(x.DatePaiement), x.Moyen, Montant.Formater(x.Montant),
                x.EstValide ? "Validé" : "Annulé" + (x.MotifAnnulation.Length > 0 ? " — " + x.MotifAnnulation : ""),
            }).ToList();
            Table(e, w, droite, ["Date", "Moyen", "Montant", "Statut"], lignes,
                ["Total encaissé", "", Montant.Formater(encaisse), ""]);
        }

        // The remainder can be negative when more has been collected than is owed.
        decimal reste = totalDu - encaisse;
        // Math.Round on decimal rounds half to even: 450 collected on 1200 due gives 37.5, which
        // rounds to 38. 150 on 1200 gives 12.5, which rounds to 12. A total due of zero gives 0 %
        // and avoids a division by zero.
        int pourcentage = totalDu > 0 ? (int)Math.Round(encaisse / totalDu * 100) : 0;
        e.Y += 2;
        // The summary is one unwrapped line, so reserving its 18 pt height is enough.
        e.Besoin(18);
        e.Gfx.DrawString(
            $"Total dû : {Montant.Formater(totalDu)}        " +
            $"Encaissé : {Montant.Formater(encaisse)}        " +
            $"Reste à recouvrer : {Montant.Formater(reste)}        " +
            $"Recouvrement : {pourcentage} %",
            F(9.5, bold: true), XBrushes.Black, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 18;
    }

    /// <summary>
    /// This table always has exactly three fixed rows, one for each registered-mail step, and no
    /// total row.
    /// </summary>
    private static void SectionRecommandes(Etat e, Satd satd)
    {
        Titre(e, "Recommandés");
        double[] w = [Largeur * 0.46, Largeur * 0.30, Largeur * 0.24];
        bool[] droite = [false, false, false];
        // Blank numbers become "—" through Vide. A blank date passes unchanged through Date, so
        // its cell stays empty.
        List<string[]> lignes =
        [
            ["Titre exécutoire", Vide(satd.RecTitreNumero), Date(satd.RecTitreDate)],
            ["Avis de saisie au débiteur", Vide(satd.RecDebiteurNumero), Date(satd.RecDebiteurDate)],
            ["SATD au tiers détenteur", Vide(satd.RecTdNumero), Date(satd.RecTdDate)],
        ];
        Table(e, w, droite, ["Courrier", "N° de recommandé", "Envoyé le"], lignes, null);
    }

    /// <summary>
    /// Only the courriers passed in are listed, one row each.
    /// </summary>
    private static void SectionCourriers(Etat e, IReadOnlyList<CourrierGenere> courriers)
    {
        Titre(e, "Courriers générés");
        if (courriers.Count == 0)
        {
            Paragraphe(e, "Aucun courrier généré pour cette SATD.");
            return;
        }
        double[] w = [Largeur * 0.62, Largeur * 0.38];
        bool[] droite = [false, false];
        // Dates are stored as "yyyy-MM-dd HH:mm", so an ordinal text sort is also chronological.
        var lignes = courriers.OrderBy(c => c.DateGeneration, StringComparer.Ordinal).Select(c => new[]
        {
            CourrierService.Libelle(c.Type), DateHeure(c.DateGeneration),
        }).ToList();
        Table(e, w, droite, ["Courrier", "Généré le"], lignes, null);
    }

    private static void SectionCommentaire(Etat e, string commentaire)
    {
        Titre(e, "Commentaire");
        // CRLF and lone CR become LF before trimming, so each source line becomes one paragraph. A
        // blank line inside the text gives an empty paragraph, which is drawn as a 14 pt gap.
        string texte = (commentaire ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (texte.Length == 0)
        {
            Paragraphe(e, "Aucun commentaire.");
            return;
        }
        foreach (string bloc in texte.Split('\n'))
        {
            Paragraphe(e, bloc);
        }
    }

    // ------------------------------------------------------------------
    // Mise en page (texte, champs label/valeur, tableaux, titres, pagination)
    // ------------------------------------------------------------------

    private static void Titre(Etat e, string texte)
    {
        // The title uses 8 + 15 + 6 = 29 pt. Asking for 44 pt also leaves room for about one 15 pt
        // line, so a heading is not left alone at the bottom of a page.
        e.Besoin(44);
        e.Y += 8;
        e.Gfx.DrawString(texte, F(11.5, bold: true), XBrushes.Black, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        e.Y += 15;
        e.Gfx.DrawLine(new XPen(GrisTrait, 0.8), X0, e.Y, X1, e.Y);
        e.Y += 6;
    }

    /// <summary>
    /// Labels take a fixed 132 pt column. The value is cut to the remaining 511.28 − 132 = 379.28
    /// pt so it cannot run past the right margin.
    /// </summary>
    private static void Ligne(Etat e, string label, string valeur)
    {
        e.Besoin(16);
        e.Gfx.DrawString(label, F(9, bold: true), Gris, new XPoint(X0, e.Y), XStringFormats.TopLeft);
        XFont valeurF = F(9.5);
        double x = X0 + 132;
        e.Gfx.DrawString(Tronquer(e, valeur, valeurF, X1 - x), valeurF, XBrushes.Black,
            new XPoint(x, e.Y), XStringFormats.TopLeft);
        e.Y += 16;
    }

    /// <summary>
    /// Space is checked line by line, so a long paragraph can continue on the next page.
    /// </summary>
    private static void Paragraphe(Etat e, string texte)
    {
        XFont f = F(9.5);
        foreach (string ligne in DecouperEnLignes(e, texte, f))
        {
            e.Besoin(14);
            e.Gfx.DrawString(ligne, f, XBrushes.Black, new XPoint(X0, e.Y), XStringFormats.TopLeft);
            e.Y += 14;
        }
    }

    /// <summary>
    /// Greedy wrapping on spaces at the full text width. The list always has at least one entry,
    /// and empty text gives [""].
    /// </summary>
    private static List<string> DecouperEnLignes(Etat e, string texte, XFont f)
    {
        var lignes = new List<string>();
        var courante = new System.Text.StringBuilder();
        foreach (string mot in texte.Split(' '))
        {
            string essai = courante.Length == 0 ? mot : courante + " " + mot;
            // The Length > 0 test keeps a single word wider than the line on a line of its own,
            // uncut, instead of producing an empty line.
            if (courante.Length > 0 && e.Gfx.MeasureString(essai, f).Width > Largeur)
            {
                lignes.Add(courante.ToString());
                courante.Clear().Append(mot);
                continue;
            }
            if (courante.Length > 0) courante.Append(' ');
            courante.Append(mot);
        }
        lignes.Add(courante.ToString());
        return lignes;
    }

    /// <summary>Tableau sobre : en-tête grisé, filets fins, totalisateur en gras, pagination avec en-tête répété.</summary>
    private static void Table(Etat e, double[] w, bool[] dr, string[] entetes, List<string[]> lignes, string[]? total)
    {
        // The first header is drawn without its own space check and relies on the space the
        // preceding Titre reserved.
        EnteteTable(e, w, entetes, dr);
        foreach (var ligne in lignes)
        {
            // When the next 15 pt row would pass the content limit, a page break happens and the
            // header is repeated on the new page.
            if (e.Y + 15 > BasPage)
            {
                e.NouvellePage();
                EnteteTable(e, w, entetes, dr);
            }
            LigneTable(e, w, dr, ligne, totalisateur: false);
        }
        // The total row uses the same break test, so it never starts on a page without a header.
        if (total is not null)
        {
            if (e.Y + 15 > BasPage)
            {
                e.NouvellePage();
                EnteteTable(e, w, entetes, dr);
            }
            LigneTable(e, w, dr, total, totalisateur: true);
        }
        e.Y += 4;
    }

    /// <summary>
    /// Each cell is inset by 5 pt on both sides, so the text box is w − 10 wide. The grey band and
    /// its bottom rule are 16 pt high.
    /// </summary>
    private static void EnteteTable(Etat e, double[] w, string[] entetes, bool[] dr)
    {
        e.Gfx.DrawRectangle(new XSolidBrush(GrisFond), X0, e.Y, Largeur, 16);
        XFont f = F(8.5, bold: true);
        XSolidBrush texte = new(XColor.FromArgb(84, 87, 92));
        double x = X0;
        for (int i = 0; i < entetes.Length; i++)
        {
            e.Gfx.DrawString(entetes[i], f, texte, new XRect(x + 5, e.Y + 3.5, w[i] - 10, 11),
                dr[i] ? XStringFormats.TopRight : XStringFormats.TopLeft);
            x += w[i];
        }
        e.Gfx.DrawLine(new XPen(GrisTrait, 1), X0, e.Y + 16, X1, e.Y + 16);
        e.Y += 16;
    }

    /// <summary>
    /// valeurs is indexed with the same i as w and dr, so a row must have no more cells than there
    /// are columns.
    /// </summary>
    private static void LigneTable(Etat e, double[] w, bool[] dr, string[] valeurs, bool totalisateur)
    {
        if (totalisateur)
        {
            // Only the total row gets a very light background fill. It also gets a heavier rule
            // underneath than ordinary rows.
            e.Gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(248, 249, 250)), X0, e.Y, Largeur, 15);
        }
        XFont f = F(8.5, bold: totalisateur);
        double x = X0;
        for (int i = 0; i < valeurs.Length; i++)
        {
            var rect = new XRect(x + 5, e.Y + 3, w[i] - 10, 11);
            // Each cell is cut to its own width, so long text ends with "…" and does not spill
            // into the next column.
            e.Gfx.DrawString(Tronquer(e, valeurs[i], f, w[i] - 10), f, XBrushes.Black, rect,
                dr[i] ? XStringFormats.TopRight : XStringFormats.TopLeft);
            x += w[i];
        }
        e.Y += 15;
        e.Gfx.DrawLine(new XPen(totalisateur ? GrisTrait : TraitLeger, totalisateur ? 0.8 : 0.5), X0, e.Y, X1, e.Y);
    }

    /// <summary>
    /// Removes one trailing character at a time until the text plus "…" fits. At least one
    /// character is always kept, even when that still overflows.
    /// </summary>
    private static string Tronquer(Etat e, string s, XFont f, double largeurMax)
    {
        s ??= "";
        if (s.Length == 0 || e.Gfx.MeasureString(s, f).Width <= largeurMax) return s;
        while (s.Length > 1 && e.Gfx.MeasureString(s + "…", f).Width > largeurMax)
        {
            s = s[..^1];
        }
        return s + "…";
    }

    // ------------------------------------------------------------------
    // Outils
    // ------------------------------------------------------------------

    private static XFont F(double taille, bool bold = false) => new("Arial", taille, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    /// <summary>
    /// Sums every creance amount. An empty list gives 0.
    /// </summary>
    private static decimal TotalCreances(IReadOnlyList<SatdCreance> creances) => creances.Sum(c => c.Montant);

    /// <summary>
    /// A blank or whitespace-only value becomes "—". Other values are returned trimmed.
    /// </summary>
    private static string Vide(string s) => s.Trim().Length > 0 ? s.Trim() : "—";

    /// <summary>
    /// Blank parts are dropped and the rest are joined with single spaces.
    /// </summary>
    private static string Joindre(params string[] parties) => string.Join(" ",
        parties.Where(p => !string.IsNullOrWhiteSpace(p))).Trim();

    /// <summary>
    /// Accepts ISO or day/month/year input and always outputs dd/MM/yyyy. Anything else, including
    /// an empty string, is returned unchanged.
    /// </summary>
    private static string Date(string valeur)
    {
        string[] formats = ["yyyy-MM-dd", "dd/MM/yyyy"];
        return DateTime.TryParseExact(valeur, formats, CultureInfo.InvariantCulture, DateTimeStyles.None,
            out DateTime d) ? d.ToString("dd/MM/yyyy") : valeur;
    }

    /// <summary>Horodatage de génération affiché tel qu'il a été enregistré (date et heure).</summary>
    private static string DateHeure(string valeur)
        => DateTime.TryParse(valeur, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
            ? d.ToString("dd/MM/yyyy 'à' HH:mm")
            : valeur;

    /// <summary>État de rendu (contexte graphique courant, curseur vertical, nouvelle page si besoin).</summary>
    private sealed class Etat
    {
        /// <summary>
        /// One Etat serves a single document, and each page added belongs to it.
        /// </summary>
        private readonly PdfDocument _doc;
        /// <summary>
        /// Set by NouvellePage, which the constructor calls, so this field is never null after
        /// construction.
        /// </summary>
        public XGraphics Gfx = null!;
        public double Y;

        public Etat(PdfDocument doc)
        {
            _doc = doc;
            NouvellePage();
        }

        public void NouvellePage()
        {
            // The previous page's graphics context is released before the next page is opened. On
            // the first call it is still null.
            Gfx?.Dispose();
            PdfPage page = _doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            Gfx = XGraphics.FromPdfPage(page);
            // Every new page starts drawing at the top margin.
            Y = Marge;
        }

        public void Besoin(double hauteur)
        {
            // Opens a new page when the requested height would pass BasPage. It does not check
            // whether the height fits on an empty page.
            if (Y + hauteur > BasPage)
            {
                NouvellePage();
            }
        }

        /// <summary>
        /// Releases only the current page's context, since earlier ones were disposed at each page
        /// break.
        /// </summary>
        public void Disposer() => Gfx?.Dispose();
    }
}
