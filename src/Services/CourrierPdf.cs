/*
 * Builds collection letters as A4 PDF files with PdfSharp from one Satd record and its list of
 * SatdCreance claims. Generer creates the document, picks one of six page builders from the
 * TypeCourrier value, then saves the file to the given path. Each builder draws on an XGraphics
 * for a new page and carries a running y coordinate: most helpers draw at y and return the y just
 * below what they drew, so calls chain from top to bottom, while the right-hand column, titles and
 * footers use fixed positions. The fonts, pens and annex text are static and shared by every
 * letter, and the static constructor installs the font resolver before any font is created.
 * Paragraph wrapping and justification are done here by measuring word widths with the same
 * XGraphics.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;

namespace SuiviSATD.Services;

/// <summary>
/// DOCUMENTS DE RECOUVREMENT GÉNÉRÉS EN PDF (PdfSharp).
/// Six modèles : titre exécutoire, autorisation préalable de poursuites, demande de renseignement à la DDFIP,
/// avis de saisie au débiteur, saisie administrative à tiers détenteur et mainlevée.
/// Des cases à cocher à la place des cellules grisées et un décompte de la dette sous forme de tableau.
///
/// Mise en page A4 (595,28 × 841,89 pt).
/// </summary>
internal static class CourrierPdf
{
    /// <summary>
    /// Sizes are in points. The page is A4, and the 42 pt margin applies on every side; it is the
    /// left edge of most blocks.
    /// </summary>
    private const double PageL = 595.28, PageH = 841.89, Marge = 42;
    /// <summary>
    /// X1 is the right edge of the text area. Largeur = 595.28 − 2 × 42 = 511.28 pt is the full
    /// width that paragraphs wrap to and that the claims table spans.
    /// </summary>
    private const double X0 = Marge, X1 = PageL - Marge, Largeur = X1 - X0;
    /// <summary>
    /// The black pen draws frames, check boxes and the rule above the table total. The grey pen
    /// draws the thin rule under each claim row.
    /// </summary>
    private static readonly XPen TraitNoir = new(XColors.Black, .8);
    private static readonly XPen TraitFin = new(XColor.FromArgb(150, 150, 150), .6);
    /// <summary>
    /// French culture is used by Nombre, so amounts get grouped digits and a decimal comma. For
    /// example, 1234.5 becomes "1 234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    // On mémorise les polices par (taille, gras, souligné) : l'ensemble des combinaisons utilisées
    // reste très petit.
    private static readonly Dictionary<int, XFont> CacheFonts = new();

    /// <summary>Annexe factuelle — extraits des articles qui encadrent les avis à débiteur et les SATD auprès des
    /// employeurs (LPF / CPCIV). Chaque ligne est un couple (texte, estTitre).</summary>
    private static readonly (string Texte, bool Titre)[] Annexe = new[]
    {
        ("L'article L. 262 du Livre des procédures fiscales, l'article R. 421-118 du Code de l'éducation, les articles L. 211-1, L. 211-2, L. 211-3, R. 211-9, R. 211-10 et R. 211-11 du Code des procédures civiles d'exécution, les articles L. 3252-9, L. 3252-10, R. 3252-2 à R. 3252-5 et R. 3252-38 du code du travail, l'article R. 421-68 du Code de l'éducation ainsi que l'article L. 1617-5 du code général des collectivités territoriales peuvent être consultés sur le site Légifrance (http://www.legifrance.gouv.fr).", false),
        ("Livre des procédures fiscales", true),
        ("Article L. 281 - Les contestations relatives au recouvrement des impôts, taxes, redevances, amendes, condamnations pécuniaires et sommes quelconques dont la perception incombe aux comptables publics doivent être adressées à l'administration dont dépend le comptable qui exerce les poursuites.", false),
        ("Lorsque les contestations portent sur le recouvrement de créances détenues par les établissements publics de l'État, par un de ses groupements d'intérêt public ou par les autorités publiques indépendantes, dotés d'un agent comptable, ces contestations sont adressées à l'ordonnateur de l'établissement public, du groupement d'intérêt public ou de l'autorité publique indépendante pour le compte duquel l'agent comptable a exercé ces poursuites.", false),
        ("Les contestations relatives au recouvrement ne peuvent pas remettre en cause le bien-fondé de la créance. Elles peuvent porter :", false),
        ("1° Sur la régularité en la forme de l'acte ;", false),
        ("2° À l'exclusion des amendes et condamnations pécuniaires, sur l'obligation au paiement, sur le montant de la dette compte tenu des paiements effectués et sur l'exigibilité de la somme réclamée.", false),
        ("Les recours contre les décisions prises par l'administration sur ces contestations sont portés dans le cas prévu au 1° devant le juge de l'exécution. Dans les cas prévus au 2°, ils sont portés : […]", false),
        ("b) Pour les créances non fiscales de l'État, des établissements publics de l'État, de ses groupements d'intérêt public et des autorités publiques indépendantes, dotés d'un agent comptable, devant le juge de droit commun selon la nature de la créance ; […].", false),
        ("Article R.*281-1 - Les contestations relatives au recouvrement prévues par l'article L. 281 peuvent être formulées par le redevable lui-même ou la personne tenue solidairement ou conjointement.", false),
        ("Elles font l'objet d'une demande qui doit être adressée, appuyée de toutes les justifications utiles, au chef de service compétent suivant :", false),
        ("a) Le directeur départemental ou régional des finances publiques du département dans lequel a été prise la décision d'engager la poursuite ou le responsable du service à compétence nationale si le recouvrement incombe à un comptable de la direction générale des finances publiques […].", false),
        ("Article R.*281-3-1 - La demande prévue à l'article R.* 281-1 doit, sous peine d'irrecevabilité, être présentée dans un délai de deux mois à partir de la notification :", false),
        ("a) De l'acte de poursuite dont la régularité en la forme est contestée ;", false),
        ("b) À l'exclusion des amendes et condamnations pécuniaires, de tout acte de poursuite si le motif invoqué porte sur l'obligation au paiement ou sur le montant de la dette ;", false),
        ("c) À l'exclusion des amendes et condamnations pécuniaires, du premier acte de poursuite permettant de contester l'exigibilité de la somme réclamée.", false),
        ("Article R.*281-4 - Le chef de service ou l'ordonnateur mentionné au deuxième alinéa de l'article L. 281 se prononce dans un délai de deux mois à partir du dépôt de la demande, dont il doit accuser réception [...]. Si aucune décision n'a été prise dans ce délai ou si la décision rendue ne lui donne pas satisfaction, le redevable ou la personne tenue solidairement ou conjointement doit, à peine de forclusion, porter l'affaire devant le juge compétent tel qu'il est défini à l'article L. 281. Il dispose pour cela de deux mois à partir :", false),
        ("a) soit de la notification de la décision du chef de service ou de l'ordonnateur mentionné au deuxième alinéa de l'article L. 281 ;", false),
        ("b) soit de l'expiration du délai de deux mois accordé au chef de service ou à l'ordonnateur mentionné au deuxième alinéa de l'article L. 281 pour prendre sa décision.", false),
        ("La procédure ne peut, à peine d'irrecevabilité, être engagée avant ces dates.", false),
        ("Code des procédures civiles d'exécution", true),
        ("Art. L. 211-3 - Le tiers saisi est tenu de déclarer au créancier l'étendue de ses obligations à l'égard du débiteur ainsi que les modalités qui pourraient les affecter et, s'il y a lieu, les cessions de créances, délégations ou saisies antérieures.", false),
        ("Art. R.211-9 - En cas de refus de paiement par le tiers saisi des sommes qu'il a reconnu devoir ou dont il a été jugé débiteur, la contestation est portée devant le juge de l'exécution qui peut délivrer un titre exécutoire contre le tiers saisi.", false),
    };

    /// <summary>
    /// A static constructor runs before the class is first used, so a resolver is in place before F
    /// builds any XFont. A resolver that has already been assigned elsewhere is left as it is.
    /// </summary>
    static CourrierPdf()
    {
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new PoliceResolver();
    }

    // =====================================================================
    public static void Generer(TypeCourrier type, Satd s, List<SatdCreance> creances, string chemin)
    {
        // The document is built entirely in memory. It is disposed when the method returns, after
        // Save has written it out.
        using var doc = new PdfDocument();
        // The title stored in the PDF metadata is the letter's label, an em dash, then the file
        // reference.
        doc.Info.Title = CourrierService.Libelle(type) + " — " + s.Reference;

        // AvisDebiteur and SatdDetenteur each add a second page for the legal annex. The other
        // letters stay on a single page, except a long TitreExecutoire (see there).
        switch (type)
        {
            // The switch has no default branch, so a TypeCourrier value that is not listed adds no
            // page at all.
            case TypeCourrier.TitreExecutoire: TitreExecutoire(doc, s, creances); break;
            case TypeCourrier.Autorisation: Autorisation(doc, s, creances); break;
            case TypeCourrier.DemandeDdfip: DemandeDdfip(doc, s, creances); break;
            case TypeCourrier.AvisDebiteur: AvisDebiteur(doc, s, creances); break;
            case TypeCourrier.SatdDetenteur: SatdDetenteur(doc, s, creances); break;
            // The release letter gets no claims list, because it shows no amounts.
            case TypeCourrier.Mainlevee: Mainlevee(doc, s); break;
        }

        // Saving happens only after every page has been drawn, including any annex or overflow
        // page.
        doc.Save(chemin);
    }

    // =====================================================================
    // 1) TITRE EXÉCUTOIRE — une page, deux quand le décompte descend jusqu'aux cartouches.
    // =====================================================================
    private static void TitreExecutoire(PdfDocument doc, Satd s, List<SatdCreance> creances)
    {
        // g draws on the first page and is disposed at the end of the method. Footer drawing may
        // go to a second graphics object instead.
        using var g = Page(doc);

        // The school box sits at the top-left and is 250 pt wide. Its returned bottom edge sets
        // where the body may start.
        double yGauche = Boite(g, Marge, Marge, 250, "Établissement de scolarité", LignesEtab(s));
        // Titles are centred in the band from x = 308 to the right edge (245.28 pt wide), to the
        // right of the school box. Centre's return value is ignored because these rows are at
        // fixed y positions.
        Centre(g, 308, X1 - 308, 52, "TITRE EXÉCUTOIRE", F(16, gras: true, souligne: true));
        Centre(g, 308, X1 - 308, 78, "Valant avis avant poursuites", F(11.5, gras: true, souligne: true));
        // The debtor's name and address go at x = 322 under the titles. The block returns no
        // height, so the body uses a floor of y = 175 instead.
        BlocDestinataire(g, 322, 120, s);

        // The body starts 8 pt below whichever is lower, the box bottom or 175. For example, a box
        // ending at 160 gives y = 183.
        double y = Math.Max(yGauche, 175) + 8;
        y = Libelle(g, "Référence :", s.Reference, y);
        // Libelle advances 16 pt. The extra 6 pt separates the reference rows from the salutation.
        y = Libelle(g, "Élève :", s.EleveNomComplet, y) + 6;

        y = Texte(g, Marge, y, "Madame, monsieur,", F(10)) + 4;
        y = Paragraphe(g, Marge, y, Largeur,
            "Le présent titre est exécutoire en application de l'article R.252A du livre des procédures fiscales. Pris, émis et rendu exécutoire conformément aux dispositions de l'article R.421-68 du code de l'éducation et des articles R.2342-4 et R.3342-11 du code général des collectivités territoriales.") + 4;
        y = Paragraphe(g, Marge, y, Largeur,
            "Je vous prie de bien vouloir verser à réception de ce titre exécutoire le total des sommes dues. Le règlement pourra être réalisé selon les modalités en bas de page.") + 4;
        y = Paragraphe(g, Marge, y, Largeur,
            "Je vous rappelle que le non-paiement des sommes dues va engendrer des poursuites par recouvrement forcé (huissier, saisie bancaire, saisie sur salaire).") + 10;

        // Centre's return value is ignored here, and the following y += 22 sets the gap before the
        // table.
        Centre(g, Marge, Largeur, y, "Objet du décompte de la dette", F(10, gras: true, souligne: true));
        y += 22;

        // Tableau returns the y below its total row. The 14 pt is the space left before the
        // signature labels.
        y = Tableau(g, y, creances) + 14;

        // Signatures
        FaitALe(g, Marge, y);
        // FaitALe returns nothing, so the names are placed 20 pt under the "Fait à / Le" labels by
        // hand.
        y += 20;
        NomFonction(g, Marge, y, s.AcNomComptable, s.AcFonction);
        // The head of school signs in the right column at x = 312, on the same baseline as the
        // accountant.
        NomFonction(g, 312, y, s.EtabNomChef, s.EtabFonctionChef);

        // Cartouches pied de page : comptable en charge du recouvrement puis règlements.
        double yCartouche = 600;
        // The footer boxes sit at fixed positions, not after the flowing text. A body whose last
        // line (the function, ending about 26 pt under y) passes y = 600 would overlap them, so
        // they go to a second page with the appeal notice.
        using var gSuite = y + 26 > yCartouche ? Page(doc) : null;
        // gPied is the second page when the body overflowed, otherwise the first page. For
        // example, a body ending at y = 580 gives 580 + 26 = 606 > 600, so the boxes and the
        // appeal notice move to page two.
        var gPied = gSuite ?? g;
        // The accountant box includes the accountant's name (avecNom true) and is 230 pt wide. The
        // payment box starts at 284 and is 269 pt wide, so it ends at 553, which is X1.
        Boite(gPied, Marge, yCartouche, 230, "Comptable en charge du recouvrement", LignesAc(s, true));
        // The cash variant lists cheque, transfer and cash payment and shows no total amount.
        BoiteReglement(gPied, 284, yCartouche, 269, s, especes: true);

        // Voies et délais de recours, en petits caractères en bas de page.
        var policePied = F(7);
        // The appeal notice starts at y = 756 in 7 pt type with 9 pt line spacing. The second
        // paragraph continues from where the first one ends.
        double yPied = 756;
        yPied = Paragraphe(gPied, Marge, yPied, Largeur,
            "Voies et délais de recours : Le recouvrement des titres exécutoires est poursuivi jusqu'à opposition devant la juridiction compétente (Art. R.421-68 du code de l'éducation).",
            policePied, 9);
        Paragraphe(gPied, Marge, yPied, Largeur,
            "Toute contestation sur le bien fondé d'une créance de nature administrative doit être portée, dans un délai de 2 mois suivant sa notification, devant la juridiction administrative compétente (Décret 65-29 du 11/01/1965).",
            policePied, 9);
    }

    // =====================================================================
    // 2) AUTORISATION PRÉALABLE — cases à cocher ; décompte de la dette en tableau.
    // =====================================================================
    private static void Autorisation(PdfDocument doc, Satd s, List<SatdCreance> creances)
    {
        using var g = Page(doc);
        // The two columns are equal, with an 18 pt gutter between them: (511.28 − 18) / 2 = 246.64
        // pt each.
        double largeurColonne = (Largeur - 18) / 2;

        // BoitesPaire takes y before x1, so the first Marge here is the top edge. Both frames get
        // the height of the taller estimate, so their bottoms line up.
        double y = BoitesPaire(g, Marge, Marge, largeurColonne, "Agence comptable", LignesAc(s, false),
            Marge + largeurColonne + 18, largeurColonne, "Établissement ordonnateur", LignesEtabOrdonnateur(s)) + 10;
        // The 14 pt gap separates the student row from the centred heading.
        y = Libelle(g, "Élève :", s.EleveNomComplet, y) + 14;

        Centre(g, Marge, Largeur, y, "Autorisation préalable de poursuites", F(13.5, gras: true));
        y += 20;
        Centre(g, Marge, Largeur, y, "En application de la circulaire n°88-79 du 28/03/88 paragraphe 41331", F(11.5, gras: true));
        y += 26;

        // There are 24 pt between the table total and the first check box.
        y = Tableau(g, y, creances) + 24;

        // Les quatre décisions, sous forme de cases à cocher.
        var opt = F(10, gras: true);
        string[] choix =
        {
            "Poursuivre par huissier",
            "Poursuivre par huissier avec réserves",
            "Poursuivre par saisie administrative",
            "Refus de poursuivre",
        };
        // Each option is an 11 pt box followed by bold text, with rows 26 pt apart. The four
        // options take 104 pt.
        foreach (var c in choix)
        {
            CaseACocher(g, Marge, y, c, opt);
            y += 26;
        }

        // This gap follows the last option row before the signature labels, which use the same
        // two-column layout as the enforceable title.
        y += 24;
        FaitALe(g, Marge, y);
        y += 20;
        NomFonction(g, Marge, y, s.AcNomComptable, s.AcFonction);
        NomFonction(g, 312, y, s.EtabNomChef, s.EtabFonctionChef);
    }

    // =====================================================================
    // 3) DEMANDE DDFIP — renvoi à l'article L.1617-5 du code général des collectivités territoriales,
    //    encadrés « Émetteur du titre de recettes » / « Comptable public en charge du recouvrement »,
    //    identité du débiteur, tableau des créances, liste des renseignements demandés en cases à cocher.
    // =====================================================================
    private static void DemandeDdfip(PdfDocument doc, Satd s, List<SatdCreance> creances)
    {
        using var g = Page(doc);

        // The two title lines are centred, and each Centre call returns y + 18 so the second line
        // falls under the first.
        double y = Marge;
        y = Centre(g, Marge, Largeur, y, "Demande de renseignement en application de l'article L.1617-5", F(13, gras: true, souligne: true));
        y = Centre(g, Marge, Largeur, y, "du code général des collectivités territoriales", F(13, gras: true, souligne: true)) + 12;

        double largeurColonne = (Largeur - 18) / 2;
        // Here y is the current position below the titles. The issuer goes on the left and the
        // accountant, with name, on the right.
        y = BoitesPaire(g, y, Marge, largeurColonne, "Émetteur du titre de recettes", LignesEtabOrdonnateur(s),
            Marge + largeurColonne + 18, largeurColonne, "Comptable public en charge du recouvrement", LignesAc(s, true)) + 12;

        y = Texte(g, Marge, y, "Madame, monsieur,", F(10)) + 3;
        y = Paragraphe(g, Marge, y, Largeur, "Chargé de procéder au recouvrement de titres exécutoires, je requiers, conformément aux dispositions de l'article L.1617-5 du code général des collectivités territoriales, la communication des renseignements ci-après.") + 12;

        // Identité du débiteur à gauche, date et lieu de naissance à droite.
        double yDemande = y;
        Texte(g, Marge, yDemande, "Demande concernant", F(10, gras: true, souligne: true));
        Texte(g, Marge, yDemande + 15, s.DebiteurNomComplet, F(10));
        // This fixed x is shared by the birth data and the signature block below, so both sit in
        // the same right-hand column.
        double xNaissance = 307.8656;
        Texte(g, xNaissance, yDemande, "Né(e) le", F(10, gras: true, souligne: true));
        // DateOuVide prints a blank date pattern when no birth date is known, so the field can be
        // filled in by hand.
        Texte(g, xNaissance + 52, yDemande, DateOuVide(s.DebDateNaissance), F(10));
        Texte(g, xNaissance, yDemande + 22, "À", F(10, gras: true, souligne: true));
        Texte(g, xNaissance + 20, yDemande + 22, ValeurOuVide(s.DebLieuNaissance), F(10));
        // y moves below the birth-place row (at +22) plus an 18 pt gap. The debtor's name at +15
        // already lies above this point.
        y = yDemande + 22 + 18;

        Texte(g, Marge, y, "Dernière adresse connue", F(10, gras: true, souligne: true));
        y += 15;
        // Each address line advances 13 pt. Blank address parts were already dropped by
        // AdresseDebiteur.
        foreach (var l in AdresseDebiteur(s))
            y = Texte(g, Marge, y, l, F(10));
        y += 8;

        Texte(g, Marge, y, "Pour le recouvrement des titres de recettes suivants", F(10, gras: true, souligne: true));
        y += 16;
        // There are 28 pt between the table total and the request list.
        y = Tableau(g, y, creances) + 28;

        // Liste des renseignements sollicités, sous forme de cases à cocher (à gauche, signature à droite).
        double yCase = y;
        // yCase runs separately from y, so the check boxes on the left and the signature on the
        // right both start at the same height.
        var opt = F(10, gras: true);
        string[] items =
        {
            "Date et lieu de naissance",
            "Adresse physique",
            "Employeur",
            "Compte bancaire",
        };
        foreach (var c in items)
        {
            CaseACocher(g, Marge, yCase, c, opt);
            yCase += 26;
        }

        double xSignature = 307.8656;
        // The "Fait à / Le" labels line up with the first check box. The name and function start
        // 18 pt lower.
        FaitALe(g, xSignature, y);
        NomFonction(g, xSignature, y + 18, s.AcNomComptable, s.AcFonction);
    }

    // =====================================================================
    // 4) AVIS À DÉBITEUR DE SAISIE À TIERS DÉTENTEUR
    // =====================================================================
    private static void AvisDebiteur(PdfDocument doc, Satd s, List<SatdCreance> creances)
    {
        using var g = Page(doc);

        // BoiteDouble stacks the school block and the agency block (without the accountant's name)
        // inside a single frame.
        double yGauche = BoiteDouble(g, Marge, Marge, 250, "Établissement de scolarité", LignesEtab(s),
            "Agence comptable", LignesAc(s, false));

        Centre(g, 308, X1 - 308, 50, "Avis de saisie administrative", F(13.5, gras: true, souligne: true));
        Centre(g, 308, X1 - 308, 68, "à tiers détenteur", F(13.5, gras: true, souligne: true));
        // The debtor is the addressee of this notice, so the default, non-holder variant of the
        // address block is used.
        BlocDestinataire(g, 322, 108, s);

        // The body floor is y = 180, with 8 pt added below it.
        double y = Math.Max(yGauche, 180) + 8;
        y = Libelle(g, "Référence :", s.Reference, y);
        y = Libelle(g, "Élève :", s.EleveNomComplet, y) + 6;
        y = Texte(g, Marge, y, "Madame, monsieur,", F(10)) + 2;

        // Each paragraph's return value gives the y after its last line. The small additions are
        // the gaps between paragraphs.
        y = Paragraphe(g, Marge, y, Largeur, "Vous restez redevable du montant total restant à payer.") + 3;
        y = Paragraphe(g, Marge, y, Largeur, "En application des dispositions de l'article L.262 du livre des procédures fiscales, j'ai demandé ce jour au tiers détenteur désigné ci-dessous de verser le montant de la dette à ma caisse, dans la limite des fonds qu'il détient pour votre compte.") + 3;
        y = Paragraphe(g, Marge, y, Largeur, "Il dispose d'un délai de 30 jours à compter de la réception de la saisie pour me reverser les fonds.") + 3;
        y = Paragraphe(g, Marge, y, Largeur, "Toute contestation relative à cette saisie doit être adressée au service ordonnateur cité en contact dans un délai de 2 mois, conformément aux articles L.281 et R.281-3-1 du livre des procédures fiscales.") + 3;
        y = Paragraphe(g, Marge, y, Largeur, "Je me tiens à votre disposition pour tout renseignement complémentaire et vous prie d'agréer l'expression de ma considération distinguée.") + 10;

        // Décompte de la dette puis identification du tiers détenteur.
        y = Tableau(g, y, creances) + 16;
        Texte(g, Marge, y, "Tiers détenteur saisi : ", F(10, gras: true, souligne: true));
        // The label is measured in the bold font so that the holder's name starts right after the
        // label text.
        double wTd = g.MeasureString("Tiers détenteur saisi : ", F(10, gras: true)).Width;
        Texte(g, Marge + wTd, y, s.TdIntitule, F(10));
        y += 30;

        // The signature goes in the right column, 30 pt under the holder row.
        FaitALe(g, 312, y);
        NomFonction(g, 312, y + 18, s.AcNomComptable, s.AcFonction);

        // Annexe légale (page suivante).
        AnnexeLegale(doc);
    }

    // =====================================================================
    // 5) SATD AUPRÈS DU TIERS DÉTENTEUR (employeur / banque)
    // =====================================================================
    private static void SatdDetenteur(PdfDocument doc, Satd s, List<SatdCreance> creances)
    {
        using var g = Page(doc);

        double yGauche = BoiteDouble(g, Marge, Marge, 250, "Établissement de scolarité", LignesEtab(s),
            "Agence comptable chargée du recouvrement", LignesAc(s, false));

        Centre(g, 308, X1 - 308, 52, "Saisie administrative", F(14, gras: true, souligne: true));
        Centre(g, 308, X1 - 308, 71, "à tiers détenteur", F(14, gras: true, souligne: true));
        // This letter is addressed to the third-party holder, so the holder's name and address
        // fill the recipient block.
        BlocDestinataire(g, 322, 112, s, tiersDetenteur: true);

        // The body floor is y = 188, with a 6 pt gap.
        double y = Math.Max(yGauche, 188) + 6;

        // Bloc débiteur/naissance + tiers détenteur (employeur ou banque).
        bool banque = s.TdType == "BANQUE";
        // Etiquette puts its value 96 pt right of the label. The birth and holder rows below use
        // the same +96 offset, so all values line up.
        Etiquette(g, Marge, y, "Référence :", s.Reference);
        y += 15;
        Etiquette(g, Marge, y, "Débiteur", s.DebiteurNomComplet);
        y += 15;
        Texte(g, Marge, y, "Né(e) le :", F(10, gras: true, souligne: true));
        Texte(g, Marge + 96, y, DateOuVide(s.DebDateNaissance), F(10));
        Texte(g, Marge + 230, y, "À :", F(10, gras: true, souligne: true));
        Texte(g, Marge + 252, y, ValeurOuVide(s.DebLieuNaissance), F(10));
        y += 15;
        // The holder is called a bank only when TdType is exactly "BANQUE". Any other value,
        // including an empty one, prints "Employeur".
        Texte(g, Marge, y, banque ? "Banque :" : "Employeur :", F(10, gras: true, souligne: true));
        Texte(g, Marge + 96, y, s.TdIntitule, F(10));
        // The IBAN is printed on the same row, at +300 and +340, only for a bank holder with a
        // non-empty IBAN.
        if (banque && s.TdIban.Length > 0)
        {
            Texte(g, Marge + 300, y, "IBAN :", F(10, gras: true, souligne: true));
            Texte(g, Marge + 340, y, s.TdIban, F(10));
        }
        // Next comes the full-width payment box without cash. It shows the sum of the claim
        // amounts, which is 0 for an empty list.
        y += 22;

        // Cartouche de règlement avec le montant total dû.
        y = BoiteReglement(g, Marge, y, Largeur, s, especes: false, creances.Sum(c => c.Montant)) + 14;

        y = Texte(g, Marge, y, "Madame, monsieur", F(10)) + 3;

        y = Paragraphe(g, Marge, y, Largeur,
            "Vous êtes tenu de me verser, dans les trente jours qui suivent la réception du présent document, la somme due par le débiteur mentionné ci-dessus dans la limite des fonds que vous détenez à cette date ou détiendrez pour son compte ou dont vous êtes redevable envers lui, en application de l'article L. 262 du livre des procédures fiscales. Si vous êtes débiteur à terme ou sous condition, vous voudrez bien vous acquitter à ma caisse dès l'expiration du terme ou la réalisation de la condition. Si ces fonds représentent des rémunérations, il vous appartient :") + 3;
        y = Paragraphe(g, Marge, y, Largeur,
            "• de déterminer les retenues à effectuer en tenant compte des dispositions des articles R. 3252-2 à R. 3252-5 du Code du travail qui précisent les quotités saisissables applicables aux rémunérations du travail") + 2;
        y = Paragraphe(g, Marge, y, Largeur,
            "• de m'aviser le cas échéant des cessions, saisies administratives à tiers détenteur, paiement direct de créances d'aliments en cours d'exécution sur les mêmes rémunérations") + 3;
        y = Paragraphe(g, Marge, y, Largeur,
            "À défaut de reverser dans le délai imparti les fonds détenus, vous pourrez vous voir réclamer cette somme majorée du taux d'intérêt légal. Vos règlements vous libéreront à due concurrence envers votre créancier qui a été informé de la présente mesure par notification séparée. Si les fonds que vous détenez ou devez sont indisponibles entre vos mains ou si vous contestez vos obligations envers le redevable, vous êtes tenu(e), conformément à la loi, de m'en aviser.") + 3;
        y = Paragraphe(g, Marge, y, Largeur,
            "Je me tiens à votre disposition pour tout renseignement complémentaire et vous prie d'agréer, Madame, monsieur, à l'expression de ma considération distinguée.") + 16;

        // The signature sits 16 pt under the closing paragraph, in the right column at x = 312.
        FaitALe(g, 312, y);
        NomFonction(g, 312, y + 18, s.AcNomComptable, s.AcFonction);

        // Annexe légale (page suivante).
        AnnexeLegale(doc);
    }

    // =====================================================================
    // 6) MAINLEVÉE
    // =====================================================================
    private static void Mainlevee(PdfDocument doc, Satd s)
    {
        using var g = Page(doc);

        double yGauche = BoiteDouble(g, Marge, Marge, 250, "Établissement de scolarité", LignesEtab(s),
            "Agence comptable", LignesAc(s, false));

        Centre(g, 308, X1 - 308, 54, "Mainlevée", F(15, gras: true, souligne: true));
        Centre(g, 308, X1 - 308, 78, "saisie administrative à tiers détenteur", F(11.5, gras: true, souligne: true));
        BlocDestinataire(g, 322, 116, s, tiersDetenteur: true);

        // The body floor is y = 196, with 10 pt added below it.
        double y = Math.Max(yGauche, 196) + 10;
        y = Libelle(g, "Référence :", s.Reference, y) + 14;
        y = Paragraphe(g, Marge, y, Largeur,
            "À la suite du paiement des sommes dues totalement ou partiellement, je soussigné :") + 8;
        Texte(g, Marge, y, s.AcNomComptable, F(10));
        Texte(g, Marge + 230, y, "Agissant en qualité de :", F(10, gras: true, souligne: true));
        // The function is placed after the label's measured width. The label is measured with a
        // trailing space, so the value is not drawn against the colon.
        Texte(g, Marge + 230 + g.MeasureString("Agissant en qualité de : ", F(10, gras: true)).Width, y, s.AcFonction, F(10));
        y += 22;
        y = Paragraphe(g, Marge, y, Largeur,
            "Donne par la présente acte de mainlevée à concurrence des sommes notifiées sur la saisie administrative à tiers détenteur originale citée en référence pour les sommes dues par :") + 8;
        // The debtor's name is bold, and the address lines follow 14 pt below it.
        Texte(g, Marge, y, s.DebiteurNomComplet, F(10, gras: true));
        y += 14;
        foreach (var l in AdresseDebiteur(s))
            y = Texte(g, Marge, y, l, F(10));
        y += 10;
        y = Paragraphe(g, Marge, y, Largeur,
            "Mes services se tiennent à votre disposition pour tout renseignement complémentaire.") + 3;
        y = Paragraphe(g, Marge, y, Largeur,
            "Je vous prie d'agréer, madame, monsieur, l'expression de toute ma considération.") + 30;

        FaitALe(g, 312, y);
        NomFonction(g, 312, y + 18, s.AcNomComptable, s.AcFonction);
    }

    // =====================================================================
    // ANNEXE LÉGALE (page suivante) : extraits des articles qui encadrent les avis à débiteur
    // et les SATD auprès des employeurs.
    // =====================================================================
    private static void AnnexeLegale(PdfDocument doc)
    {
        // The annex always goes on a new page. It is drawn in small type so the extracts fit below
        // the top margin.
        using var g = Page(doc);
        var policeTexte = F(8);
        var policeTitre = F(8.5, gras: true);
        double y = Marge;
        foreach (var e in Annexe)
        {
            // A title gets 3 pt of space above it and is drawn on a single line in 8.5 pt bold.
            // Body entries are justified paragraphs in 8 pt with 10 pt line spacing.
            if (e.Titre)
            {
                y += 3;
                y = Texte(g, Marge, y, e.Texte, policeTitre) + 2;
            }
            else
            {
                y = Paragraphe(g, Marge, y, Largeur, e.Texte, policeTexte, 10) + 2;
            }
        }
    }

    // =====================================================================
    // BLOCS ET OUTILS DE MISE EN PAGE
    // =====================================================================
    private static void BlocDestinataire(XGraphics g, double x, double y, Satd s, bool tiersDetenteur = false)
    {
        // For a holder, the name is drawn in bold, then the address and the postcode-plus-town
        // line. Empty lines are skipped, and the method returns early.
        if (tiersDetenteur)
        {
            y = Texte(g, x, y, s.TdIntitule, F(10, gras: true));
            // Trim removes the joining space when the postcode or town is empty, so a line with
            // neither becomes "" and is skipped.
            foreach (var l in new[] { s.TdAdresse, (s.TdCodePostal + " " + s.TdCommune).Trim() })
            {
                if (l.Length > 0)
                    y = Texte(g, x, y, l, F(10));
            }
            return;
        }

        // For the debtor, the bold name is followed 13 pt lower by the address lines.
        Texte(g, x, y, s.DebiteurNomComplet, F(10, gras: true));
        y += 13;
        foreach (var l in AdresseDebiteur(s))
            y = Texte(g, x, y, l, F(10));
    }

    /// <summary>
    /// Text is inset 8 pt inside the frame and drawn first. The frame is then sized to the height
    /// the text actually used. The method returns the frame's bottom edge, and montantTotal is only
    /// printed in the non-cash variant.
    /// </summary>
    private static double BoiteReglement(XGraphics g, double x, double y, double w, Satd s, bool especes, decimal montantTotal = -1m)
    {
        double xTexte = x + 8;
        double largeurTexte = w - 16;
        double yTexte = y + 8;
        // The cash variant stacks its lines, each advancing by Texte's 13 pt. The other variant
        // puts each value on its label's row at a fixed offset (248 or 220 pt) and advances by
        // hand.
        if (especes)
        {
            yTexte = Texte(g, xTexte, yTexte, "Moyens de règlement", F(9.5, gras: true, souligne: true)) + 1;
            yTexte = Paragraphe(g, xTexte, yTexte, largeurTexte, "Les sommes dues sont à verser dès réception selon les modalités suivantes :", F(8.5), 11, false) + 3;
            yTexte = Texte(g, xTexte, yTexte, "Par chèque bancaire à l'ordre de :", F(8.5, souligne: true));
            yTexte = Texte(g, xTexte + 8, yTexte, OrdreCheque(s), F(8.5)) + 2;
            yTexte = Texte(g, xTexte, yTexte, "Par virement sur le compte du Trésor suivant :", F(8.5, souligne: true));
            yTexte = Texte(g, xTexte + 8, yTexte, Iban(s), F(8.5)) + 2;
            yTexte = Texte(g, xTexte, yTexte, "En espèces à la caisse de l'agence comptable désignée", F(8.5, souligne: true));
        }
        else
        {
            yTexte = Texte(g, xTexte, yTexte, "Règlement à effectuer auprès de mes services selon les modalités suivantes :", F(9.5, gras: true, souligne: true)) + 3;
            Texte(g, xTexte, yTexte, "Montant total des sommes dues par le débiteur :", F(9.5));
            Texte(g, xTexte + 248, yTexte, Montant.Formater(montantTotal), F(9.5, gras: true));
            yTexte += 18;
            Texte(g, xTexte, yTexte, "Par chèque bancaire à l'ordre de :", F(9, souligne: true));
            Texte(g, xTexte + 220, yTexte, OrdreCheque(s), F(9));
            yTexte += 14;
            Texte(g, xTexte, yTexte, "Par virement sur le compte du Trésor suivant :", F(9, souligne: true));
            Texte(g, xTexte + 220, yTexte, Iban(s), F(9));
            yTexte += 14;
        }
        // After 6 pt of bottom padding, the frame height is yTexte − y, so the frame encloses
        // every line drawn above.
        yTexte += 6;
        Cadre(g, x, y, w, yTexte - y);
        return yTexte;
    }

    private static double Tableau(XGraphics g, double y, List<SatdCreance> creances)
    {
        // Column layout: the object column is 224.9632 pt wide and the reference column 112.4816
        // pt, so reference text starts at x = 266.9632 and the date at x = 379.4448. Amounts are
        // right-aligned on X1.
        double largeurObjet = 224.9632;
        double largeurReference = 112.4816;
        double xReference = Marge + largeurObjet;
        double xDate = xReference + largeurReference;
        var entete = F(9.5, gras: true, souligne: true);
        var corps = F(9.5);

        Texte(g, Marge, y, "Objet de la créance", entete);
        Texte(g, xReference, y, "Référence", entete);
        Texte(g, xDate, y, "Date", entete);
        Droite(g, X1, y, "Montant", entete);
        // The header row takes 17 pt before the first claim.
        y += 17;

        decimal total = 0m;
        // Each claim takes 19 pt: 14 pt down to its grey rule, then 5 pt after it. Three claims
        // therefore add 57 pt.
        foreach (var c in creances)
        {
            Texte(g, Marge, y, c.Intitule, corps);
            Texte(g, xReference, y, c.Reference, corps);
            Texte(g, xDate, y, FormatDate(c.DateCreance), corps);
            decimal montant = c.Montant;
            // The total is summed from the same amounts that are printed, in decimal, so it
            // matches the rows.
            total += montant;
            Droite(g, X1, y, Nombre(montant), corps);
            y += 14;
            g.DrawLine(TraitFin, Marge, y, X1, y);
            y += 5;
        }

        // A short black rule from x = 461.2496 to X1 sits 2 pt above the total row. The label is
        // right-aligned to end 10 pt left of that rule. An empty list gives the header, the rule
        // and a total of 0,00.
        y += 4;
        g.DrawLine(TraitNoir, 461.2496, y - 2, X1, y - 2);
        Droite(g, 451.2496, y, "Total dû :", F(9.5, gras: true));
        Droite(g, X1, y, Nombre(total), F(9.5, gras: true));
        return y + 14;
    }

    private static XGraphics Page(PdfDocument doc)
    {
        // Each call appends a new page at the end of the document.
        var page = doc.AddPage();
        page.Size = PageSize.A4;
        // The caller owns the returned XGraphics; every caller disposes it with using.
        return XGraphics.FromPdfPage(page);
    }

    private static XFont F(double taille, bool gras = false, bool souligne = false)
    {
        // The key packs the size in tenths times 4 with two style bits. For example, 9.5 bold
        // underlined gives 95 × 4 + 1 + 2 = 383, and 10 regular gives 400.
        int cle = (int)(taille * 10) * 4 + (gras ? 1 : 0) + (souligne ? 2 : 0);
        if (CacheFonts.TryGetValue(cle, out var police))
            return police;

        var style = XFontStyleEx.Regular;
        if (gras) style |= XFontStyleEx.Bold;
        if (souligne) style |= XFontStyleEx.Underline;
        // "Arial" is looked up through the font resolver installed in the static constructor.
        police = new XFont("Arial", taille, style);
        CacheFonts[cle] = police;
        return police;
    }

    private static double Texte(XGraphics g, double x, double y, string s, XFont f)
    {
        // Text is anchored at its top-left corner and null is drawn as empty. The 13 pt advance is
        // fixed, whatever the font size.
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
        return y + 13;
    }

    private static void Droite(XGraphics g, double xDroite, double y, string s, XFont f)
    {
        // Right alignment subtracts the measured width from the right edge. For example, a 40 pt
        // wide amount ending at X1 = 553.28 starts at 513.28.
        double w = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(xDroite - w, y), XStringFormats.TopLeft);
    }

    private static double Centre(XGraphics g, double x, double w, double y, string s, XFont f)
    {
        // Text is centred in [x, x + w]: the start is x plus half the unused width. The returned y
        // + 18 lets two stacked titles be chained.
        double largeurTexte = g.MeasureString(s ?? "", f).Width;
        g.DrawString(s ?? "", f, XBrushes.Black, new XPoint(x + (w - largeurTexte) / 2, y), XStringFormats.TopLeft);
        return y + 18;
    }

    private static void Cadre(XGraphics g, double x, double y, double w, double h)
    {
        g.DrawRectangle(TraitNoir, x, y, w, h);
    }

    private static double Libelle(XGraphics g, string label, string valeur, double y)
    {
        // The label sits at the margin and the value at a fixed x = 120, so values line up in
        // every letter that uses this helper. The next row starts 16 pt lower.
        Texte(g, Marge, y, label, F(10, gras: true, souligne: true));
        Texte(g, 120, y, valeur, F(10));
        return y + 16;
    }

    private static void Etiquette(XGraphics g, double x, double y, string label, string valeur)
    {
        // This helper returns nothing, so callers advance y themselves after each row.
        Texte(g, x, y, label, F(10, gras: true, souligne: true));
        Texte(g, x + 96, y, valeur, F(10));
    }

    private static double Bloc(XGraphics g, double x, double y, string titre, IReadOnlyList<string> lignes)
    {
        // The title is drawn in 9.5 pt bold underlined, and the first line starts 15 pt under it.
        Texte(g, x, y, titre, F(9.5, gras: true, souligne: true));
        y += 15;
        foreach (var l in lignes)
            y = l.Length > 0 ? Texte(g, x, y, l, F(9.5)) : y + 12.5;
        return y;
    }

    private static double Boite(XGraphics g, double x, double y, double w, string titre, IReadOnlyList<string> lignes)
    {
        // Height is the content bottom minus the top plus 4 pt. For example, at y = 42 with all
        // seven school lines filled, Bloc ends at 50 + 15 + 5 × 13 + 2 × 12.5 = 155, so h = 117
        // and the box ends at 159.
        double h = Bloc(g, x + 8, y + 8, titre, lignes) - y + 4;
        Cadre(g, x, y, w, h);
        return y + h;
    }

    private static double BoiteDouble(XGraphics g, double x, double y, double w, string t1, IReadOnlyList<string> l1, string t2, IReadOnlyList<string> l2)
    {
        // The second block starts 6 pt below the first. The single frame then wraps both blocks,
        // with 4 pt of padding at the bottom.
        double yBas = Bloc(g, x + 8, y + 8, t1, l1) + 6;
        yBas = Bloc(g, x + 8, yBas, t2, l2);
        double h = yBas - y + 4;
        Cadre(g, x, y, w, h);
        return y + h;
    }

    private static double BoitesPaire(XGraphics g, double y, double x1, double w1, string t1, IReadOnlyList<string> l1, double x2, double w2, string t2, IReadOnlyList<string> l2)
    {
        // Both frames use the height estimated from the longer line list, so two boxes with
        // different content still share a bottom edge.
        double h = Math.Max(HauteurBloc(l1), HauteurBloc(l2));
        Bloc(g, x1 + 8, y + 8, t1, l1);
        Bloc(g, x2 + 8, y + 8, t2, l2);
        Cadre(g, x1, y, w1, h);
        Cadre(g, x2, y, w2, h);
        return y + h;
    }

    /// <summary>
    /// The height estimate uses the line count alone: 8 pt of top padding and 15 pt for the title
    /// make 23, plus 12.5 pt per line and 4 pt at the bottom. Seven lines give 114.5 pt.
    /// </summary>
    private static double HauteurBloc(IReadOnlyList<string> lignes) => 23 + lignes.Count * 12.5 + 4;

    private static void FaitALe(XGraphics g, double x, double y)
    {
        Texte(g, x, y, "Fait à", F(10, gras: true, souligne: true));
        // The "Le" label goes 150 pt right of "Fait à", on the same row.
        Texte(g, x + 150, y, "Le", F(10, gras: true, souligne: true));
    }

    private static void NomFonction(XGraphics g, double x, double y, string nom, string fonction)
    {
        Texte(g, x, y, nom, F(10));
        // The function goes on the line directly under the name.
        Texte(g, x, y + 13, fonction, F(10));
    }

    private static void CaseACocher(XGraphics g, double x, double y, string libelle, XFont f)
    {
        // The box is an 11 pt square. Its label starts 18 pt from the box's left edge, leaving a 7
        // pt gap, and is top-aligned with it.
        g.DrawRectangle(TraitNoir, x, y, 11, 11);
        g.DrawString(libelle, f, XBrushes.Black, new XPoint(x + 18, y), XStringFormats.TopLeft);
    }

    private static double Paragraphe(XGraphics g, double x, double y, double largeur, string texte, XFont f = null, double interligne = 12.5, bool justifie = true)
    {
        // A null font falls back to 10 pt regular, which is the body text size of the letters.
        f ??= F(10);
        var lignes = Decouper(g, texte, f, largeur);
        // Every line except the last is justified. The last line, and every line when justifie is
        // false, is drawn left-aligned. The result is y + lines × interligne, so three lines at
        // 12.5 pt add 37.5.
        for (int i = 0; i < lignes.Count; i++)
        {
            bool derniere = i == lignes.Count - 1;
            if (justifie && !derniere)
                LigneJustifiee(g, x, y, largeur, lignes[i], f);
            else
                g.DrawString(lignes[i], f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
            y += interligne;
        }
        return y;
    }

    private static List<string> Decouper(XGraphics g, string texte, XFont f, double largeur)
    {
        var lignes = new List<string>();
        string courante = "";
        // Wrapping is greedy: words are added while the measured line still fits the width. Text
        // is split only on spaces, so several spaces in a row collapse into one.
        foreach (var mot in texte.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string essai = courante.Length == 0 ? mot : courante + " " + mot;
            // The courante.Length check puts a word that is wider than the line on a line of its
            // own, instead of looping or leaving it out.
            if (courante.Length > 0 && g.MeasureString(essai, f).Width > largeur)
            {
                lignes.Add(courante);
                courante = mot;
                continue;
            }
            courante = essai;
        }
        if (courante.Length > 0)
            lignes.Add(courante);
        // Empty text still yields one empty line, so Paragraphe advances by one line spacing.
        return lignes.Count > 0 ? lignes : new List<string> { "" };
    }

    private static void LigneJustifiee(XGraphics g, double x, double y, double largeur, string ligne, XFont f)
    {
        var mots = ligne.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word cannot be spread out, so it is drawn as it is.
        if (mots.Length <= 1)
        {
            g.DrawString(ligne, f, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
            return;
        }

        double largeurMots = mots.Sum(m => g.MeasureString(m, f).Width);
        // The leftover width is shared equally between the gaps. For example, four words measuring
        // 480 pt on a 511.28 pt line get (511.28 − 480) / 3 ≈ 10.43 pt each.
        double espace = (largeur - largeurMots) / (mots.Length - 1);
        // If the words are wider than the line, the spacing falls back to one normal space width.
        if (espace < 0)
            espace = g.MeasureString(" ", f).Width;

        double xCourant = x;
        foreach (var mot in mots)
        {
            g.DrawString(mot, f, XBrushes.Black, new XPoint(xCourant, y), XStringFormats.TopLeft);
            xCourant += g.MeasureString(mot, f).Width + espace;
        }
    }

    /// <summary>
    /// The empty strings become 12.5 pt gaps in Bloc. The postcode and town are joined, then
    /// trimmed, so one missing part leaves no stray space.
    /// </summary>
    private static string[] LignesEtab(Satd s) => new[]
    {
        s.EtabIntitule, "", s.EtabAdresse, (s.EtabCodePostal + " " + s.EtabCommune).Trim(), "",
        "Téléphone : " + s.EtabTelephone, "Courriel : " + s.EtabEmail,
    };

    /// <summary>
    /// This list holds the same lines as the school box and is used where the school is shown as
    /// the issuing, ordering party.
    /// </summary>
    private static string[] LignesEtabOrdonnateur(Satd s) => new[]
    {
        s.EtabIntitule, "", s.EtabAdresse, (s.EtabCodePostal + " " + s.EtabCommune).Trim(), "",
        "Téléphone : " + s.EtabTelephone, "Courriel : " + s.EtabEmail,
    };

    private static string[] LignesAc(Satd s, bool avecNom)
    {
        var lignes = new List<string>();
        // With the name, the list starts with the accountant's name and a gap line, giving 9 lines
        // instead of 7. This changes the box height.
        if (avecNom)
        {
            lignes.Add(s.AcNomComptable);
            lignes.Add("");
        }
        lignes.Add(s.AcIntitule);
        lignes.Add("Agence comptable");
        lignes.Add(s.AcAdresse);
        lignes.Add((s.AcCodePostal + " " + s.AcCommune).Trim());
        lignes.Add("");
        lignes.Add("Téléphone : " + s.AcTelephone);
        lignes.Add("Courriel : " + s.AcEmail);
        return lignes.ToArray();
    }

    private static List<string> AdresseDebiteur(Satd s)
    {
        var lignes = new List<string>();
        foreach (var l in new[] { s.DebAdresse1, s.DebAdresse2, s.DebAdresse3 })
        {
            // Null or blank address parts are dropped, so the letter shows no empty rows.
            if (!string.IsNullOrWhiteSpace(l))
                lignes.Add(l);
        }
        string ville = (s.DebCodePostal + " " + s.DebVille).Trim();
        // The town line is left out only when both the postcode and the town are blank.
        if (ville.Length > 0)
            lignes.Add(ville);
        return lignes;
    }

    // Coordonnées bancaires de l'établissement si renseignées, sinon celles de l'agence comptable.
    private static string Iban(Satd s)
    {
        // The choice depends only on whether the school has an IBAN. Its BIC goes with it even
        // when that BIC is empty, and then only the IBAN is shown.
        bool etab = s.EtabIban.Length > 0;
        string iban = etab ? s.EtabIban : s.AcIban;
        string bic = etab ? s.EtabBic : s.AcBic;
        return bic.Length > 0 ? iban + "   —   " + bic : iban;
    }

    private static string OrdreCheque(Satd s) =>
        s.EtabOrdreCheque.Length > 0 ? s.EtabOrdreCheque : s.AcOrdreCheque;

    private static string DateOuVide(string v) =>
        v.Trim().Length > 0 ? v.Trim() : "__ / __ / ____";

    private static string ValeurOuVide(string v) =>
        v.Trim().Length > 0 ? v.Trim() : "............................";

    /// <summary>
    /// "N2" gives two decimals with digit grouping and no currency sign. The table prints plain
    /// numbers under "Montant".
    /// </summary>
    private static string Nombre(decimal m) => m.ToString("N2", Fr);

    private static string FormatDate(string v)
    {
        string[] formats = { "yyyy-MM-dd", "dd/MM/yyyy" };
        // Both ISO and day/month/year input are accepted and rewritten in the day/month/year form.
        // Any other text is printed as it is, and null as an empty string.
        if (DateTime.TryParseExact(v, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("dd/MM/yyyy");
        return v ?? "";
    }
}
