/*
 * Covers SATDs end to end: yearly numbering, totals over valid payments, and the list view's
 * search, filter and archive toggle. It checks that fiche fields round-trip and that claims
 * already seized are detected. It also covers both creation forms, driven through private members
 * and answered by Dialogues.Repondre.
 */
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class SatdTests
{
    /// <summary>
    /// The current year, since references are numbered per year.
    /// </summary>
    private static readonly int Annee = DateTime.Now.Year;

    public SatdTests() => Outils.BasesNeuves();

    [Fact]
    public void CreationNumeroteEtListeLesTotauxDesEncaissementsValides()
    {
        long a = Outils.NouvelleSatd("Lycée A", ("C1", 100m), ("C2", 50.50m));
        long b = Outils.NouvelleSatd("Lycée B", ("C5", 200m));
        Assert.Equal($"SATD-{Annee}-001", SatdService.Get(a)!.Reference);
        // References count up from 001 in creation order.
        Assert.Equal($"SATD-{Annee}-002", SatdService.Get(b)!.Reference);

        EncaissementService.Ajouter(a, 60m, "Chèque", new DateTime(2026, 1, 10));
        EncaissementService.Ajouter(a, 30m, "Chèque", new DateTime(2026, 1, 12));
        // Lister(a)[1] is the 30 payment, as the last assertion confirms, and it is cancelled.
        EncaissementService.Annuler(EncaissementService.Lister(a)[1].Id, "Rejet de chèque");

        var liste = SatdService.Lister();
        // The newest SATD comes first.
        Assert.Equal([b, a], liste.Select(s => s.Id));
        var r = liste[1];
        // Only valid payments count: 150.50 total, 60 paid, 90.50 left. 60 / 150.50 is about 39.9
        // %, shown as 40.
        Assert.Equal((150.50m, 60m, 90.50m, 40), (r.MontantTotal, r.Encaisse, r.Reste, r.Pourcentage));
        Assert.Equal(("DURAND Léa", "DURAND Paul", SatdService.StatutDossier), (r.Eleve, r.Debiteur, r.Statut));
        var annule = EncaissementService.Lister(a).Single(e => !e.EstValide);
        Assert.Equal(("Rejet de chèque", 30m), (annule.MotifAnnulation, annule.Montant));
    }

    [Fact]
    public void ListeChercheFiltreEtArchiveLesSeulesSatdSoldees()
    {
        Outils.Redacteur();
        long a = Outils.NouvelleSatd("Lycée A", ("C1", 100m));
        Outils.NouvelleSatd("Lycée B", ("C2", 200m));
        using var vue = new SatdListView();
        using var fenetre = Outils.Afficher(vue);
        var grille = Outils.Champ<DataGridView>(vue, "_grille");
        var recherche = Outils.Champ<TextBox>(vue, "_recherche");
        var etablissements = Outils.Champ<ComboBox>(vue, "_filtreEtab");

        // A leading % makes this a suffix search, so only the -001 reference matches.
        recherche.Text = "%-001";
        Assert.Equal([$"SATD-{Annee}-001"], grille.Rows.Cast<DataGridViewRow>().Select(l => (string)l.Cells["ref"].Value));
        recherche.Text = "";
        etablissements.SelectedItem = "Lycée B";
        Assert.Equal(["Lycée B"], grille.Rows.Cast<DataGridViewRow>().Select(l => (string)l.Cells["etab"].Value));
        // Index 0 brings both rows back.
        etablissements.SelectedIndex = 0;
        Assert.Equal(2, grille.Rows.Count);

        // Selects a's row through its Tag and toggles its archive state.
        List<string> Basculer()
        {
            grille.CurrentCell = grille.Rows.Cast<DataGridViewRow>().Single(l => ((SatdResume)l.Tag).Id == a).Cells[0];
            return Dialogues.Repondre(() => Outils.Appeler(vue, "BasculerArchive"));
        }
        // An unsettled SATD cannot be archived.
        Assert.StartsWith("Seules les SATD soldées peuvent être archivées.", Basculer().Single());
        Assert.DoesNotContain(SatdService.Lister(), s => s.Archivee);

        SatdService.ChangerStatut(a, SatdService.StatutSoldee);
        Outils.Appeler(vue, "Recharger");
        Assert.StartsWith($"SATD « SATD-{Annee}-001 » archivée.", Basculer().Single());
        Assert.True(SatdService.Lister().Single(s => s.Id == a).Archivee);
        // Once archived, the SATD leaves the grid while archives are hidden.
        Assert.Single(grille.Rows);

        Outils.Champ<CheckBox>(vue, "_afficherArchives").Checked = true;
        Assert.Equal(2, grille.Rows.Count);
        // Toggling an archived SATD unarchives it with no message.
        Assert.Empty(Basculer());
        Assert.DoesNotContain(SatdService.Lister(), s => s.Archivee);
    }

    [Fact]
    public void FicheEnregistreStatutTiersDetenteurSuiviEtCommentaire()
    {
        long id = Outils.NouvelleSatd("Lycée A", ("C1", 100m));
        SatdService.ChangerStatut(id, SatdService.StatutEmise);
        var s = SatdService.Get(id)!;
        (s.TdType, s.TdIntitule, s.TdIban) = ("BANQUE", "CRÉDIT MUTUEL", "FR7610278000000000000000001");
        SatdService.MettreAJourTiersDetenteur(s);
        (s.DebDateNaissance, s.DebLieuNaissance, s.RecTdNumero, s.RecTdDate) = ("01/02/1980", "PARIS (75)", "1A 234", "10/01/2026");
        SatdService.MettreAJourSuivi(s);
        SatdService.MettreAJourCommentaire(id, @"{\rtf1 Relance}");

        var lu = SatdService.Get(id)!;
        Assert.Equal(SatdService.StatutEmise, lu.Statut);
        Assert.Equal(("BANQUE", "CRÉDIT MUTUEL", "FR7610278000000000000000001"), (lu.TdType, lu.TdIntitule, lu.TdIban));
        Assert.Equal(("01/02/1980", "PARIS (75)", "1A 234", "10/01/2026"), (lu.DebDateNaissance, lu.DebLieuNaissance, lu.RecTdNumero, lu.RecTdDate));
        Assert.Equal(@"{\rtf1 Relance}", lu.Commentaire);
        Assert.Equal(("DURAND Paul", 100m), (lu.DebiteurNomComplet, Assert.Single(SatdService.CreancesDeSatd(id)).Montant));
    }

    [Fact]
    public void CreanceDejaDansUneSatdOuverteSignaleeEtLibereeParAbandon()
    {
        // A claim with an empty reference is left out of the map below.
        long id = Outils.NouvelleSatd("Lycée A", ("C1", 100m), ("", 5m));
        Assert.Equal(new Dictionary<string, string> { ["C1"] = $"SATD-{Annee}-001" }, SatdService.ReferencesCreancesSaisies());
        SatdService.ChangerStatut(id, SatdService.StatutAbandonnee);
        // Abandoning the SATD frees C1.
        Assert.Empty(SatdService.ReferencesCreancesSaisies());
    }

    [Fact]
    public void NouvelleSatdDepuisLAnnuaireAvecLeTroisiemeResponsable()
    {
        Outils.Importer();
        EtablissementService.Inserer(new Etablissement { NumeroOpale = "0670001A", Intitule = "Lycée Kléber" });
        EmployeurService.Inserer(new Employeur { RaisonSociale = "ACME SA", Adresse = "1 rue du Port" });
        // C1 is seized first, so the creation form must flag it.
        Outils.NouvelleSatd("Lycée Kléber", ("C1", 120.50m));

        using var form = new SatdCreationForm(new Tiers { IdTiers = "E1", Nom = "DURAND", Prenom = "Léa", Libelle = "DURAND Léa" });
        form.Show();
        var lignes = Outils.Champ<DataGridView>(form, "_grilleCreances").Rows.Cast<DataGridViewRow>().ToList();
        // Imported claims for E1 are listed C2 before C1.
        Assert.Equal(["C2", "C1"], lignes.Select(l => (string)l.Cells["reference"].Value));
        // C2 is ticked; C1 is left unticked because it is already in an open SATD.
        Assert.Equal([true, false], lignes.Select(l => (bool)l.Cells["inc"].Value));
        Assert.Equal($"Déjà rattachée à SATD-{Annee}-001", lignes[1].Cells["intitule"].Value);
        var radios = Outils.Champ<Panel>(form, "_panelResponsables").Controls.OfType<RadioButton>().ToList();
        // One radio button per responsible party of E1.
        Assert.Equal(["DURAND Anne", "DURAND Paul", "LEGRAND Marc"], radios.Select(r => ((Tiers)r.Tag!).NomComplet));
        Assert.Contains("Lycée Kléber", Outils.Champ<Label>(form, "_lblEtablissement").Text);

        // Creation is refused while a ticked claim has no intitule.
        Assert.Equal(["Saisissez un intitulé pour chaque créance retenue."], Dialogues.Repondre(() => Outils.Appeler(form, "Creer")));
        radios[2].Checked = true;
        // The third responsible party is picked and the intitule applied to the ticked claim.
        Outils.Appeler(form, "AppliquerIntitule", "Voyage scolaire");
        Assert.Equal([$"SATD créée : SATD-{Annee}-002"], Dialogues.Repondre(() => Outils.Appeler(form, "Creer")));

        // Lister()[0] is the newest SATD, the one just created.
        var creee = SatdService.Get(SatdService.Lister()[0].Id)!;
        // Debtor fields come from the chosen responsible party R3.
        Assert.Equal(("R3", "LEGRAND Marc", "8 avenue Foch"), (creee.DebIdTiers, creee.DebLibelle, creee.DebAdresse1));
        // The establishment is matched through the pupil's NumeroOpale.
        Assert.Equal(("0670001A", "Lycée Kléber", "DURAND Léa"), (creee.EtabNumeroOpale, creee.EtabIntitule, creee.EleveLibelle));
        // The holder ends up as EMPLOYEUR with the name of the one stored employer.
        Assert.Equal(("EMPLOYEUR", "ACME SA"), (creee.TdType, creee.TdIntitule));
        var creance = Assert.Single(SatdService.CreancesDeSatd(creee.Id));
        // Only the ticked C2 is stored, with the applied intitule.
        Assert.Equal(("C2", 1080m, "Voyage scolaire"), (creance.Reference, creance.Montant, creance.Intitule));
    }

    [Fact]
    public void SaisieManuelleRefuseUnMontantNulPuisCreeLaSatd()
    {
        // With one establishment stored, the form uses it, as the final assertion shows.
        EtablissementService.Inserer(new Etablissement { Intitule = "Collège Pasteur" });
        using var form = new SatdSaisieManuelleForm();
        form.Show();
        Outils.Champ<TextBox>(form, "_eleveLibelle").Text = "MARTIN Tom";
        Outils.Champ<ComboBox>(form, "_debCivilite").SelectedIndex = 0;
        Outils.Champ<TextBox>(form, "_debLibelle").Text = "MARTIN Luc";
        Outils.Champ<TextBox>(form, "_debAdresse1").Text = "2 rue Haute";
        Outils.Champ<TextBox>(form, "_debCodePostal").Text = "67000";
        Outils.Champ<TextBox>(form, "_debVille").Text = "STRASBOURG";
        // _radioInconnu leaves the holder type empty, as checked at the end.
        Outils.Champ<RadioButton>(form, "_radioInconnu").Checked = true;
        var ligne = Outils.Champ<DataGridView>(form, "_grilleCreances").Rows[0];
        ligne.Cells["intitule"].Value = "Cantine";
        ligne.Cells["montant"].Value = "0";

        Assert.Equal(["Saisissez un montant > 0 pour la créance « Cantine »."], Dialogues.Repondre(() => Outils.Appeler(form, "Creer")));
        // The refused attempt stores nothing.
        Assert.Empty(SatdService.Lister());

        // A comma and a euro sign are accepted, giving 45.50.
        ligne.Cells["montant"].Value = "45,50 €";
        Assert.Equal([$"SATD créée : SATD-{Annee}-001"], Dialogues.Repondre(() => Outils.Appeler(form, "Creer")));
        var r = Assert.Single(SatdService.Lister());
        Assert.Equal(("MARTIN Tom", "MARTIN Luc", "Collège Pasteur", 45.50m), (r.Eleve, r.Debiteur, r.Etablissement, r.MontantTotal));
        // Civilité index 0 is stored as "Monsieur".
        Assert.Equal(("", "Monsieur"), (SatdService.Get(r.Id)!.TdType, SatdService.Get(r.Id)!.DebCivilite));
    }
}
