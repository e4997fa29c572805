/*
 * Manages stored employers through a modal edit dialog and a grid view that offers add, modify,
 * delete, CSV export and CSV import. The dialog writes trimmed values back into the Employeur
 * instance it was given, and only after validation succeeds. The view then persists that instance
 * with EmployeurService.Inserer or Modifier and calls Recharger, which rebuilds every row from
 * EmployeurService.Lister. The write actions are disabled when AppSession.EstRedacteur is false,
 * and the double-click edit checks the same flag. The import skips names already stored or already
 * seen earlier in the file, comparing them trimmed and lower-cased.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Edits the Employeur passed to the constructor in place. The caller reads the result through
/// DialogResult and then saves the same instance.
/// </summary>
internal sealed class EmployeurEditForm : Form
{
    private readonly Employeur _employeur;
    private readonly TextBox _raisonSociale = Ui.Input();
    private readonly TextBox _adresse = Ui.Input();
    private readonly TextBox _cp = Ui.Input();
    private readonly TextBox _commune = Ui.Input();
    private readonly TextBox _tel = Ui.Input();
    private readonly TextBox _email = Ui.Input();

    public EmployeurEditForm(Employeur employeur)
    {
        _employeur = employeur;
        // An Id above zero is treated as an existing record. Zero or a negative Id gives the
        // new-employer title.
        Text = employeur.Id > 0 ? "Modifier l'employeur" : "Nouvel employeur";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(440, 410);

        // Each Champ call advances y by 54, so the six fields start at 22, 76, 130, 184, 238 and
        // 292. That ends at 346, and the buttons sit at 354, which fits in the 410-pixel client
        // height.
        int y = 22;
        y = Champ("Raison sociale", _raisonSociale, 26, 388, y);
        y = Champ("Adresse", _adresse, 26, 388, y);
        y = Champ("Code postal", _cp, 26, 388, y);
        y = Champ("Commune", _commune, 26, 388, y);
        y = Champ("Téléphone", _tel, 26, 388, y);
        y = Champ("Adresse électronique", _email, 26, 388, y);

        _raisonSociale.Text = employeur.RaisonSociale;
        _adresse.Text = employeur.Adresse;
        _cp.Text = employeur.CodePostal;
        _commune.Text = employeur.Commune;
        _tel.Text = employeur.Telephone;
        _email.Text = employeur.Email;

        var annuler = Ui.SecondaryButton("Annuler");
        annuler.SetBounds(232, y + 8, 88, 32);
        annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        var ok = Ui.PrimaryButton("Enregistrer");
        ok.SetBounds(324, y + 8, 90, 32);
        ok.Click += (s, e) => Valider();
        Controls.Add(annuler);
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = annuler;
    }

    /// <summary>
    /// Places the label at y and the input 19 pixels below it, then returns the y where the next
    /// field starts.
    /// </summary>
    private int Champ(string label, Control input, int x, int w, int y)
    {
        var l = Ui.FieldLabel(label);
        l.Location = new Point(x, y);
        Controls.Add(l);
        input.SetBounds(x, y + 19, w, 25);
        Controls.Add(input);
        return y + 54;
    }

    private void Valider()
    {
        // The trading name is the only required field. A value made only of spaces is rejected,
        // because it is trimmed before the check.
        if (_raisonSociale.Text.Trim().Length == 0)
        {
            MessageBox.Show("La raison sociale est obligatoire.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The shared instance is changed only here. Cancelling, or failing the check above, leaves
        // the caller's object untouched.
        _employeur.RaisonSociale = _raisonSociale.Text.Trim();
        _employeur.Adresse = _adresse.Text.Trim();
        _employeur.CodePostal = _cp.Text.Trim();
        _employeur.Commune = _commune.Text.Trim();
        _employeur.Telephone = _tel.Text.Trim();
        _employeur.Email = _email.Text.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>Base des employeurs, réutilisés comme tiers détenteurs des SATD.</summary>
internal sealed class EmployeursView : UserControl
{
    private readonly DataGridView _grille = Ui.Grid();
    private readonly Button _ajouter = Ui.PrimaryButton("Ajouter");
    private readonly Button _modifier = Ui.SecondaryButton("Modifier");
    private readonly Button _supprimer = Ui.SecondaryButton("Supprimer");
    private readonly Button _exporterCsv = Ui.SecondaryButton("Exporter CSV");
    private readonly Button _importerCsv = Ui.SecondaryButton("Importer CSV");

    public EmployeursView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(26, 22, 26, 20);

        var titre = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        var titreLabel = Ui.TitleLabel("Base employeurs");
        titreLabel.Location = new Point(0, 0);
        titre.Controls.Add(titreLabel);
        titre.Controls.Add(new Label
        {
            Text = "Employeurs réutilisables comme tiers détenteurs des SATD.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(0, 34)
        });

        var barre = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
        _ajouter.SetBounds(0, 8, 96, 32);
        _ajouter.Click += (s, e) => Ajouter();
        _modifier.SetBounds(104, 8, 96, 32);
        _modifier.Click += (s, e) => Modifier();
        _supprimer.SetBounds(208, 8, 100, 32);
        _supprimer.Click += (s, e) => Supprimer();
        _exporterCsv.SetBounds(332, 8, 124, 32);
        _exporterCsv.Click += (s, e) => ExporterCsv();
        _importerCsv.SetBounds(464, 8, 124, 32);
        _importerCsv.Click += (s, e) => ImporterCsv();
        barre.Controls.Add(_ajouter);
        barre.Controls.Add(_modifier);
        barre.Controls.Add(_supprimer);
        barre.Controls.Add(_exporterCsv);
        barre.Controls.Add(_importerCsv);

        _grille.Columns.Add("rs", "Raison sociale");
        _grille.Columns.Add("adr", "Adresse");
        _grille.Columns.Add("cp", "Code postal");
        _grille.Columns.Add("com", "Commune");
        _grille.Columns.Add("tel", "Téléphone");
        _grille.Columns["rs"].FillWeight = 30;
        _grille.Columns["adr"].FillWeight = 30;
        _grille.Columns["cp"].FillWeight = 14;
        _grille.Columns["com"].FillWeight = 22;
        _grille.Columns["tel"].FillWeight = 20;
        // A double-click on the header row gives RowIndex -1 and is ignored. EstRedacteur is
        // checked here because the double-click does not go through the disabled Modifier button.
        _grille.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && AppSession.EstRedacteur) Modifier(); };

        Controls.Add(_grille);
        Controls.Add(barre);
        Controls.Add(titre);

        if (!AppSession.EstRedacteur)
        {
            // Export stays enabled, so read-only users can still download the list.
            _ajouter.Enabled = _modifier.Enabled = _supprimer.Enabled = _importerCsv.Enabled = false;
        }
        Recharger();
    }

    private void Recharger()
    {
        _grille.Rows.Clear();
        foreach (var e in EmployeurService.Lister())
        {
            var i = _grille.Rows.Add(e.RaisonSociale, e.Adresse, e.CodePostal, e.Commune, e.Telephone);
            _grille.Rows[i].Tag = e;
        }
    }

    /// <summary>
    /// Returns null when there is no current row, which Modifier and Supprimer turn into a prompt.
    /// </summary>
    private Employeur? Selection() => _grille.CurrentRow?.Tag as Employeur;

    private void Ajouter()
    {
        var e = new Employeur();
        using var f = new EmployeurEditForm(e);
        // A new instance is inserted only on OK. If the dialog is cancelled, the instance is
        // simply dropped.
        if (f.ShowDialog(this) == DialogResult.OK) { EmployeurService.Inserer(e); Recharger(); }
    }

    private void Modifier()
    {
        if (Selection() is not Employeur e) { Info("Sélectionnez un employeur dans la liste."); return; }
        using var f = new EmployeurEditForm(e);
        // The object edited here is the one stored in the row's Tag. The reload then replaces
        // every row with fresh instances from the service.
        if (f.ShowDialog(this) == DialogResult.OK) { EmployeurService.Modifier(e); Recharger(); }
    }

    private void Supprimer()
    {
        if (Selection() is not Employeur e) { Info("Sélectionnez un employeur dans la liste."); return; }
        if (MessageBox.Show("Supprimer cet employeur ?", "Scolar SATD", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // The delete goes by Id. The grid is then rebuilt, so the removed row disappears.
            EmployeurService.Supprimer(e.Id);
            Recharger();
        }
    }

    private void ExporterCsv()
    {
        // Exports a fresh list from the service rather than the grid, and includes the Email
        // field, which the grid does not show.
        var liste = EmployeurService.Lister();
        if (liste.Count == 0) { Info("Aucun employeur à exporter."); return; }
        using var d = new SaveFileDialog { Filter = "Fichier CSV (*.csv)|*.csv", FileName = "employeurs.csv" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Raison sociale;Adresse;Code postal;Commune;Téléphone;Email");
            foreach (var e in liste)
                sb.AppendLine(string.Join(";", Csv(e.RaisonSociale), Csv(e.Adresse), Csv(e.CodePostal), Csv(e.Commune), Csv(e.Telephone), Csv(e.Email)));
            File.WriteAllText(d.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            Info($"{liste.Count} employeur(s) exporté(s) :\n{d.FileName}");
        }
        catch (Exception ex) { Erreur("Export impossible : " + ex.Message); }
    }

    /// <summary>Import d'une liste d'employeurs : ligne de titre facultative, colonnes Raison sociale ; Adresse ; Code postal ; Commune ; Téléphone ; Email dans cet ordre.</summary>
    private void ImporterCsv()
    {
        using var d = new OpenFileDialog { Filter = "Fichier CSV (*.csv)|*.csv|Tous les fichiers (*.*)|*.*", Title = "Importer une liste d'employeurs" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var lignes = TableurReader.Lire(d.FileName);
            // The first row is treated as a header only if its first cell, trimmed and
            // lower-cased, equals "raison sociale". For example, " Raison Sociale" is skipped,
            // while a file with no header starts at row 0.
            int debut = lignes.Count > 0 && lignes[0].Length > 0 && Cle(lignes[0][0]) == "raison sociale" ? 1 : 0;
            // The set starts with the names already stored, so one check catches duplicates
            // against the database and duplicates within the file.
            var existants = new HashSet<string>(EmployeurService.Lister().Select(e => Cle(e.RaisonSociale)));
            int ajoutes = 0, doublons = 0, ignorees = 0;
            for (int i = debut; i < lignes.Count; i++)
            {
                var c = lignes[i];
                var raison = Champ(c, 0);
                // Rows with an empty trading name are counted separately from duplicates and are
                // never inserted.
                if (raison.Length == 0) { ignorees++; continue; }
                // Add returns false when the key is already present. For example, "ACME" and "
                // acme " both reduce to "acme", so the second one counts as a duplicate.
                if (!existants.Add(Cle(raison)))
                {
                    doublons++;
                    continue;
                }
                // Rows are inserted one by one. If an exception occurs partway through, the
                // earlier inserts remain, while the reload and the summary are replaced by the
                // error message.
                EmployeurService.Inserer(new Employeur
                {
                    RaisonSociale = raison,
                    Adresse = Champ(c, 1),
                    CodePostal = Champ(c, 2),
                    Commune = Champ(c, 3),
                    Telephone = Champ(c, 4),
                    Email = Champ(c, 5)
                });
                ajoutes++;
            }
            Recharger();
            Info($"Import terminé : {ajoutes} employeur(s) ajouté(s), {doublons} doublon(s) ignoré(s)" + (ignorees > 0 ? $", {ignorees} ligne(s) vide(s) ignorée(s)." : "."));
        }
        catch (Exception ex) { Erreur("Import impossible : " + ex.Message); }
    }

    private static string Cle(string valeur) => valeur.Trim().ToLowerInvariant();
    /// <summary>
    /// A short row yields "" for its missing trailing columns instead of throwing.
    /// </summary>
    private static string Champ(string[] ligne, int index) => index < ligne.Length ? ligne[index].Trim() : "";
    /// <summary>
    /// Applies the same quoting rule as the pupil export: quote when the value contains ';', '"' or
    /// a newline, and double the inner quotes.
    /// </summary>
    private static string Csv(string valeur) =>
        valeur.Contains(';') || valeur.Contains('"') || valeur.Contains('\n') ? "\"" + valeur.Replace("\"", "\"\"") + "\"" : valeur;
    private static void Info(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
    private static void Erreur(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
