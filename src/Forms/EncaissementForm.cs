/*
 * Modal dialog that collects a payment amount, a payment method and a payment date. The results
 * are exposed as properties that only the dialog can set, and they are filled only when the user
 * confirms a strictly positive amount accepted by Montant.TryParseTexte. Until then they keep
 * zero, the default date and "", so callers read them only after DialogResult.OK.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Saisie d'un encaissement effectif (partiel ou total).</summary>
internal sealed class EncaissementForm : Form
{
    public decimal MontantSaisi { get; private set; }
    public DateTime DatePaiement { get; private set; }
    public string Moyen { get; private set; } = "";

    private readonly TextBox _montant = Ui.Input();
    private readonly ComboBox _moyen = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short };

    public EncaissementForm()
    {
        Text = "Ajouter un encaissement";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(380, 270);

        _moyen.Font = new Font("Segoe UI", 9.5F);
        _moyen.Items.AddRange(new object[] { "Chèque", "Virement", "Espèces", "Prélèvement", "Autre" });
        // Index 0 selects "Chèque" by default, so SelectedItem normally has a value when Valider
        // reads it.
        _moyen.SelectedIndex = 0;
        _date.Value = DateTime.Today;

        // The fields are spaced 60 pixels apart (24, 84, 144), and each input sits 20 pixels below
        // its label.
        AjouterChamp("Montant (€)", _montant, 26, 328, 24);
        AjouterChamp("Moyen de paiement", _moyen, 26, 328, 84);
        AjouterChamp("Date du paiement", _date, 26, 328, 144);

        var annuler = Ui.SecondaryButton("Annuler");
        annuler.SetBounds(170, 212, 88, 32);
        annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        var ok = Ui.PrimaryButton("Ajouter");
        ok.SetBounds(264, 212, 90, 32);
        ok.Click += (s, e) => Valider();

        Controls.Add(annuler);
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = annuler;
    }

    private void AjouterChamp(string label, Control champ, int x, int w, int y)
    {
        var l = Ui.FieldLabel(label);
        l.Location = new Point(x, y);
        Controls.Add(l);
        champ.SetBounds(x, y + 20, w, 25);
        Controls.Add(champ);
    }

    private void Valider()
    {
        // Rejects text that does not parse, as well as zero or negative amounts. For example, "0"
        // and "-5" are refused.
        if (!Montant.TryParseTexte(_montant.Text, out var valeur) || valeur <= 0)
        {
            MessageBox.Show("Saisissez un montant valide, supérieur à zéro.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MontantSaisi = valeur;
        Moyen = _moyen.SelectedItem?.ToString() ?? "";
        // .Date drops the picker's time of day, keeping only the calendar date.
        DatePaiement = _date.Value.Date;
        DialogResult = DialogResult.OK;
        Close();
    }
}
