using System.Reflection;

namespace SuiviSATD.Tests;

/// <summary>
/// Répond aux fenêtres modales qu'ouvre une action d'écran : chaque boîte de message est notée puis
/// acceptée (Oui / OK) ; toute autre fenêtre est passée à <c>remplir</c>, qui rend faux pour être
/// rappelé plus tard.
/// </summary>
internal static class Dialogues
{
    public static List<string> Repondre(Action action, Func<Form, bool>? remplir = null)
    {
        var messages = new List<string>();
        var vues = new HashSet<Form>();
        using var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || !f.Modal || vues.Contains(f)) continue;
                var texte = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (texte != null)
                {
                    messages.Add((string)texte.GetValue(f)!);
                    f.DialogResult = DialogResult.Yes;
                    vues.Add(f);
                }
                else if (remplir == null || remplir(f)) vues.Add(f);
            }
        };
        minuterie.Start();
        action();
        return messages;
    }

    /// <summary>Choisit <c>chemin</c> dans la boîte d'ouverture de fichier de Mono, une fois son
    /// dossier lu (la fermer avant fait échouer le fil qui le lit).</summary>
    public static bool ChoisirFichier(Form f, string chemin)
    {
        var vue = f.Controls.OfType<ListView>().FirstOrDefault();
        if (vue == null || vue.Items.Count == 0) return false;
        f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = chemin;
        f.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
        return true;
    }
}
