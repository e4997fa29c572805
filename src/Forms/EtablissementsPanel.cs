/*
 * Lists establishments in a grid with add, edit and delete buttons. Each row keeps its
 * establishment Id in Tag, and SelectionId reads it back for editing and deleting. Each confirmed
 * change is sent to EtablissementService and then rebuilds the grid with Recharger. When
 * AppSession.EstRedacteur is false, the buttons are disabled and a double-click does nothing.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Gestion des établissements.</summary>
internal sealed class EtablissementsPanel : UserControl
{
    private readonly DataGridView _grille = Ui.Grid();
    private readonly Button _ajouter = Ui.PrimaryButton("Ajouter");
    private readonly Button _modifier = Ui.SecondaryButton("Modifier");
    private readonly Button _supprimer = Ui.SecondaryButton("Supprimer");

    public EtablissementsPanel()
    {
        BackColor = Color.White;
        Padding = new Padding(20, 16, 20, 18);

        Panel barre = new() { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        _ajouter.SetBounds(0, 6, 96, 32);
        _ajouter.Click += (_, _) => Ajouter();
        _modifier.SetBounds(104, 6, 96, 32);
        _modifier.Click += (_, _) => Modifier();
        _supprimer.SetBounds(208, 6, 100, 32);
        _supprimer.Click += (_, _) => Supprimer();
        barre.Controls.Add(_ajouter);
        barre.Controls.Add(_modifier);
        barre.Controls.Add(_supprimer);

        _grille.Columns.Add("opale", "N° Op@le");
        _grille.Columns.Add("intitule", "Intitulé");
        _grille.Columns.Add("commune", "Commune");
        _grille.Columns.Add("chef", "Chef d'établissement");
        // In Fill mode these weights are relative: out of a total of 116, the intitulé column gets
        // 40/116, or about 34% of the width.
        _grille.Columns["opale"].FillWeight = 22;
        _grille.Columns["intitule"].FillWeight = 40;
        _grille.Columns["commune"].FillWeight = 22;
        _grille.Columns["chef"].FillWeight = 32;
        _grille.CellDoubleClick += (_, e) =>
        {
            // A RowIndex of -1 is the header row, so clicking a header never opens the editor.
            if (e.RowIndex >= 0 && AppSession.EstRedacteur) Modifier();
        };

        Controls.Add(_grille);
        Controls.Add(barre);

        if (!AppSession.EstRedacteur)
        {
            _ajouter.Enabled = false;
            _modifier.Enabled = false;
            _supprimer.Enabled = false;
        }
        // Fills the grid once at construction; after that, only a completed action refreshes it.
        Recharger();
    }

    private void Recharger()
    {
        _grille.Rows.Clear();
        foreach (Etablissement e in EtablissementService.Lister())
        {
            int idx = _grille.Rows.Add(e.NumeroOpale, e.Intitule, e.Commune, FormatChef(e));
            // The Id is kept in Tag so the displayed text is never used to find the record;
            // SelectionId only accepts a long here.
            _grille.Rows[idx].Tag = e.Id;
        }
    }

    /// <summary>
    /// Returns an empty cell when there is no name, even if a function is set; Trim removes the
    /// leading space when the function is empty.
    /// </summary>
    private static string FormatChef(Etablissement e) =>
        string.IsNullOrWhiteSpace(e.NomChef) ? "" : $"{e.FonctionChef} {e.NomChef}".Trim();

    /// <summary>
    /// Gives null when there is no current row or its Tag is not a long.
    /// </summary>
    private long? SelectionId() => _grille.CurrentRow?.Tag is long id ? id : null;

    private void Ajouter()
    {
        // The new object is filled in by the dialog and inserted only if the dialog returns OK.
        Etablissement etablissement = new();
        using EtablissementEditForm dlg = new(etablissement);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            EtablissementService.Inserer(etablissement);
            Recharger();
        }
    }

    private void Modifier()
    {
        long? id = SelectionId();
        if (id is null) { Info("Sélectionnez un établissement dans la liste."); return; }
        Etablissement? etablissement = EtablissementService.Get(id.Value);
        // If the selected record no longer exists, the grid is just refreshed, with no message.
        if (etablissement is null) { Recharger(); return; }
        using EtablissementEditForm dlg = new(etablissement);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // The dialog has already changed the fetched object; it is saved only on OK and is
            // dropped if the dialog is cancelled.
            EtablissementService.Modifier(etablissement);
            Recharger();
        }
    }

    private void Supprimer()
    {
        long? id = SelectionId();
        if (id is null) { Info("Sélectionnez un établissement dans la liste."); return; }
        if (MessageBox.Show("Supprimer cet établissement ?", "Scolar SATD",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Deletes by Id only after the user answers Yes, then refreshes the grid.
        EtablissementService.Supprimer(id.Value);
        Recharger();
    }

    private static void Info(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
