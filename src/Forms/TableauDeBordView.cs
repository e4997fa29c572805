/*
 * A dashboard control that builds its sections once in the constructor and then fills them all
 * from Recharger. Recharger reads every SATD through SatdService.Lister and derives the totals,
 * the two rates, the per-establishment figures and the status counts. It sends these to the KPI
 * cards, the bar chart and both rings, then calls RechargerRisque. RechargerRisque fills the grid
 * of students whose receivables are not yet linked to an SATD, filtered by two thresholds that are
 * kept in preferences. Applying the thresholds reloads only that grid, while creating an SATD from
 * a row reloads the whole dashboard.
 */
using System.Globalization;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>
/// Tableau de bord : le pilotage du recouvrement d'un coup d'œil — chiffres clés, ventilation par
/// établissement et graphiques.
/// </summary>
internal sealed class TableauDeBordView : UserControl
{
    /// <summary>
    /// Colours shared by the KPI cards, the rings and the card borders; Track is the pale fill of
    /// the "still to recover" ring segment.
    /// </summary>
    private static readonly Color Vert = Color.FromArgb(30, 125, 52);
    private static readonly Color Ambre = Color.FromArgb(185, 121, 31);
    private static readonly Color Gris = Color.FromArgb(120, 132, 148);
    private static readonly Color Track = Color.FromArgb(237, 238, 240);
    private static readonly Color BordCol = Color.FromArgb(228, 229, 232);

