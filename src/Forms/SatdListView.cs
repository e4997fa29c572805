/*
 * A list screen for SATD summaries with search, status, establishment and archive filters.
 * Recharger loads the full list from SatdService into _toutes and rebuilds the establishment
 * choices. Filtrer then rebuilds the grid from that in-memory list, and every filter control
 * change calls it. Each grid row's Tag holds its SatdResume, which double-click, selection and the
 * archive button read back. The dialogs and the archive toggle end by calling Recharger, so the
 * grid follows the service's current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Forms;

/// <summary>Liste de toutes les SATD, avec double-clic pour ouvrir la fiche.</summary>
internal sealed class SatdListView : UserControl
{
    private readonly DataGridView _grille = Ui.Grid();
    private readonly Button _boutonNouvelle = Ui.PrimaryButton("+  Nouvelle SATD");
    private readonly Button _boutonManuelle = Ui.SecondaryButton("+  Saisie manuelle");
    private readonly Button _boutonArchiver = Ui.SecondaryButton("Archiver");
    private readonly TextBox _recherche = Ui.Input();
    private readonly ComboBox _filtreStatut = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _filtreEtab = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _afficherArchives = new() { Text = "Afficher les archives", AutoSize = true };
    private readonly Label _sousTitre = new()
    {
        AutoSize = true,
        ForeColor = Ui.Muted,
        Location = new Point(0, 34),
    };

    /// <summary>
    /// Full unfiltered snapshot from the last Recharger. Filtrer only reads this list, so changes
    /// made elsewhere stay invisible until the next reload.
    /// </summary>
    private List<SatdResume> _toutes = new();
    private bool _majFiltres;   // repeupler une liste ne doit pas relancer le filtrage

    /// <summary>
    /// The green pair marks fully recovered rows and the grey pair marks archived rows, with a
    /// darker shade for the selected state.
    /// </summary>
    private static readonly Color VertClair = Color.FromArgb(223, 240, 216);
    private static readonly Color VertSelection = Color.FromArgb(198, 224, 180);
    private static readonly Color GrisArchive = Color.FromArgb(242, 243, 245);
    private static readonly Color GrisArchiveSel = Color.FromArgb(214, 216, 220);

    public SatdListView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(26, 22, 26, 20);

        var entete = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
        var titre = Ui.TitleLabel("SATD");
        titre.Location = new Point(0, 0);
        _sousTitre.Text = "Toutes les saisies administratives à tiers détenteur.";
        entete.Controls.Add(titre);
        entete.Controls.Add(_sousTitre);

        var barreActions = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
        _boutonNouvelle.SetBounds(0, 8, 162, 34);
        // Non-rédacteurs can't create, and BasculerArchive repeats the same role check, so
        // enabling a button alone never grants the action.
        _boutonNouvelle.Enabled = AppSession.EstRedacteur;
        _boutonNouvelle.Click += (s, e) => NouvelleSatd();
        barreActions.Controls.Add(_boutonNouvelle);
        _boutonManuelle.SetBounds(172, 8, 162, 34);
        _boutonManuelle.Enabled = AppSession.EstRedacteur;
        _boutonManuelle.Click += (s, e) => NouvelleSatdManuelle();
        barreActions.Controls.Add(_boutonManuelle);
        _boutonArchiver.SetBounds(346, 8, 120, 34);
        // The button starts disabled with no row selected; MajBoutonArchive enables it and
        // switches its label once a row with a summary becomes current.
        _boutonArchiver.Enabled = false;
        _boutonArchiver.Click += (s, e) => BasculerArchive();
        barreActions.Controls.Add(_boutonArchiver);
        if (!AppSession.EstRedacteur)
        {
            barreActions.Controls.Add(new Label
            {
                Text = "Lecture seule — création et archivage réservés au rédacteur.",
                ForeColor = Color.FromArgb(154, 108, 8),
                AutoSize = true,
                Location = new Point(478, 16),
            });
        }

        var barreFiltres = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
        _recherche.PlaceholderText = "Rechercher une référence, un élève, un débiteur — % = joker";
        _recherche.SetBounds(0, 10, 230, 24);
        _recherche.TextChanged += (s, e) => Filtrer();
        barreFiltres.Controls.Add(_recherche);
        _filtreStatut.Font = new Font("Segoe UI", 9.5f);
        _filtreStatut.SetBounds(242, 10, 178, 24);
        _filtreStatut.Items.Add("Tous les statuts");
        foreach (var s in SatdService.TousStatuts)
        {
            _filtreStatut.Items.Add(s);
        }
        // Index 0 means no status filter, because Filtrer treats only SelectedIndex > 0 as active.
        // The handler is attached after this, so no filtering runs before the grid is built.
        _filtreStatut.SelectedIndex = 0;
        _filtreStatut.SelectedIndexChanged += (s, e) => Filtrer();
        barreFiltres.Controls.Add(_filtreStatut);
        _filtreEtab.Font = new Font("Segoe UI", 9.5f);
        _filtreEtab.SetBounds(432, 10, 190, 24);
        _filtreEtab.DropDownWidth = 340;
        // Left empty here; RemplirFiltreEtablissements fills it from the loaded data during
        // Recharger.
        _filtreEtab.SelectedIndexChanged += (s, e) => Filtrer();
        barreFiltres.Controls.Add(_filtreEtab);
        _afficherArchives.Location = new Point(634, 14);
        _afficherArchives.CheckedChanged += (s, e) => Filtrer();
        barreFiltres.Controls.Add(_afficherArchives);

        _grille.Columns.Add("ref", "Référence");
        _grille.Columns.Add("date", "Date");
        _grille.Columns.Add("etab", "Établissement");
        _grille.Columns.Add("eleve", "Élève");
        _grille.Columns.Add("deb", "Débiteur");
        _grille.Columns.Add("montant", "Montant");
        _grille.Columns.Add("recouvre", "Recouvré");
        _grille.Columns.Add("pct", "Recouv.");
        _grille.Columns.Add("statut", "Statut");
        // Weights are relative shares among the columns; for example, the reference column gets 13
        // of the 108 total.
        _grille.Columns["ref"].FillWeight = 13;
        _grille.Columns["date"].FillWeight = 9;
        _grille.Columns["etab"].FillWeight = 17;
        _grille.Columns["eleve"].FillWeight = 14;
        _grille.Columns["deb"].FillWeight = 14;
        _grille.Columns["montant"].FillWeight = 11;
        _grille.Columns["recouvre"].FillWeight = 11;
        _grille.Columns["pct"].FillWeight = 8;
        _grille.Columns["statut"].FillWeight = 11;
        _grille.Columns["montant"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grille.Columns["recouvre"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grille.CellDoubleClick += (s, e) =>
        {
            // A header double-click gives RowIndex -1, and the Tag check skips any row that
            // doesn't carry a summary.
            if (e.RowIndex >= 0 && _grille.Rows[e.RowIndex].Tag is SatdResume resume)
            {
                OuvrirFiche(resume.Id);
            }
        };
        // Le bouton d'archivage suit la SATD sélectionnée.
        _grille.SelectionChanged += (s, e) => MajBoutonArchive();

        Controls.Add(_grille);          // rempli en dernier
        Controls.Add(barreFiltres);
        Controls.Add(barreActions);
        // Top-docked panels added later sit higher, so the header is outermost, then the actions
        // bar, then the filters, and the grid takes the remaining space.
        Controls.Add(entete);

        // Runs last so every control the load touches already exists.
        Recharger();
    }

    /// <summary>Archive ou désarchive la SATD sélectionnée — le rédacteur uniquement. Seules les
    /// SATD soldées peuvent être archivées ; une SATD archivée peut être désarchivée.</summary>
    private void BasculerArchive()
    {
        if (!AppSession.EstRedacteur)
        {
            return;
        }
        if (_grille.CurrentRow?.Tag is not SatdResume resume)
        {
            Info("Sélectionnez d'abord une SATD dans la liste.");
            return;
        }
        // An archived SATD can be unarchived whatever its status; archiving requires StatutSoldee.
        if (resume.Archivee)
        {
            SatdService.Desarchiver(resume.Id);
        }
        else if (resume.Statut != SatdService.StatutSoldee)
        {
            Info("Seules les SATD soldées peuvent être archivées.\n\nLa SATD « " + resume.Reference +
                 " » a le statut « " + resume.Statut + " ».");
            return;
        }
        else
        {
            SatdService.Archiver(resume.Id);
        }
        // After reloading, resume is still the old snapshot. Archivee == false therefore means it
        // has just been archived, and with archives hidden its row has disappeared, hence the
        // message.
        Recharger();
        if (!resume.Archivee && !_afficherArchives.Checked)
        {
            Info("SATD « " + resume.Reference + " » archivée.\n\nElle n'apparaît plus dans la liste. " +
                 "Cochez « Afficher les archives » pour la consulter ou la désarchiver.");
        }
    }

    private void MajBoutonArchive()
    {
        var resume = _grille.CurrentRow?.Tag as SatdResume;
        _boutonArchiver.Enabled = AppSession.EstRedacteur && resume != null;
        _boutonArchiver.Text = resume != null && resume.Archivee ? "Désarchiver" : "Archiver";
    }

    /// <summary>Ouvre le formulaire de création puis rafraîchit la liste.</summary>
    private void NouvelleSatd()
    {
        using var dlg = new SatdCreationForm();
        // The list is reloaded only when the dialog closes with OK; a cancelled creation leaves
        // the grid untouched.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            Recharger();
        }
    }

    /// <summary>Ouvre la saisie manuelle puis rafraîchit la liste.</summary>
    private void NouvelleSatdManuelle()
    {
        using var dlg = new SatdSaisieManuelleForm();
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            Recharger();
        }
    }

    private void OuvrirFiche(long id)
    {
        var satd = SatdService.Get(id);
        // When the service finds no record for this id, a reload drops the stale row instead of
        // opening an empty form.
        if (satd == null)
        {
            Recharger();
            return;
        }
        using var fiche = new FicheSatdForm(satd);
        fiche.ShowDialog(this);
        // Reloads whatever result the form returns.
        Recharger();
    }

    private void Recharger()
    {
        _toutes = SatdService.Lister();
        // Must come before Filtrer, which reads the establishment selection that this call
        // restores.
        RemplirFiltreEtablissements();
        Filtrer();
    }

    private void RemplirFiltreEtablissements()
    {
        // The previous choice is kept so the selection survives a reload. If that establishment no
        // longer appears in the data, the selection falls back to index 0, "all".
        var courant = _filtreEtab.SelectedItem as string;
        // Clearing the items and setting SelectedIndex both raise SelectedIndexChanged. The flag
        // makes Filtrer return early so the grid isn't rebuilt on partial items; Recharger filters
        // once afterward.
        _majFiltres = true;
        _filtreEtab.Items.Clear();
        _filtreEtab.Items.Add("Tous les établissements");
        // Blank names are skipped. Distinct is case-sensitive while the sort ignores case, so two
        // spellings differing only in case both appear.
        foreach (var e in _toutes.Select(s => s.Etablissement)
                                 .Where(x => !string.IsNullOrWhiteSpace(x))
                                 .Distinct()
                                 .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            _filtreEtab.Items.Add(e);
        }
        var idx = courant == null ? -1 : _filtreEtab.Items.IndexOf(courant);
        _filtreEtab.SelectedIndex = idx >= 0 ? idx : 0;
        _majFiltres = false;
    }

    /// <summary>Applique recherche + filtres sur la liste complète.</summary>
    private void Filtrer()
    {
        if (_majFiltres)
        {
            return; // liste en cours de repeuplement — sera refiltrée à la fin
        }
        var avecArchives = _afficherArchives.Checked;
        // An empty string means no filter, matching the "all" entry at index 0.
        var fStatut = _filtreStatut.SelectedIndex > 0 ? (string)_filtreStatut.SelectedItem : "";
        var fEtab = _filtreEtab.SelectedIndex > 0 ? (string)_filtreEtab.SelectedItem : "";
        // The query is trimmed, so a query of only spaces matches every row.
        var q = _recherche.Text.Trim();
        var visibles = _toutes.Where(s =>
                (avecArchives || !s.Archivee)
                && (fStatut.Length == 0 || s.Statut == fStatut)
                && (fEtab.Length == 0 || s.Etablissement == fEtab)
                && (q.Length == 0 || Correspond(s, q)))
            .ToList();

        // Rows are rebuilt from scratch, which resets the selection, so MajBoutonArchive runs at
        // the end to resync the button.
        _grille.Rows.Clear();
        foreach (var s in visibles)
        {
            var i = _grille.Rows.Add(
                s.Reference,
                FormatDate(s.DateCreation),
                s.Etablissement,
                s.Eleve,
                s.Debiteur,
                Montant.Formater(s.MontantTotal),
                Montant.Formater(s.Encaisse),
                s.Pourcentage + " %",
                s.Statut);
            var row = _grille.Rows[i];
            row.Tag = s;
            // Archived styling takes precedence. Green needs MontantTotal > 0, so a zero-amount
            // SATD is never shown green even if Pourcentage reads 100.
            if (s.Archivee)
            {
                row.DefaultCellStyle.BackColor = GrisArchive;
                row.DefaultCellStyle.ForeColor = Ui.Muted;
                row.DefaultCellStyle.SelectionBackColor = GrisArchiveSel;
                row.DefaultCellStyle.SelectionForeColor = Ui.Texte;
            }
            else if (s.MontantTotal > 0 && s.Pourcentage >= 100)
            {
                row.DefaultCellStyle.BackColor = VertClair;
                row.DefaultCellStyle.SelectionBackColor = VertSelection;
                row.DefaultCellStyle.SelectionForeColor = Ui.Texte;
            }
        }
        MajSousTitre(visibles.Count);
        MajBoutonArchive();
    }

    private void MajSousTitre(int affichees)
    {
        var total = _toutes.Count;
        if (total == 0)
        {
            _sousTitre.Text = "Aucune SATD enregistrée.";
            return;
        }
        // Counts archives across all loaded SATD, not just the visible ones.
        var archivees = _toutes.Count(s => s.Archivee);
        // With 12 loaded, 5 shown and 2 archived, the text becomes "5 SATD affichée(s) sur 12  ·
        // 2 archivée(s).".
        var texte = affichees == total
            ? $"{total} SATD enregistrée(s)"
            : $"{affichees} SATD affichée(s) sur {total}";
        if (archivees > 0)
        {
            texte += $"  ·  {archivees} archivée(s)";
        }
        _sousTitre.Text = texte + ".";
    }

    /// <summary>Correspondance des critères de recherche — logique factorisée dans <see cref="Recherche"/>.</summary>
    private static bool Correspond(SatdResume s, string q)
        => Contient(s.Reference, q)
           || Contient(s.Etablissement, q)
           || Contient(s.Eleve, q)
           || Contient(s.Debiteur, q);

    /// <summary>
    /// Fields may be null; each field is matched with Recherche.Correspond, and Correspond accepts
    /// a summary when any one of the four fields matches.
    /// </summary>
    private static bool Contient(string? champ, string q)
        => SuiviSATD.Services.Recherche.Correspond(champ, q);

    /// <summary>Stockée en yyyy-MM-dd ; affichée en dd/MM/yyyy.</summary>
    private static string FormatDate(string valeur)
    {
        // Both the stored yyyy-MM-dd form and the already-displayed form are accepted; text that
        // fits neither comes back unchanged rather than failing.
        if (DateTime.TryParseExact(valeur, new[] { "yyyy-MM-dd", "dd/MM/yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.ToString("dd/MM/yyyy");
        }
        return valeur;
    }

    /// <summary>
    /// Informational dialog used by the archive action for guidance and confirmations.
    /// </summary>
    private static void Info(string message)
        => MessageBox.Show(message, "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
