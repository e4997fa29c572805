/*
 * Shows the pupils returned by AnnuaireService.ElevesSansResponsable in a grid, where each row
 * carries its record in Tag. The user can link the selected pupil to a third party chosen in a
 * search dialog, or export the loaded list to CSV or PDF. Recharger fills both the grid and the
 * _liste field. The exports read _liste rather than the grid, so they write exactly what the last
 * load returned. After a link is added, Recharger runs again so the grid shows the service's new
 * result. The link button is enabled only when AppSession.EstRedacteur is true at construction.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Élèves ayant au moins une créance "416000" mais sans aucun lien de fonction dans l'annuaire.</summary>
internal sealed class ElevesSansResponsableView : UserControl
{
    private readonly DataGridView _grille = Ui.Grid();
    private readonly Label _compte = new();
    /// <summary>
    /// Holds the records behind the grid and feeds both exports. When a load fails it is replaced
    /// by an empty list, so the exports then answer that the list is empty.
    /// </summary>
    private List<EleveSansResponsable> _liste = new();

    public ElevesSansResponsableView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(26, 22, 26, 20);

        var titre = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        var titreLabel = Ui.TitleLabel("Élèves sans responsable");
        titreLabel.Location = new Point(0, 0);
        titre.Controls.Add(titreLabel);
        titre.Controls.Add(new Label
        {
            Text = "Élèves ayant une créance 416000 mais aucun responsable légal — aucune SATD ne peut être émise pour eux en l'état.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(0, 34)
        });

        var barre = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
        var rattacher = Ui.PrimaryButton("Rattacher à un responsable");
        rattacher.SetBounds(0, 7, 210, 32);
        rattacher.Enabled = AppSession.EstRedacteur;
        rattacher.Click += (s, e) => Rattacher();
        var csv = Ui.SecondaryButton("Exporter en CSV");
        csv.SetBounds(222, 7, 140, 32);
        csv.Click += (s, e) => ExporterCsv();
        var pdf = Ui.SecondaryButton("Exporter en PDF");
        pdf.SetBounds(370, 7, 140, 32);
        pdf.Click += (s, e) => ExporterPdf();
        _compte.AutoSize = true;
        _compte.ForeColor = Ui.Muted;
        _compte.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _compte.Location = new Point(524, 15);
        barre.Controls.Add(rattacher);
        barre.Controls.Add(csv);
        barre.Controls.Add(pdf);
        barre.Controls.Add(_compte);

        _grille.Columns.Add("id", "N° élève");
        _grille.Columns.Add("eleve", "Élève");
        _grille.Columns.Add("nb", "Créances");
        _grille.Columns.Add("total", "Total dû");
        _grille.Columns["id"].FillWeight = 20F;
        _grille.Columns["eleve"].FillWeight = 50F;
        _grille.Columns["nb"].FillWeight = 14F;
        _grille.Columns["total"].FillWeight = 16F;
        _grille.Columns["nb"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grille.Columns["total"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // WinForms docks the last-added control first, so titre sits at the very top, barre sits
        // under it, and the Fill grid takes the remaining space.
        Controls.Add(_grille);
        Controls.Add(barre);
        Controls.Add(titre);
        Recharger();
    }

    private void Recharger()
    {
        // The rows are cleared before the read, so a failed load leaves an empty grid with the
        // error shown in the count label instead of stale rows.
        _grille.Rows.Clear();
        try
        {
            _liste = AnnuaireService.ElevesSansResponsable();
        }
        catch (Exception ex)
        {
            _liste = new List<EleveSansResponsable>();
            _compte.Text = "Lecture impossible : " + ex.Message;
            return;
        }
        foreach (var e in _liste)
        {
            var i = _grille.Rows.Add(e.IdTiers, e.NomComplet, e.NbCreances, Montant.Formater(e.TotalDu));
            // Tag keeps the record itself, so Rattacher gets the pupil from the current row
            // without querying again.
            _grille.Rows[i].Tag = e;
        }
        _compte.Text = _liste.Count == 0 ? "Aucun élève sans responsable." : $"{_liste.Count} élève(s) concerné(s).";
    }

    private void Rattacher()
    {
        // This covers both cases: no current row at all, or a row whose Tag is not a pupil record.
        if (_grille.CurrentRow?.Tag is not EleveSansResponsable eleve)
        {
            Info("Sélectionnez d'abord un élève dans la liste.");
            return;
        }
        using var recherche = new RechercheTiersForm($"Responsable légal à rattacher à l'élève {eleve.NomComplet}");
        if (recherche.ShowDialog(this) != DialogResult.OK || recherche.TiersSelectionne is not Tiers responsable)
            return;
        // The search dialog can return any third party, including the pupil themself; the two ids
        // are compared to stop that link.
        if (responsable.IdTiers == eleve.IdTiers)
        {
            Erreur("L'élève ne peut pas être son propre responsable.");
            return;
        }
        try
        {
            RattachementService.Ajouter(eleve.IdTiers, responsable.IdTiers);
            // The grid is reloaded before the confirmation appears. If Ajouter throws, the reload
            // is skipped and the grid keeps its previous rows.
            Recharger();
            Info($"L'élève {eleve.NomComplet} est désormais rattaché au responsable {responsable.NomComplet}. Il n'apparaît plus dans cette liste.");
        }
        catch (Exception ex)
        {
            Erreur("Rattachement impossible : " + ex.Message);
        }
    }

    private void ExporterCsv()
    {
        if (_liste.Count == 0) { Info("La liste est vide."); return; }
        using var d = new SaveFileDialog { Filter = "Fichier CSV (*.csv)|*.csv", FileName = "eleves-sans-responsable.csv" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Totals use the fr-FR format with two decimals, so 1234.5 becomes "1234,50". The
            // decimal comma does not clash with the ';' separator.
            var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("N° élève;Élève;Créances;Total dû");
            foreach (var e in _liste)
                sb.AppendLine(string.Join(";", Csv(e.IdTiers), Csv(e.NomComplet), e.NbCreances, e.TotalDu.ToString("0.00", fr)));
            // Encoding.UTF8 writes a byte-order mark before the text.
            System.IO.File.WriteAllText(d.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            Info("Liste exportée :\n" + d.FileName);
        }
        catch (Exception ex) { Erreur("Export impossible : " + ex.Message); }
    }

    private void ExporterPdf()
    {
        if (_liste.Count == 0) { Info("La liste est vide."); return; }
        using var d = new SaveFileDialog { Filter = "Fichier PDF (*.pdf)|*.pdf", FileName = "eleves-sans-responsable.pdf" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            ListePdf.ElevesSansResponsable(_liste, d.FileName);
            // The saved PDF is opened with the shell's default handler. If that launch fails, the
            // error is reported as a PDF export failure even though the file was already written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(d.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Erreur("Export PDF impossible : " + ex.Message); }
    }

    /// <summary>
    /// A value is quoted only when it contains ';', '"' or a newline, and inner quotes are doubled.
    /// For example, Dupont "Jr" becomes "Dupont ""Jr""".
    /// </summary>
    private static string Csv(string v) =>
        v.Contains(';') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    private static void Info(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
    private static void Erreur(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
