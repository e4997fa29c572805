/*
 * Builds the main window: a header showing the editing mode, a left menu, a bottom status bar and
 * a central panel that shows one view at a time. The constructor builds the three frame panels,
 * adds them around the content panel, then selects the first menu entry. Each menu button calls
 * SelectNav with its position. SelectNav restyles every button and passes a new view to
 * ShowControl, which disposes the current view and docks the new one. The menu labels, the
 * _navButtons list and the switch in SelectNav must stay in the same order.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// La fenêtre principale : barre latérale à gauche et contenu à droite.
internal sealed class MainForm : Form
{
    /// <summary>
    /// Holds the active view. ShowControl empties and refills it on every menu selection.
    /// </summary>
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>
    /// Kept in menu order, so index 0 is the first entry and matches case 0 in SelectNav.
    /// </summary>
    private readonly List<Button> _navButtons = [];

    private static readonly Color Accent = Color.FromArgb(26, 95, 180);
    private static readonly Color SidebarBg = Color.FromArgb(245, 246, 248);
    private static readonly Color BorderCol = Color.FromArgb(228, 229, 232);

    public MainForm()
    {
        Text = "Scolar SATD";
        if (Ui.AppIcon is { } icon) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1040, 680);
        MinimumSize = new Size(920, 600);
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.White;

        var nav = BuildNav();
        var header = BuildHeader();
        var status = BuildStatusBar();
        // WinForms docks controls starting from the end of the collection. The header and status
        // bar, added last, take the full width first. The menu then takes the left side between
        // them, and the content panel, added first, fills what remains.
        Controls.Add(_content);      // rempli en dernier
        Controls.Add(nav);
        Controls.Add(status);
        Controls.Add(header);

        SelectNav(0);
    }

    private Panel BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        // Draws a one-pixel bottom border. Using Height - 1 keeps the line inside the panel.
        header.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        var mode = new Label
        {
            Dock = DockStyle.Right,
            Width = 340,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Padding = new Padding(0, 0, 16, 0)
        };
        // The mode text is set once here, from the session state at construction time.
        if (AppSession.EstRedacteur)
        {
            mode.Text = "●  Mode rédacteur";
            mode.ForeColor = Color.FromArgb(30, 125, 52);
        }
        else
        {
            var holder = AppSession.Lock?.HolderName ?? "un autre poste";
            mode.Text = $"●  Lecture seule — utilisé par {holder}";
            mode.ForeColor = Color.FromArgb(154, 108, 8);
        }

        var logo = new Label
        {
            Text = "SATD",
            BackColor = Accent,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(14, 11),
            Size = new Size(26, 26)
        };
        var title = new Label
        {
            Text = "Scolar SATD",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Location = new Point(50, 14),
            AutoSize = true
        };

        // Only the mode label is docked, to the right. The logo and title use fixed locations.
        header.Controls.Add(mode);
        header.Controls.Add(logo);
        header.Controls.Add(title);
        return header;
    }

    private Panel BuildNav()
    {
        var nav = new Panel { Dock = DockStyle.Left, Width = 212, BackColor = SidebarBg };
        nav.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawLine(pen, nav.Width - 1, 0, nav.Width - 1, nav.Height);
        };

        var items = new[]
        {
            "Tableau de bord", "SATD", "Rapport", "Import Op@le",
            "Élèves sans responsable", "Employeurs", "Réglages", "Aide"
        };
        // Dock=Top : on crée dans l'ordre inverse pour un rendu correct.
        for (var i = items.Length - 1; i >= 0; i--)
        {
            // Copies the loop variable so each click handler keeps its own index. Without the
            // copy, every handler would see the final value of i, which is -1.
            var index = i;
            var btn = new Button
            {
                Text = "    " + items[i],
                Dock = DockStyle.Top,
                Height = 44,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = SidebarBg,
                ForeColor = Ui.Texte,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(234, 235, 238);
            btn.Click += (_, _) => SelectNav(index);
            // Inserting at the front while looping backwards keeps the list in the same order as
            // items: "Tableau de bord" ends at index 0 and "Aide" at index 7.
            _navButtons.Insert(0, btn);
            nav.Controls.Add(btn);
        }

        // Marge en haut du menu.
        nav.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = SidebarBg });
        return nav;
    }

    /// Barre d'état en bas de fenêtre : version, utilisateur connecté et
    /// lien du créateur vers le site internet.
    private Panel BuildStatusBar()
    {
        var status = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            BackColor = SidebarBg
        };
        status.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawLine(pen, 0, 0, status.Width, 0);
        };

        var version = new Label
        {
            Text = $"Scolar SATD  ·  version {AppSession.Version}",
            Dock = DockStyle.Left,
            AutoSize = true,
            ForeColor = Ui.Muted,
            Padding = new Padding(14, 6, 0, 0)
        };

        // With no current user, the name is empty and the role reads as user, because the
        // null-conditional comparison yields false.
        var user = AppSession.CurrentUser?.NomAffiche ?? "";
        var isAdmin = AppSession.CurrentUser?.EstAdministrateur == true;
        var userLabel = new Label
        {
            Text = $"Connecté : {user}" + (isAdmin ? "  (administrateur)" : "  (utilisateur)"),
            Dock = DockStyle.Right,
            AutoSize = true,
            ForeColor = Ui.Muted,
            Padding = new Padding(0, 6, 14, 0)
        };

        // LinkArea starts at character 9, so the leading "Créé par " stays plain text and only the
        // next 19 characters are clickable.
        var credit = new LinkLabel
        {
            Text = "Créé par Dominique MARTINEAU",
            AutoSize = true,
            LinkArea = new LinkArea(9, 19),
            LinkColor = Accent,
            ActiveLinkColor = Ui.AccentHover,
            ForeColor = Ui.Muted,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        credit.LinkClicked += (_, _) => OuvrirLien("https://www.auteur.example");

        status.Controls.Add(version);
        status.Controls.Add(userLabel);
        status.Controls.Add(credit);
        // Le lien est centré dans la barre quelle que soit sa largeur.
        status.SizeChanged += (_, _) =>
        {
            // The link is not docked, so this handler alone positions it. For example, a width of
            // 800 and a link of 180 give Left = 310. Math.Max keeps it at 0 when the bar is
            // narrower than the link.
            credit.Left = Math.Max(0, (status.Width - credit.Width) / 2);
            credit.Top = Math.Max(0, (status.Height - credit.Height) / 2);
        };
        return status;
    }

    private void SelectNav(int index)
    {
        // Every button is restyled, so the previous highlight is cleared without being tracked.
        for (var i = 0; i < _navButtons.Count; i++)
        {
            var active = i == index;
            _navButtons[i].BackColor = active ? Color.FromArgb(227, 236, 247) : SidebarBg;
            _navButtons[i].ForeColor = active ? Accent : Ui.Texte;
            _navButtons[i].Font = new Font("Segoe UI", 9.5f, active ? FontStyle.Bold : FontStyle.Regular);
        }
        // Each selection creates a new view, so a view reloads its content every time it is
        // chosen. An index outside 0 to 7 clears all highlights and leaves the current view in
        // place.
        switch (index)
        {
            case 0: ShowControl(new TableauDeBordView()); break;
            case 1: ShowControl(new SatdListView()); break;
            case 2: ShowControl(new RapportView()); break;
            case 3: ShowControl(new ImportView()); break;
            case 4: ShowControl(new ElevesSansResponsableView()); break;
            case 5: ShowControl(new EmployeursView()); break;
            case 6: ShowControl(new ReglagesView()); break;
            case 7: ShowControl(new AideView()); break;
        }
    }

    private void ShowControl(Control vue)
    {
        // The children are copied before Clear, which only detaches them. Disposing them
        // afterwards releases the replaced view.
        var old = _content.Controls.Cast<Control>().ToArray();
        _content.Controls.Clear();
        foreach (var ctrl in old) ctrl.Dispose();
        vue.Dock = DockStyle.Fill;
        _content.Controls.Add(vue);
    }

    private static void OuvrirLien(string url)
    {
        // UseShellExecute lets the system open the address with its default handler instead of
        // treating it as a program to run.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* pas de navigateur disponible : on n'insiste pas */ }
    }
}
