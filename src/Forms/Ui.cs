/*
 * Shared palette and factory methods that give the application's forms one look. Each factory
 * returns a new, fully styled control that the caller positions and wires. StyliserOnglets instead
 * attaches a paint handler to an existing TabControl. AppIcon looks up the icon embedded in the
 * assembly once and caches the result for every later form.
 */
namespace SuiviSATD.Forms;

using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Identité visuelle de l'application : palette, boutons et grilles uniformisés (sobres, façon
/// poste de bureau français).
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Accent fills primary buttons; AccentHover is the darker shade shown on mouse-over.
    /// </summary>
    public static readonly Color Accent = Color.FromArgb(26, 95, 180);
    public static readonly Color AccentHover = Color.FromArgb(22, 80, 150);
    public static readonly Color Texte = Color.FromArgb(45, 48, 54);
    /// <summary>
    /// Used for secondary text such as field labels and hint lines.
    /// </summary>
    public static readonly Color Muted = Color.FromArgb(110, 110, 110);
    public static readonly Color Border = Color.FromArgb(228, 229, 232);
    public static readonly Color SidebarBg = Color.FromArgb(245, 246, 248);

    // Onglets de la fiche (panneau gauche de l'écran principal)
    private static readonly Color OngletActif = Color.FromArgb(250, 221, 221);
    private static readonly Color OngletActifTexte = Color.FromArgb(170, 52, 52);
    private static readonly Color OngletInactif = Color.FromArgb(244, 245, 247);

    /// <summary>
    /// Cached icon. It stays null when no embedded .ico resource is found or its stream cannot be
    /// opened.
    /// </summary>
    private static Icon? _appIcon;

    /// <summary>
    /// Records that the lookup has already run, so a missing icon is not searched for again on
    /// every access.
    /// </summary>
    private static bool _appIconCharge;

    /// <summary>Icône de l'application (logo), intégrée au binaire.</summary>
    public static Icon? AppIcon
    {
        get
        {
            if (!_appIconCharge)
            {
                // The flag is set before loading, so even an unsuccessful lookup runs once. Later
                // calls return the cached value, which may be null.
                _appIconCharge = true;
                Assembly asm = typeof(Ui).Assembly;
                // Takes the first manifest resource whose name ends in .ico, ignoring case. If
                // there are several, their order in the array decides.
                string? res = Array.Find(asm.GetManifestResourceNames(),
                    n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
                if (res != null)
                {
                    using Stream? s = asm.GetManifestResourceStream(res);
                    if (s != null) _appIcon = new Icon(s);
                }
            }
            return _appIcon;
        }
    }

    /// <summary>Bouton principal (action recommandée).</summary>
    public static Button PrimaryButton(string text)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White };
        b.Font = new Font("Segoe UI", 9.5f);
        b.Height = 32;
        // No border, so the flat button shows as a solid accent block that darkens to AccentHover
        // on hover.
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = AccentHover;
        return b;
    }

    /// <summary>Bouton secondaire (contour sobre).</summary>
    public static Button SecondaryButton(string text)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Texte };
        b.Font = new Font("Segoe UI", 9.5f);
        b.Height = 32;
        // Secondary buttons get a one-pixel grey outline on white and a light grey fill on hover.
        b.FlatAppearance.BorderColor = Color.FromArgb(196, 198, 203);
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 241, 243);
        return b;
    }

    /// <summary>Libellé de champ de saisie (discret, au-dessus du champ).</summary>
    public static Label FieldLabel(string text) =>
        new Label { Text = text, AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9f) };

    /// <summary>Titre de section.</summary>
    public static Label TitleLabel(string text) =>
        new Label { Text = text, AutoSize = true, ForeColor = Texte, Font = new Font("Segoe UI", 15f, FontStyle.Bold) };

    /// <summary>Zone de texte unifiée.</summary>
    public static TextBox Input()
    {
        var t = new TextBox();
        t.BorderStyle = BorderStyle.FixedSingle;
        t.Font = new Font("Segoe UI", 9.5f);
        return t;
    }

    /// <summary>Grille de consultation : lecture seule, entêtes soignés, sélection ligne entière.</summary>
    public static DataGridView Grid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            EnableHeadersVisualStyles = false,
            Font = new Font("Segoe UI", 9f),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 34,
            GridColor = Color.FromArgb(235, 236, 238)
        };
        // These header colours take effect only because EnableHeadersVisualStyles is false above.
        // With visual styles on, the system theme would paint the headers.
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(244, 245, 247);
        g.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(84, 87, 92);
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 0, 0);
        g.DefaultCellStyle.Padding = new Padding(6, 0, 0, 0);
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(227, 236, 247);
        g.DefaultCellStyle.SelectionForeColor = Texte;
        // Fixed row height; users cannot change it because AllowUserToResizeRows is false.
        g.RowTemplate.Height = 30;
        return g;
    }

    /// <summary>Onglets sur barre d'onglets moderne : barre grise plate, onglet actif en
    /// évidence (rouge), sans arêtes 3D.</summary>
    public static void StyliserOnglets(TabControl onglets)
    {
        // OwnerDrawFixed passes all tab painting to the DrawItem handler below, at a uniform tab
        // size.
        onglets.DrawMode = TabDrawMode.OwnerDrawFixed;
        onglets.DrawItem += (s, e) =>
        {
            // Returns without drawing when the sender is not a TabControl or the index falls
            // outside its page list.
            if (s is not TabControl tc || e.Index < 0 || e.Index >= tc.TabPages.Count) return;
            bool actif = e.Index == tc.SelectedIndex;
            Rectangle r = e.Bounds;
            // The brush and the font are created for each paint and disposed right after.
            using (var fond = new SolidBrush(actif ? OngletActif : OngletInactif))
                e.Graphics.FillRectangle(fond, r);
            using var font = new Font("Segoe UI", 9.5f, actif ? FontStyle.Bold : FontStyle.Regular);
            // The selected tab gets the red-tinted fill, a bold font and red text. Other tabs use
            // the grey fill, a regular font and Texte, with text centred both ways.
            TextRenderer.DrawText(e.Graphics, tc.TabPages[e.Index].Text, font, r,
                actif ? OngletActifTexte : Texte,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
    }
}
