/*
 * Shows one SATD record in a fixed dialog: a header with a status list, five tabs (debtor details,
 * payments, registered-mail numbers, generated letters, free comment) and a footer with print and
 * close buttons. The constructor builds every control, disables input when the session is not a
 * writer (AppSession.EstRedacteur), then calls Charger, which fills the controls from the shared
 * `_satd` object and the services. Saves copy control values onto `_satd` and pass it, or its Id,
 * to SatdService, EncaissementService or CourrierService, then reload the affected grid or labels.
 * Letter rows are built from CourrierService.Definitions into three dictionaries keyed by letter
 * type. RafraichirCourriers enables or disables each row depending on whether a third-party holder
 * is set and whether a PDF exists.
 */
using System.Drawing;
using System.Globalization;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Fiche d'une SATD : saisie du suivi, état des paiements, génération des courriers.
/// </summary>
internal sealed class FicheSatdForm : Form
{
    /// <summary>
    /// The record passed in and edited in place: ModifierTiersDetenteur, EnregistrerSuivi,
    /// EnregistrerCommentaire and ChangerStatut write its fields. Charger, the letter rows and the
    /// print methods all read from it.
    /// </summary>
    private readonly Satd _satd;
    /// <summary>
    /// Sum of the claim amounts, set by ChargerCreances. MettreAJourRecap divides by it, so claims
    /// must be loaded before payments for the recap to be right.
    /// </summary>
    private decimal _montantTotal;
    /// <summary>
    /// Becomes true only on the last line of Charger. Until then ChangerStatut returns at once, so
    /// setting the selected status during loading, including the fallback to the first item, is not
    /// saved.
    /// </summary>
    private bool _initialise; // empêche les événements déclenchés pendant le chargement initial

    // En-tête
    private readonly Label _lblEtab = new() { AutoSize = true };
    private readonly Label _lblEleve = new() { AutoSize = true };
    private readonly Label _lblDebiteur = new() { AutoSize = true };
    private readonly Label _lblDetenteur = new() { AutoSize = true };
    /// <summary>
    /// DropDownList limits the choice to the entries of SatdService.TousStatuts, which are added in
    /// BuildEntete.
    /// </summary>
    private readonly ComboBox _statut = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    // Détail
    private readonly DataGridView _grilleCreances = Ui.Grid();
    private readonly DataGridView _grilleEncaissements = Ui.Grid();
    private readonly Label _recap = new();
    private readonly Button _boutonAjouter = Ui.PrimaryButton("Ajouter un encaissement");
    private readonly Button _boutonAnnuler = Ui.SecondaryButton("Annuler l'encaissement");

    // Recouvrement
    private readonly TextBox _recTitreNum = Ui.Input();
    private readonly TextBox _recTitreDate = Ui.Input();
    private readonly TextBox _recDebNum = Ui.Input();
    private readonly TextBox _recDebDate = Ui.Input();
    private readonly TextBox _recTdNum = Ui.Input();
    private readonly TextBox _recTdDate = Ui.Input();
    private readonly TextBox _debNaisDate = Ui.Input();
    private readonly TextBox _debNaisLieu = Ui.Input();
    private readonly Button _boutonSuivi = Ui.PrimaryButton("Enregistrer le suivi");
    private readonly Button _boutonNaissance = Ui.PrimaryButton("Enregistrer");
    private readonly Button _boutonDetenteur = Ui.SecondaryButton("Tiers détenteur…");

    // Courriers
    private readonly Dictionary<TypeCourrier, Label> _courrierStatut = new();
    private readonly Dictionary<TypeCourrier, Button> _courrierOuvrir = new();
    private readonly Dictionary<TypeCourrier, Button> _courrierGenerer = new();

    // Commentaire
    private readonly RichTextBox _commentaire = new();
    private readonly Button _boutonCommentaire = Ui.PrimaryButton("Enregistrer le commentaire");

    /// <summary>
    /// The tabs, footer and header are built before any data is loaded. Charger runs last because
    /// it writes into controls that must already exist and be wired.
    /// </summary>
    public FicheSatdForm(Satd satd)
    {
        _satd = satd;
        Text = $"SATD {satd.Reference}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(784, 640);

        var entete = BuildEntete();
        var pied = BuildPied();
        var onglets = BuildOnglets();

        // The Fill-docked tabs are added first and the header last. WinForms docks the last-added
        // control first, so the header and footer claim their strips and the tabs fill what
        // remains.
        Controls.Add(onglets);
        Controls.Add(pied);
        Controls.Add(entete);

        // Consultation seule : aucune action de saisie.
        if (!AppSession.EstRedacteur)
        {
            // Read-only sessions lose the payment, follow-up, holder and status actions here. The
            // comment editor is locked in OngletCommentaire and the letter buttons in
            // RafraichirCourriers, while printing stays available.
            _boutonAjouter.Enabled = _boutonAnnuler.Enabled = false;
            _boutonSuivi.Enabled = _boutonNaissance.Enabled = _boutonDetenteur.Enabled = false;
            _statut.Enabled = false;
        }

        Charger();
    }

