/*
 * Lets the user pick who holds the debtor's funds, either an employer from a shared list or one of
 * the debtor's banks, and returns the choice through the Td properties. The constructor stacks two
 * panels at the same bounds and fills both combo boxes. It then calls Basculer so only the panel
 * for the checked radio button shows. Valider copies the chosen record into the properties and
 * closes with OK, so callers should read them only after ShowDialog returns OK. Creating an
 * employer here inserts it, reloads the list and reselects it.
 */
namespace SuiviSATD.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Sélection d'un tiers détenteur : employeur de l'annuaire ou banque du débiteur.</summary>
internal sealed class TiersDetenteurForm : Form
{
    /// <summary>
    /// Only Valider sets these. After an OK close TdType is "BANQUE" or "EMPLOYEUR"; after Cancel
    /// every property keeps its empty default.
    /// </summary>
    public string TdType { get; private set; } = "";
    public string TdIntitule { get; private set; } = "";
    public string TdAdresse { get; private set; } = "";
    public string TdCodePostal { get; private set; } = "";
    public string TdCommune { get; private set; } = "";
    public string TdIban { get; private set; } = "";
    public string TdBic { get; private set; } = "";

    /// <summary>
    /// Debtor identifier passed to AnnuaireService.BanquesTiers to choose which banks are listed.
    /// </summary>
    private readonly string _idDebiteur;
    private readonly RadioButton _radioEmployeur = new() { Text = "Employeur", AutoSize = true };
    private readonly RadioButton _radioBanque = new() { Text = "Banque", AutoSize = true };
    private readonly ComboBox _comboEmployeur = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _comboBanque = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Panel _panelEmployeur = new();
    private readonly Panel _panelBanque = new();

    public TiersDetenteurForm(string idDebiteur)
    {
        _idDebiteur = idDebiteur;
        Text = "Tiers détenteur";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(520, 262);
        Icon? appIcon = Ui.AppIcon;
        if (appIcon != null) Icon = appIcon;

        Controls.Add(new Label
        {
            Text = "Tiers détenteur de la SATD",
            Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
            Location = new Point(24, 20),
            AutoSize = true
        });
        Controls.Add(new Label
        {
            Text = "Indiquez l'employeur ou la banque qui détient les sommes du débiteur.",
            ForeColor = Ui.Muted,
            Location = new Point(24, 50),
            AutoSize = true
        });

        // ----- Type de tiers détenteur -----
        _radioEmployeur.Location = new Point(24, 86);
        // This is set before the handlers are attached, so no CheckedChanged fires here. The
        // explicit Basculer call at the end of the constructor then hides the bank panel.
        _radioEmployeur.Checked = true;
        // A toggle fires CheckedChanged on both buttons. Basculer only mirrors the two Checked
        // states, so running it twice gives the same result.
        _radioEmployeur.CheckedChanged += (s, e) => Basculer();
        _radioBanque.Location = new Point(174, 86);
        _radioBanque.CheckedChanged += (s, e) => Basculer();
        Controls.Add(_radioEmployeur);
        Controls.Add(_radioBanque);

        // ----- Panneau : employeur -----
        _panelEmployeur.SetBounds(24, 114, 472, 44);
        _comboEmployeur.Font = new Font("Segoe UI", 9.5f);
        // The items are Employeur objects. DisplayMember shows their RaisonSociale while
        // SelectedItem still returns the object that Valider reads.
        _comboEmployeur.DisplayMember = "RaisonSociale";
        _comboEmployeur.SetBounds(0, 8, 318, 26);
        Button btnNouvelEmployeur = Ui.SecondaryButton("Nouvel employeur");
        btnNouvelEmployeur.SetBounds(330, 6, 142, 30);
        btnNouvelEmployeur.Click += (s, e) => NouvelEmployeur();
        _panelEmployeur.Controls.Add(_comboEmployeur);
        _panelEmployeur.Controls.Add(btnNouvelEmployeur);
        Controls.Add(_panelEmployeur);

        // ----- Panneau : banque du débiteur -----
        _panelBanque.SetBounds(24, 114, 472, 44);
        _comboBanque.Font = new Font("Segoe UI", 9.5f);
        _comboBanque.DisplayMember = "Designation";
        _comboBanque.SetBounds(0, 8, 472, 26);
        _panelBanque.Controls.Add(_comboBanque);
        Controls.Add(_panelBanque);

        // ----- Boutons -----
        Button btnAnnuler = Ui.SecondaryButton("Annuler");
        btnAnnuler.SetBounds(292, 208, 96, 34);
        btnAnnuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Button btnValider = Ui.PrimaryButton("Valider");
        btnValider.SetBounds(396, 208, 100, 34);
        btnValider.Click += (s, e) => Valider();
        Controls.Add(btnAnnuler);
        Controls.Add(btnValider);
        // Enter runs Valider and Escape runs the cancel handler.
        AcceptButton = btnValider;
        CancelButton = btnAnnuler;

        ChargerEmployeurs();
        ChargerBanques();
        Basculer();
    }

