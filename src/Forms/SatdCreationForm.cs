/*
 * Builds a fixed-layout dialog that gathers everything needed for a SATD and passes a filled-in
 * Satd, with its selected debts, to SatdService.Creer. Choosing a pupil, either through the
 * constructor or the search dialog, runs ChargerEleve. It fills the debt grid, the list of
 * responsible adults and the establishment lookup, and stores the pupil, Op@le number and
 * establishment in fields that Creer reads later. Checking a responsible adult reloads the bank
 * list, the holder radios switch which panel is shown, and each tick in the grid recomputes the
 * total. Creer checks the inputs in a fixed order, copies every value into the Satd, and closes
 * with OK only if the service call succeeds.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Création normalisée d'une SATD : l'utilisateur choisit l'élève, coche les émoluments
/// impayés à recouvrir, retient le responsable débiteur, indique naissance et tiers
/// détenteur. Tout le reste (établissement, créancier, références) est repris des
/// Réglages — la SATD enregistre la valeur retenue, sans lien ouvert.
/// </summary>
internal sealed class SatdCreationForm : Form
{
    /// <summary>
    /// Column order inc, intitule, reference, date, montant is what Rows.Add in ChargerEleve relies
    /// on; each row's Tag holds its Creance so totals and creation use the decimal amount, not the
    /// formatted text.
    /// </summary>
    private readonly DataGridView _grilleCreances = Ui.Grid();
    private readonly Label _lblEleve = new();
    private readonly Label _lblEtablissement = new();
    private readonly Label _lblTotal = new();
    /// <summary>
    /// Holds one radio per responsible adult. Being its own container keeps these radios in a
    /// separate group from the three holder radios on the form, so picking a debtor never unchecks
    /// the holder choice.
    /// </summary>
    private readonly Panel _panelResponsables = new();
    private readonly TextBox _debDateNaissance = Ui.Input();
    private readonly TextBox _debLieuNaissance = Ui.Input();
    /// <summary>
    /// These three radios sit directly on the form, so they form one exclusive group; exactly one
    /// holder type is chosen at a time.
    /// </summary>
    private readonly RadioButton _radioBanque = new() { Text = "Banque", AutoSize = true };
    private readonly RadioButton _radioEmployeur = new() { Text = "Employeur (recommandé)", AutoSize = true };
    private readonly RadioButton _radioInconnu = new() { Text = "Non connu (demande DDFIP)", AutoSize = true };
    private readonly Label _lblInconnu = new();
    private readonly Panel _panelBanque = new();
    private readonly Panel _panelEmployeur = new();
    private readonly ComboBox _comboBanque = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _comboEmployeur = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// DropDown rather than DropDownList so the user can type a title not in the list and apply it
    /// with the button.
    /// </summary>
    private readonly ComboBox _comboIntitule = new() { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Set only by ChargerEleve's callers and read by Creer; null means no pupil chosen yet and
    /// blocks creation.
    /// </summary>
    private Tiers? _eleve;
    private string _numeroOpale = "";
    /// <summary>
    /// Null when the pupil has no Op@le number or none of the Settings rows match it; Creer refuses
    /// to proceed in that case.
    /// </summary>
    private Etablissement? _etablissement;

    /// <summary>
    /// Opens the dialog empty; the user must pick a pupil with the button.
    /// </summary>
    public SatdCreationForm() : this(null)
    {
    }

    public SatdCreationForm(Tiers? eleveInitial)
    {
        Text = "Nouvelle SATD";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(800, 628);

        Controls.Add(new Label { Text = "Nouvelle SATD", Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            AutoSize = true, Location = new Point(24, 16) });

        // ---- Sélection de l'élève
        var btnEleve = Ui.PrimaryButton("Choisir un élève…");
        btnEleve.SetBounds(24, 48, 160, 30);
        btnEleve.Click += (_, _) => ChoisirEleve();
        Controls.Add(btnEleve);

        _lblEleve.Text = "Aucun élève sélectionné";
        _lblEleve.ForeColor = Ui.Muted;
        _lblEleve.AutoSize = true;
        _lblEleve.Location = new Point(200, 56);
        Controls.Add(_lblEleve);

        _lblEtablissement.Text = "Établissement : —";
        _lblEtablissement.ForeColor = Ui.Muted;
        _lblEtablissement.AutoSize = true;
        _lblEtablissement.Location = new Point(24, 90);
        Controls.Add(_lblEtablissement);

        // ---- Créances
        Controls.Add(TitreSection("Créances à recouvrir", 118));

        Controls.Add(new Label { Text = "Intitulé commun :", ForeColor = Ui.Muted, AutoSize = true,
            Location = new Point(372, 121) });
        _comboIntitule.Font = new Font("Segoe UI", 9.5F);
        _comboIntitule.SetBounds(476, 117, 196, 24);
        _comboIntitule.Items.AddRange(["Restauration scolaire", "Voyage scolaire", "Sortie scolaire",
            "Hébergement", "Internat", "Fournitures scolaires"]);
        // Choosing a list entry applies it at once to every unlocked row; typed text is applied
        // only through the Apply button below.
        _comboIntitule.SelectionChangeCommitted += (_, _) => AppliquerIntitule(_comboIntitule.SelectedItem?.ToString() ?? "");
        Controls.Add(_comboIntitule);
        var btnAppliquer = Ui.SecondaryButton("Appliquer");
        btnAppliquer.SetBounds(678, 116, 98, 26);
        btnAppliquer.Click += (_, _) => AppliquerIntitule(_comboIntitule.Text);
        Controls.Add(btnAppliquer);

        _grilleCreances.Dock = DockStyle.None;
        _grilleCreances.ReadOnly = false;
        _grilleCreances.SetBounds(24, 140, 752, 134);
        _grilleCreances.Columns.Add(new DataGridViewCheckBoxColumn { Name = "inc", HeaderText = "Retenir", FillWeight = 12 });
        _grilleCreances.Columns.Add("intitule", "Intitulé (à saisir)");
        _grilleCreances.Columns.Add("reference", "N° de référence");
        _grilleCreances.Columns.Add("date", "Date");
        _grilleCreances.Columns.Add("montant", "Montant dû");
        _grilleCreances.Columns["intitule"]!.FillWeight = 34;
        _grilleCreances.Columns["reference"]!.FillWeight = 22;
        _grilleCreances.Columns["date"]!.FillWeight = 16;
        _grilleCreances.Columns["montant"]!.FillWeight = 16;
        _grilleCreances.Columns["reference"]!.ReadOnly = true;
        _grilleCreances.Columns["montant"]!.ReadOnly = true;
        _grilleCreances.Columns["montant"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // A checkbox cell normally commits only when it loses focus, so without this immediate
        // commit CellValueChanged would not fire on each tick and the total would lag one click
        // behind.
        _grilleCreances.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grilleCreances.IsCurrentCellDirty) _grilleCreances.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grilleCreances.CellValueChanged += (_, _) => MettreAJourTotal();
        Controls.Add(_grilleCreances);

        _lblTotal.Text = "Total des créances retenues : —";
        _lblTotal.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _lblTotal.AutoSize = true;
        _lblTotal.Location = new Point(24, 282);
        Controls.Add(_lblTotal);

        // ---- Débiteur
        Controls.Add(TitreSection("Débiteur — responsable retenu", 310));
        _panelResponsables.SetBounds(24, 332, 752, 56);
        _panelResponsables.BackColor = Color.White;
        // Un responsable par ligne de 26 px : au-delà de deux, le panneau défile.
        _panelResponsables.AutoScroll = true;
        Controls.Add(_panelResponsables);

        // Champ takes x, width, then y: the birth date field's label sits at (24, 396) and its
        // input at (24, 416), 362 wide.
        Champ("Date de naissance du débiteur", _debDateNaissance, 24, 362, 396);
        Champ("Lieu de naissance du débiteur", _debLieuNaissance, 404, 372, 396);

        // ---- Tiers détenteur
        Controls.Add(TitreSection("Tiers détenteur", 458));
        // Checked is set before the CheckedChanged handlers are attached, so the visibility update
        // does not run here; the explicit call at the end of the constructor does it.
        _radioEmployeur.Location = new Point(24, 482);
        _radioEmployeur.Checked = true;
        _radioBanque.Location = new Point(220, 482);
        _radioInconnu.Location = new Point(320, 482);
        // Switching radios raises CheckedChanged on both the old and the new button;
        // BasculerTiersDetenteur only reads the current states, so running it twice is harmless.
        _radioEmployeur.CheckedChanged += (_, _) => BasculerTiersDetenteur();
        _radioBanque.CheckedChanged += (_, _) => BasculerTiersDetenteur();
        _radioInconnu.CheckedChanged += (_, _) => BasculerTiersDetenteur();
        Controls.Add(_radioEmployeur);
        Controls.Add(_radioBanque);
        Controls.Add(_radioInconnu);

        _lblInconnu.Text = "Le tiers détenteur sera renseigné depuis la fiche de la SATD, une fois la réponse de la DDFIP reçue.";
        _lblInconnu.ForeColor = Ui.Muted;
        _lblInconnu.AutoSize = true;
        _lblInconnu.Location = new Point(24, 518);
        Controls.Add(_lblInconnu);

        // The bank panel, employer panel and "unknown" label share the same area;
        // BasculerTiersDetenteur keeps only the one matching the checked radio visible.
        _panelBanque.SetBounds(24, 508, 752, 44);
        _comboBanque.DisplayMember = "Designation";
        _comboBanque.Font = new Font("Segoe UI", 9.5F);
        _comboBanque.SetBounds(0, 8, 540, 26);
        _panelBanque.Controls.Add(_comboBanque);
        Controls.Add(_panelBanque);

        _panelEmployeur.SetBounds(24, 508, 752, 44);
        _comboEmployeur.DisplayMember = "RaisonSociale";
        _comboEmployeur.Font = new Font("Segoe UI", 9.5F);
        _comboEmployeur.SetBounds(0, 8, 540, 26);
        var btnNouvelEmployeur = Ui.SecondaryButton("Nouvel employeur");
        btnNouvelEmployeur.SetBounds(552, 6, 150, 30);
        btnNouvelEmployeur.Click += (_, _) => NouvelEmployeur();
        _panelEmployeur.Controls.Add(_comboEmployeur);
        _panelEmployeur.Controls.Add(btnNouvelEmployeur);
        Controls.Add(_panelEmployeur);

        // ---- Boutons
        var btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.SetBounds(560, 568, 100, 34);
        btnAnnuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var btnCreer = Ui.PrimaryButton("Créer la SATD");
        btnCreer.SetBounds(668, 568, 132, 34);
        btnCreer.Click += (_, _) => Creer();
        Controls.Add(btnAnnuler);
        Controls.Add(btnCreer);

        // Applies the initial employer-only visibility, then fills the employer list so its first
        // entry is preselected.
        BasculerTiersDetenteur();
        ChargerEmployeurs();

        // Loading the pupil comes last because it needs the grid columns and the responsible panel
        // already built.
        if (eleveInitial != null)
        {
            _eleve = eleveInitial;
            ChargerEleve();
        }
    }

    private static Label TitreSection(string texte, int y)
    {
        return new Label
        {
            Text = texte,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, y)
        };
    }

    /// <summary>
    /// Adds a label at (x, y) and places the input 20 px below it, at the given width and a fixed
    /// height of 25.
    /// </summary>
    private void Champ(string label, Control input, int x, int largeur, int y)
    {
        var lbl = Ui.FieldLabel(label);
        lbl.Location = new Point(x, y);
        Controls.Add(lbl);
        input.SetBounds(x, y + 20, largeur, 25);
        Controls.Add(input);
    }

    // ------------------------------------------------------------ chargement

    private void ChoisirEleve()
    {
        using var recherche = new RechercheEleveForm();
        // A cancelled search or an OK without a selection leaves the current pupil and everything
        // loaded for it unchanged.
        if (recherche.ShowDialog(this) != DialogResult.OK || recherche.EleveSelectionne == null) return;
        _eleve = recherche.EleveSelectionne;
        ChargerEleve();
    }

    private void ChargerEleve()
    {
        // Also rebuilds every pupil-dependent control, so calling it again after a new choice
        // replaces the previous pupil's debts, adults and establishment.
        if (_eleve == null) return;

        _lblEleve.Text = _eleve.NomComplet + "   —   n° " + _eleve.IdTiers;
        _lblEleve.ForeColor = Ui.Texte;

        // créances impayées, toutes incluses par défaut — celles déjà rattachées à une
        // SATD sont verrouillées : on ne facture pas deux fois la même somme
        _grilleCreances.Rows.Clear();
        // Maps a debt reference to the reference of the SATD that already holds it; a hit locks
        // that row.
        var dejaRattachees = SatdService.ReferencesCreancesSaisies();
        foreach (var creance in AnnuaireService.CreancesEleve(_eleve.IdTiers))
        {
            // Every unpaid debt starts ticked with an empty title; the user must enter a title
            // before creation is accepted.
            var i = _grilleCreances.Rows.Add(true, "", creance.Reference, creance.Echeance,
                Montant.Formater(creance.MontantDu));
            _grilleCreances.Rows[i].Tag = creance;
            if (dejaRattachees.TryGetValue(creance.Reference, out var satdRef))
                MarquerCreanceSaisie(_grilleCreances.Rows[i], satdRef);
        }
        // Computed once after all rows are in, because locked rows have already been unticked by
        // MarquerCreanceSaisie.
        MettreAJourTotal();

        // responsables légaux — le premier est coché par défaut
        foreach (var ancien in _panelResponsables.Controls.Cast<Control>().ToList()) ancien.Dispose();
        _panelResponsables.Controls.Clear();
        var responsables = AnnuaireService.Responsables(_eleve.IdTiers);
        // Each radio is placed 26 px below the previous one: 4, 30, 56 and so on.
        var top = 4;
        foreach (var resp in responsables)
        {
            var radio = new RadioButton
            {
                Text = resp.NomComplet + "   —   n° " + resp.IdTiers,
                Tag = resp,
                AutoSize = true,
                Location = new Point(8, top)
            };
            // An unchecked radio also raises CheckedChanged, so the bank list is reloaded only for
            // the newly chosen adult.
            radio.CheckedChanged += (_, _) => { if (radio.Checked) ChargerBanques(); };
            _panelResponsables.Controls.Add(radio);
            top += 26;
        }
        // With no adults only this label is added, ResponsableSelectionne returns null, and Creer
        // stops at the debtor check.
        if (responsables.Count == 0)
        {
            _panelResponsables.Controls.Add(new Label
            {
                Text = "Attention : aucun responsable légal pour cet élève — la SATD ne peut pas être émise.",
                ForeColor = Color.FromArgb(192, 28, 40),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(8, 6)
            });
        }
        else if (_panelResponsables.Controls[0] is RadioButton premier)
        {
            premier.Checked = true;
        }

        // établissement : N° Op@le de l'élève, puis ligne correspondante des Réglages
        _numeroOpale = AnnuaireService.NumeroOpaleEleve(_eleve.IdTiers);
        // The lookup is skipped when the number is empty. If several Settings rows share the
        // number, the first one is used.
        _etablissement = _numeroOpale.Length > 0
            ? EtablissementService.Lister().FirstOrDefault(e => e.NumeroOpale == _numeroOpale)
            : null;
        if (_etablissement != null)
        {
            _lblEtablissement.Text = "Établissement : " + _etablissement.Intitule + "   (N° Op@le " + _numeroOpale + ")";
            _lblEtablissement.ForeColor = Ui.Texte;
        }
        else
        {
            _lblEtablissement.Text = "Établissement : N° Op@le « " + _numeroOpale + " » absent des Réglages — à ajouter";
            // The warning is only shown here; Creer is what actually blocks creation while
            // _etablissement is null.
            _lblEtablissement.ForeColor = Color.FromArgb(154, 108, 8);
        }
    }

    private void ChargerEmployeurs()
    {
        // Rebuilds the list from scratch and selects the first entry; with no employers,
        // SelectedItem stays null and Creer warns if Employer is chosen.
        _comboEmployeur.Items.Clear();
        foreach (var emp in EmployeurService.Lister()) _comboEmployeur.Items.Add(emp);
        if (_comboEmployeur.Items.Count > 0) _comboEmployeur.SelectedIndex = 0;
    }

    private void ChargerBanques()
    {
        _comboBanque.Items.Clear();
        // With no debtor checked, or a debtor without banks, the combo stays empty and Creer
        // refuses the Bank option.
        var resp = ResponsableSelectionne();
        if (resp != null)
            foreach (var banque in AnnuaireService.BanquesTiers(resp.IdTiers)) _comboBanque.Items.Add(banque);
        if (_comboBanque.Items.Count > 0) _comboBanque.SelectedIndex = 0;
    }

    private void NouvelEmployeur()
    {
        // The edit form fills this new object; it is inserted only when the form returns OK.
        var neuf = new Employeur();
        using var edit = new EmployeurEditForm(neuf);
        if (edit.ShowDialog(this) != DialogResult.OK) return;
        EmployeurService.Inserer(neuf);
        ChargerEmployeurs();
        // The reloaded list is searched by company name, so if two employers share a name the
        // first one is selected. With no match, the first entry chosen by ChargerEmployeurs stays
        // selected.
        for (var i = 0; i < _comboEmployeur.Items.Count; i++)
        {
            if (_comboEmployeur.Items[i] is Employeur emp && emp.RaisonSociale == neuf.RaisonSociale)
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

    private Tiers? ResponsableSelectionne()
    {
        // Labels in the panel are skipped. The Tiers stored in the checked radio's Tag is the
        // debtor used by Creer.
        foreach (Control c in _panelResponsables.Controls)
            if (c is RadioButton radio && radio.Checked && radio.Tag is Tiers tiers) return tiers;
        return null;
    }

    private void MettreAJourTotal()
    {
        // Adds up the MontantDu of ticked rows that carry a Creance. For example, ticked rows of
        // 120.50 and 45 plus a locked row give 165.50. A cell whose value is null or false does
        // not count.
        var total = 0M;
        foreach (DataGridViewRow row in _grilleCreances.Rows)
        {
            if (row.Tag is not Creance creance) continue;
            if (row.Cells["inc"].Value is true) total += creance.MontantDu;
        }
        _lblTotal.Text = "Total des créances retenues : " + Montant.Formater(total);
    }

    private void AppliquerIntitule(string valeur)
    {
        // A blank or whitespace-only title is ignored. Otherwise it overwrites every unlocked row,
        // ticked or not, including titles already typed.
        valeur = valeur.Trim();
        if (valeur.Length == 0) return;
        foreach (DataGridViewRow row in _grilleCreances.Rows)
        {
            var cell = row.Cells["intitule"];
            if (cell.ReadOnly) continue; // créance déjà rattachée : son intitulé reste figé
            cell.Value = valeur;
        }
    }

    /// <summary>Verrouille une ligne de créance déjà rattachée à une SATD :
    /// non retenable, intitulé figé, ligne teintée — l'usager voit le motif du blocage.</summary>
    private static void MarquerCreanceSaisie(DataGridViewRow row, string satdRef)
    {
        // The value is set to false first so that the total and Creer, which both read this cell,
        // exclude the row. The ReadOnly flags then stop the user from ticking it again, and
        // AppliquerIntitule checks them to skip the row.
        row.Cells["inc"].Value = false;
        row.Cells["inc"].ReadOnly = true;
        row.Cells["intitule"].Value = "Déjà rattachée à " + satdRef;
        row.Cells["intitule"].ReadOnly = true;
        row.DefaultCellStyle.BackColor = Color.FromArgb(0xFC, 0xE8, 0xD3);
        row.DefaultCellStyle.ForeColor = Color.FromArgb(0x9A, 0x54, 0x08);
    }

    // ------------------------------------------------------------ création

    private void Creer()
    {
        // Checks run in order: pupil, establishment, debtor, debts, holder. The first failure
        // shows a warning and leaves the form open with every entry intact.
        if (_eleve == null) { Avertir("Choisissez d'abord un élève."); return; }
        if (_etablissement == null)
        {
            Avertir("L'établissement de cet élève (N° Op@le « " + _numeroOpale +
                    " ») n'est pas enregistré dans les Réglages. Ajoutez-le avant de créer la SATD.");
            return;
        }

        var debiteur = ResponsableSelectionne();
        if (debiteur == null) { Avertir("Sélectionnez le responsable débiteur."); return; }

        var creances = new List<SatdCreance>();
        foreach (DataGridViewRow row in _grilleCreances.Rows)
        {
            // Only ticked, Creance-tagged rows are kept. One ticked row with an empty title
            // cancels the whole creation, even after earlier rows were accepted.
            if (row.Tag is not Creance creance) continue;
            if (row.Cells["inc"].Value is not true) continue;
            var intitule = (row.Cells["intitule"].Value?.ToString() ?? "").Trim();
            if (intitule.Length == 0) { Avertir("Saisissez un intitulé pour chaque créance retenue."); return; }
            creances.Add(new SatdCreance
            {
                Intitule = intitule,
                Reference = creance.Reference,
                DateCreance = (row.Cells["date"].Value?.ToString() ?? "").Trim(),
                Montant = creance.MontantDu
            });
        }
        if (creances.Count == 0) { Avertir("Retenez au moins une créance."); return; }

        // These stay empty when "Unknown" is checked, so the Satd is saved with an empty holder
        // type for later completion.
        var tdType = "";
        var tdIntitule = "";
        var tdAdresse = "";
        var tdCp = "";
        var tdCommune = "";
        var tdIban = "";
        var tdBic = "";
        if (_radioBanque.Checked)
        {
            // A bank is required only when Bank is checked; the message points to "Unknown" as the
            // alternative.
            if (_comboBanque.SelectedItem is not Banque banque)
            {
                Avertir("Sélectionnez la banque, ou choisissez « Non connu » pour la déterminer plus tard via la DDFIP.");
                return;
            }
            tdType = "BANQUE";
            tdIntitule = banque.Nom;
            tdIban = banque.Iban;
            tdBic = banque.Bic;
            tdAdresse = banque.Adresse;
            tdCp = banque.CodePostal;
            tdCommune = banque.Ville;
        }
        else if (_radioEmployeur.Checked)
        {
            if (_comboEmployeur.SelectedItem is not Employeur employeur)
            {
                Avertir("Sélectionnez l'employeur, ou choisissez « Non connu » pour le déterminer plus tard via la DDFIP.");
                return;
            }
            // An employer has no IBAN or BIC here, so those two fields stay empty for this holder
            // type.
            tdType = "EMPLOYEUR";
            tdIntitule = employeur.RaisonSociale;
            tdAdresse = employeur.Adresse;
            tdCp = employeur.CodePostal;
            tdCommune = employeur.Commune;
        }

        var etablissement = _etablissement;
        var comptable = AgenceComptableService.Get();

        // Every value is copied field by field into the Satd, so later edits to the Settings or
        // directory entries do not change this record.
        var satd = new Satd
        {
            // établissement — repris des Réglages, enregistré tel quel
            EtabNumeroOpale = etablissement.NumeroOpale,
            EtabIntitule = etablissement.Intitule,
            EtabAdresse = etablissement.Adresse,
            EtabCodePostal = etablissement.CodePostal,
            EtabCommune = etablissement.Commune,
            EtabTelephone = etablissement.Telephone,
            EtabEmail = etablissement.Email,
            EtabFonctionChef = etablissement.FonctionChef,
            EtabNomChef = etablissement.NomChef,
            EtabLogo = etablissement.Logo,
            EtabIban = etablissement.Iban,
            EtabBic = etablissement.Bic,
            EtabOrdreCheque = etablissement.OrdreCheque,

            // créancier
            AcIntitule = comptable.Intitule,
            AcAdresse = comptable.Adresse,
            AcCodePostal = comptable.CodePostal,
            AcCommune = comptable.Commune,
            AcTelephone = comptable.Telephone,
            AcEmail = comptable.Email,
            AcFonction = comptable.Fonction,
            AcNomComptable = comptable.NomComptable,
            AcOrdreCheque = comptable.OrdreCheque,
            AcIban = comptable.Iban,
            AcBic = comptable.Bic,

            // débiteur
            DebIdTiers = debiteur.IdTiers,
            DebCivilite = debiteur.Civilite,
            DebNom = debiteur.Nom,
            DebPrenom = debiteur.Prenom,
            DebLibelle = debiteur.NomComplet,
            DebAdresse1 = debiteur.Adresse1,
            DebAdresse2 = debiteur.Adresse2,
            DebAdresse3 = debiteur.Adresse3,
            DebCodePostal = debiteur.CodePostal,
            DebVille = debiteur.Ville,
            DebDateNaissance = _debDateNaissance.Text.Trim(),
            DebLieuNaissance = _debLieuNaissance.Text.Trim(),

            // élève
            EleveIdTiers = _eleve.IdTiers,
            EleveNom = _eleve.Nom,
            ElevePrenom = _eleve.Prenom,
            EleveLibelle = _eleve.NomComplet,

            // tiers détenteur
            TdType = tdType,
            TdIntitule = tdIntitule,
            TdAdresse = tdAdresse,
            TdCodePostal = tdCp,
            TdCommune = tdCommune,
            TdIban = tdIban,
            TdBic = tdBic
        };

        try
        {
            // Any exception from the service is shown with its message, and the form stays open so
            // the user can correct the data and try again.
            SatdService.Creer(satd, creances);
        }
        catch (Exception ex)
        {
            Avertir("Création impossible : " + ex.Message);
            return;
        }

        // satd.Reference is read after SatdService.Creer returns; this form never sets it.
        MessageBox.Show("SATD créée : " + satd.Reference, "Scolar SATD",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // OK is returned only on this path, so the caller can tell a created SATD from a cancel or
        // a closed window.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Shared by all validation and failure messages so they use the same caption and warning icon.
    /// </summary>
    private static void Avertir(string message)
    {
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

}
