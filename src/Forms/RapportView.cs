/*
 * Generates a PDF report of SATD records, either for all establishments or for one chosen from a
 * list, and saves it where the user picks. On construction, the list is filled from SatdService.
 * MajEtat then enables or disables the list and sets a hint to match the checked radio button.
 * Generer reloads all records and filters them when one establishment is chosen. It then asks for
 * a file name, hands the records to RapportPdf and opens the result.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Onglet « Rapport » : génère un rapport PDF des SATD, soit sur tous les
/// établissements, soit sur un établissement choisi.
/// </summary>
internal sealed class RapportView : UserControl
{
    /// <summary>
    /// Both radio buttons sit in this control, so checking one unchecks the other, and each change
    /// fires MajEtat.
    /// </summary>
    private readonly RadioButton _radioComplet = new() { Text = "Rapport complet — tous les établissements", AutoSize = true };
    private readonly RadioButton _radioEtab = new() { Text = "Rapport d'un seul établissement", AutoSize = true };
    private readonly ComboBox _comboEtab = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _generer = Ui.PrimaryButton("Générer le rapport");
    private readonly Label _info = new();

    public RapportView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;

        Controls.Add(new Label
        {
            Text = "Rapport",
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(26, 22)
        });
        Controls.Add(new Label
        {
            Text = "Génère un rapport de suivi des SATD au format PDF (synthèse, statuts, établissements, détail).",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(26, 52)
        });

        // Périmètre.
        Controls.Add(new Label
        {
            Text = "Périmètre du rapport",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(26, 94)
        });

        _radioComplet.Location = new Point(28, 122);
        _radioComplet.Checked = true;
        _radioComplet.CheckedChanged += (_, _) => MajEtat();
        Controls.Add(_radioComplet);

        _radioEtab.Location = new Point(28, 150);
        _radioEtab.CheckedChanged += (_, _) => MajEtat();
        Controls.Add(_radioEtab);

        _comboEtab.Font = new Font("Segoe UI", 9.5f);
        _comboEtab.SetBounds(48, 176, 430, 26);
        Controls.Add(_comboEtab);

        // Action.
        _generer.SetBounds(26, 230, 200, 36);
        _generer.Click += (_, _) => Generer();
        Controls.Add(_generer);

        _info.ForeColor = Ui.Muted;
        _info.AutoSize = true;
        _info.Location = new Point(26, 282);
        Controls.Add(_info);

        ChargerEtablissements();
        MajEtat();
    }

    private void ChargerEtablissements()
    {
        _comboEtab.Items.Clear();
        // Blank names are dropped and duplicates merged, so each establishment appears once, in
        // alphabetical order. The first one is preselected when the list is not empty.
        var etabs = SatdService.Lister().Select(s => s.Etablissement)
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToArray();
        _comboEtab.Items.AddRange(etabs);
        if (_comboEtab.Items.Count > 0) _comboEtab.SelectedIndex = 0;
    }

    private void MajEtat()
    {
        // The list matters only in single-establishment mode. The hint shows whenever the list is
        // empty, in either mode.
        _comboEtab.Enabled = _radioEtab.Checked;
        _info.Text = _comboEtab.Items.Count == 0 ? "Aucun établissement n'a encore de SATD." : "";
    }

    private void Generer()
    {
        // Records are read again on each click rather than reused from the list built at
        // construction.
        var toutes = SatdService.Lister();
        string titre;
        IReadOnlyList<SatdResume> sousEnsemble;
        bool complet;

        if (_radioEtab.Checked)
        {
            // Catches the empty list, where nothing can be selected, so no report starts without
            // an establishment.
            if (_comboEtab.SelectedItem is not string etab)
            {
                Info("Choisissez un établissement dans la liste.");
                return;
            }
            titre = etab;
            // Filtering uses exact string equality with the name shown in the list.
            sousEnsemble = toutes.Where(s => s.Etablissement == etab).ToList();
            complet = false;
        }
        else
        {
            titre = "tous les établissements";
            sousEnsemble = toutes;
            complet = true;
        }

        // The suggested name depends on the scope. For example, "Collège du Parc" gives
        // "rapport-Collège-du-Parc.pdf".
        using var dlg = new SaveFileDialog
        {
            Filter = "Fichier PDF (*.pdf)|*.pdf",
            FileName = complet ? "rapport-satd.pdf" : $"rapport-{NomFichier(titre)}.pdf"
        };
        // Cancelling the save dialog ends here without writing anything.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            RapportPdf.Generer(titre, sousEnsemble, complet, dlg.FileName);
            // Opens the finished PDF with the system's default viewer. An exception from either
            // generation or opening is shown in the same error message.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Erreur("Génération du rapport impossible : " + ex.Message);
        }
    }

    /// Nom de fichier sûr.
    private static string NomFichier(string valeur)
    {
        // Each character Windows forbids in file names, and then each space, becomes a hyphen. For
        // example, "A/B C" becomes "A-B-C".
        foreach (var c in Path.GetInvalidFileNameChars()) valeur = valeur.Replace(c, '-');
        return valeur.Replace(' ', '-');
    }

    private static void Info(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static void Erreur(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