    private void Basculer()
    {
        _panelEmployeur.Visible = _radioEmployeur.Checked;
        _panelBanque.Visible = _radioBanque.Checked;
    }

    private void ChargerEmployeurs()
    {
        _comboEmployeur.Items.Clear();
        foreach (var e in SuiviSATD.Services.EmployeurService.Lister()) _comboEmployeur.Items.Add(e);
        // Preselects the first entry when the list is not empty. With no entries SelectedItem
        // stays null, and Valider warns instead of closing.
        if (_comboEmployeur.Items.Count > 0) _comboEmployeur.SelectedIndex = 0;
    }

    private void ChargerBanques()
    {
        _comboBanque.Items.Clear();
        foreach (var b in SuiviSATD.Services.AnnuaireService.BanquesTiers(_idDebiteur)) _comboBanque.Items.Add(b);
        if (_comboBanque.Items.Count > 0) _comboBanque.SelectedIndex = 0;
    }

    private void NouvelEmployeur()
    {
        var emp = new SuiviSATD.Services.Employeur();
        using var dlg = new EmployeurEditForm(emp);
        // The edit dialog fills in the new Employeur; unless the result is OK, nothing is
        // inserted.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SuiviSATD.Services.EmployeurService.Inserer(emp);
        ChargerEmployeurs();
        // Reloading puts new item objects in the list, so the new employer is found again by
        // RaisonSociale. If two share that name, the first one in list order is selected.
        for (int i = 0; i < _comboEmployeur.Items.Count; i++)
        {
            if (_comboEmployeur.Items[i] is SuiviSATD.Services.Employeur cree && cree.RaisonSociale == emp.RaisonSociale)
            {
                _comboEmployeur.SelectedIndex = i;
                break;
            }
        }
    }

    private void Valider()
    {
        // The bank branch runs only when its radio is checked; otherwise the employer branch runs.
        // TdIban and TdBic are set only for a bank, so choosing an employer leaves them empty.
        if (_radioBanque.Checked)
        {
            if (_comboBanque.SelectedItem is not SuiviSATD.Services.Banque b)
            {
                Avertir("Sélectionnez la banque dans la liste.");
                return;
            }
            TdType = "BANQUE";
            TdIntitule = b.Nom;
            TdIban = b.Iban;
            TdBic = b.Bic;
            TdAdresse = b.Adresse;
            TdCodePostal = b.CodePostal;
            TdCommune = b.Ville;
        }
        else
        {
            if (_comboEmployeur.SelectedItem is not SuiviSATD.Services.Employeur e)
            {
                Avertir("Sélectionnez l'employeur dans la liste.");
                return;
            }
            TdType = "EMPLOYEUR";
            TdIntitule = e.RaisonSociale;
            TdAdresse = e.Adresse;
            TdCodePostal = e.CodePostal;
            TdCommune = e.Commune;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Avertir(string message) =>
        MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
