/*
 * Dialog for picking a tiers, with a subtitle from the caller shown in bold above the usage hint.
 * The search box, triggered by Enter or by Rechercher, fills the grid from
 * AnnuaireService.RechercherTiers with one row per result and the Tiers object kept in the row
 * Tag. Selectionner runs on a double-click, on the Sélectionner button or on the accept key. It
 * copies the current row's Tag into TiersSelectionne before closing with OK, so the property is
 * set only when the dialog ends that way.
 */
using System.Drawing;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Recherche d'un tiers (typiquement un responsable) par nom ou numéro. Le caractère %
/// sert de joker (« mar% » = commence par mar, « %tin » = finit par tin).
/// </summary>
internal sealed class RechercheTiersForm : Form
{
    /// <summary>Tiers choisi (renseigné si l'utilisateur valide la sélection).</summary>
    public Tiers? TiersSelectionne { get; private set; }

    private readonly TextBox _recherche = Ui.Input();
    private readonly DataGridView _grille = Ui.Grid();

    /// <summary>
    /// sousTitre goes as given into the bold top label, while the window title stays fixed.
    /// </summary>
    public RechercheTiersForm(string sousTitre)
    {
        Text = "Rechercher un responsable";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(560, 488);

        Controls.Add(new Label
        {
            Text = sousTitre, AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Location = new Point(16, 12)
        });
        Controls.Add(new Label
        {
            Text = "Rechercher par nom ou numéro de tiers. Le caractère % sert de joker " +
                   "(ex. : mar% pour « commence par », %tin pour « finit par »).",
            AutoSize = true,
            ForeColor = Ui.Muted,
            Location = new Point(16, 34)
        });

        _recherche.SetBounds(16, 54, 420, 26);
        // Enter in the box triggers the search, and SuppressKeyPress keeps the keystroke from
        // going on to the text box.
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
        btnRechercher.SetBounds(444, 53, 100, 29);
        btnRechercher.Click += (_, _) => Rechercher();
        Controls.Add(btnRechercher);

        _grille.Dock = DockStyle.None;
        // The layout sits lower to leave room for the subtitle at y 12. The grid runs from 96 to
        // 410, and the buttons start at 424.
        _grille.SetBounds(16, 96, 528, 314);
        _grille.Columns.Add("tiers", "Responsable");
        _grille.Columns.Add("id", "N° de tiers");
        _grille.Columns["tiers"]!.FillWeight = 75f;
        _grille.Columns["id"]!.FillWeight = 25f;
        // A double-click on the header gives RowIndex -1 and is ignored.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selectionner(); };
        Controls.Add(_grille);

        var btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.SetBounds(346, 424, 90, 34);
        btnAnnuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var ok = Ui.PrimaryButton("Sélectionner");
        ok.SetBounds(444, 424, 100, 34);
        ok.Click += (_, _) => Selectionner();

        Controls.Add(btnAnnuler);
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = btnAnnuler;
    }

    private void Rechercher()
    {
        _grille.Rows.Clear();
        foreach (var t in AnnuaireService.RechercherTiers(_recherche.Text))
        {
            int i = _grille.Rows.Add(t.NomComplet, t.IdTiers);
            // Each row carries its Tiers in Tag, and that object is what Selectionner hands back.
            _grille.Rows[i].Tag = t;
        }
        // An empty result leaves the grid blank, because the earlier rows were already cleared
        // above, and the user is told so.
        if (_grille.Rows.Count == 0)
            MessageBox.Show("Aucun tiers trouvé.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Selectionner()
    {
        // With no current row, or a row without a Tiers tag, the pattern fails. The warning then
        // appears and the dialog stays open for another choice.
        if (_grille.CurrentRow?.Tag is Tiers t) { TiersSelectionne = t; DialogResult = DialogResult.OK; Close(); return; }
        MessageBox.Show("Sélectionnez un tiers dans la liste.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
