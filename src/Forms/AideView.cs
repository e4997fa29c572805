/*
 * Builds a scrollable help page from a static, ordered list of typed text blocks. Construire lays
 * the blocks out from top to bottom in one pass, with each placement returning the y where the
 * next block starts. Blocks before the first section come first, then a summary of one link per
 * section is generated, then the remaining blocks. Each section heading label is recorded in
 * order, so a summary link can look up its heading by index and scroll to it. All positions are
 * computed once, in the constructor.
 */
namespace SuiviSATD.Forms;

/// <summary>Aide en ligne de l'application, affichée en pleine zone de travail.</summary>
internal sealed class AideView : UserControl
{
    /// <summary>
    /// Left edge of every block. Bullets and summary links sit 14 pixels further right.
    /// </summary>
    private const int MargeX = 28;
    /// <summary>
    /// Wrap width for labels, so text wraps at x = MargeX + Largeur = 688. The title passes 0
    /// instead and stays on one line.
    /// </summary>
    private const int Largeur = 660;

    /// <summary>
    /// Section heading labels, in Contenu order. Entry k is the k-th Section block, which is the
    /// same number the k-th summary link captures. The list is filled by Construire's third loop,
    /// after the links exist but still inside the constructor, so it is complete before any click.
    /// </summary>
    private readonly List<Label> _ancresSections = new();

    public AideView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;
        // Leaves 28 pixels of empty space below the lowest label, so the last paragraph is not
        // flush with the bottom edge when scrolled to the end.
        AutoScrollMargin = new Size(0, 28);

