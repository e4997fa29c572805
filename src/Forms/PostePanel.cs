/*
 * Shows workstation settings: one button creates a desktop shortcut to the application, and two
 * buttons run a backup now or open the backup folder. Each action delegates to Raccourci or
 * SauvegardeService and shows the returned path on success. Any exception is reported in an error
 * message box instead of propagating. The same file holds PromptTexteForm, a small modal dialog
 * that asks one question and exposes the trimmed answer through Valeur.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// Raccourci du poste et sauvegardes automatiques quotidiennes.
internal sealed class PostePanel : UserControl
{
    public PostePanel()
    {
        // All children use absolute positions, so the layout does not follow the panel's size.
        BackColor = Color.White;

        // Raccourci du poste.
        Controls.Add(new Label
        {
            Text = "Raccourci sur ce poste",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 24)
        });
        Controls.Add(new Label
        {
            Text = "Place un raccourci « Scolar SATD » sur le Bureau de ce poste, pointant vers\n" +
                   "l'application dans le dossier partagé. À faire une fois par poste.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(24, 50)
        });
        var btnRaccourci = Ui.PrimaryButton("Créer un raccourci sur le Bureau");
        btnRaccourci.SetBounds(24, 100, 280, 34);
        btnRaccourci.Click += (_, _) => CreerRaccourci();
        Controls.Add(btnRaccourci);

        // Sauvegardes.
        Controls.Add(new Label
        {
            Text = "Sauvegarde des données",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 168)
        });
        Controls.Add(new Label
        {
            Text = "Une sauvegarde de la base satd.db est créée automatiquement chaque jour\n" +
                   "d'utilisation, dans le sous-dossier « Sauvegardes » (les 20 dernières sont\n" +
                   "conservées). Vous pouvez aussi en lancer une maintenant.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(24, 194)
        });

        var btnSave = Ui.PrimaryButton("Sauvegarder maintenant");
        btnSave.SetBounds(24, 256, 220, 34);
        btnSave.Click += (_, _) => SauvegarderMaintenant();
        Controls.Add(btnSave);

        var btnOuvrir = Ui.SecondaryButton("Ouvrir le dossier");
        btnOuvrir.SetBounds(256, 256, 170, 34);
        btnOuvrir.Click += (_, _) => OuvrirDossierSauvegardes();
        Controls.Add(btnOuvrir);
    }

    private void CreerRaccourci()
    {
        try
        {
            // CreerSurBureau returns the path of the shortcut it created, which is shown so the
            // user sees where it landed.
            var path = Raccourci.CreerSurBureau();
            MessageBox.Show("Raccourci créé sur le Bureau :\n" + path, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Création du raccourci impossible :\n" + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SauvegarderMaintenant()
    {
        try
        {
            // Runs a backup on demand, on top of the daily automatic one. The path of the new copy
            // is displayed.
            var path = SauvegardeService.SauvegarderMaintenant();
            MessageBox.Show("Sauvegarde créée :\n" + path, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Sauvegarde impossible :\n" + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OuvrirDossierSauvegardes()
    {
        try
        {
            // Creating the folder first lets the shell open it even before any backup exists. The
            // call does nothing when the folder already exists.
            Directory.CreateDirectory(SauvegardeService.Dossier);
            // UseShellExecute hands the folder path to the shell, which opens it in the file
            // explorer.
            Process.Start(new ProcessStartInfo(SauvegardeService.Dossier) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ouverture du dossier impossible :\n" + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

/// Petite boîte de dialogue « question / réponse ».
internal sealed class PromptTexteForm : Form
{
    private readonly TextBox _saisie = Ui.Input();
    /// <summary>
    /// Leading and trailing spaces are removed, so an answer made only of spaces comes back empty.
    /// Callers must check DialogResult to tell Valider from Annuler.
    /// </summary>
    public string Valeur => _saisie.Text.Trim();

    public PromptTexteForm(string titre, string question, string valeurInitiale = "")
    {
        Text = titre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(420, 170);

        Controls.Add(new Label
        {
            Text = question,
            AutoSize = false,
            Size = new Size(372, 42),
            Location = new Point(24, 22),
            ForeColor = Ui.Texte
        });
        // Prefills the box so an existing value can be edited rather than retyped.
        _saisie.Text = valeurInitiale;
        _saisie.SetBounds(24, 74, 372, 26);
        Controls.Add(_saisie);

        var annuler = Ui.SecondaryButton("Annuler");
        annuler.SetBounds(212, 118, 88, 32);
        // The result is set before closing, so the caller of ShowDialog receives Cancel.
        annuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var ok = Ui.PrimaryButton("Valider");
        ok.SetBounds(308, 118, 88, 32);
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        Controls.Add(annuler);
        Controls.Add(ok);
        // Enter triggers Valider and Escape triggers Annuler, running the same handlers as the
        // clicks.
        AcceptButton = ok;
        CancelButton = annuler;
    }
}
