/*
 * Builds a fixed-size dialog that collects a name, a login and a password entered twice, then
 * creates a user with the admin role through UserService. Clicking the button or pressing Enter
 * runs the validation. If validation or creation fails, a warning is shown and the form stays open
 * with its fields intact. On success the form confirms, sets DialogResult to OK and closes, so a
 * caller using ShowDialog can tell that the account was created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Premier démarrage de l'application : cette fenêtre sert à créer le compte administrateur
/// initial, qui pourra ensuite créer les autres comptes utilisateurs.
/// </summary>
internal sealed class SetupForm : System.Windows.Forms.Form
{
    private readonly TextBox _nom = new();
    private readonly TextBox _identifiant = new();
    private readonly TextBox _mdp = new() { UseSystemPasswordChar = true };
    private readonly TextBox _mdp2 = new() { UseSystemPasswordChar = true };

    public SetupForm()
    {
        Text = "Scolar SATD — Installation";
        if (Ui.AppIcon is { } ico) Icon = ico;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(460, 430);

        Controls.Add(new Label { Text = "Installation de Scolar SATD", Font = new Font("Segoe UI", 13.5f, FontStyle.Bold), Location = new Point(28, 22), AutoSize = true });
        Controls.Add(new Label
        {
            Text = "Première utilisation. Créez le compte administrateur : c'est lui qui pourra ensuite créer les autres comptes utilisateurs.",
            Location = new Point(28, 56), Size = new Size(404, 44), ForeColor = Color.FromArgb(90, 90, 90)
        });

        // Each AddField call moves down 62 pixels, so the rows start at 116, 178, 240 and 302. y
        // ends at 364, which puts the button at 372 and its bottom edge at 408, inside the
        // 430-pixel client height.
        int y = 116;
        y = AddField("Nom et prénom", _nom, 28, 404, y);
        y = AddField("Identifiant de connexion", _identifiant, 28, 404, y);
        y = AddField("Mot de passe", _mdp, 28, 404, y);
        y = AddField("Confirmer le mot de passe", _mdp2, 28, 404, y);

        var ok = new Button { Text = "Créer le compte administrateur", Location = new Point(28, y + 8), Size = new Size(404, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0x1A, 0x5F, 0xB4), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) => Valider();
        Controls.Add(ok);
        // Pressing Enter in any text box triggers the button and so runs Valider.
        AcceptButton = ok;
    }

    /// <summary>
    /// Puts the label at y and the box 20 pixels below it, with a height of 26. Returns the top of
    /// the next row.
    /// </summary>
    private int AddField(string label, TextBox box, int x, int w, int y)
    {
        Controls.Add(new Label { Text = label, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        box.SetBounds(x, y + 20, w, 26);
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
        return y + 62;
    }

    private void Valider()
    {
        // Only the name and login are trimmed. The passwords are checked and stored exactly as
        // typed, so spaces count toward the 4-character minimum.
        string nom = _nom.Text.Trim(), id = _identifiant.Text.Trim();
        if (nom.Length == 0 || id.Length == 0) { Avertir("Le nom et l'identifiant sont obligatoires."); return; }
        if (_mdp.Text.Length < 4) { Avertir("Le mot de passe doit comporter au moins 4 caractères."); return; }
        if (_mdp.Text != _mdp2.Text) { Avertir("Les deux mots de passe ne correspondent pas."); return; }
        try
        {
            UserService.CreerUtilisateur(id, nom, _mdp.Text, UserService.RoleAdmin);
        }
        catch (Exception ex) { Avertir("Création du compte impossible :\n" + ex.Message); return; }

        MessageBox.Show("Compte administrateur créé. Vous pouvez maintenant vous connecter.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string message) => MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
