/*
 * Loads the agency record once through AgenceComptableService.Get and lays out labelled text boxes
 * from top to bottom using a running y coordinate. It then fills the boxes from that record. When
 * the user clicks Enregistrer, the trimmed values are copied back into the same object, which is
 * then saved. The save button is enabled only when AppSession.EstRedacteur is true.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Paramètres de l'agence comptable. Les informations saisies ici figurent sur
/// les courriers et sont figées dans chaque SATD à sa création.</summary>
internal sealed class AgenceComptablePanel : UserControl
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the record is already loaded when
    /// the boxes are filled. Enregistrer changes and saves this same instance, so any property the
    /// form does not set keeps its loaded value.
    /// </summary>
    private readonly AgenceComptable _agence = AgenceComptableService.Get();
    private readonly TextBox _intitule = Ui.Input();
    private readonly TextBox _adresse = Ui.Input();
    private readonly TextBox _cp = Ui.Input();
    private readonly TextBox _commune = Ui.Input();
    private readonly TextBox _tel = Ui.Input();
    private readonly TextBox _email = Ui.Input();
    private readonly TextBox _fonction = Ui.Input();
    private readonly TextBox _nomComptable = Ui.Input();
    private readonly TextBox _ordreCheque = Ui.Input();
    private readonly TextBox _iban = Ui.Input();
    private readonly TextBox _bic = Ui.Input();

    public AgenceComptablePanel()
    {
        BackColor = Color.White;
        AutoScroll = true;
        // Running top coordinate of the next row. Each Champ or Paire call returns the y value
        // where the following row starts.
        var y = 22;

        Controls.Add(new Label
        {
            Text = "Agence comptable",
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, y),
        });
        Controls.Add(new Label
        {
            Text = "Ces informations figurent sur les courriers et sont figées dans chaque"
                   + " SATD à sa création.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(24, y + 24),
        });
        // Advancing by 58 leaves room for the title at y and the subtitle at y + 24 before the
        // first field.
        y += 58;

        y = Champ("Intitulé", _intitule, 24, 424, y);
        y = Champ("Adresse", _adresse, 24, 424, y);
        // Puts two fields on one row, at x = 24 and x = 244, each 204 wide. That leaves a 16 px
        // gap, since 24 + 204 = 228.
        y = Paire("Code postal", _cp, 24, 204, "Commune", _commune, 244, 204, y);
        y = Paire("Téléphone", _tel, 24, 204, "Adresse électronique", _email, 244, 204, y);
        y = Paire("Fonction", _fonction, 24, 204, "Nom du comptable public", _nomComptable,
            244, 204, y);

        Controls.Add(new Label
        {
            Text = "Moyens de règlement",
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, y + 6),
        });
        Controls.Add(new Label
        {
            Text = "Figurent sur la SATD et la mainlevée adressées au tiers détenteur.",
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(24, y + 28),
        });
        y += 58;

        y = Champ("Ordre du chèque", _ordreCheque, 24, 424, y);
        y = Champ("IBAN du compte du Trésor", _iban, 24, 424, y);
        y = Champ("BIC", _bic, 24, 204, y);

        var enregistrer = Ui.PrimaryButton("Enregistrer");
        enregistrer.SetBounds(24, y + 10, 132, 34);
        // Only this button is disabled for other sessions. The text boxes stay editable, but their
        // content cannot be saved.
        enregistrer.Enabled = AppSession.EstRedacteur;
        enregistrer.Click += (_, _) => Enregistrer();
        Controls.Add(enregistrer);

        _intitule.Text = _agence.Intitule;
        _adresse.Text = _agence.Adresse;
        _cp.Text = _agence.CodePostal;
        _commune.Text = _agence.Commune;
        _tel.Text = _agence.Telephone;
        _email.Text = _agence.Email;
        _fonction.Text = _agence.Fonction;
        _nomComptable.Text = _agence.NomComptable;
        _ordreCheque.Text = _agence.OrdreCheque;
        _iban.Text = _agence.Iban;
        _bic.Text = _agence.Bic;
    }

    /// <summary>
    /// Places the label at y and the input 19 px below it, 25 px high. For example, with y = 80 the
    /// label sits at 80, the input spans 99 to 124, and the method returns 134 for the next row.
    /// </summary>
    private int Champ(string label, Control input, int x, int w, int y)
    {
        var lbl = Ui.FieldLabel(label);
        lbl.Location = new Point(x, y);
        Controls.Add(lbl);
        input.SetBounds(x, y + 19, w, 25);
        Controls.Add(input);
        return y + 54;
    }

    /// <summary>
    /// Both Champ calls use the same y and their return values are ignored, so the pair advances by
    /// a single row of 54.
    /// </summary>
    private int Paire(string l1, Control c1, int x1, int w1, string l2, Control c2,
        int x2, int w2, int y)
    {
        Champ(l1, c1, x1, w1, y);
        Champ(l2, c2, x2, w2, y);
        return y + 54;
    }

    private void Enregistrer()
    {
        // The intitulé is the only required field, and a whitespace-only value counts as empty. In
        // that case the method returns before anything in _agence is changed.
        if (_intitule.Text.Trim().Length == 0)
        {
            MessageBox.Show("L'intitulé est obligatoire.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Values are written into _agence before Save is called. If Save fails, the in-memory
        // record still holds the new values.
        _agence.Intitule = _intitule.Text.Trim();
        _agence.Adresse = _adresse.Text.Trim();
        _agence.CodePostal = _cp.Text.Trim();
        _agence.Commune = _commune.Text.Trim();
        _agence.Telephone = _tel.Text.Trim();
        _agence.Email = _email.Text.Trim();
        _agence.Fonction = _fonction.Text.Trim();
        _agence.NomComptable = _nomComptable.Text.Trim();
        _agence.OrdreCheque = _ordreCheque.Text.Trim();
        _agence.Iban = _iban.Text.Trim();
        _agence.Bic = _bic.Text.Trim();

        try
        {
            AgenceComptableService.Save(_agence);
            MessageBox.Show("Agence comptable enregistrée.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // Any exception from Save is reported with its message. The entries stay in the form,
            // so the user can try again.
            MessageBox.Show("Enregistrement impossible :\n" + exception.Message, "Scolar SATD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