    // ================================================================
    // Construction de l'interface
    // ================================================================

    private Panel BuildEntete()
    {
        var entete = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.White };
        entete.Paint += (_, e) =>
        {
            // Draws a one-pixel separator on the header's last row (y = 65 in a 66-pixel panel).
            using var pen = new Pen(Ui.Border);
            e.Graphics.DrawLine(pen, 0, 65, entete.Width, 65);
        };

        entete.Controls.Add(new Label
        {
            Text = $"SATD {_satd.Reference}",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(20, 12)
        });
        entete.Controls.Add(new Label
        {
            Text = $"Créée le {FormatDate(_satd.DateCreation)}",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(22, 40)
        });

        entete.Controls.Add(new Label
        {
            Text = "Statut",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(602, 12)
        });
        _statut.Font = new Font("Segoe UI", 9.5F);
        // The items are added before the change handler is attached. Charger's selection still
        // raises the event, which the `_initialise` flag absorbs.
        _statut.Items.AddRange(SatdService.TousStatuts);
        _statut.SetBounds(602, 32, 158, 26);
        _statut.SelectedIndexChanged += (_, _) => ChangerStatut();
        entete.Controls.Add(_statut);

        return entete;
    }

    private Panel BuildPied()
    {
        var pied = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.White };
        pied.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Border);
            // Draws the separator on the footer's top row, mirroring the header line.
            e.Graphics.DrawLine(pen, 0, 0, pied.Width, 0);
        };

        var bDossier = Ui.SecondaryButton("Imprimer le dossier");
        // Right-aligned in the 784-pixel client area: the close button ends at 676 + 92 = 768,
        // leaving a 16-pixel margin, and this button ends 14 pixels before it.
        bDossier.SetBounds(510, 10, 152, 32);
        bDossier.Click += (_, _) => ImprimerDossier();
        pied.Controls.Add(bDossier);

        var bFermer = Ui.SecondaryButton("Fermer");
        bFermer.SetBounds(676, 10, 92, 32);
        bFermer.Click += (_, _) => Close();
        pied.Controls.Add(bFermer);

        return pied;
    }

    private TabControl BuildOnglets()
    {
        var onglets = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5F)
        };
        onglets.TabPages.Add(OngletDetail());
        onglets.TabPages.Add(OngletRecouvrement());
        onglets.TabPages.Add(OngletRecommandes());
        onglets.TabPages.Add(OngletCourriers());
        onglets.TabPages.Add(OngletCommentaire());
        Ui.StyliserOnglets(onglets);
        return onglets;
    }

    // --- Détail -------------------------------------------------------

    private TabPage OngletDetail()
    {
        var page = new TabPage("Détail") { BackColor = Color.White };

        _lblEtab.Location = new Point(16, 16);
        _lblEleve.Location = new Point(16, 40);
        _lblDebiteur.Location = new Point(16, 64);
        _lblDetenteur.Location = new Point(16, 88);
        // Each label sits 24 pixels below the previous one. The holder label at y = 88 lines up
        // with the holder button placed just below.
        page.Controls.AddRange([_lblEtab, _lblEleve, _lblDebiteur, _lblDetenteur]);

        _boutonDetenteur.SetBounds(604, 84, 152, 27);
        _boutonDetenteur.Click += (_, _) => ModifierTiersDetenteur();
        page.Controls.Add(_boutonDetenteur);

        page.Controls.Add(new Label
        {
            Text = "Naissance du débiteur",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, 122)
        });
        page.Controls.Add(new Label
        {
            Text = "Date de naissance",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(16, 148)
        });
        _debNaisDate.SetBounds(16, 168, 220, 25);
        page.Controls.Add(_debNaisDate);

        page.Controls.Add(new Label
        {
            Text = "Lieu de naissance",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(264, 148)
        });
        _debNaisLieu.SetBounds(264, 168, 320, 25);
        page.Controls.Add(_debNaisLieu);

        _boutonNaissance.SetBounds(604, 167, 152, 27);
        // Uses the same save as the registered-mail tab, so either button saves the birth fields
        // and all six registered-mail fields together.
        _boutonNaissance.Click += (_, _) => EnregistrerSuivi();
        page.Controls.Add(_boutonNaissance);

        page.Controls.Add(new Label
        {
            Text = "Créances",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, 212)
        });
        // Dock is set to None so that SetBounds places the grid at a fixed spot on the page
        // instead of docking it.
        _grilleCreances.Dock = DockStyle.None;
        _grilleCreances.SetBounds(16, 236, 740, 250);
        _grilleCreances.Columns.Add("intitule", "Intitulé");
        _grilleCreances.Columns.Add("reference", "N° de référence");
        _grilleCreances.Columns.Add("date", "Date");
        _grilleCreances.Columns.Add("montant", "Montant dû");
        // The weights 40/24/16/20 add up to 100 and set each column's share of the width when the
        // grid's columns are in fill mode.
        _grilleCreances.Columns["intitule"]!.FillWeight = 40;
        _grilleCreances.Columns["reference"]!.FillWeight = 24;
        _grilleCreances.Columns["date"]!.FillWeight = 16;
        _grilleCreances.Columns["montant"]!.FillWeight = 20;
        _grilleCreances.Columns["montant"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        page.Controls.Add(_grilleCreances);

        return page;
    }

    // --- Recouvrement -------------------------------------------------

    private TabPage OngletRecouvrement()
    {
        var page = new TabPage("Recouvrement") { BackColor = Color.White };

        // Set to None for the same reason as the claims grid: the payment buttons and the recap
        // are laid out below it at fixed positions.
        _grilleEncaissements.Dock = DockStyle.None;
        _grilleEncaissements.SetBounds(16, 16, 740, 250);
        _grilleEncaissements.Columns.Add("date", "Date");
        _grilleEncaissements.Columns.Add("moyen", "Moyen");
        _grilleEncaissements.Columns.Add("montant", "Montant");
        _grilleEncaissements.Columns.Add("statut", "Statut");
        _grilleEncaissements.Columns["date"]!.FillWeight = 18;
        _grilleEncaissements.Columns["moyen"]!.FillWeight = 20;
        _grilleEncaissements.Columns["montant"]!.FillWeight = 20;
        _grilleEncaissements.Columns["statut"]!.FillWeight = 42;
        _grilleEncaissements.Columns["montant"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        page.Controls.Add(_grilleEncaissements);

        // The three buttons run along y = 278 and are spaced 8 pixels apart: 16 + 200 + 8 = 224,
        // and 224 + 200 + 8 = 432.
        _boutonAjouter.SetBounds(16, 278, 200, 32);
        _boutonAjouter.Click += (_, _) => AjouterEncaissement();
        _boutonAnnuler.SetBounds(224, 278, 200, 32);
        _boutonAnnuler.Click += (_, _) => AnnulerEncaissement();
        var boutonImprimer = Ui.SecondaryButton("Imprimer les encaissements");
        boutonImprimer.SetBounds(432, 278, 240, 32);
        boutonImprimer.Click += (_, _) => ImprimerEncaissements();
        page.Controls.AddRange([_boutonAjouter, _boutonAnnuler, boutonImprimer]);

        _recap.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _recap.AutoSize = true;
        _recap.Location = new Point(16, 326);
        page.Controls.Add(_recap);

        return page;
    }

    // --- Recommandés --------------------------------------------------

    private TabPage OngletRecommandes()
    {
        var page = new TabPage("Recommandés") { BackColor = Color.White };

        page.Controls.Add(new Label
        {
            Text = "Recommandés — n° et date d'envoi (à compléter au fil des envois)",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, 18)
        });

        // Three rows 38 pixels apart at y = 52, 90 and 128. Each call adds its labels and places
        // the shared number and date text boxes.
        LigneRecommande(page, "Titre exécutoire", _recTitreNum, _recTitreDate, 52);
        LigneRecommande(page, "Au débiteur", _recDebNum, _recDebDate, 90);
        LigneRecommande(page, "Au tiers détenteur", _recTdNum, _recTdDate, 128);

        _boutonSuivi.SetBounds(16, 180, 180, 34);
        _boutonSuivi.Click += (_, _) => EnregistrerSuivi();
        page.Controls.Add(_boutonSuivi);

        return page;
    }

    /// <summary>
    /// Places one label and text-box row. The labels are shifted down 4 pixels so their text lines
    /// up with the 25-pixel-high text boxes at y.
    /// </summary>
    private static void LigneRecommande(Control parent, string type, TextBox num, TextBox date, int y)
    {
        parent.Controls.Add(new Label
        {
            Text = type,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, y + 4)
        });
        parent.Controls.Add(new Label
        {
            Text = "N°",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(192, y + 4)
        });
        num.SetBounds(218, y, 210, 25);
        parent.Controls.Add(num);

        parent.Controls.Add(new Label
        {
            Text = "envoyé le",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(444, y + 4)
        });
        date.SetBounds(510, y, 130, 25);
        parent.Controls.Add(date);
    }

    // --- Courriers ----------------------------------------------------

    private TabPage OngletCourriers()
    {
        var page = new TabPage("Courriers") { BackColor = Color.White };

        page.Controls.Add(new Label
        {
            Text = "Génération des courriers (PDF)",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, 16)
        });
        page.Controls.Add(new Label
        {
            Text = "Chaque courrier reprend les données figées de la SATD. " +
                   "Le PDF est déposé dans le sous-dossier « Courriers » du dossier partagé.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(16, 38)
        });

        // Each letter row takes 40 pixels from y = 72. Within a row the title sits at y+5, the
        // status at y+23 and the buttons span y+3 to y+33.
        int y = 72;
        // Only the type and label of each three-part definition are used here; the third item is
        // ignored.
        foreach (var (type, libelle, _) in CourrierService.Definitions)
        {
            LigneCourrier(page, type, libelle, y);
            y += 40;
        }

        return page;
    }

    private void LigneCourrier(Control parent, TypeCourrier type, string libelle, int y)
    {
        // Controls only the "(envoi recommandé)" suffix. This set differs from
        // NecessiteTiersDetenteur: TitreExecutoire is marked registered but needs no holder, and
        // Mainlevee needs a holder but is not marked registered.
        bool recommande = type is TypeCourrier.TitreExecutoire or TypeCourrier.AvisDebiteur or TypeCourrier.SatdDetenteur;

        parent.Controls.Add(new Label
        {
            Text = libelle + (recommande ? "   (envoi recommandé)" : ""),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, y + 5)
        });

        var statut = new Label
        {
            Text = "Non généré",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(16, y + 23)
        };
        parent.Controls.Add(statut);
        _courrierStatut[type] = statut;

        var bGenerer = Ui.PrimaryButton("Générer le PDF");
        bGenerer.SetBounds(470, y + 3, 142, 30);
        // The lambda captures this call's `type` parameter, so each button generates its own
        // letter.
        bGenerer.Click += (_, _) => GenererCourrier(type);
        parent.Controls.Add(bGenerer);
        _courrierGenerer[type] = bGenerer;

        var bOuvrir = Ui.SecondaryButton("Ouvrir");
        bOuvrir.SetBounds(622, y + 3, 100, 30);
        bOuvrir.Click += (_, _) => OuvrirCourrier(type);
        parent.Controls.Add(bOuvrir);
        _courrierOuvrir[type] = bOuvrir;
    }

    /// <summary>
    /// Maps each type to a stored letter record. If Lister returns several records of one type, the
    /// later one overwrites the earlier in the dictionary.
    /// </summary>
    private void RafraichirCourriers()
    {
        var generes = new Dictionary<TypeCourrier, CourrierGenere>();
        foreach (var courrier in CourrierService.Lister(_satd.Id))
        {
            generes[courrier.Type] = courrier;
        }

        // An empty TdType means no holder is set. AfficherDetenteur and GenererCourrier use the
        // same test.
        bool tiersDetenteurDefini = _satd.TdType.Length > 0;

        foreach (var (type, _, _) in CourrierService.Definitions)
        {
            var statut = _courrierStatut[type];
            var generer = _courrierGenerer[type];
            var ouvrir = _courrierOuvrir[type];

            bool requiert = NecessiteTiersDetenteur(type);
            bool bloque = requiert && !tiersDetenteurDefini;

            // Generation needs a writer session and, for holder-dependent letters, a holder. The
            // colours are set by hand so the disabled state is plainly greyed out.
            generer.Enabled = AppSession.EstRedacteur && !bloque;
            generer.BackColor = generer.Enabled ? Ui.Accent : Color.FromArgb(225, 226, 229);
            generer.ForeColor = generer.Enabled ? Color.White : Color.FromArgb(140, 142, 146);

            // A blocked row shows the holder warning and disables "Ouvrir" without checking for an
            // existing PDF.
            if (bloque)
            {
                statut.Text = "Tiers détenteur requis";
                statut.ForeColor = Color.FromArgb(154, 108, 8);
                ouvrir.Enabled = false;
                continue;
            }

            // A stored record counts as generated only if its file is still on disk. A record
            // whose file is gone shows "PDF introuvable", and a type with no record shows "Non
            // généré"; in both cases "Ouvrir" is off.
            if (generes.TryGetValue(type, out var courrier) && File.Exists(courrier.CheminPdf))
            {
                statut.Text = "Généré le " + FormatDateHeure(courrier.DateGeneration);
                statut.ForeColor = Ui.Texte;
                ouvrir.Enabled = true;
            }
            else
            {
                statut.Text = generes.ContainsKey(type) ? "PDF introuvable — à régénérer" : "Non généré";
                statut.ForeColor = Ui.Muted;
                ouvrir.Enabled = false;
            }
        }
    }

    /// <summary>
    /// Rafraîchit la ligne du tiers détenteur dans l'onglet « Détail ».
    /// </summary>
    private void AfficherDetenteur()
    {
        // An empty TdType shows a prompt instead of the holder's details.
        if (_satd.TdType.Length == 0)
        {
            _lblDetenteur.Text = "Tiers détenteur : non défini — à renseigner après la réponse de la DDFIP";
            return;
        }

        // Only the exact value "BANQUE" shows as a bank; any other non-empty value is shown as an
        // employer.
        string type = _satd.TdType == "BANQUE" ? "Banque" : "Employeur";
        string texte = $"Tiers détenteur : {type} — {_satd.TdIntitule}";
        // The IBAN is added in brackets only when one is stored.
        if (_satd.TdIban.Length > 0)
        {
            texte += $"  ({_satd.TdIban})";
        }
        _lblDetenteur.Text = texte;
    }

    private void ModifierTiersDetenteur()
    {
        // The dialog is given the debtor's tiers id. Nothing is copied onto `_satd` unless it
        // closes with OK.
        using var dialogue = new TiersDetenteurForm(_satd.DebIdTiers);
        if (dialogue.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // All seven holder fields are copied onto `_satd` before the service call. On failure an
        // error is shown and the labels and letter buttons are not refreshed.
        _satd.TdType = dialogue.TdType;
        _satd.TdIntitule = dialogue.TdIntitule;
        _satd.TdAdresse = dialogue.TdAdresse;
        _satd.TdCodePostal = dialogue.TdCodePostal;
        _satd.TdCommune = dialogue.TdCommune;
        _satd.TdIban = dialogue.TdIban;
        _satd.TdBic = dialogue.TdBic;

        try
        {
            SatdService.MettreAJourTiersDetenteur(_satd);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Enregistrement impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        AfficherDetenteur();
        RafraichirCourriers(); // les boutons des courriers dépendent du tiers détenteur
    }

    /// <summary>
    /// These letters need a holder: AvisDebiteur, SatdDetenteur and Mainlevee.
    /// </summary>
    private static bool NecessiteTiersDetenteur(TypeCourrier type) =>
        type is TypeCourrier.AvisDebiteur or TypeCourrier.SatdDetenteur or TypeCourrier.Mainlevee;

    private void GenererCourrier(TypeCourrier type)
    {
        // Same condition RafraichirCourriers uses to disable the button, checked here before any
        // generation is attempted.
        if (NecessiteTiersDetenteur(type) && _satd.TdType.Length == 0)
        {
            MessageBox.Show("Ce courrier nécessite le tiers détenteur. "
                + "Renseignez-le dans l'onglet « Détail » (bouton « Tiers détenteur… ») avant de le générer.",
                "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Generation runs on the UI thread, so a wait cursor is shown and reset on both the
            // success path and the error path.
            Cursor = Cursors.WaitCursor;
            string chemin = CourrierService.Generer(type, _satd);
            Cursor = Cursors.Default;
            // The rows are refreshed before the PDF opens, so the new generation time and the
            // enabled "Ouvrir" button already show.
            RafraichirCourriers();
            OuvrirPdf(chemin);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            MessageBox.Show($"Génération impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OuvrirCourrier(TypeCourrier type)
    {
        // Takes the first stored record of this type and opens it only if its file still exists.
        var courrier = CourrierService.Lister(_satd.Id).FirstOrDefault(c => c.Type == type);
        if (courrier == null || !File.Exists(courrier.CheminPdf))
        {
            MessageBox.Show("Le PDF n'existe pas encore. Générez-le d'abord.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        OuvrirPdf(courrier.CheminPdf);
    }

    private static void OuvrirPdf(string chemin)
    {
        try
        {
            // UseShellExecute = true lets the OS open the PDF with its associated application; a
            // bare file path cannot be started as a process without it. Failures such as a missing
            // viewer are caught below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(chemin)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ouverture du PDF impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // --- Commentaire --------------------------------------------------

    private TabPage OngletCommentaire()
    {
        var page = new TabPage("Commentaire") { BackColor = Color.White };

        page.Controls.Add(new Label
        {
            Text = "Commentaire libre — sélectionnez du texte, puis appliquez une mise en forme.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(16, 14)
        });

        // Boutons de mise en forme.
        var bGras = BoutonFormat("G", FontStyle.Bold, 16);
        // The four formatting buttons sit 36 pixels apart at x = 16, 52, 88 and 124, all on the
        // row that BoutonFormat sets.
        bGras.Click += (_, _) => AppliquerStyle(FontStyle.Bold);
        var bItalique = BoutonFormat("I", FontStyle.Italic, 52);
        bItalique.Click += (_, _) => AppliquerStyle(FontStyle.Italic);
        var bSouligne = BoutonFormat("S", FontStyle.Underline, 88);
        bSouligne.Click += (_, _) => AppliquerStyle(FontStyle.Underline);
        var bPuce = BoutonFormat("•", FontStyle.Regular, 124);
        bPuce.Click += (_, _) =>
        {
            // Read-only editors ignore the bullet toggle, matching the check in AppliquerStyle.
            if (!_commentaire.ReadOnly)
            {
                _commentaire.SelectionBullet = !_commentaire.SelectionBullet;
            }
        };
        page.Controls.AddRange([bGras, bItalique, bSouligne, bPuce]);

        _commentaire.SetBounds(16, 76, 744, 330);
        _commentaire.BorderStyle = BorderStyle.FixedSingle;
        _commentaire.Font = new Font("Segoe UI", 10F);
        // Keeps the selection highlighted when focus moves to a formatting button, so the user
        // still sees which text will be styled.
        _commentaire.HideSelection = false;
        page.Controls.Add(_commentaire);

        _boutonCommentaire.SetBounds(16, 418, 210, 34);
        _boutonCommentaire.Click += (_, _) => EnregistrerCommentaire();
        page.Controls.Add(_boutonCommentaire);

        // Consultation seule : commentaire désactivé.
        if (!AppSession.EstRedacteur)
        {
            _commentaire.ReadOnly = true;
            _boutonCommentaire.Enabled = false;
            bGras.Enabled = bItalique.Enabled = bSouligne.Enabled = bPuce.Enabled = false;
        }

        return page;
    }

    private static Button BoutonFormat(string texte, FontStyle style, int x)
    {
        var bouton = Ui.SecondaryButton(texte);
        bouton.SetBounds(x, 38, 32, 30);
        bouton.Font = new Font("Segoe UI", 10F, style);
        return bouton;
    }

    private void AppliquerStyle(FontStyle style)
    {
        // Formatting is refused in read-only mode even though the buttons are also disabled there.
        if (_commentaire.ReadOnly)
        {
            return;
        }

        // SelectionFont is null when the selection mixes several fonts; nothing is changed then.
        // Example: Bold|Italic ^ Bold gives Italic.
        var police = _commentaire.SelectionFont;
        if (police == null)
        {
            return;
        }

        // XOR : le style est ajouté s'il manque, retiré s'il est déjà appliqué.
        _commentaire.SelectionFont = new Font(police, police.Style ^ style);
    }

    private void EnregistrerCommentaire()
    {
        // Saves the RTF markup, not the plain text, so formatting survives. Charger recognises it
        // by its "{\rtf" prefix.
        _satd.Commentaire = _commentaire.Rtf ?? "";
        try
        {
            SatdService.MettreAJourCommentaire(_satd.Id, _satd.Commentaire);
            MessageBox.Show("Commentaire enregistré.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Enregistrement impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ================================================================
    // Données
    // ================================================================

    private void Charger()
    {
        // The Op@le number is appended only when it is non-empty.
        _lblEtab.Text = $"Établissement : {_satd.EtabIntitule}"
            + (_satd.EtabNumeroOpale.Length > 0 ? $"  (N° Op@le {_satd.EtabNumeroOpale})" : "");
        _lblEleve.Text = $"Élève : {_satd.EleveNomComplet}";

        // Blank address lines are dropped before joining with spaces. Trim then removes the
        // leading or trailing space left when the civility, the address or the postcode is empty.
        string adresse = string.Join(" ", new[] { _satd.DebAdresse1, _satd.DebAdresse2, _satd.DebAdresse3 }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
        _lblDebiteur.Text = $"Débiteur : {$"{_satd.DebCivilite} {_satd.DebiteurNomComplet}".Trim()} — "
            + $"{$"{adresse} {_satd.DebCodePostal} {_satd.DebVille}".Trim()}";
        AfficherDetenteur();

        // If the stored status is not in the list, SelectedIndex stays -1 and the first status is
        // shown instead. `_satd.Statut` is left unchanged, because `_initialise` is still false.
        _statut.SelectedItem = _satd.Statut;
        if (_statut.SelectedIndex < 0)
        {
            _statut.SelectedIndex = 0;
        }

        _recTitreNum.Text = _satd.RecTitreNumero;
        _recTitreDate.Text = _satd.RecTitreDate;
        _recDebNum.Text = _satd.RecDebiteurNumero;
        _recDebDate.Text = _satd.RecDebiteurDate;
        _recTdNum.Text = _satd.RecTdNumero;
        _recTdDate.Text = _satd.RecTdDate;
        _debNaisDate.Text = _satd.DebDateNaissance;
        _debNaisLieu.Text = _satd.DebLieuNaissance;
        // Format riche si le commentaire est enregistré en RTF, sinon texte brut.
        if (_satd.Commentaire.StartsWith("{\\rtf", StringComparison.Ordinal))
        {
            // Stored RTF is loaded through the Rtf property so its formatting shows.
            _commentaire.Rtf = _satd.Commentaire;
        }
        else
        {
            // Any other value, including an empty one, is loaded as plain text. The next save will
            // store it as RTF.
            _commentaire.Text = _satd.Commentaire;
        }

        // The claims come first because the recap built at the end of ChargerEncaissements uses
        // `_montantTotal`.
        ChargerCreances();
        ChargerEncaissements();
        RafraichirCourriers();

        _initialise = true;
    }

    private void ChargerCreances()
    {
        // Clearing the rows and the total first lets this be called again without adding amounts
        // twice.
        _grilleCreances.Rows.Clear();
        _montantTotal = 0m;

        foreach (var creance in SatdService.CreancesDeSatd(_satd.Id))
        {
            decimal montant = creance.Montant;
            _montantTotal += montant;
            // The values are given in column order: title, reference, date, amount.
            _grilleCreances.Rows.Add(creance.Intitule, creance.Reference,
                FormatDate(creance.DateCreance), Montant.Formater(montant));
        }
    }

    private void ChargerEncaissements()
    {
        _grilleEncaissements.Rows.Clear();

        foreach (var item in EncaissementService.Lister(_satd.Id))
        {
            // A valid payment shows "Validé". A cancelled one shows "Annulé — " followed by its
            // reason, or just "Annulé" when the reason is empty.
            string statut = item.EstValide
                ? "Validé"
                : $"Annulé{(item.MotifAnnulation.Length > 0 ? " — " + item.MotifAnnulation : "")}";

            int ligne = _grilleEncaissements.Rows.Add(
                FormatDate(item.DatePaiement), item.Moyen, Montant.Formater(item.Montant), statut);
            // The Tag keeps the Encaissement object, so AnnulerEncaissement can read the selected
            // row's payment back without a lookup.
            _grilleEncaissements.Rows[ligne].Tag = item;
        }

        MettreAJourRecap();
    }

    private void MettreAJourRecap()
    {
        // Remaining = total − collected, which is negative if more was collected than owed.
        // Example: 300 collected of 1200 gives 25 %. A zero total gives 0 % and avoids a division
        // by zero. Math.Round on decimal rounds halves to even, so 12.5 % shows as 12 %.
        decimal encaisse = EncaissementService.TotalValide(_satd.Id);
        decimal reste = _montantTotal - encaisse;
        int pourcent = _montantTotal > 0m ? (int)Math.Round(encaisse / _montantTotal * 100m) : 0;

        _recap.Text = $"Total dû : {Montant.Formater(_montantTotal)}        "
            + $"Encaissé : {Montant.Formater(encaisse)}        "
            + $"Reste à recouvrer : {Montant.Formater(reste)}        "
            + $"Recouvrement : {pourcent} %";
    }

    private void ChangerStatut()
    {
        // Ignores selections made while Charger is still filling the form.
        if (!_initialise)
        {
            return;
        }

        string nouveau = _statut.SelectedItem?.ToString() ?? "";
        // Nothing is saved when the selection is empty or equals the current status.
        if (nouveau.Length == 0 || nouveau == _satd.Statut)
        {
            return;
        }

        try
        {
            // `_satd.Statut` is updated only after the service call succeeds, so the check above
            // always compares against the last saved status.
            SatdService.ChangerStatut(_satd.Id, nouveau);
            _satd.Statut = nouveau;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Changement de statut impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void AjouterEncaissement()
    {
        using var dialogue = new EncaissementForm();
        if (dialogue.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Reloads the grid so the new row and the updated recap appear.
        EncaissementService.Ajouter(_satd.Id, dialogue.MontantSaisi, dialogue.Moyen, dialogue.DatePaiement);
        ChargerEncaissements();
    }

    private void AnnulerEncaissement()
    {
        // Covers both no current row and a row whose Tag holds no payment.
        if (_grilleEncaissements.CurrentRow?.Tag is not Encaissement item)
        {
            MessageBox.Show("Sélectionnez un encaissement.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!item.EstValide)
        {
            MessageBox.Show("Cet encaissement est déjà annulé.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialogue = new PromptTexteForm("Annuler l'encaissement", "Motif de l'annulation (ex. rejet de chèque) :", "");
        // A reason is required: cancelling the prompt or leaving it empty aborts the cancellation.
        if (dialogue.ShowDialog(this) != DialogResult.OK || dialogue.Valeur.Length == 0)
        {
            return;
        }

        // The grid and recap are reloaded afterwards so the row shows its new status and reason.
        EncaissementService.Annuler(item.Id, dialogue.Valeur);
        ChargerEncaissements();
    }

    /// <summary>
    /// Enregistre le recouvrement et la naissance du débiteur.
    /// </summary>
    private void EnregistrerSuivi()
    {
        // Both "Enregistrer" buttons reach this method. All eight fields are trimmed and copied
        // onto `_satd`, then saved in a single call.
        _satd.DebDateNaissance = _debNaisDate.Text.Trim();
        _satd.DebLieuNaissance = _debNaisLieu.Text.Trim();
        _satd.RecTitreNumero = _recTitreNum.Text.Trim();
        _satd.RecTitreDate = _recTitreDate.Text.Trim();
        _satd.RecDebiteurNumero = _recDebNum.Text.Trim();
        _satd.RecDebiteurDate = _recDebDate.Text.Trim();
        _satd.RecTdNumero = _recTdNum.Text.Trim();
        _satd.RecTdDate = _recTdDate.Text.Trim();

        try
        {
            SatdService.MettreAJourSuivi(_satd);
            MessageBox.Show("Suivi enregistré.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Enregistrement impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ImprimerEncaissements()
    {
        try
        {
            // The data is read before the save dialog. Cancelling the dialog returns without
            // writing a file.
            var creances = SatdService.CreancesDeSatd(_satd.Id);
            var encaissements = EncaissementService.Lister(_satd.Id);

            // The default file name is a prefix plus the reference, with characters that are
            // invalid in file names replaced.
            string? chemin = ChoisirPdf("encaissements-" + NomFichier(_satd.Reference));
            if (chemin == null)
            {
                return; // annulé par l'utilisateur
            }

            DossierPdf.Encaissements(_satd, creances, encaissements, chemin);
            OuvrirPdf(chemin);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impression impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ImprimerDossier()
    {
        try
        {
            var creances = SatdService.CreancesDeSatd(_satd.Id);
            var encaissements = EncaissementService.Lister(_satd.Id);
            var courriers = CourrierService.Lister(_satd.Id);

            string? chemin = ChoisirPdf("dossier-" + NomFichier(_satd.Reference));
            if (chemin == null)
            {
                return; // annulé par l'utilisateur
            }

            // Passes the editor's current plain text, which includes unsaved edits and drops the
            // formatting.
            DossierPdf.Dossier(_satd, creances, encaissements, courriers, _commentaire.Text, chemin);
            OuvrirPdf(chemin);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impression impossible : {ex.Message}", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Demande l'emplacement du fichier PDF à l'utilisateur.</summary>
    private static string? ChoisirPdf(string nomDefaut)
    {
        // The filter only offers .pdf. The chosen path is returned on OK and null otherwise, and
        // both print methods treat null as a cancel.
        using var boite = new SaveFileDialog
        {
            Filter = "Fichier PDF (*.pdf)|*.pdf",
            FileName = nomDefaut + ".pdf"
        };
        return boite.ShowDialog() == DialogResult.OK ? boite.FileName : null;
    }

    private static string NomFichier(string valeur)
    {
        // Each character that is invalid in a file name becomes '-', so "A/12" gives "A-12" where
        // '/' is invalid.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            valeur = valeur.Replace(c, '-');
        }

        return valeur;
    }

    private static string FormatDate(string valeur)
    {
        // Accepts exactly year-month-day or day/month/year and shows it as day/month/year.
        // Anything else, empty included, is returned unchanged.
        string[] formats = ["yyyy-MM-dd", "dd/MM/yyyy"];
        if (DateTime.TryParseExact(valeur, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date))
        {
            return date.ToString("dd/MM/yyyy");
        }

        return valeur;
    }

    private static string FormatDateHeure(string valeur)
    {
        // Parses with the invariant culture and shows day/month/year plus the time after a literal
        // "à". A value that cannot be parsed is shown as it is.
        if (DateTime.TryParse(valeur, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return date.ToString("dd/MM/yyyy 'à' HH:mm");
        }

        return valeur;
    }
}
