/*
 * Collects a debt-recovery record typed entirely by hand in a modal dialog and saves it through
 * SatdService.Creer. The constructor builds a scrolling content panel and a fixed footer.
 * ConstruireContenu stacks the input sections downward with the layout helpers, each of which
 * returns the next free y coordinate. ChargerListes fills the establishment and employer lists.
 * Creer then checks the fields in a fixed order and stops at the first problem with a warning,
 * leaving the dialog open. When every check passes, it assembles a Satd plus its claim lines and
 * closes with DialogResult.OK.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Saisie entièrement manuelle d'une SATD, sans passer par un export Op@le :
/// pour les créances issues de GFC, pour un correctif ou en l'absence d'import Op@le.
/// </summary>
internal sealed class SatdSaisieManuelleForm : Form
{
    /// <summary>
    /// Light grey shared by the footer's top border and the one-pixel section separators.
    /// </summary>
    private static readonly Color BordCol = Color.FromArgb(228, 229, 232);

    // — Établissement émetteur
    private readonly Panel _contenu;
    private readonly ComboBox _etablissement;
    /// <summary>
    /// Kept in the same order as the _etablissement combo items, so the combo's SelectedIndex is
    /// used directly as an index into this list in Creer.
    /// </summary>
    private List<Etablissement> _etablissements = new();

    // — Élève
    private readonly TextBox _eleveLibelle;
    private readonly TextBox _eleveIdTiers;

    // — Débiteur
    private readonly ComboBox _debCivilite;
    private readonly TextBox _debLibelle;
    private readonly TextBox _debAdresse1;
    private readonly TextBox _debAdresse2;
    private readonly TextBox _debAdresse3;
    private readonly TextBox _debCodePostal;
    private readonly TextBox _debVille;
    private readonly TextBox _debDateNaissance;
    private readonly TextBox _debLieuNaissance;

    // — Créances
    private readonly DataGridView _grilleCreances;

    // — Tiers détenteur
    private readonly RadioButton _radioBanque;
    private readonly RadioButton _radioEmployeur;
    private readonly RadioButton _radioInconnu;
    /// <summary>
    /// The bank and employer panels sit at the same position. BasculerTiersDetenteur shows only the
    /// one that matches the checked radio button.
    /// </summary>
    private readonly Panel _panelBanque;
    private readonly Panel _panelEmployeur;
    private readonly Label _lblInconnu;
    /// <summary>
    /// Bank fields for the third-party holder. Only the name is required, when the bank option is
    /// chosen.
    /// </summary>
    private readonly TextBox _bqNom, _bqAdresse, _bqCp, _bqVille, _bqIban, _bqBic;
    /// <summary>
    /// Holds Employeur objects, not strings. DisplayMember shows their RaisonSociale, and Creer
    /// reads the selected object back.
    /// </summary>
    private readonly ComboBox _comboEmployeur;

    public SatdSaisieManuelleForm()
    {
        _contenu = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        _etablissement = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _eleveLibelle = Ui.Input();
        _eleveIdTiers = Ui.Input();
        _debCivilite = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _debLibelle = Ui.Input();
        _debAdresse1 = Ui.Input();
        _debAdresse2 = Ui.Input();
        _debAdresse3 = Ui.Input();
        _debCodePostal = Ui.Input();
        _debVille = Ui.Input();
        _debDateNaissance = Ui.Input();
        _debLieuNaissance = Ui.Input();
        _grilleCreances = Ui.Grid();
        _radioBanque = new RadioButton { Text = "Banque", AutoSize = true };
        _radioEmployeur = new RadioButton { Text = "Employeur (recommandé)", AutoSize = true };
        _radioInconnu = new RadioButton { Text = "Non connu (demande DDFIP)", AutoSize = true };
        _panelBanque = new Panel { BackColor = Color.White };
        _panelEmployeur = new Panel { BackColor = Color.White };
        _lblInconnu = new Label { Text = "Le tiers détenteur sera renseigné depuis la fiche de la SATD, une fois la réponse de la DDFIP reçue.", ForeColor = Ui.Muted, AutoSize = true };
        _bqNom = Ui.Input(); _bqAdresse = Ui.Input(); _bqCp = Ui.Input(); _bqVille = Ui.Input(); _bqIban = Ui.Input(); _bqBic = Ui.Input();
        _comboEmployeur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        Text = "Nouvelle SATD — saisie manuelle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(820, 720);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        // Draws a one-pixel line along the top edge of the footer, in the same colour as the
        // section separators.
        footer.Paint += (s, e) => { using var pen = new Pen(BordCol); e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
        var annuler = Ui.SecondaryButton("Annuler");
        annuler.SetBounds(580, 12, 100, 34);
        // Escape triggers this too, because the button is registered as CancelButton below.
        annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        var creer = Ui.PrimaryButton("Créer la SATD");
        creer.SetBounds(688, 12, 132, 34);
        creer.Click += (s, e) => Creer();
        footer.Controls.Add(annuler);
        footer.Controls.Add(creer);
        // Enter runs Creer through AcceptButton, so the same validation applies whether the user
        // clicks or presses Enter.
        AcceptButton = creer;
        CancelButton = annuler;

        // The Fill panel is added before the bottom-docked footer. WinForms docks the later-added
        // footer first, and the scrolling content takes the remaining height.
        Controls.Add(_contenu);
        Controls.Add(footer);

        ConstruireContenu();
        // Runs after ConstruireContenu so the combos already exist and the employer combo already
        // has its DisplayMember when items are added.
        ChargerListes();
        // Needed explicitly, because the employer radio is checked before its CheckedChanged
        // handler is attached, so no event sets the initial panel visibility.
        BasculerTiersDetenteur();
    }

    /// <summary>
    /// Lays out every section top to bottom in _contenu, threading a running y through the helpers.
    /// Each helper places its controls at the given y and returns where the next row starts.
    /// </summary>
    private void ConstruireContenu()
    {
        var y = 18;
        _contenu.Controls.Add(new Label { Text = "Nouvelle SATD — saisie manuelle", Font = new Font("Segoe UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(24, y) });
        _contenu.Controls.Add(new Label
        {
            Text = "À utiliser pour les créances issues de GFC, les correctifs ou en l'absence d'import Op@le.",
            ForeColor = Ui.Muted, AutoSize = true, Location = new Point(24, y + 28),
        });
        // Leaves room for the 15-point title and the subtitle 28 pixels below it before the first
        // field.
        y += 62;

        y = Champ("Établissement émetteur", _etablissement, 24, 760, y);

        y = TitreSection("Élève", 24, 760, y);
        _eleveLibelle.PlaceholderText = "ex. DURAND Léa";
        _eleveIdTiers.PlaceholderText = "ex. 0022911444 (facultatif)";
        y = Paire("Identité (nom complet)", _eleveLibelle, 24, 480, "N° de tier (facultatif)", _eleveIdTiers, 520, 264, y);

        y = TitreSection("Débiteur", 24, 760, y);
        _debCivilite.Font = new Font("Segoe UI", 9.5f);
        _debCivilite.Items.AddRange(new object[] { "Monsieur", "Madame", "M. ou Mme", "Société" });
        _debLibelle.PlaceholderText = "ex. DURAND Paul";
        y = Paire("Civilité", _debCivilite, 24, 140, "Identité (nom complet)", _debLibelle, 180, 604, y);
        _debAdresse1.PlaceholderText = "N° et rue";
        _debAdresse2.PlaceholderText = "Complément (facultatif)";
        _debAdresse3.PlaceholderText = "Complément (facultatif)";
        y = Champ("Adresse", _debAdresse1, 24, 760, y);
        // The two address complement lines have no label of their own. They are placed 30 pixels
        // apart directly under the first address line, and the extra gap after the third line
        // matches the spacing used by Champ.
        _debAdresse2.SetBounds(24, y, 760, 25); _contenu.Controls.Add(_debAdresse2); y += 30;
        _debAdresse3.SetBounds(24, y, 760, 25); _contenu.Controls.Add(_debAdresse3); y += 34;
        _debCodePostal.PlaceholderText = "ex. 67000"; _debVille.PlaceholderText = "ex. STRASBOURG";
        y = Paire("Code postal", _debCodePostal, 24, 160, "Ville", _debVille, 200, 584, y);
        _debDateNaissance.PlaceholderText = "JJ/MM/AAAA"; _debLieuNaissance.PlaceholderText = "ex. STRASBOURG (67)";
        y = Paire("Date de naissance", _debDateNaissance, 24, 372, "Lieu de naissance", _debLieuNaissance, 412, 372, y);

        y = TitreSectionAvecBouton("Créances à recouvrir", 24, 760, y, "+ Ajouter une créance", AjouterCreance);
        // Ui.Grid may dock the grid. Docking is turned off here so that SetBounds can place it
        // inside the scrolling layout.
        _grilleCreances.Dock = DockStyle.None;
        _grilleCreances.SetBounds(24, y, 760, 160);
        // Grille saisissable : ici l'utilisateur entre lui-même les créances.
        _grilleCreances.ReadOnly = false;
        // Rows are created only through AjouterCreance and removed only through the "Retirer"
        // button column, never by the grid's own new-row or Delete handling.
        _grilleCreances.AllowUserToAddRows = false;
        _grilleCreances.AllowUserToDeleteRows = false;
        _grilleCreances.Columns.Add("intitule", "Intitulé");
        _grilleCreances.Columns.Add("reference", "Référence (n°)");
        _grilleCreances.Columns.Add("date", "Date");
        _grilleCreances.Columns.Add("montant", "Montant (€)");
        var suppr = new DataGridViewButtonColumn { Name = "suppr", HeaderText = "", Text = "Retirer", UseColumnTextForButtonValue = true, FlatStyle = FlatStyle.Flat };
        suppr.DefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
        suppr.DefaultCellStyle.ForeColor = Color.FromArgb(168, 90, 90);
        _grilleCreances.Columns.Add(suppr);
        // Fill weights split the 760-pixel width roughly 36/22/14/16/12 between label, reference,
        // date, amount and the remove button.
        _grilleCreances.Columns["intitule"]!.FillWeight = 36;
        _grilleCreances.Columns["reference"]!.FillWeight = 22;
        _grilleCreances.Columns["date"]!.FillWeight = 14;
        _grilleCreances.Columns["montant"]!.FillWeight = 16;
        _grilleCreances.Columns["suppr"]!.FillWeight = 12;
        _grilleCreances.Columns["montant"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grilleCreances.CellClick += (s, e) =>
        {
            // A RowIndex of -1 is the header row, so header clicks never remove anything. Any data
            // row, including the last one, can be removed, which can leave the grid empty.
            if (e.RowIndex >= 0 && e.ColumnIndex == _grilleCreances.Columns["suppr"]!.Index)
                _grilleCreances.Rows.RemoveAt(e.RowIndex);
        };
        _contenu.Controls.Add(_grilleCreances);
        // Skips the 160-pixel grid height plus a 10-pixel gap.
        y += 170;

        y = TitreSection("Tiers détenteur", 24, 760, y);
        _radioBanque.Location = new Point(24, y);
        _radioEmployeur.Location = new Point(184, y);
        _radioInconnu.Location = new Point(384, y);
        // Set before the CheckedChanged handlers are attached, so this does not call
        // BasculerTiersDetenteur.
        _radioEmployeur.Checked = true;
        // Switching options fires CheckedChanged on both the radio being unchecked and the one
        // being checked. The toggle reads all three states, so the repeated call gives the same
        // result.
        _radioBanque.CheckedChanged += (s, e) => BasculerTiersDetenteur();
        _radioEmployeur.CheckedChanged += (s, e) => BasculerTiersDetenteur();
        _radioInconnu.CheckedChanged += (s, e) => BasculerTiersDetenteur();
        _contenu.Controls.Add(_radioBanque);
        _contenu.Controls.Add(_radioEmployeur);
        _contenu.Controls.Add(_radioInconnu);
        y += 32;

        // Banque
        _panelBanque.SetBounds(24, y, 760, 230);
        _bqNom.PlaceholderText = "ex. CRÉDIT MUTUEL";
        // Bank fields use offsets relative to the panel, 54 pixels per row, so the panel can be
        // moved as a whole.
        ChampInterne(_panelBanque, "Nom de la banque", _bqNom, 0, 760, 0);
        ChampInterne(_panelBanque, "Adresse", _bqAdresse, 0, 760, 54);
        ChampInterne(_panelBanque, "Code postal", _bqCp, 0, 160, 108);
        ChampInterne(_panelBanque, "Ville", _bqVille, 176, 584, 108);
        ChampInterne(_panelBanque, "IBAN", _bqIban, 0, 372, 162);
        ChampInterne(_panelBanque, "BIC", _bqBic, 388, 372, 162);
        _contenu.Controls.Add(_panelBanque);

        // Employeur
        _panelEmployeur.SetBounds(24, y, 760, 50);
        _comboEmployeur.DisplayMember = "RaisonSociale";
        _comboEmployeur.Font = new Font("Segoe UI", 9.5f);
        _comboEmployeur.SetBounds(0, 4, 584, 26);
        var nouvelEmployeur = Ui.SecondaryButton("Nouvel employeur");
        nouvelEmployeur.SetBounds(592, 1, 168, 30);
        nouvelEmployeur.Click += (s, e) => NouvelEmployeur();
        _panelEmployeur.Controls.Add(_comboEmployeur);
        _panelEmployeur.Controls.Add(nouvelEmployeur);
        _contenu.Controls.Add(_panelEmployeur);

        // The explanatory label for the unknown holder shares the same y as the two panels, since
        // only one of the three is visible at a time.
        _lblInconnu.Location = new Point(24, y + 4);
        _contenu.Controls.Add(_lblInconnu);

        // Starts the grid with one blank row ready to be typed into.
        AjouterCreance();
    }

    // — Mise en page ================================================================

    private int Champ(string label, Control input, int x, int w, int y)
    {
        var l = Ui.FieldLabel(label);
        l.Location = new Point(x, y);
        _contenu.Controls.Add(l);
        input.SetBounds(x, y + 19, w, 25);
        _contenu.Controls.Add(input);
        return y + 54;
    }

    /// <summary>
    /// Puts two labelled fields on the same row at different x positions. The row height is counted
    /// once, so the result is y + 54, not y + 108.
    /// </summary>
    private int Paire(string l1, Control c1, int x1, int w1, string l2, Control c2, int x2, int w2, int y)
    {
        Champ(l1, c1, x1, w1, y);
        Champ(l2, c2, x2, w2, y);
        return y + 54;
    }

    /// <summary>
    /// Adds 8 pixels of space, a bold title and a separator 22 pixels under the title, then returns
    /// 32 below the title. For example, y = 100 gives the title at 108, the line at 130 and the
    /// next content at 140.
    /// </summary>
    private int TitreSection(string texte, int x, int w, int y)
    {
        y += 8;
        var titre = new Label { Text = texte, Font = new Font("Segoe UI", 10f, FontStyle.Bold), AutoSize = true, Location = new Point(x, y) };
        _contenu.Controls.Add(titre);
        var ligne = new Panel { Location = new Point(x, y + 22), Size = new Size(w, 1), BackColor = BordCol };
        _contenu.Controls.Add(ligne);
        return y + 32;
    }

    /// <summary>
    /// Same as TitreSection, but a 200-pixel button is right-aligned on the title row, at x + w -
    /// 200, which is 584 for x = 24 and w = 760. Because the button is taller, the separator and
    /// next row are pushed 4 pixels lower.
    /// </summary>
    private int TitreSectionAvecBouton(string texte, int x, int w, int y, string boutonTexte, Action onClick)
    {
        y += 8;
        var titre = new Label { Text = texte, Font = new Font("Segoe UI", 10f, FontStyle.Bold), AutoSize = true, Location = new Point(x, y) };
        _contenu.Controls.Add(titre);
        var bouton = Ui.SecondaryButton(boutonTexte);
        bouton.SetBounds(x + w - 200, y - 4, 200, 28);
        bouton.Click += (s, e) => onClick();
        _contenu.Controls.Add(bouton);
        var ligne = new Panel { Location = new Point(x, y + 26), Size = new Size(w, 1), BackColor = BordCol };
        _contenu.Controls.Add(ligne);
        return y + 36;
    }

    /// <summary>
    /// Static variant of Champ that adds to a given panel and returns nothing. Callers pass
    /// panel-relative coordinates and choose each row's y themselves.
    /// </summary>
    private static void ChampInterne(Panel parent, string label, Control input, int x, int w, int y)
    {
        var l = Ui.FieldLabel(label);
        l.Location = new Point(x, y);
        parent.Controls.Add(l);
        input.SetBounds(x, y + 19, w, 25);
        parent.Controls.Add(input);
    }

    // — Données ====================================================================

    private void ChargerListes()
    {
        // The list and the combo items are rebuilt together so their indexes stay aligned.
        _etablissements = EtablissementService.Lister();
        _etablissement.Items.Clear();
        foreach (var e in _etablissements)
            _etablissement.Items.Add(e.Intitule + (e.NumeroOpale.Length > 0 ? "   (N° Op@le " + e.NumeroOpale + ")" : ""));
        // Preselects the first establishment. The check in Creer only matters when the list is
        // empty.
        if (_etablissements.Count > 0) _etablissement.SelectedIndex = 0;

        _comboEmployeur.Items.Clear();
        foreach (var e in EmployeurService.Lister())
            _comboEmployeur.Items.Add(e);
        if (_comboEmployeur.Items.Count > 0) _comboEmployeur.SelectedIndex = 0;
    }

    private void AjouterCreance()
    {
        // Four empty strings fill the four text columns. The button column shows "Retirer" through
        // UseColumnTextForButtonValue.
        _grilleCreances.Rows.Add("", "", "", "");
    }

    /// <summary>
    /// Opens the employer editor on a new Employeur, and returns without saving if the dialog is
    /// not confirmed with OK. On confirmation it inserts the employer, reloads the combo and tries
    /// to reselect the new entry.
    /// </summary>
    private void NouvelEmployeur()
    {
        var employeur = new Employeur();
        using var dialogue = new EmployeurEditForm(employeur);
        if (dialogue.ShowDialog(this) != DialogResult.OK) return;
        EmployeurService.Inserer(employeur);
        _comboEmployeur.Items.Clear();
        foreach (var e in EmployeurService.Lister())
            _comboEmployeur.Items.Add(e);
        for (var i = 0; i < _comboEmployeur.Items.Count; i++)
        {
            // The new employer is found again by raison sociale, and the first match wins. If two
            // employers share that name, the earlier one in the list is selected.
            if (_comboEmployeur.Items[i] is Employeur e && e.RaisonSociale == employeur.RaisonSociale)
            {
                _comboEmployeur.SelectedIndex = i;
                break;
            }
        }
    }

    private void BasculerTiersDetenteur()
    {
        _panelBanque.Visible = _radioBanque.Checked;
        _panelEmployeur.Visible = _radioEmployeur.Checked;
        _lblInconnu.Visible = _radioInconnu.Checked;
    }

    /// <summary>
    /// Validation order: establishment, student name, debtor civility, name and address, then
    /// claims, then third-party holder. The first failing check shows a warning and returns, so
    /// nothing is saved and the dialog stays open.
    /// </summary>
    private void Creer()
    {
        // — Établissement
        if (_etablissement.SelectedIndex < 0)
        {
            Avertir("Choisissez l'établissement émetteur.");
            return;
        }
        var etab = _etablissements[_etablissement.SelectedIndex];

        // — Élève et débiteur
        if (_eleveLibelle.Text.Trim().Length == 0)
        {
            Avertir("Saisissez l'identité de l'élève.");
            return;
        }
        if (_debCivilite.SelectedIndex < 0)
        {
            Avertir("Choisissez la civilité du débiteur.");
            return;
        }
        if (_debLibelle.Text.Trim().Length == 0)
        {
            Avertir("Saisissez l'identité du débiteur.");
            return;
        }
        if (_debAdresse1.Text.Trim().Length == 0 || _debCodePostal.Text.Trim().Length == 0 || _debVille.Text.Trim().Length == 0)
        {
            Avertir("L'adresse du débiteur est obligatoire (rue, code postal et ville).");
            return;
        }

        // — Créances (au moins une, intitulé + montant chacune)
        var creances = new List<SatdCreance>();
        for (var i = 0; i < _grilleCreances.Rows.Count; i++)
        {
            var row = _grilleCreances.Rows[i];
            var intitule = (row.Cells["intitule"].Value?.ToString() ?? "").Trim();
            var reference = (row.Cells["reference"].Value?.ToString() ?? "").Trim();
            var date = (row.Cells["date"].Value?.ToString() ?? "").Trim();
            var montantTexte = (row.Cells["montant"].Value?.ToString() ?? "").Trim();
            // A row counts as blank only if label, reference and amount are all empty. For
            // example, a row with only a date is skipped without a warning.
            if (intitule.Length == 0 && reference.Length == 0 && montantTexte.Length == 0) continue;
            if (intitule.Length == 0)
            {
                Avertir("Saisissez un intitulé pour chaque créance retenue.");
                return;
            }
            var montant = Montant.DepuisTexte(montantTexte);
            // Zero and negative amounts are both rejected, naming the claim in the message.
            if (montant <= 0)
            {
                Avertir("Saisissez un montant > 0 pour la créance « " + intitule + " ».");
                return;
            }
            creances.Add(new SatdCreance { Intitule = intitule, Reference = reference, DateCreance = date, Montant = montant });
        }
        // Reached when the grid has no rows at all or only blank ones.
        if (creances.Count == 0)
        {
            Avertir("Saisissez au moins une créance avec son intitulé et son montant.");
            return;
        }

        // — Tiers détenteur
        string tdType = "", tdIntitule = "", tdAdresse = "", tdCodePostal = "", tdCommune = "", tdIban = "", tdBic = "";
        // The holder fields stay empty strings, with tdType set to "", when the unknown option is
        // chosen. IBAN and BIC are filled only for a bank.
        if (_radioBanque.Checked)
        {
            if (_bqNom.Text.Trim().Length == 0)
            {
                Avertir("Saisissez le nom de la banque, ou choisissez « Non connu ».");
                return;
            }
            tdType = "BANQUE"; tdIntitule = _bqNom.Text.Trim(); tdAdresse = _bqAdresse.Text.Trim();
            tdCodePostal = _bqCp.Text.Trim(); tdCommune = _bqVille.Text.Trim(); tdIban = _bqIban.Text.Trim(); tdBic = _bqBic.Text.Trim();
        }
        else if (_radioEmployeur.Checked)
        {
            // Pattern matching covers both an empty combo and a missing selection.
            if (_comboEmployeur.SelectedItem is not Employeur employeur)
            {
                Avertir("Sélectionnez un employeur, ou choisissez « Non connu ».");
                return;
            }
            tdType = "EMPLOYEUR"; tdIntitule = employeur.RaisonSociale; tdAdresse = employeur.Adresse;
            tdCodePostal = employeur.CodePostal; tdCommune = employeur.Commune;
        }

        // — Agence comptable
        var ac = AgenceComptableService.Get();

        // — Fiche
        var satd = new Satd
        {
            EtabNumeroOpale = etab.NumeroOpale, EtabIntitule = etab.Intitule, EtabAdresse = etab.Adresse,
            EtabCodePostal = etab.CodePostal, EtabCommune = etab.Commune, EtabTelephone = etab.Telephone,
            EtabEmail = etab.Email, EtabFonctionChef = etab.FonctionChef, EtabNomChef = etab.NomChef,
            EtabLogo = etab.Logo, EtabIban = etab.Iban, EtabBic = etab.Bic, EtabOrdreCheque = etab.OrdreCheque,
            AcIntitule = ac.Intitule, AcAdresse = ac.Adresse, AcCodePostal = ac.CodePostal, AcCommune = ac.Commune,
            AcTelephone = ac.Telephone, AcEmail = ac.Email, AcFonction = ac.Fonction, AcNomComptable = ac.NomComptable,
            AcOrdreCheque = ac.OrdreCheque, AcIban = ac.Iban, AcBic = ac.Bic,
            DebIdTiers = "", DebCivilite = _debCivilite.SelectedItem?.ToString() ?? "",
            DebNom = "", DebPrenom = "", DebLibelle = _debLibelle.Text.Trim(),
            DebAdresse1 = _debAdresse1.Text.Trim(), DebAdresse2 = _debAdresse2.Text.Trim(), DebAdresse3 = _debAdresse3.Text.Trim(),
            DebCodePostal = _debCodePostal.Text.Trim(), DebVille = _debVille.Text.Trim(),
            DebDateNaissance = _debDateNaissance.Text.Trim(), DebLieuNaissance = _debLieuNaissance.Text.Trim(),
            EleveIdTiers = _eleveIdTiers.Text.Trim(), EleveNom = "", ElevePrenom = "", EleveLibelle = _eleveLibelle.Text.Trim(),
            TdType = tdType, TdIntitule = tdIntitule, TdAdresse = tdAdresse, TdCodePostal = tdCodePostal, TdCommune = tdCommune,
            TdIban = tdIban, TdBic = tdBic,
        };

        // A failure in SatdService.Creer is reported with the exception message, and the dialog
        // stays open with its input intact.
        try
        {
            SatdService.Creer(satd, creances);
        }
        catch (Exception ex)
        {
            Avertir("Création impossible : " + ex.Message);
            return;
        }
        // The confirmation reads satd.Reference after the service call, so it shows whatever value
        // the record holds at that point.
        MessageBox.Show("SATD créée : " + satd.Reference, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Static, and shown without an owner window. Every validation and creation failure in Creer
    /// goes through this one warning box.
    /// </summary>
    private static void Avertir(string message)
    {
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