    /// <summary>
    /// Kept as a field rather than a local because Recharger resizes this section to the number of
    /// establishments after each reload.
    /// </summary>
    private readonly Panel _sectionEtab;
    private readonly CarteKpi _kSatd = new("Total SATD", Ui.Accent);
    private readonly CarteKpi _kTotal = new("Montant total", Color.FromArgb(91, 107, 127));
    private readonly CarteKpi _kRecouvre = new("Recouvré", Vert);
    private readonly CarteKpi _kReste = new("Reste à recouvrer", Ambre);
    private readonly CarteKpi _kTaux = new("Taux de recouvrement", Ui.Accent);
    private readonly CarteKpi _kEfficacite = new("Efficacité", Color.FromArgb(123, 80, 165));
    private readonly BarresEtablissements _barres = new();
    private readonly PanneauAnneau _anneauRecouvrement = new();
    private readonly PanneauAnneau _anneauStatuts = new();
    private readonly DataGridView _grilleRisque = Ui.Grid();
    /// <summary>
    /// Threshold inputs for the risk list; their Minimum and Maximum also bound the values read
    /// back from preferences in SectionElevesRisque.
    /// </summary>
    private readonly NumericUpDown _seuilNb = new() { Minimum = 0, Maximum = 999, Increment = 1, Width = 60 };
    private readonly NumericUpDown _seuilMontant = new()
    {
        Minimum = 0, Maximum = 99999, Increment = 10, DecimalPlaces = 2, Width = 90
    };
    private readonly Label _resumeRisque = new() { ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 22) };

    public TableauDeBordView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // Repli compacte : sur un écran trop bas, le tableau de bord défile au lieu de se tronquer.
        AutoScroll = true;
        Padding = new Padding(24, 18, 24, 14);

        // Empilage de bas en haut : titre (Top) sous les KPI, etc.
        Panel elevesRisque = SectionElevesRisque();   // tout en bas de la fenêtre
        Panel donuts = SectionDonuts();
        _sectionEtab = SectionEtablissements();
        Panel kpis = SectionKpis();       // et le titre par-dessus tout
        Panel titre = SectionTitre();

        Controls.Add(elevesRisque);
        Controls.Add(donuts);
        Controls.Add(_sectionEtab);
        Controls.Add(kpis);
        Controls.Add(titre);
        // Recharger must run after every section exists, because it writes into all of them and
        // sets _sectionEtab.Height.
        Recharger();
    }

    // ---------- Pilotage (élèves à risque) ----------

    /// <summary>Bas de tableau de bord : élèves avec créance 416000 non encore rattachée à une SATD, avec action rapide.</summary>
    private Panel SectionElevesRisque()
    {
        var section = new Panel { Dock = DockStyle.Bottom, Height = 340, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
        var carte = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        // Draws a one-pixel border just inside the card, so Width - 1 and Height - 1 keep the
        // right and bottom edges visible.
        carte.Paint += (_, e) => { using var p = new Pen(BordCol); e.Graphics.DrawRectangle(p, 0, 0, carte.Width - 1, carte.Height - 1); };

        var entete = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
        // Seuils min. créances/dû (persistés dans les préférences) : appliquer recharge la liste.
        var lblNb = new Label { Text = "Min. créances", ForeColor = Ui.Muted, AutoSize = true };
        var lblMt = new Label { Text = "Min. dû (€)", ForeColor = Ui.Muted, AutoSize = true };
        var btnAppliquer = Ui.SecondaryButton("Appliquer");
        btnAppliquer.SetBounds(0, 18, 92, 28);
        btnAppliquer.Click += (_, _) => AppliquerSeuils();
        // The stored value is clamped into the control's range before assignment, because
        // NumericUpDown.Value throws when given a value outside Minimum..Maximum; a stored 1500,
        // for example, becomes 999.
        _seuilNb.Value = Math.Max(0, Math.Min(_seuilNb.Maximum,
            PreferencesService.GetInt(PreferencesService.CleSeuilNbCreances, 0)));
        _seuilMontant.Value = Math.Max(0, Math.Min(_seuilMontant.Maximum,
            PreferencesService.GetDecimal(PreferencesService.CleSeuilMontantEuros, 0m)));
        entete.Controls.Add(new Label
        {
            Text = "Élèves à surveiller", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Location = new Point(0, 0), AutoSize = true
        });
        entete.Controls.Add(_resumeRisque);
        entete.Controls.Add(lblNb);
        entete.Controls.Add(_seuilNb);
        entete.Controls.Add(lblMt);
        entete.Controls.Add(_seuilMontant);
        entete.Controls.Add(btnAppliquer);
        // Positions are computed from right to left with the running variable droite. With a
        // header 800 wide, the button gets Left 708 and droite drops to 696; the amount box then
        // gets Left 606 and droite becomes 600, and so on leftwards.
        entete.Layout += (_, _) =>
        {
            // La ligne des seuils s'ancre à droite de l'en-tête (suit le redimensionnement) : le
            // repère de largeur est la variable locale, pas le Left tout juste recalculé en cascade.
            int droite = entete.Width;
            btnAppliquer.Left = droite - btnAppliquer.Width;
            droite -= btnAppliquer.Width + 12;
            _seuilMontant.Top = 22;
            _seuilMontant.Left = droite - _seuilMontant.Width;
            droite -= _seuilMontant.Width + 6;
            lblMt.Top = 25;
            lblMt.Left = droite - lblMt.PreferredWidth;
            droite -= lblMt.PreferredWidth + 14;
            _seuilNb.Top = 22;
            _seuilNb.Left = droite - _seuilNb.Width;
            droite -= _seuilNb.Width + 6;
            lblNb.Top = 25;
            lblNb.Left = droite - lblNb.PreferredWidth;
        };

        _grilleRisque.Dock = DockStyle.Fill;
        _grilleRisque.Columns.Add("eleve", "Élève");
        _grilleRisque.Columns.Add("id", "N° tier");
        _grilleRisque.Columns.Add("nb", "Créances orphelines");
        _grilleRisque.Columns.Add("total", "Total dû");
        var colAction = new DataGridViewButtonColumn
        {
            Name = "action", HeaderText = "", Text = "Nouvelle SATD", UseColumnTextForButtonValue = true,
            FlatStyle = FlatStyle.Flat
        };
        colAction.DefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
        colAction.DefaultCellStyle.ForeColor = Ui.Accent;
        colAction.DefaultCellStyle.SelectionBackColor = Color.FromArgb(227, 236, 247);
        colAction.DefaultCellStyle.SelectionForeColor = Ui.Accent;
        _grilleRisque.Columns.Add(colAction);
        // The fill weights add up to 100, so each one reads as the column's percentage of the grid
        // width.
        _grilleRisque.Columns["eleve"].FillWeight = 36;
        _grilleRisque.Columns["id"].FillWeight = 16;
        _grilleRisque.Columns["nb"].FillWeight = 14;
        _grilleRisque.Columns["total"].FillWeight = 16;
        _grilleRisque.Columns["action"].FillWeight = 18;
        _grilleRisque.Columns["nb"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grilleRisque.Columns["total"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // CellClick also fires on header cells with RowIndex -1, so only real rows in the button
        // column trigger a creation.
        _grilleRisque.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == _grilleRisque.Columns["action"].Index)
            {
                CreerSatdPourLigne(e.RowIndex);
            }
        };

        carte.Controls.Add(_grilleRisque);
        carte.Controls.Add(entete);
        section.Controls.Add(carte);
        return section;
    }

    /// <summary>Enregistre les seuils saisis dans les préférences, puis rafraîchit la liste.</summary>
    private void AppliquerSeuils()
    {
        // The cast loses nothing because _seuilNb has no decimal places.
        PreferencesService.SetInt(PreferencesService.CleSeuilNbCreances, (int)_seuilNb.Value);
        PreferencesService.SetDecimal(PreferencesService.CleSeuilMontantEuros, _seuilMontant.Value);
        RechargerRisque();
    }

    private void RechargerRisque()
    {
        // Rows are cleared before the read, so a failed read leaves an empty grid with the error
        // shown in the summary label instead of stale rows.
        _grilleRisque.Rows.Clear();
        List<EleveRisque> eleves;
        try
        {
            // Seuils minimaux : seules les créances au-delà des seuils alimentent ce tableau.
            eleves = AnnuaireService.ElevesAvecCreancesOrphelines((int)_seuilNb.Value, _seuilMontant.Value);
        }
        catch (Exception ex)
        {
            _resumeRisque.Text = $"Lecture impossible : {ex.Message}";
            return;
        }

        foreach (EleveRisque e in eleves)
        {
            // The button text passed here is overridden by the column's own Text, because
            // UseColumnTextForButtonValue is set.
            int idx = _grilleRisque.Rows.Add(e.NomComplet, e.IdTiers, e.NbCreances, Montant.Formater(e.TotalDu), "Nouvelle SATD");
            // The row keeps its EleveRisque in Tag, and CreerSatdPourLigne reads it back from
            // there when the button is clicked.
            _grilleRisque.Rows[idx].Tag = e;
        }
        decimal total = eleves.Sum(e => e.TotalDu);
        _resumeRisque.Text = eleves.Count == 0
            ? "Aucun élève à surveiller avec ces seuils — créances déjà toutes SATDisées."
            : $"Créances 416000 non encore rattachées à une SATD active — {eleves.Count} élève(s) · {Montant.Formater(total)} à recouvrer";
    }

    private void CreerSatdPourLigne(int rowIndex)
    {
        // Rows without an EleveRisque tag are ignored.
        if (_grilleRisque.Rows[rowIndex].Tag is not EleveRisque e)
        {
            return;
        }
        // Creation is refused unless this session holds the writer role; a message is shown and
        // nothing is opened.
        if (!AppSession.EstRedacteur)
        {
            MessageBox.Show("Création impossible : un autre poste est en mode rédacteur.", "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only identity fields from the row are passed; the creation form receives the student as
        // a Tiers.
        var tiers = new Tiers { IdTiers = e.IdTiers, Nom = e.Nom, Prenom = e.Prenom, Libelle = e.Libelle };
        using SatdCreationForm form = new(tiers);
        if (form.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // A full Recharger runs instead of RechargerRisque alone, because a new SATD changes
            // the KPIs and charts as well as the risk list.
            Recharger();
        }
    }

    // ---------- Sections ----------

    /// <summary>Titre + date, dans l'en-tête blanc épuré.</summary>
    private static Panel SectionTitre()
    {
        var section = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
        section.Controls.Add(new Label
        {
            Text = "Tableau de bord",
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            AutoSize = true, Location = new Point(0, 2)
        });
        section.Controls.Add(new Label
        {
            Text = "Vue d'ensemble du recouvrement des SATD — " + DateTime.Now.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR")),
            ForeColor = Ui.Muted, AutoSize = true, Location = new Point(0, 33)
        });
        return section;
    }

    /// <summary>Rangée de 6 KPI répartis également (TableLayout) : s'élargit avec la fenêtre, plus d'espace vide.</summary>
    private Panel SectionKpis()
    {
        var section = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.White };
        const int marge = 5;
        var grille = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, ColumnCount = 6, RowCount = 1
        };
        for (int i = 0; i < 6; i++)
        {
            // Six equal percentage columns (100/6 each) let the cards widen together with the
            // window.
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6));
        }

        CarteKpi[] cartes = { _kSatd, _kTotal, _kRecouvre, _kReste, _kTaux, _kEfficacite };
        for (int i = 0; i < cartes.Length; i++)
        {
            cartes[i].Dock = DockStyle.Fill;
            // The outer edges get no margin and inner edges get 5 px on each side, so neighbouring
            // cards are 10 px apart and the row lines up with the padding.
            cartes[i].Margin = new Padding(i == 0 ? 0 : marge, 6, i == cartes.Length - 1 ? 0 : marge, 6);
            grille.Controls.Add(cartes[i], i, 0);
        }

        section.Controls.Add(grille);
        return section;
    }

    /// <summary>Histogramme : montants des SATD regroupés par établissement.</summary>
    private Panel SectionEtablissements()
    {
        var section = new Panel { Dock = DockStyle.Top, Height = 212, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
        section.Controls.Add(CarteGraphique("Montants par établissement", _barres));
        return section;
    }

    /// <summary>Donuts côte à côte, même taille et même style : recouvrement global + statuts du dossier.</summary>
    private Panel SectionDonuts()
    {
        var section = new Panel { Dock = DockStyle.Top, Height = 212, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
        var grille = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, ColumnCount = 2, RowCount = 1
        };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var gauche = CarteGraphique("Recouvrement global", _anneauRecouvrement);
        // 8 px on each inner side gives a 16 px gap between the two rings.
        gauche.Margin = new Padding(0, 0, 8, 0);
        var droite = CarteGraphique("Répartition des statuts", _anneauStatuts);
        droite.Margin = new Padding(8, 0, 0, 0);
        grille.Controls.Add(gauche, 0, 0);
        grille.Controls.Add(droite, 1, 0);
        section.Controls.Add(grille);
        return section;
    }

    /// <summary>
    /// Wraps a chart in a bordered card with a title. The content (Fill) is added before the label
    /// (Top), so the label claims the top strip and the content fills the space below it.
    /// </summary>
    private static Panel CarteGraphique(string titre, Control contenu)
    {
        var carte = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        carte.Paint += (_, e) => { using var p = new Pen(BordCol); e.Graphics.DrawRectangle(p, 0, 0, carte.Width - 1, carte.Height - 1); };
        var label = new Label { Text = titre, Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        contenu.Dock = DockStyle.Fill;
        carte.Controls.Add(contenu);
        carte.Controls.Add(label);
        return carte;
    }

    // ---------- Données ----------

    private void Recharger()
    {
        // Every figure below comes from this one list, so the KPIs, bars and rings always describe
        // the same set of SATDs.
        var tout = SatdService.Lister();
        int nbTotal = tout.Count;
        decimal montantTotal = tout.Sum(x => x.MontantTotal);
        decimal encaisse = tout.Sum(x => x.Encaisse);
        // The remainder goes negative if the amount collected exceeds the total; the KPI shows it
        // as is, while the ring below clamps its segment to zero.
        decimal reste = montantTotal - encaisse;
        // The rate is collected over total, for example 500 out of 2000 gives 25 %. Math.Round on
        // a decimal rounds halves to even, so 12.5 gives 12. The rate is 0 when the total is zero,
        // which avoids dividing by zero.
        int taux = montantTotal > 0 ? (int)Math.Round(encaisse / montantTotal * 100) : 0;
        // Efficiency leaves abandoned SATDs out of the denominator. With 2000 in total, 400 of it
        // abandoned, and 500 collected, the result is 500/1600 = 31.25, shown as 31 %. The
        // collected amount still includes any payments on abandoned files.
        decimal recouvrableBrut = tout.Where(x => x.Statut != SatdService.StatutAbandonnee).Sum(x => x.MontantTotal);
        int efficacite = recouvrableBrut > 0 ? (int)Math.Round(encaisse / recouvrableBrut * 100) : 0;

        _kSatd.Valeur = nbTotal.ToString();
        _kTotal.Valeur = Montant.Formater(montantTotal);
        _kRecouvre.Valeur = Montant.Formater(encaisse);
        _kReste.Valeur = Montant.Formater(reste);
        _kTaux.Valeur = $"{taux} %";
        _kEfficacite.Valeur = $"{efficacite} %";

        // Blank or missing establishment names are merged into a single "not filled in" group, and
        // groups are listed from the largest total amount downwards.
        var etablissements = tout
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Etablissement) ? "Établissement non renseigné" : x.Etablissement)
            .Select(grp => new StatEtablissement
            {
                Nom = grp.Key,
                NbSatd = grp.Count(),
                Total = grp.Sum(x => x.MontantTotal),
                Recouvre = grp.Sum(x => x.Encaisse)
            })
            .OrderByDescending(e => e.Total)
            .ToList();
        _barres.Definir(etablissements);
        // The section grows by one HauteurLigne per establishment on top of a fixed 74 for the
        // title and padding. It keeps room for at least one row when there are no SATDs, so the
        // card never collapses.
        _sectionEtab.Height = 74 + Math.Max(1, etablissements.Count) * BarresEtablissements.HauteurLigne;

        // The centre of the ring shows the recovery rate; the second segment uses the Track grey
        // so the green share stands out.
        _anneauRecouvrement.Definir(new List<SegmentAnneau>
        {
            new() { Libelle = "Recouvré", Valeur = encaisse, Couleur = Vert, ValeurAffichee = Montant.Formater(encaisse) },
            new() { Libelle = "Reste à recouvrer", Valeur = reste < 0 ? 0 : reste, Couleur = Track, ValeurAffichee = Montant.Formater(reste) }
        }, $"{taux} %", "recouvré", Vert);

        // One colour per status constant, looked up by the status text when the segments are
        // built.
        var couleurs = new Dictionary<string, Color>
        {
            [SatdService.StatutDossier] = Gris, [SatdService.StatutTitre] = Color.FromArgb(90, 150, 210),
            [SatdService.StatutEmise] = Ui.Accent, [SatdService.StatutPaiement] = Ambre,
            [SatdService.StatutSoldee] = Vert, [SatdService.StatutAbandonnee] = Color.FromArgb(168, 90, 90),
            [SatdService.StatutAttente] = Color.FromArgb(123, 80, 165)
        };
        var segments = new List<SegmentAnneau>();
        // Segments follow the order of TousStatuts and skip statuses with no SATD, so the ring
        // shows only the statuses in use. The centre still shows nbTotal.
        foreach (string statut in SatdService.TousStatuts)
        {
            int n = tout.Count(x => x.Statut == statut);
            if (n > 0)
            {
                segments.Add(new SegmentAnneau { Libelle = statut, Valeur = n, Couleur = couleurs[statut], ValeurAffichee = n.ToString() });
            }
        }
        _anneauStatuts.Definir(segments, nbTotal.ToString(), "SATD", Ui.Texte);
        // The risk list is reloaded last, with the thresholds currently shown in the input boxes.
        RechargerRisque();
    }
}
