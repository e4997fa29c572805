/*
 * Dialog that lets the user look up a student, lists the matches in a grid and returns the one
 * chosen. Pressing Enter in the box or clicking Rechercher refills the grid from
 * AnnuaireService.RechercherEleves, and each returned Tiers is stored in its row's Tag.
 * Double-clicking a row, clicking Sélectionner or pressing the accept key reads that Tag into
 * EleveSelectionne and closes with OK. Annuler closes with Cancel and leaves the property null.
 */
using System.Drawing;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Recherche d'un élève par nom ou numéro de tiers. Le caractère % sert de joker
/// (« mar% » = commence par mar, « %tin » = finit par tin).
/// </summary>
internal sealed class RechercheEleveForm : Form
{
    /// <summary>Élève choisi (renseigné si l'utilisateur valide la sélection).</summary>
    public Tiers? EleveSelectionne { get; private set; }

    private readonly TextBox _recherche = Ui.Input();
    private readonly DataGridView _grille = Ui.Grid();

    public RechercheEleveForm()
    {
        Text = "Rechercher un élève";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(560, 470);

        Controls.Add(new Label
        {
            Text = "Rechercher par nom ou numéro de tiers. Le caractère % sert de joker " +
                   "(ex. : mar% pour « commence par », %tin pour « finit par »).",
            AutoSize = true,
            ForeColor = Ui.Muted,
            Location = new Point(16, 14)
        });

        _recherche.SetBounds(16, 36, 420, 26);
        // Enter runs the search from the text box, and SuppressKeyPress stops the key from also
        // being handled as a typed character.
        _recherche.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Rechercher();
                e.SuppressKeyPress = true;
            }
        };
        Controls.Add(_recherche);

        var btnRechercher = Ui.SecondaryButton("Rechercher");
        btnRechercher.SetBounds(444, 35, 100, 29);
        btnRechercher.Click += (_, _) => Rechercher();
        Controls.Add(btnRechercher);

        _grille.Dock = DockStyle.None;
        _grille.SetBounds(16, 78, 528, 314);
        _grille.Columns.Add("eleve", "Élève");
        _grille.Columns.Add("id", "N° de tiers");
        _grille.Columns["eleve"]!.FillWeight = 75f;
        _grille.Columns["id"]!.FillWeight = 25f;
        // RowIndex is -1 when the column header is double-clicked, so only a double-click on a
        // data row selects.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selectionner(); };
        Controls.Add(_grille);

        var btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.SetBounds(346, 406, 90, 34);
        btnAnnuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var ok = Ui.PrimaryButton("Sélectionner");
        ok.SetBounds(444, 406, 100, 34);
        ok.Click += (_, _) => Selectionner();

        Controls.Add(btnAnnuler);
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = btnAnnuler;
    }

    private void Rechercher()
    {
        // Clearing first means each search replaces the previous results instead of adding to
        // them.
        _grille.Rows.Clear();
        foreach (var e in AnnuaireService.RechercherEleves(_recherche.Text))
        {
            int i = _grille.Rows.Add(e.NomComplet, e.IdTiers);
            // The Tag keeps the whole Tiers, so Selectionner can return it without rebuilding it
            // from the displayed text.
            _grille.Rows[i].Tag = e;
        }
        if (_grille.Rows.Count == 0)
            MessageBox.Show("Aucun élève trouvé.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Selectionner()
    {
        // CurrentRow is null when the grid is empty, and the Tag check rejects any row not filled
        // by Rechercher. In both cases the warning below appears and the dialog stays open.
        if (_grille.CurrentRow?.Tag is Tiers e) { EleveSelectionne = e; DialogResult = DialogResult.OK; Close(); return; }
        MessageBox.Show("Sélectionnez un élève dans la liste.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
