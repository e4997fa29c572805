/*
 * Dialog that resets the password of an administrator account after checking its three inputs
 * locally. Valider trims the identifier, requires a password of at least 4 characters typed
 * identically twice, then calls UserService.ReinitialiserMotDePasseAdmin. A false result or an
 * exception shows a warning and keeps the dialog open. On success it records the identifier in
 * IdentifiantReinitialise, shows a confirmation and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Réinitialisation du mot de passe d'un compte <b>administrateur</b>.
/// </summary>
internal sealed class ReinitMotDePasseForm : Form
{
    /// <summary>Identifiant du compte administrateur dont le mot de passe a été réinitialisé.</summary>
    public string IdentifiantReinitialise { get; private set; } = "";

    private readonly TextBox _identifiant = new();
    private readonly TextBox _mdp = new() { UseSystemPasswordChar = true };
    private readonly TextBox _mdp2 = new() { UseSystemPasswordChar = true };

    public ReinitMotDePasseForm()
    {
        Text = "Scolar SATD — Réinitialisation du mot de passe";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(440, 350);
        if (Ui.AppIcon is { } ico) Icon = ico;

        Controls.Add(new Label
        {
            Text = "Réinitialiser le mot de passe administrateur",
            Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
            Location = new Point(28, 22),
            AutoSize = true
        });
        Controls.Add(new Label
        {
            Text = "Indiquez l'identifiant d'un compte administrateur, puis choisissez un nouveau mot de passe. " +
                   "Ce compte pourra ensuite se connecter avec.",
            Location = new Point(28, 52),
            Size = new Size(384, 44),
            ForeColor = Color.FromArgb(90, 90, 90)
        });

        // Each AddField call returns the next y: 110, then 172, then 234, then 296. The buttons
        // therefore sit at 304 and end at 340, inside the 350-pixel client area.
        int y = 110;
        y = AddField("Identifiant administrateur", _identifiant, 28, 384, y);
        y = AddField("Nouveau mot de passe", _mdp, 28, 384, y);
        y = AddField("Confirmer le mot de passe", _mdp2, 28, 384, y);

        var annuler = Ui.SecondaryButton("Annuler");
        annuler.SetBounds(28, y + 8, 120, 36);
        annuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var valider = Ui.PrimaryButton("Réinitialiser");
        valider.SetBounds(262, y + 8, 150, 36);
        valider.Click += (_, _) => Valider();

        Controls.Add(annuler);
        Controls.Add(valider);
        AcceptButton = valider;
        CancelButton = annuler;
    }

    /// <summary>
    /// Places a caption at (x, y) and its box 20 pixels lower with width w, then returns y advanced
    /// by 62 for the next field.
    /// </summary>
    private int AddField(string label, TextBox box, int x, int w, int y)
    {
        Controls.Add(new Label
        {
            Text = label,
            Location = new Point(x, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 90, 90)
        });
        box.SetBounds(x, y + 20, w, 26);
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
        return y + 62;
    }

    private void Valider()
    {
        var ident = _identifiant.Text.Trim();
        if (ident.Length == 0) { Avertir("Indiquez l'identifiant du compte administrateur."); return; }
        // Only the new password is length-checked, and it is not trimmed, so spaces count toward
        // the 4 characters. The identifier, by contrast, is trimmed before both its check and the
        // service call.
        if (_mdp.Text.Length < 4) { Avertir("Le mot de passe doit comporter au moins 4 caractères."); return; }
        if (_mdp.Text != _mdp2.Text) { Avertir("Les deux mots de passe ne correspondent pas."); return; }

        bool ok;
        try { ok = UserService.ReinitialiserMotDePasseAdmin(ident, _mdp.Text); }
        catch (Exception ex) { Avertir("Réinitialisation impossible :\n" + ex.Message); return; }

        // A false result is reported as no administrator account having that identifier, and the
        // form stays open for correction.
        if (!ok)
        {
            Avertir("Aucun compte administrateur ne porte l'identifiant « " + ident + " ».");
            return;
        }

        // This is set only on the success path, so after Cancel or a failure it keeps its empty
        // default.
        IdentifiantReinitialise = ident;
        MessageBox.Show("Mot de passe réinitialisé. Connectez-vous avec le nouveau mot de passe.",
            "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string message)
        => MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
