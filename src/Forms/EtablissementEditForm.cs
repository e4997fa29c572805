/*
 * Shows a modal dialog that edits the Etablissement object it is given. The constructor lays out
 * labelled inputs from top to bottom, fills them from that object and keeps a separate copy of its
 * logo bytes. The logo buttons change only that copy and redraw the preview. The object itself is
 * written only by Valider, once the intitulé check passes, and the dialog then closes with OK.
 * Cancelling leaves the object untouched, so the caller must check DialogResult before saving
 * anything.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Saisie d'un établissement (identité légale + coordonnées bancaires + logo).</summary>
internal sealed class EtablissementEditForm : Form
{
    private readonly Etablissement _etab;
    /// <summary>
    /// Pending logo bytes, where null means no logo; they are copied back to the object only in
    /// Valider.
    /// </summary>
    private byte[]? _logo;

    private readonly TextBox _opale = Ui.Input();
    private readonly TextBox _intitule = Ui.Input();
    private readonly TextBox _adresse = Ui.Input();
    private readonly TextBox _cp = Ui.Input();
    private readonly TextBox _commune = Ui.Input();
    private readonly TextBox _tel = Ui.Input();
    private readonly TextBox _email = Ui.Input();
    private readonly ComboBox _fonctionChef = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _nomChef = Ui.Input();
    private readonly TextBox _iban = Ui.Input();
    private readonly TextBox _bic = Ui.Input();
    private readonly TextBox _ordreCheque = Ui.Input();
    private readonly PictureBox _logoApercu = new();

    public EtablissementEditForm(Etablissement etablissement)
    {
        _etab = etablissement;
        _logo = etablissement.Logo;

        // An Id above zero is taken as an existing record, which only changes the title.
        Text = etablissement.Id > 0 ? "Modifier l'établissement" : "Nouvel établissement";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(462, 642);

        _fonctionChef.Font = new Font("Segoe UI", 9.5F);
        _fonctionChef.Items.AddRange(["Proviseur", "Proviseure", "Principal", "Principale"]);

        // y is a running vertical cursor, and each Champ or Paire returns the top of the next row,
        // 54 px lower. Starting at 20, the three single fields end at 182, the four pairs at 398
        // and the cheque field at 452. The logo block then moves it to 582, and the buttons end at
        // 614 inside the 642 px client area.
        int y = 20;
        y = Champ("N° Op@le", _opale, 26, 410, y);
        y = Champ("Intitulé de l'établissement", _intitule, 26, 410, y);
        y = Champ("Adresse", _adresse, 26, 410, y);
        y = Paire("Code postal", _cp, 26, 197, "Commune", _commune, 239, 197, y);
        y = Paire("Téléphone", _tel, 26, 197, "Adresse électronique", _email, 239, 197, y);
        y = Paire("Fonction du chef d'établissement", _fonctionChef, 26, 197,
            "Nom du chef d'établissement", _nomChef, 239, 197, y);
        y = Paire("IBAN de l'établissement", _iban, 26, 197, "BIC de l'établissement", _bic, 239, 197, y);
        y = Champ("Ordre du chèque (libellé du bénéficiaire)", _ordreCheque, 26, 410, y);

        Label lblLogo = Ui.FieldLabel("Logo de l'établissement");
        lblLogo.Location = new Point(26, y); Controls.Add(lblLogo);
        y += 20;
        _logoApercu.SetBounds(26, y, 168, 92);
        _logoApercu.BorderStyle = BorderStyle.FixedSingle;
        _logoApercu.SizeMode = PictureBoxSizeMode.Zoom;
        _logoApercu.BackColor = Color.FromArgb(248, 249, 250);
        Controls.Add(_logoApercu);

        Button btnChoisir = Ui.SecondaryButton("Choisir une image…");
        btnChoisir.SetBounds(210, y, 226, 32);
        btnChoisir.Click += (_, _) => ChoisirLogo();
        Controls.Add(btnChoisir);

        Button btnRetirer = Ui.SecondaryButton("Retirer le logo");
        btnRetirer.SetBounds(210, y + 40, 226, 32);
        btnRetirer.Click += (_, _) => { _logo = null; AfficherLogo(); };
        Controls.Add(btnRetirer);
        y += 110;

        Button btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.SetBounds(254, y, 88, 32);
        btnAnnuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Button btnOk = Ui.PrimaryButton("Enregistrer");
        btnOk.SetBounds(346, y, 90, 32);
        btnOk.Click += (_, _) => Valider();
        Controls.Add(btnAnnuler);
        Controls.Add(btnOk);
        AcceptButton = btnOk;
        CancelButton = btnAnnuler;

        _opale.Text = etablissement.NumeroOpale;
        _intitule.Text = etablissement.Intitule;
        _adresse.Text = etablissement.Adresse;
        _cp.Text = etablissement.CodePostal;
        _commune.Text = etablissement.Commune;
        _tel.Text = etablissement.Telephone;
        _email.Text = etablissement.Email;
        _nomChef.Text = etablissement.NomChef;
        // An empty stored function leaves the list with no selection, which Valider saves back as
        // an empty string.
        if (etablissement.FonctionChef.Length > 0) _fonctionChef.SelectedItem = etablissement.FonctionChef;
        _iban.Text = etablissement.Iban;
        _bic.Text = etablissement.Bic;
        _ordreCheque.Text = etablissement.OrdreCheque;
        AfficherLogo();
    }

    /// <summary>
    /// Puts the label at y and the input 19 px below it, then returns y + 54 as the next row's top.
    /// </summary>
    private int Champ(string label, Control input, int x, int w, int y)
    {
        Label lbl = Ui.FieldLabel(label);
        lbl.Location = new Point(x, y); Controls.Add(lbl);
        input.SetBounds(x, y + 19, w, 25);
        Controls.Add(input);
        return y + 54;
    }

    /// <summary>
    /// Both fields share the same y, so the row advances once by 54 rather than twice.
    /// </summary>
    private int Paire(string l1, Control c1, int x1, int w1, string l2, Control c2, int x2, int w2, int y)
    {
        Champ(l1, c1, x1, w1, y);
        Champ(l2, c2, x2, w2, y);
        return y + 54;
    }

    private void ChoisirLogo()
    {
        using OpenFileDialog ofd = new()
        {
            Title = "Choisir un logo",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
        };
        // A cancelled file dialog keeps the current logo.
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The original file bytes are kept as they are; the decode below only checks them and
            // is not re-encoded.
            byte[] bytes = File.ReadAllBytes(ofd.FileName);
            using (MemoryStream ms = new(bytes))
            using (Image img = Image.FromStream(ms)) { }   // validation du format
            // Reached only if both the read and the decode succeeded; any exception goes to the
            // warning and leaves the previous logo in place.
            _logo = bytes;
            AfficherLogo();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Image illisible : " + ex.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void AfficherLogo()
    {
        // Frees the previous preview bitmap before replacing it, because each call creates a new
        // one.
        _logoApercu.Image?.Dispose();
        _logoApercu.Image = null;
        if (_logo == null) return;
        try
        {
            using MemoryStream ms = new(_logo);
            using Image img = Image.FromStream(ms);
            // Copied into a new Bitmap because an Image loaded from a stream needs that stream to
            // stay open, and both are disposed at the end of this block.
            _logoApercu.Image = new Bitmap(img);
        }
        catch { _logoApercu.Image = null; }
    }

    private void Valider()
    {
        // Only the intitulé is required; a value made only of spaces counts as empty and the
        // dialog stays open.
        if (_intitule.Text.Trim().Length == 0)
        {
            MessageBox.Show("L'intitulé de l'établissement est obligatoire.", "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _etab.NumeroOpale = _opale.Text.Trim();
        _etab.Intitule = _intitule.Text.Trim();
        _etab.Adresse = _adresse.Text.Trim();
        _etab.CodePostal = _cp.Text.Trim();
        _etab.Commune = _commune.Text.Trim();
        _etab.Telephone = _tel.Text.Trim();
        _etab.Email = _email.Text.Trim();
        // With no selection, the function is saved as an empty string.
        _etab.FonctionChef = _fonctionChef.SelectedItem?.ToString() ?? "";
        _etab.NomChef = _nomChef.Text.Trim();
        _etab.Logo = _logo;
        _etab.Iban = _iban.Text.Trim();
        _etab.Bic = _bic.Text.Trim();
        _etab.OrdreCheque = _ordreCheque.Text.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }
}
