/*
 * Manages user accounts: a grid lists them, and buttons open an edit dialog to create, change or
 * delete an account. UtilisateursPanel reads the list from UserService and keeps each Utilisateur
 * in its row Tag. It rebuilds the grid after every successful change. UtilisateurEditForm checks
 * its inputs and exposes them through Result properties, which the panel reads only after an OK
 * result. Before demoting, deactivating or deleting an active administrator, the panel checks the
 * count of active administrators. It also refuses to delete the session's own account.
 */
namespace SuiviSATD.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Gestion des comptes utilisateurs (onglet « Utilisateurs », réservé à l'administrateur) :
/// création, modification, désactivation, suppression et mot de passe.
/// </summary>
internal sealed class UtilisateursPanel : UserControl
{
    public UtilisateursPanel()
    {
        BackColor = Color.White;
        Padding = new Padding(20, 16, 20, 18);

        var entete = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        // The button fields are declared further down, but C# runs field initializers before the
        // constructor body, so they already exist here.
        _ajouter.SetBounds(0, 6, 150, 32);
        _ajouter.Click += (s, e) => Ajouter();
        _modifier.SetBounds(158, 6, 96, 32);
        _modifier.Click += (s, e) => Modifier();
        _supprimer.SetBounds(262, 6, 110, 32);
        _supprimer.ForeColor = Color.FromArgb(179, 38, 30);
        _supprimer.Click += (s, e) => Supprimer();
        entete.Controls.Add(_ajouter);
        entete.Controls.Add(_modifier);
        entete.Controls.Add(_supprimer);

        _grille.Columns.Add("id", "Identifiant");
        _grille.Columns.Add("nom", "Nom");
        _grille.Columns.Add("role", "Rôle");
        _grille.Columns.Add("etat", "État");
        _grille.Columns["id"].FillWeight = 28f;
        _grille.Columns["nom"].FillWeight = 38f;
        _grille.Columns["role"].FillWeight = 22f;
        _grille.Columns["etat"].FillWeight = 16f;
        // A double-click on a data row opens the edit dialog, but only under the same
        // AppSession.EstRedacteur condition that enables the buttons. A header double-click gives
        // RowIndex -1 and is ignored.
        _grille.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && AppSession.EstRedacteur) Modifier(); };

        // The grid is added first so that the header, added last, docks to the top before the Fill
        // grid takes the remaining space.
        Controls.Add(_grille);
        Controls.Add(entete);

        // When AppSession.EstRedacteur is false, the buttons stay visible but disabled, and the
        // grid can still be read.
        if (!AppSession.EstRedacteur)
        {
            _ajouter.Enabled = false;
            _modifier.Enabled = false;
            _supprimer.Enabled = false;
        }

        Recharger();
    }

    private readonly DataGridView _grille = Ui.Grid();
    private readonly Button _ajouter = Ui.PrimaryButton("Ajouter un compte");
    private readonly Button _modifier = Ui.SecondaryButton("Modifier");
    private readonly Button _supprimer = Ui.SecondaryButton("Supprimer");

    private void Recharger()
    {
        // The grid is rebuilt from scratch on every call, so any previous selection is lost.
        _grille.Rows.Clear();
        foreach (var u in SuiviSATD.Services.UserService.Lister())
        {
            int idx = _grille.Rows.Add(u.Identifiant, u.Nom, u.Role, u.Actif ? "Actif" : "Désactivé");
            // The Tag holds the Utilisateur behind the row, and Selection reads it back instead of
            // parsing cell text.
            _grille.Rows[idx].Tag = u;
        }
    }

    /// <summary>
    /// Returns null when the grid has no current row.
    /// </summary>
    private SuiviSATD.Services.Utilisateur? Selection() =>
        _grille.CurrentRow?.Tag as SuiviSATD.Services.Utilisateur;

    private void Ajouter()
    {
        // Passing null puts the dialog in creation mode.
        using var dlg = new UtilisateurEditForm(null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // If creation throws, the message is shown and the grid is not reloaded.
            SuiviSATD.Services.UserService.CreerUtilisateur(dlg.ResultIdentifiant, dlg.ResultNom,
                dlg.ResultMotDePasse, dlg.ResultRole);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Création impossible :\n" + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Recharger();
    }

    private void Modifier()
    {
        var u = Selection();
        if (u == null) { Info("Sélectionnez un compte dans la liste."); return; }
        using var dlg = new UtilisateurEditForm(u);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Compares administrator status before and after the edit; only a change away from "active
        // administrator" is checked. Example: if the only active admin is edited to the user role,
        // the count is 1, so the edit is refused and nothing is saved.
        bool avantAdmin = u.EstAdministrateur && u.Actif;
        bool apresAdmin = dlg.ResultRole == SuiviSATD.Services.UserService.RoleAdmin && dlg.ResultActif;
        if (avantAdmin && !apresAdmin && SuiviSATD.Services.UserService.CompterAdministrateursActifs() <= 1)
        {
            Info("Impossible : il doit rester au moins un administrateur actif.");
            return;
        }

        // The Utilisateur from the row Tag is changed in place and then saved. The identifier is
        // not copied because the dialog shows it read-only when editing.
        u.Nom = dlg.ResultNom;
        u.Role = dlg.ResultRole;
        u.Actif = dlg.ResultActif;
        SuiviSATD.Services.UserService.Modifier(u);
        // An empty password result means the dialog asked for no password change.
        if (dlg.ResultMotDePasse.Length > 0)
            SuiviSATD.Services.UserService.ChangerMotDePasse(u.Id, dlg.ResultMotDePasse);
        Recharger();
    }

    private void Supprimer()
    {
        var u = Selection();
        if (u == null) { Info("Sélectionnez un compte dans la liste."); return; }
        // Null when there is no session user; the comparison is then false and this check passes.
        long? idSession = AppSession.CurrentUser?.Id;
        if (idSession == u.Id)
        {
            Info("Vous ne pouvez pas supprimer votre propre compte.");
            return;
        }
        // The count includes the account being deleted, so a value of 1 means it is the last
        // active administrator.
        if (u.EstAdministrateur && u.Actif && SuiviSATD.Services.UserService.CompterAdministrateursActifs() <= 1)
        {
            Info("Impossible : il doit rester au moins un administrateur actif.");
            return;
        }
        // The confirmation is asked last, only after every rule above has passed.
        if (MessageBox.Show($"Supprimer définitivement le compte « {u.Identifiant} » ?\r\n\r\nCette action est irréversible.",
                "Scolar SATD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            SuiviSATD.Services.UserService.SupprimerUtilisateur(u.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Suppression impossible :\n" + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Recharger();
    }

    private static void Info(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
}

/// <summary>Création / modification d'un compte utilisateur.</summary>
internal sealed class UtilisateurEditForm : Form
{
    /// <summary>
    /// True when no existing account was passed in. It turns on the identifier uniqueness check and
    /// makes a password mandatory.
    /// </summary>
    private readonly bool _creation;
    private readonly TextBox _nom = Ui.Input();
    private readonly TextBox _identifiant = Ui.Input();
    private readonly ComboBox _role = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _actif = new() { Text = "Compte actif", AutoSize = true };
    private readonly TextBox _mdp = Ui.Input();
    private readonly TextBox _mdp2 = Ui.Input();

    /// <summary>
    /// Only Valider sets these, just before an OK close; after Cancel they keep these defaults.
    /// </summary>
    public string ResultNom { get; private set; } = "";
    public string ResultIdentifiant { get; private set; } = "";
    public string ResultRole { get; private set; } = SuiviSATD.Services.UserService.RoleUtilisateur;
    public bool ResultActif { get; private set; } = true;
    public string ResultMotDePasse { get; private set; } = "";

    public UtilisateurEditForm(SuiviSATD.Services.Utilisateur? existant)
    {
        _creation = existant == null;
        Text = _creation ? "Nouvel utilisateur" : "Modifier l'utilisateur";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(440, 396);

        _mdp.UseSystemPasswordChar = true;
        _mdp2.UseSystemPasswordChar = true;
        _role.Font = new Font("Segoe UI", 9.5f);
        _role.Items.AddRange(new object[] { SuiviSATD.Services.UserService.RoleUtilisateur, SuiviSATD.Services.UserService.RoleAdmin });

        // y is the running top edge. Each Champ call places a label and its input, then returns
        // the top of the next row.
        int y = 22;
        y = Champ("Nom et prénom", _nom, 26, 388, y);
        y = Champ("Identifiant de connexion", _identifiant, 26, 388, y);
        y = Champ("Rôle", _role, 26, 388, y);
        _actif.Location = new Point(26, y);
        _actif.Font = new Font("Segoe UI", 9.5f);
        Controls.Add(_actif);
        // 34 pixels make room for the checkbox row before the password fields.
        y += 34;
        y = Champ(_creation ? "Mot de passe" : "Nouveau mot de passe (vide = inchangé)", _mdp, 26, 388, y);
        y = Champ("Confirmer le mot de passe", _mdp2, 26, 388, y);

        if (existant != null)
        {
            _nom.Text = existant.Nom;
            _identifiant.Text = existant.Identifiant;
            // An existing account's identifier cannot be edited, so the box is read-only and
            // shaded.
            _identifiant.ReadOnly = true;
            _identifiant.BackColor = Color.FromArgb(245, 246, 248);
            _role.SelectedItem = existant.Role;
            // If the stored role matches neither list entry, the first entry is selected so the
            // combo is never empty.
            if (_role.SelectedIndex < 0) _role.SelectedIndex = 0;
            _actif.Checked = existant.Actif;
        }
        else
        {
            _role.SelectedIndex = 0;
            _actif.Checked = true;
        }

        Button btnOk = Ui.SecondaryButton("Annuler");
        // The buttons sit below the last field: y is 326 after the second password row, so they
        // start at 334 inside the 396-pixel client height.
        btnOk.SetBounds(232, y + 8, 88, 32);
        btnOk.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Button btnValider = Ui.PrimaryButton("Enregistrer");
        btnValider.SetBounds(324, y + 8, 90, 32);
        btnValider.Click += (s, e) => Valider();
        Controls.Add(btnOk);
        Controls.Add(btnValider);
        AcceptButton = btnValider;
        CancelButton = btnOk;
    }

    private int Champ(string label, Control input, int x, int w, int y)
    {
        Label lbl = Ui.FieldLabel(label);
        lbl.Location = new Point(x, y);
        Controls.Add(lbl);
        // The label sits at y and the input 19 pixels below it, 25 high. Returning y+54 leaves a
        // gap before the next label. Example: starting at 22, the name input is at 41 and the next
        // field starts at 76.
        input.SetBounds(x, y + 19, w, 25);
        Controls.Add(input);
        return y + 54;
    }

    private void Valider()
    {
        string nom = _nom.Text.Trim();
        string id = _identifiant.Text.Trim();
        if (nom.Length == 0 || id.Length == 0) { Avertir("Le nom et l'identifiant sont obligatoires."); return; }
        if (_creation && SuiviSATD.Services.UserService.IdentifiantExiste(id))
        { Avertir("Cet identifiant est déjà utilisé."); return; }
        // Text in either box counts as a change request, so typing only in the confirmation box
        // still triggers the checks below.
        bool changerMdp = _mdp.Text.Length > 0 || _mdp2.Text.Length > 0;
        if (_creation && !changerMdp) { Avertir("Le mot de passe est obligatoire pour un nouveau compte."); return; }
        if (changerMdp)
        {
            // Only the first box is checked for length; the match check then forces the second to
            // agree. Example: "abc" fails here, and "abcd" with "abce" fails the match.
            if (_mdp.Text.Length < 4) { Avertir("Le mot de passe doit comporter au moins 4 caractères."); return; }
            if (_mdp.Text != _mdp2.Text) { Avertir("Les deux mots de passe ne correspondent pas."); return; }
        }
        ResultNom = nom;
        ResultIdentifiant = id;
        // Falls back to RoleUtilisateur when no role is selected.
        ResultRole = _role.SelectedItem?.ToString() ?? SuiviSATD.Services.UserService.RoleUtilisateur;
        ResultActif = _actif.Checked;
        // An empty string tells the caller to leave the password unchanged.
        ResultMotDePasse = changerMdp ? _mdp.Text : "";
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
