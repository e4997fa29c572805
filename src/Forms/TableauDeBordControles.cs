/*
 * Dashboard drawing controls, all painted with GDI+ and double-buffered to avoid flicker. CarteKpi
 * shows one bordered figure with a coloured top bar. PanneauAnneau draws a donut whose slices are
 * proportional to the segment values, with a centre text and a legend. BarresEtablissements draws
 * one fixed-height row per establishment with a recovered-share bar. Each chart takes its data
 * through Definir, which replaces the stored list and triggers a repaint.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Carte KPI : barre d'accent colorée en tête, chiffre principal, libellé secondaire.</summary>
internal sealed class CarteKpi : Panel
{
    private static readonly Color BordCol = Color.FromArgb(228, 229, 232);
    private readonly Color _accent;
    private readonly Label _valeur = new();

    public CarteKpi(string libelle, Color accent)
    {
        _accent = accent;
        BackColor = Color.White;
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole card on resize, so the border and accent bar follow the
        // new size.
        ResizeRedraw = true;

        _valeur.Text = "—";
        _valeur.Font = new Font("Segoe UI", 15.5F, FontStyle.Bold);
        _valeur.ForeColor = accent;
        _valeur.AutoSize = true;
        _valeur.Location = new Point(12, 15);
        Controls.Add(_valeur);

        Controls.Add(new Label
        {
            Text = libelle, Font = new Font("Segoe UI", 7.5F), ForeColor = Ui.Muted,
            AutoSize = true, Location = new Point(12, 51)
        });
    }

    /// <summary>
    /// Write-only: the card shows "—" until a value is set.
    /// </summary>
    public string Valeur { set => _valeur.Text = value; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen p = new(BordCol);
        // Width − 1 and Height − 1 keep the right and bottom edges of the 1-pixel border inside
        // the client area.
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        using SolidBrush accent = new(_accent);
        // A 3-pixel accent bar over the full width, painted after the border so it covers the
        // border's top edge.
        e.Graphics.FillRectangle(accent, 0, 0, Width, 3);
    }
}

/// <summary>Un segment de l'anneau de répartition (donut).</summary>
internal sealed class SegmentAnneau
{
    public decimal Valeur;
    public Color Couleur;
    public string Libelle = "";
    /// <summary>Texte aligné à droite dans la légende (ex. montant ou %).</summary>
    public string ValeurAffichee = "";
}

/// <summary>
/// Anneau (donut) 2D vectoriel avec le total au centre et une légende à puces à droite.
/// Rendu Graphics GDI+ natif — pas d'image, aucune ressource externe.
/// </summary>
internal sealed class PanneauAnneau : Control
{
    private readonly List<SegmentAnneau> _segments = new();
    private string _centre = "", _centreLib = "";
    private Color _centreCouleur = Ui.Texte;

    public PanneauAnneau()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
    }

    public void Definir(List<SegmentAnneau> segments, string centre, string centreLib, Color couleur)
    {
        // The caller's list is copied, so later changes to that list don't change the drawing. The
        // SegmentAnneau objects themselves are shared.
        _segments.Clear();
        _segments.AddRange(segments);
        _centre = centre;
        _centreLib = centreLib;
        _centreCouleur = couleur;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // The diameter is the height minus 14, kept between 40 and 140. A height of 200 gives 140;
        // a height of 50 gives 36, raised to 40.
        int diametre = Math.Max(40, Math.Min(Height - 14, 140));
        // The ring is centred vertically with a 2-pixel left margin. The legend is placed from its
        // right edge.
        Rectangle cercle = new(2, (Height - diametre) / 2, diametre, diametre);
        decimal total = 0;
        foreach (SegmentAnneau s in _segments) total += s.Valeur;

        // A zero or negative total would make the slice division invalid, so a grey disc is drawn
        // instead.
        if (total <= 0)
        {
            using SolidBrush vide = new(Color.FromArgb(237, 238, 240));
            g.FillEllipse(vide, cercle);
        }
        else
        {
            float angle = -90F;   // départ à midi, sens horaire
            foreach (SegmentAnneau s in _segments)
            {
                // Each slice gets a share of 360° in proportion to its value. Values 30 and 10
                // give sweeps of 270° and 90°.
                float balayage = (float)(s.Valeur / total * 360m);
                using SolidBrush pinceau = new(s.Couleur);
                g.FillPie(pinceau, cercle, angle, balayage);
                angle += balayage;
            }
        }

        // Percée centrale (anneau) + textes du centre
        int anneau = (int)(diametre * 0.56);
        // A white disc of 56 % of the diameter is painted over the slices to make the hole. At 140
        // that is 78 pixels, inset by 31.
        using (SolidBrush fond = new(Color.White))
            g.FillEllipse(fond, cercle.X + (diametre - anneau) / 2, cercle.Y + (diametre - anneau) / 2, anneau, anneau);

        using Font grand = new("Segoe UI", 15.5F, FontStyle.Bold);
        using Font petit = new("Segoe UI", 7.5F);
        using SolidBrush cv = new(_centreCouleur);
        using SolidBrush cm = new(Ui.Muted);
        SizeF ts = g.MeasureString(_centre, grand);
        // The big centre text ends just above the middle line and the small label starts just
        // below it. Both are centred horizontally.
        g.DrawString(_centre, grand, cv, cercle.X + (diametre - ts.Width) / 2, cercle.Y + diametre / 2f - ts.Height + 4);
        SizeF ls = g.MeasureString(_centreLib, petit);
        g.DrawString(_centreLib, petit, cm, cercle.X + (diametre - ls.Width) / 2, cercle.Y + diametre / 2f + 4);

        // Légende à droite : puce + nom + valeur alignée à droite
        float pas = _segments.Count >= 6 ? 21F : 25F;
        float x = cercle.Right + 22;
        // The legend block is centred vertically. With a height of 200 and 4 segments at 25 pixels
        // each, it starts at y = 50. Six or more segments use 21-pixel rows.
        float y = (Height - _segments.Count * pas) / 2f;
        using Font texte = new("Segoe UI", 8.5F);
        using Font gras = new("Segoe UI", 8.5F, FontStyle.Bold);
        using SolidBrush ct = new(Ui.Texte);
        foreach (SegmentAnneau s in _segments)
        {
            using SolidBrush puce = new(s.Couleur);
            g.FillRectangle(puce, x, y + 2, 11, 11);
            g.DrawString(s.Libelle, texte, ct, x + 17, y);
            SizeF vs = g.MeasureString(s.ValeurAffichee, gras);
            // Values are right-aligned to 4 pixels from the control's right edge, whatever the
            // length of the label.
            g.DrawString(s.ValeurAffichee, gras, ct, Width - vs.Width - 4, y);
            y += pas;
        }
    }
}

internal sealed class StatEtablissement
{
    public int NbSatd;
    public decimal Total;
    public decimal Recouvre;
    public string Nom = "";
}

/// <summary>
/// Volume et recouvrement des SATD par établissement :
/// le remplissage de la barre montre la part recouvrée.
/// Rendu GDI+ à hauteur FIXE (HauteurLigne par établissement).
/// </summary>
internal sealed class BarresEtablissements : Control
{
    /// <summary>
    /// Every row takes exactly this many pixels: label, 15-pixel bar at +20, then the amounts at
    /// +38.
    /// </summary>
    public const int HauteurLigne = 50;

    private static readonly Color Vert = Color.FromArgb(30, 125, 52);
    private static readonly Color Ambre = Color.FromArgb(185, 121, 31);
    private static readonly Color Track = Color.FromArgb(237, 238, 240);
    private readonly List<StatEtablissement> _etabs = new();

    public BarresEtablissements()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
    }

    public void Definir(List<StatEtablissement> etabs)
    {
        _etabs.Clear();
        _etabs.AddRange(etabs);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using Font gras = new("Segoe UI", 9F, FontStyle.Bold);
        using Font normal = new("Segoe UI", 8.5F);
        using Font petit = new("Segoe UI", 8F, FontStyle.Bold);
        using SolidBrush ct = new(Ui.Texte), cm = new(Ui.Muted), cg = new(Vert), ca = new(Ambre), ctrack = new(Track);

        // With no data a single message is drawn and no bars are painted.
        if (_etabs.Count == 0)
        {
            g.DrawString("Aucune SATD enregistrée.", normal, cm, 0, 4);
            return;
        }

        int y = 2;
        foreach (StatEtablissement s in _etabs)
        {
            g.DrawString(s.Nom, gras, ct, 0, y);
            // Count and total are right-aligned on the same line as the name.
            string droite = $"{s.NbSatd} SATD · {Montant.Formater(s.Total)}";
            SizeF ds = g.MeasureString(droite, normal);
            g.DrawString(droite, normal, cm, Width - ds.Width, y + 1);

            int yb = y + 20;                                 // barre sous le libellé
            const int hb = 15;
            g.FillRectangle(ctrack, 0, yb, Width, hb);
            // Green share = recovered ÷ total. A total of 1 000 with 250 recovered fills a quarter
            // of the width, and 750 is shown as remaining. A total of zero draws an empty track.
            float ratio = s.Total > 0 ? (float)(s.Recouvre / s.Total) : 0;
            g.FillRectangle(cg, 0, yb, Width * ratio, hb);   // vert = recouvré

            string info1 = Montant.Formater(s.Recouvre) + " recouvré";
            string info2 = Montant.Formater(s.Total - s.Recouvre) + " restant";
            g.DrawString(info1, petit, cg, 0, yb + hb + 3);
            SizeF i1 = g.MeasureString(info1, petit);
            // The remaining amount is placed 14 pixels after the measured width of the recovered
            // text, so the two never overlap.
            g.DrawString(info2, petit, ca, i1.Width + 14, yb + hb + 3);
            y += HauteurLigne;
        }
    }
}
