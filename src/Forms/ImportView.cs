/*
 * Lets the writer pick the four exported Op@le files and run a full reload of the directory on a
 * background thread, then shows the result in a banner. A second action empties the directory and
 * the import history. A grid lists, per Op@le number, the claim count and import time returned by
 * ImportService, with names looked up from EtablissementService. The constructor fills the banner
 * and the grid once. Each import or reset then refreshes the grid; the banner's text and colour
 * change as an import runs and when it ends. Both action buttons are usable only when
 * AppSession.EstRedacteur is true.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Écran Import des données Op@le : sélection des 4 fichiers exportés par Op@le,
/// import dans un ordre garantissant l'intégrité référentielle. L'annuaire est entièrement
/// rechargé ; les SATD déjà créées ne sont pas affectées.</summary>
internal sealed class ImportView : UserControl
{
    // (code, libellé) dans l'ordre d'import
    private static readonly (string Code, string Libelle)[] Fichiers =
    {
        ("YGTIA6", "Tiers — élèves et responsables"),
        ("YGTID2", "Coordonnées bancaires"),
        ("YELRECB", "Liens élève / responsable"),
        ("YGPIE1", "Créances (compte 416000)"),
    };

    /// <summary>
    /// One path box per entry of Fichiers, at the same index. Importer passes them to ImporterTout
    /// by position, so index 0 must stay YGTIA6 and index 3 must stay YGPIE1.
    /// </summary>
    private readonly TextBox[] _chemins = new TextBox[4];
    private readonly Button _boutonImporter = Ui.PrimaryButton("Lancer l'import");
    private readonly Label _resultat = new();
    private readonly DataGridView _grilleEtabs = Ui.Grid();

    public ImportView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;

        Controls.Add(new Label { Text = "Import des données Op@le", Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(26, 22) });
        Controls.Add(new Label
        {
            Text = "Sélectionnez les 4 fichiers exportés depuis Op@le (.xlsx, .xls ou .csv). " +
                   "L'annuaire est entièrement rechargé ; les SATD déjà créées ne sont pas affectées.",
            ForeColor = Ui.Muted, AutoSize = true, Location = new Point(26, 52)
        });

        // Each file row takes 62 pixels. After the four rows y is 92 + 4 × 62 = 340, so the
        // buttons sit at 346 and the banner starts at 398.
        int y = 92;
        for (int i = 0; i < 4; i++)
        {
            LigneFichier(i, y);
            y += 62;
        }

        _boutonImporter.SetBounds(26, y + 6, 200, 36);
        _boutonImporter.Click += (_, _) => Importer();
        // This rule is applied again in Importer's finally block, so a user who isn't the writer
        // never gets the button back after an import.
        _boutonImporter.Enabled = AppSession.EstRedacteur;
        Controls.Add(_boutonImporter);

        Button boutonReinit = Ui.SecondaryButton("Réinitialiser les imports");
        boutonReinit.SetBounds(240, y + 6, 210, 36);
        boutonReinit.ForeColor = Color.FromArgb(179, 38, 30);
        boutonReinit.Enabled = AppSession.EstRedacteur;
        boutonReinit.Click += (_, _) => Reinitialiser();
        Controls.Add(boutonReinit);

        if (!AppSession.EstRedacteur)
            Controls.Add(new Label { Text = "Réservé au rédacteur.", ForeColor = Color.FromArgb(154, 108, 8), AutoSize = true, Location = new Point(466, y + 17) });
        y += 58;

        // Bannière de résultat
        Panel banniere = new() { Location = new Point(26, y), Size = new Size(638, 86), BackColor = Color.FromArgb(240, 245, 251), BorderStyle = BorderStyle.FixedSingle };
        _resultat.SetBounds(14, 12, 610, 62);
        _resultat.Font = new Font("Segoe UI", 9.5F);
        _resultat.ForeColor = Ui.Texte;
        banniere.Controls.Add(_resultat);
        Controls.Add(banniere);

        // Établissements présents dans le dernier import YGPIE1 avec leur nombre de
        // créances 416000.
        int yStockTitre = y + 86 + 22;
        Controls.Add(new Label { Text = "Établissements présents dans le dernier import (YGPIE1)", Font = new Font("Segoe UI", 10F, FontStyle.Bold), AutoSize = true, Location = new Point(26, yStockTitre) });
        _grilleEtabs.Dock = DockStyle.None;
        _grilleEtabs.SetBounds(26, yStockTitre + 26, 638, 150);
        _grilleEtabs.Columns.Add("op", "N° Op@le");
        _grilleEtabs.Columns.Add("etab", "Établissement");
        _grilleEtabs.Columns.Add("nb", "Créances 416000");
        _grilleEtabs.Columns.Add("date", "Dernière importation");
        _grilleEtabs.Columns["op"].FillWeight = 18F;
        _grilleEtabs.Columns["etab"].FillWeight = 40F;
        _grilleEtabs.Columns["nb"].FillWeight = 20F;
        _grilleEtabs.Columns["date"].FillWeight = 22F;
        _grilleEtabs.Columns["nb"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        Controls.Add(_grilleEtabs);

        // The banner starts in the default text colour. Only an import or a reset later changes
        // its colour.
        AfficherEtatAnnuaire();
        RafraichirEtablissements();
    }

    /// <summary>Liste les établissements des imports avec leur nombre de créances.</summary>
    private void RafraichirEtablissements()
    {
        // The rows are cleared before the try block. If the lookup fails, the grid stays empty or
        // only partly filled, and a warning is shown.
        _grilleEtabs.Rows.Clear();
        try
        {
            // Maps Op@le number to name. If a number appears twice, the later name overwrites the
            // earlier one.
            Dictionary<string, string> intitules = new();
            foreach (Etablissement e in EtablissementService.Lister())
                intitules[e.NumeroOpale] = e.Intitule;

            // An Op@le number with no match in the map is shown with a placeholder name instead of
            // being left out.
            foreach (ImportEtablissement r in ImportService.ImportsEtablissements())
                _grilleEtabs.Rows.Add(r.NumeroOpale,
                    intitules.GetValueOrDefault(r.NumeroOpale, "— non enregistré dans les Réglages"),
                    r.NbCreances, FormatDateHeure(r.DateImport));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Liste des établissements importés indisponible : " + ex.Message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Affiche la date d'import formatée ; on retombe sur la valeur brute
    /// si ce n'est pas une date reconnue.</summary>
    private static string FormatDateHeure(string valeur)
        => DateTime.TryParse(valeur,
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out DateTime d)
            ? d.ToString("dd/MM/yyyy 'à' HH:mm")
            : valeur;

    /// <summary>
    /// Builds one file row: a label with code and title, a path box stored in _chemins[index], and
    /// a browse button. The path box can also be typed into directly.
    /// </summary>
    private void LigneFichier(int index, int y)
    {
        Controls.Add(new Label { Text = $"{Fichiers[index].Code} — {Fichiers[index].Libelle}", Font = new Font("Segoe UI", 9F, FontStyle.Bold), AutoSize = true, Location = new Point(26, y) });
        TextBox box = Ui.Input();
        box.SetBounds(26, y + 21, 520, 25);
        _chemins[index] = box;
        Controls.Add(box);
        Button parcourir = Ui.SecondaryButton("Parcourir…");
        parcourir.SetBounds(556, y + 20, 108, 28);
        // The lambda captures the parameter index, not the loop variable. Each button therefore
        // opens the dialog for its own row.
        parcourir.Click += (_, _) => Parcourir(index);
        Controls.Add(parcourir);
    }

    private void Parcourir(int index)
    {
        using OpenFileDialog dlg = new()
        {
            Title = "Choisir le fichier " + Fichiers[index].Code,
            Filter = "Fichiers Op@le (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv|Tous les fichiers (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _chemins[index].Text = dlg.FileName;
    }

    private void AfficherEtatAnnuaire()
    {
        try
        {
            ResultatImport r = ImportService.CompterAnnuaire();
            // Empty is detected as the sum of all four counts being zero; a single non-zero count
            // shows the full summary instead.
            if (r.Tiers + r.Bancaire + r.Liens + r.Creances == 0)
                _resultat.Text = "Annuaire vide — aucun import n'a encore été effectué.";
            else
                _resultat.Text = "Annuaire actuel : " + Bilan(r);
        }
        catch (Exception ex)
        {
            _resultat.Text = "État de l'annuaire indisponible : " + ex.Message;
        }
    }

    private async void Importer()
    {
        // Paths are trimmed. A box holding only spaces counts as empty and blocks the import.
        string[] fichiers = _chemins.Select(t => t.Text.Trim()).ToArray();
        if (fichiers.Any(f => f.Length == 0))
        {
            MessageBox.Show("Sélectionnez les 4 fichiers avant de lancer l'import.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (MessageBox.Show(
                "L'import va remplacer entièrement l'annuaire. Continuer ?",
                "Scolar SATD", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The button is disabled for the whole run so that a second click can't start a parallel
        // import. The reset button stays enabled.
        _boutonImporter.Enabled = false;
        _resultat.ForeColor = Ui.Muted;
        _resultat.Text = "Import en cours, veuillez patienter…";

        try
        {
            // The import runs on a thread-pool thread so the window keeps responding. The await
            // brings execution back to the UI thread before the controls are touched.
            ResultatImport bilan = await Task.Run(() =>
                ImportService.ImporterTout(fichiers[0], fichiers[1], fichiers[2], fichiers[3]));
            // The view may have been closed while the task ran. Touching a disposed control would
            // throw, so the method stops here.
            if (IsDisposed) return;
            _resultat.ForeColor = Color.FromArgb(30, 125, 52);
            _resultat.Text = "Import réussi — " + Bilan(bilan);
            RafraichirEtablissements();
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _resultat.ForeColor = Color.FromArgb(179, 38, 30);
            _resultat.Text = "Échec de l'import : " + ex.Message + "\r\nL'annuaire n'a pas été modifié.";
        }
        finally
        {
            // Restores the right from the session instead of setting true, so a user who isn't the
            // writer keeps a disabled button.
            if (!IsDisposed) _boutonImporter.Enabled = AppSession.EstRedacteur;
        }
    }

    private void Reinitialiser()
    {
        if (MessageBox.Show(
                "Cette action vide entièrement l'annuaire (tiers, coordonnées bancaires, liens et créances) ainsi que l'historique des imports.\r\n\r\nLes SATD déjà créées ne sont pas affectées.\r\n\r\nContinuer ?",
                "Scolar SATD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // Runs on the UI thread without await, so the window is blocked until ViderImports
        // returns. The banner isn't recounted from the database; it gets a fixed message.
        try
        {
            ImportService.ViderImports();
            RafraichirEtablissements();
            _resultat.ForeColor = Ui.Muted;
            _resultat.Text = "Annuaire et historique des imports vidés. Lancez un nouvel import pour recharger les données Op@le.";
        }
        catch (Exception ex)
        {
            _resultat.ForeColor = Color.FromArgb(179, 38, 30);
            _resultat.Text = "Réinitialisation impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Shared by the startup state and the success message: the four counts in file order, joined
    /// by middle dots.
    /// </summary>
    private static string Bilan(ResultatImport r)
        => $"{r.Tiers} tiers · {r.Bancaire} coordonnées bancaires · {r.Liens} liens · {r.Creances} créances (compte 416000).";
}
