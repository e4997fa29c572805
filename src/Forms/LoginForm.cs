/*
 * Modal login dialog: checks the identifier and password through UserService.Authentifier. On
 * success it stores the user in AppSession.CurrentUser and closes with DialogResult.OK. A link
 * opens ReinitMotDePasseForm; if that dialog returns OK, its identifier is copied into the login
 * field and no session is opened.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

internal sealed class LoginForm : Form
{
    private readonly TextBox _identifiant = new();
    private readonly TextBox _mdp = new() { UseSystemPasswordChar = true };

    public LoginForm()
    {
        Text = "Scolar SATD — Connexion";
        if (Ui.AppIcon is { } ico) Icon = ico;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(380, 300);

        // En-tête compact de marque (pastille + nom + sous-titre)
        Controls.Add(new Label
        {
            Text = "SATD", BackColor = Ui.Accent, ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(28, 26), Size = new Size(44, 44)
        });
        Controls.Add(new Label { Text = "Scolar SATD", Font = new Font("Segoe UI", 13.5F, FontStyle.Bold), Location = new Point(84, 28), AutoSize = true });
        Controls.Add(new Label { Text = "Connexion", ForeColor = Ui.Muted, Location = new Point(86, 54), AutoSize = true });

        int y = 104;
        Controls.Add(new Label { Text = "Identifiant", Location = new Point(28, y), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        _identifiant.SetBounds(28, y + 20, 324, 26);
        _identifiant.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_identifiant);
        y += 62;
        Controls.Add(new Label { Text = "Mot de passe", Location = new Point(28, y), AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        _mdp.SetBounds(28, y + 20, 324, 26);
        _mdp.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_mdp);
        y += 64;

        Button boutonConnexion = new()
        {
            Text = "Se connecter", Location = new Point(28, y), Size = new Size(324, 36),
            FlatStyle = FlatStyle.Flat, BackColor = Ui.Accent,
            ForeColor = Color.White, Font = new Font("Segoe UI", 9.5F)
        };
        boutonConnexion.FlatAppearance.BorderSize = 0;
        boutonConnexion.Click += (_, _) => Connecter();
        Controls.Add(boutonConnexion);
        // Pressing Enter in either field triggers Connecter through this default button.
        AcceptButton = boutonConnexion;

        LinkLabel reinit = new()
        {
            Text = "Mot de passe administrateur oublié ?", AutoSize = true,
            Location = new Point(28, y + 46),
            LinkColor = Ui.Accent, ActiveLinkColor = Ui.AccentHover
        };
        reinit.LinkClicked += (_, _) => ReinitialiserMotDePasse();
        Controls.Add(reinit);
    }

    private void Connecter()
    {
        // Only the identifier is trimmed. The password is sent as typed, spaces included.
        string identifiant = _identifiant.Text.Trim();
        if (identifiant.Length == 0 || _mdp.Text.Length == 0)
        {
            MessageBox.Show("Saisissez votre identifiant et votre mot de passe.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Utilisateur? user;
        // An exception here means authentication could not be checked, which is kept apart from
        // bad credentials (null). It gets an error box, and the password field is not cleared.
        try { user = UserService.Authentifier(identifiant, _mdp.Text); }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de la connexion :\n" + ex.Message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Bad credentials clear only the password and put the focus back on it, so the identifier
        // can be kept.
        if (user is null)
        {
            MessageBox.Show("Identifiant ou mot de passe incorrect.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _mdp.Clear();
            _mdp.Focus();
            return;
        }

        // The session is set before the dialog result, so it is already filled in when the form
        // closes with OK.
        AppSession.CurrentUser = user;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ReinitialiserMotDePasse()
    {
        using ReinitMotDePasseForm f = new();
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // On pré-remplit l'identifiant, pas la session.
        _identifiant.Text = f.IdentifiantReinitialise;
        // After a reset the old password is removed, and the user must still log in with the new
        // one.
        _mdp.Clear();
        _mdp.Focus();
    }
}