        // Runs while the scroll position is still at the origin, so every Location set during
        // layout is a position within the whole content.
        Construire();
    }

    /// <summary>
    /// Three passes over Contenu share one y cursor: the header blocks, a summary built from the
    /// Section blocks, and then the blocks from the first section onward. The summary therefore
    /// always sits between the introduction and the first section, whatever the types of the header
    /// blocks.
    /// </summary>
    private void Construire()
    {
        int y = 24;
        // With no Section block, FindIndex gives -1. The first loop then places nothing, the
        // summary has only its heading, and the last loop places every block from index 0 below
        // it.
        int indexPremiereSection = Array.FindIndex(Contenu, b => b.Type == TypeBloc.Section);
        int i = 0;

        // Titre et texte d'introduction
        for (; i < indexPremiereSection; i++)
        {
            // Each block returns the y where the next one starts. Heights are only known once the
            // label has been sized to its wrapped text.
            y = PlacerBloc(Contenu[i], y);
        }

        // Sommaire
        y += 30;
        // The summary heading uses the same font and colour as a section heading, but it is not
        // added to _ancresSections, so it is never a jump target.
        Label sommaireTitre = CreerLabel("Sommaire", PoliceSection, Ui.Accent, MargeX, y, Largeur);
        y = sommaireTitre.Bottom + 8;

        // Counts Section blocks seen so far. This matches the order in which PlacerBloc later
        // appends their labels to _ancresSections.
        int renvoi = 0;
        foreach (var b in Contenu)
        {
            if (b.Type != TypeBloc.Section)
            {
                continue;
            }

            // Copied into a local for each iteration, so each lambda keeps its own index. For
            // example, the third Section block's link gets 2.
            int cible = renvoi++;
            var lien = new LinkLabel
            {
                Text = b.Texte,
                AutoSize = true,
                Font = PoliceTexte,
                LinkColor = Ui.Accent,
                ActiveLinkColor = Ui.AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Location = new Point(MargeX + 14, y)
            };
            // The anchor list is only read when the link is clicked, so it does not matter that
            // the anchors are added after this loop.
            lien.LinkClicked += (_, _) => AllerASection(cible);
            Controls.Add(lien);
            // Links are stacked 5 pixels apart, starting 8 pixels below the summary heading.
            y = lien.Bottom + 5;
        }

        // Sections
        for (; i < Contenu.Length; i++)
        {
            // Resumes at indexPremiereSection. Section labels placed here become the anchors.
            y = PlacerBloc(Contenu[i], y);
        }
    }

    /// <summary>
    /// Places one block at or below y and returns the y for the next one. Each type adds its own
    /// gap above (Section 24, SousTitre 10, Para 8, Puce 4, none for Titre and Intro) and below (6,
    /// 4, 0, 0, 4, 2). For example, a Section reached at y = 100 has its label top at 124; if the
    /// label is 23 high, the next block starts at 124 + 23 + 6 = 153.
    /// </summary>
    private int PlacerBloc((TypeBloc Type, string Texte) bloc, int y)
    {
        switch (bloc.Type)
        {
            case TypeBloc.Titre:
            {
                Label l = CreerLabel(bloc.Texte, PoliceTitre, Ui.Accent, MargeX, y, 0);
                return l.Bottom + 4;
            }

            case TypeBloc.Intro:
            {
                Label l = CreerLabel(bloc.Texte, PoliceIntro, Ui.Muted, MargeX, y, Largeur);
                return l.Bottom + 2;
            }

            case TypeBloc.Section:
            {
                // The 24-pixel gap above separates sections. The label added to _ancresSections is
                // what the matching summary link scrolls to.
                Label l = CreerLabel(bloc.Texte, PoliceSection, Ui.Accent, MargeX, y + 24, Largeur);
                _ancresSections.Add(l);
                return l.Bottom + 6;
            }

            case TypeBloc.SousTitre:
            {
                // Subtitles are the only blocks drawn in Ambre.
                Label l = CreerLabel(bloc.Texte, PoliceSousTitre, Ambre, MargeX, y + 10, Largeur);
                return l.Bottom + 4;
            }

            case TypeBloc.Para:
            {
                Label l = CreerLabel(bloc.Texte, PoliceTexte, Ui.Texte, MargeX, y + 8, Largeur);
                return l.Bottom;
            }

            case TypeBloc.Puce:
            {
                // The bullet character is part of the label text, so wrapped lines start under the
                // bullet. The width shrinks by the same 14 pixels as the indent, so the right edge
                // stays at 688.
                Label l = CreerLabel("•   " + bloc.Texte, PoliceTexte, Ui.Texte, MargeX + 14, y + 4, Largeur - 14);
                return l.Bottom;
            }

            // An unknown type adds no label and leaves the cursor unchanged.
            default:
                return y;
        }
    }

    /// <summary>
    /// Creates, sizes and adds one label at (x, y) and returns it. Callers read Bottom right away
    /// to place the next block, so the size must be final before this returns.
    /// </summary>
    private Label CreerLabel(string texte, Font police, Color couleur, int x, int y, int largeurMax)
    {
        var label = new Label
        {
            Font = police,
            ForeColor = couleur,
            Location = new Point(x, y),
            Text = texte
        };
        // Sized to the text wrapped at largeurMax (0: one line), the same on Windows and under Mono,
        // which caps an AutoSize label's width without wrapping it.
        label.Size = label.GetPreferredSize(new Size(largeurMax, 0));
        Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Scrolls so that the heading of the section at the given index appears near the top of the
    /// view. Indexes come from the summary links built in Construire.
    /// </summary>
    private void AllerASection(int index)
    {
        // An index with no recorded heading leaves the scroll position unchanged.
        if (index < 0 || index >= _ancresSections.Count)
        {
            return;
        }

        // A child's Top is shifted by scrolling, and the AutoScrollPosition getter returns a
        // negative or zero offset. Subtracting it gives the heading's position in the whole
        // content. For example, scrolled down 300 pixels, a heading shown at Top 200 is at 200 -
        // (-300) = 500.
        int yRelatif = _ancresSections[index].Top - AutoScrollPosition.Y;
        // The setter takes a positive offset. Scrolling 16 pixels short of the heading leaves a
        // margin above it, and Math.Max keeps the target from going negative for headings near the
        // top. In the example above, the view scrolls to 484.
        AutoScrollPosition = new Point(0, Math.Max(0, yRelatif - 16));
    }

    // Polices mises en cache : elles sont partagées par toutes les instances de l'écran d'aide.
    private static readonly Font PoliceTitre = new("Segoe UI", 17, FontStyle.Bold);
    private static readonly Font PoliceSection = new("Segoe UI", 12.5f, FontStyle.Bold);
    private static readonly Font PoliceSousTitre = new("Segoe UI", 10.5f, FontStyle.Bold);
    private static readonly Font PoliceIntro = new("Segoe UI", 9);
    private static readonly Font PoliceTexte = new("Segoe UI", 9.5f);
    /// <summary>
    /// Colour of SousTitre headings.
    /// </summary>
    private static readonly Color Ambre = Color.FromArgb(154, 108, 8);

    /// <summary>
    /// Kind of a Contenu block. PlacerBloc picks the font, colour, indent and spacing from it.
    /// Section is the only kind that also yields a summary link and a scroll anchor.
    /// </summary>
    private enum TypeBloc
    {
        Titre,
        Intro,
        Section,
        SousTitre,
        Para,
        Puce
    }

    /// <summary>
    /// The page content, in display order. Everything before the first Section is shown above the
    /// summary. Each Section block's text is used both as its heading and as its summary link text.
    /// To add a chapter, add a Section block followed by its Para, Puce or SousTitre blocks.
    /// </summary>
    private static readonly (TypeBloc Type, string Texte)[] Contenu =
    {
        // === Titre et introduction ===
        (TypeBloc.Titre, "SCOLAR SATD"),
        (TypeBloc.Intro, "Logiciel créé par Jean Auteur."),
        (TypeBloc.Intro, "Il est diffusé libre de droits."),
        (TypeBloc.Intro, "La seule interdiction est d'obtenir une quelconque rétribution de sa distribution."),
        (TypeBloc.Intro, "Contact : contact@auteur.example"),
        (TypeBloc.Intro, "Site internet : https://www.auteur.example"),

        // === Les sections ===
        (TypeBloc.Section, "1. Présentation"),
        (TypeBloc.Para, "Scolar SATD assiste l'agence comptable d'un EPLE pour le suivi des saisies administratives à tiers détenteur (SATD) émises afin de recouvrer les créances du compte 416000. Si vous n'avez pas envoyé vos créances au compte 416000 sur Op@le, elles n'apparaitront pas dans le logiciel."),
        (TypeBloc.Para, "Le logiciel reprend les données exportées d'Op@le, aide à constituer chaque SATD, génère les courriers en PDF et suit les encaissements jusqu'au solde."),
        (TypeBloc.Para, "Il s'appuie sur deux bases : l'annuaire, rechargé à chaque import Op@le (élèves, responsables, banques, créances), et la base SATD, durable, qui conserve les saisies, encaissements, courriers et réglages, un import ne l'affecte jamais."),
        (TypeBloc.Para, "Les importations sont séparées de la base des SATD. Vous pouvez importer plusieurs établissements, les SATD crées ne seront pas impactées."),

        (TypeBloc.Section, "2. Comptes et connexion"),
        (TypeBloc.Para, "À la première utilisation, un assistant vous aide à créer le compte administrateur. Ensuite, chaque ouverture passe par l'écran de connexion. Deux rôles existent :"),
        (TypeBloc.Para, "Administrateur (gère les comptes et les réglages) et Utilisateur."),
        (TypeBloc.Para, "Pour assurer la sécurité des données, un seul poste peut modifier les données à la fois : le premier connecté est au statut « rédacteur », les suivants sont en lecture seule (indiqué en haut à droite de l'écran), ils peuvent tout consulter et imprimer, mais pas créer ni modifier."),
        (TypeBloc.Para, "Mot de passe administrateur oublié ? Le lien de l'écran de connexion permet de le réinitialiser à partir de l'identifiant du compte."),

        (TypeBloc.Section, "3. Importer les données Op@le"),
        (TypeBloc.Para, "L'écran Import Op@le charge l'annuaire à partir de quatre fichiers Op@le (.xlsx, .xls ou .csv) : YGTIA6 (tiers), YGTID2 (coordonnées bancaires), YELRECB (liens élève/responsable), YGPIE1 (créances non soldées). Sélectionnez les quatre fichiers puis « Lancer l'import » : l'annuaire est entièrement remplacé, les SATD existantes ne sont pas touchées. Le bouton « Réinitialiser les imports » vide l'annuaire et l'historique des imports. L'exportation des données dans Op@le s'effectue via le menu « Transactions » « exporter les données » et choisir le format Base."),
        (TypeBloc.Para, "Identité des tiers : le logiciel utilise prioritairement la colonne « Libellé Tiers Principal » d'Op@le pour identifier élèves et responsables, plutôt que de chercher à séparer un nom et un prénom. Cela évite les cas où Op@le exporte le nom et le prénom à l'identique (par exemple « LUCIE LUCIE » pour MARTIN LUCIE). Si la colonne est absente du fichier, le logiciel synthétise le libellé à partir du nom et du prénom classiques."),

        (TypeBloc.Section, "4. Créer une SATD"),
        (TypeBloc.Para, "Depuis le menu SATD :"),
        (TypeBloc.Puce, "Clic sur le bouton « + Nouvelle SATD »"),
        (TypeBloc.Puce, "Clic sur le bouton « Choisir un élève… »"),
        (TypeBloc.Puce, "Dans la barre de recherche, indiquer le numéro de tiers élève ou son nom. On peut utiliser le symbole % comme joker pour faire une recherche partielle"),
        (TypeBloc.Puce, "Sélectionner l'élève concerné puis cliquer sur le bouton « Sélectionner »"),
        (TypeBloc.Puce, "Cocher les créances 416000 à retenir et saisir leur intitulé, la liste déroulante « Intitulé commun » renseigne toutes les lignes d'un coup pour éviter d'avoir à ressaisir."),
        (TypeBloc.Puce, "Choisir le responsable débiteur. Il peut y avoir le père et la mère, à vous de choisir."),
        (TypeBloc.Puce, "Indiquer la date de naissance et le lieu de naissance au format VILLE(DPT), par exemple PARIS (75)"),
        (TypeBloc.Puce, "Choisir un employeur ou une banque. Ils doivent être renseignés pour imprimer tous les courriers. Si l'employeur n'est pas renseigné seuls certains documents pourront être imprimés."),
        (TypeBloc.Puce, "Clic sur le bouton « Créer la SATD »"),
        (TypeBloc.Puce, "Toutes les données sont figées dans la SATD à la création : un courrier réédité plus tard reste identique."),
        (TypeBloc.Puce, "L'IBAN, le BIC et l'ordre du chèque affichés sur les courriers sont ceux de l'établissement émetteur, figés à la création de la SATD. Pensez à les renseigner dans Réglages → Établissements avant la première SATD."),
        (TypeBloc.SousTitre, "Important !"),
        (TypeBloc.Para, "Une créance déjà rattachée à une autre SATD non abandonnée est signalée en orange. Elle ne pourra pas être utilisée pour une nouvelle SATD."),
        (TypeBloc.Para, "Il peut y avoir un message si le tiers élève n'a pas de tiers responsable. Cela peut arriver pour les créances anciennes issues de GFC."),

        (TypeBloc.SousTitre, "Saisie manuelle (sans Op@le)"),
        (TypeBloc.Para, "Le bouton « + Saisie manuelle » de la liste des SATD ouvre un formulaire complet où toutes les données sont saisies à la main : élève, débiteur avec son adresse, créances, et tiers détenteur (banque ou employeur). Utile pour les créances issues de GFC que vous n'avez pas dans Op@le, les correctifs ponctuels, ou si vous souhaitez tester le logiciel sans import. Les données saisies ne sont pas ajoutées à l'annuaire : elles restent contenues dans la SATD créée."),

        (TypeBloc.Section, "5. Suivre une SATD"),
        (TypeBloc.Para, "Un double-clic sur une SATD ouvre sa fiche."),
        (TypeBloc.Para, "Les onglets :"),
        (TypeBloc.Puce, "Détail (parties, naissance du débiteur, créances)"),
        (TypeBloc.Puce, "Recouvrement (encaissements : ajout, annulation avec motif, impression de la liste)"),
        (TypeBloc.Puce, "Recommandés (n° et dates des trois recommandés)"),
        (TypeBloc.Puce, "Courriers (génération des PDF)"),
        (TypeBloc.Puce, "Commentaire (note libre mise en forme)."),
        (TypeBloc.Puce, "Le statut de la SATD se change en haut de la fiche."),
        (TypeBloc.Puce, "« Imprimer le dossier » édite un PDF reprenant tous les éléments de la SATD."),

        (TypeBloc.Section, "6. Les courriers"),
        (TypeBloc.Para, "Six courriers PDF, dans l'ordre du circuit :"),
        (TypeBloc.Puce, "Titre exécutoire"),
        (TypeBloc.Puce, "Autorisation préalable de poursuites"),
        (TypeBloc.Puce, "Demande de renseignement DDFIP"),
        (TypeBloc.Puce, "Avis de saisie au débiteur"),
        (TypeBloc.Puce, "SATD au tiers détenteur"),
        (TypeBloc.Puce, "Mainlevée."),
        (TypeBloc.Puce, "Ils sont déposés dans le sous-dossier « Courriers »."),
        (TypeBloc.Para, "Pour chaque courrier, il y a la date de génération. Il suffit de cliquer sur ouvrir."),
        (TypeBloc.Para, "Moyens de règlement : l'IBAN, le BIC et l'ordre du chèque sont ceux de l'établissement émetteur. Pour les SATD créées avant la mise à disposition de ces champs sur la fiche établissement, le logiciel reprend automatiquement ceux de l'agence comptable — la réédition d'un ancien courrier reste donc identique."),

        (TypeBloc.Section, "7. La liste des SATD"),
        (TypeBloc.Para, "Le menu SATD liste toutes les saisies (une SATD soldée apparaît en vert). Recherche par référence, élève, débiteur ou établissement (le caractère % sert de joker). Filtres par statut et établissement."),
        (TypeBloc.Para, "Un double clic sur une ligne ouvre la SATD."),
        (TypeBloc.Para, "Archivage : une SATD soldée peut être archivée (masquée sans être supprimée) ; « Afficher les archives » permet de la retrouver."),

        (TypeBloc.Section, "8. Élèves sans responsables"),
        (TypeBloc.Para, "Cet écran liste les élèves ayant une créance 416000 mais aucun responsable légal ; aucune SATD ne peut alors être émise. « Rattacher à un responsable » permet une association manuelle (fratries). La liste s'exporte en CSV ou PDF."),

        (TypeBloc.Section, "9. Employeurs"),
        (TypeBloc.Para, "Gère le fichier des employeurs utilisables comme tiers détenteurs : ajout, modification, import/export CSV."),
        (TypeBloc.Para, "Il est possible d'importer des fichiers d'employeurs d'autres collègues travaillant avec le même logiciel."),

        (TypeBloc.Section, "10. Le rapport"),
        (TypeBloc.Para, "Le menu Rapport produit un bilan PDF (synthèse, répartition par statut, montants par établissement, détail), pour tous les établissements ou un seul."),

        (TypeBloc.Section, "11. Le tableau de bord"),
        (TypeBloc.Para, "L'écran d'accueil présente les indicateurs clés (SATD émises, montant total, recouvré, reste, taux de recouvrement, efficacité) et des graphiques de répartition (recouvrement global, statuts, montants par établissement)."),
        (TypeBloc.SousTitre, "Élèves à surveiller"),
        (TypeBloc.Para, "En bas du tableau de bord, la carte « Élèves à surveiller » liste les élèves dont des créances 416000 ne sont pas encore rattachées à une SATD active, triés par montant dû décroissant. Deux seuils ajustables en haut de la carte (« Min. créances » et « Min. dû ») permettent de filtrer la liste, ils sont mémorisés entre les sessions. Un bouton « Nouvelle SATD » par ligne ouvre directement le formulaire de création avec l'élève déjà sélectionné."),
        (TypeBloc.Para, "Une SATD abandonnée libère ses créances : elles reviennent dans la liste tant qu'aucune nouvelle SATD ne les reprend."),

        (TypeBloc.Section, "12. Réglages"),
        (TypeBloc.Para, "Regroupe l'agence comptable (coordonnées et moyens de règlement repris sur les courriers en repli), les établissements (intitulé, adresse, chef d'établissement, IBAN, BIC, ordre du chèque et logo — chacun de ces moyens de règlement étant désormais propre à l'établissement émetteur), les utilisateurs (création, modification et suppression réservées à l'administrateur) et les informations du poste."),

        (TypeBloc.Section, "13. Sauvegarde"),
        (TypeBloc.Para, "Les données sont dans les fichiers satd.db et annuaire.db, à côté du logiciel. Sauvegardez régulièrement satd.db (SATD, encaissements, réglages) ; annuaire.db se reconstitue par un simple réimport des fichiers Op@le."),
        
        (TypeBloc.Section, "14. Spécificités techniques"),
        (TypeBloc.Para, "Nature de l'application. Scolar SATD est une application de bureau Windows, développée en C# avec .NET 8 (interface Windows Forms). Elle est portable : elle fonctionne depuis un simple dossier, sans installation ni serveur."),
        (TypeBloc.Para, "Données : Les informations sont conservées dans deux bases SQLite, placées à côté de l'exécutable : satd.db (base durable → SATD, créances, encaissements, courriers, employeurs, comptes et réglages) et annuaire.db (base volatile → élèves, responsables, banques et créances Op@le), entièrement reconstruite à chaque import. Le sous-dossier Courriers reçoit les PDF générés."),
        (TypeBloc.Para, "Fonctionnement multiposte : Aucun serveur n'est nécessaire : le dossier est placé sur un espace partagé. Un verrou (fichier satd.lock) garantit qu'un seul poste à la fois peut modifier les données ; les autres restent en lecture seule."),
        (TypeBloc.Para, "Sécurité : Les mots de passe ne sont jamais stockés en clair : ils sont hachés (PBKDF2-SHA256 avec sel aléatoire). Les bases, en revanche, ne sont pas chiffrées : l'accès au dossier de l'application doit être protégé par les droits du système de fichiers et réservé aux personnes habilitées."),
        (TypeBloc.Para, "Montants : Les montants sont stockés en centimes (nombres entiers), ce qui garantit des calculs exacts, sans erreur d'arrondi."),
        (TypeBloc.Para, "Mises à jour : Le format des bases est versionné. Lors de l'installation d'une nouvelle version du logiciel, les migrations nécessaires sont appliquées automatiquement au premier démarrage, sans perte de données."),
        (TypeBloc.Para, "Composants : La génération des PDF s'appuie sur la bibliothèque PdfSharp, la lecture des fichiers Op@le (.xlsx, .xls, .csv) sur NPOI, et l'accès aux bases sur Microsoft.Data.Sqlite — toutes des bibliothèques libres et gratuites."),
        (TypeBloc.Para, "Données personnelles : L'annuaire contient des données personnelles des familles (identité, adresses, coordonnées bancaires) ; étant volatile, il ne conserve que le dernier import. Toutes les données restent locales : aucune information n'est transmise sur Internet.")
    };
}
