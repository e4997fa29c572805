/*
 * User control that fills its parent with a fixed 56-pixel title bar and a tab control holding one
 * settings panel per tab, all built once in the constructor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SuiviSATD.Forms;

/// <summary>Vue « Réglages » regroupant agence comptable, établissements et poste.</summary>
internal sealed class ReglagesView : UserControl
{
    public ReglagesView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
        var titre = Ui.TitleLabel("Réglages");
        titre.Location = new Point(26, 20);
        header.Controls.Add(titre);

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f) };
        tabs.TabPages.Add(Onglet("Agence comptable", new AgenceComptablePanel()));
        tabs.TabPages.Add(Onglet("Établissements", new EtablissementsPanel()));
        // With no signed-in user the null-conditional yields null, which is not equal to true, so
        // the tab is left out just as for a non-administrator.
        if (AppSession.CurrentUser?.EstAdministrateur == true)   // réservé aux administrateurs
            tabs.TabPages.Add(Onglet("Utilisateurs", new UtilisateursPanel()));
        tabs.TabPages.Add(Onglet("Poste", new PostePanel()));
        Ui.StyliserOnglets(tabs);

        // The Fill-docked tabs are added before the Top-docked header, so the header keeps its 56
        // pixels and the tabs take the rest.
        Controls.Add(tabs);
        Controls.Add(header);
    }

    private static TabPage Onglet(string titre, Control contenu)
    {
        var page = new TabPage(titre) { BackColor = Color.White };
        contenu.Dock = DockStyle.Fill;
        page.Controls.Add(contenu);
        return page;
    }
}
