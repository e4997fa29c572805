/*
 * Checks the directory queries on the imported fixture data: pupils with no linked responsible
 * party, name search, and pupils whose unseized claims pass the count and amount thresholds. It
 * also drives the dashboard view, whose cards and risk grid are computed from those queries and
 * from SATD payments.
 */
using SuiviSATD.Data;
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class AnnuaireTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from freshly created
    /// databases.
    /// </summary>
    public AnnuaireTests() => Outils.BasesNeuves();

    [Fact]
    public void EleveSansResponsableQuitteLaListeUneFoisRattache()
    {
        Outils.Importer();
        // After the fixture import only E2 lacks a responsible party, with one claim of 45.
        var e2 = Assert.Single(AnnuaireService.ElevesSansResponsable());
        Assert.Equal(("E2", "MARTIN Tom", 1, 45m), (e2.IdTiers, e2.NomComplet, e2.NbCreances, e2.TotalDu));

        RattachementService.Ajouter("E2", "R1");
        // The same link is added twice, and E2 still shows a single responsible party.
        RattachementService.Ajouter("E2", "R1");
        Assert.Empty(AnnuaireService.ElevesSansResponsable());
        Assert.Equal(["DURAND Paul"], AnnuaireService.Responsables("E2").Select(t => t.NomComplet));
        Assert.Equal(["DURAND Anne", "DURAND Paul", "LEGRAND Marc"], AnnuaireService.Responsables("E1").Select(t => t.NomComplet));

        // The name fields are emptied directly in the annuaire database, outside the services.
        using (var cn = Db.OpenAnnuaire())
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "UPDATE tiers SET nom = '', prenom = '' WHERE id_tiers = 'R3';";
            cmd.ExecuteNonQuery();
        }
        // R3 is still found by "legrand" with empty nom and prenom, so the search also matches on
        // another stored field.
        Assert.Equal(["R3"], AnnuaireService.RechercherTiers("legrand").Select(t => t.IdTiers));
    }

    [Fact]
    public void ElevesARisqueSuiventLesSeuilsEtOublientLesCreancesDejaSaisies()
    {
        Outils.Importer();
        IEnumerable<string> ARisque(int nb, decimal montant) =>
            AnnuaireService.ElevesAvecCreancesOrphelines(nb, montant).Select(e => e.IdTiers);
        // E1 owes 1080 + 120.50 = 1200.50 over two claims and E2 owes 45 over one. A count of 2 or
        // an amount of 1200.50 therefore keeps only E1. One cent more keeps nobody, so both
        // thresholds are inclusive.
        Assert.Equal(["E1", "E2"], ARisque(1, 0m));
        Assert.Equal(["E1"], ARisque(2, 0m));
        Assert.Equal(["E1"], ARisque(1, 1200.50m));
        Assert.Empty(ARisque(1, 1200.51m));

        // Putting C2 into a SATD removes it from E1's unseized claims, leaving only C1 at 120.50.
        Outils.NouvelleSatd("Lycée Kléber", ("C2", 1080m));
        var e1 = AnnuaireService.ElevesAvecCreancesOrphelines(1, 100m).Single();
        Assert.Equal(("E1", 1, 120.50m), (e1.IdTiers, e1.NbCreances, e1.TotalDu));
    }

    [Fact]
    public void TableauDeBordCalculeLesIndicateursAppliqueLesSeuilsEtOuvreLaCreation()
    {
        Outils.Importer();
        Outils.Redacteur();
        // Two SATDs totalling 400, with 150 paid on the first and the second abandoned. The rate
        // card shows 150 of 400 = 37.5, rounded to 38 %.
        long a = Outils.NouvelleSatd("Lycée A", ("X1", 300m));
        long b = Outils.NouvelleSatd("Lycée B", ("X2", 100m));
        EncaissementService.Ajouter(a, 150m, "Virement", DateTime.Today);
        SatdService.ChangerStatut(b, SatdService.StatutAbandonnee);
        PreferencesService.SetInt(PreferencesService.CleSeuilNbCreances, 2);
        PreferencesService.SetDecimal(PreferencesService.CleSeuilMontantEuros, 100.5m);

        using var vue = new TableauDeBordView();
        using var fenetre = Outils.Afficher(vue);
        string Carte(string nom) => Outils.Champ<Label>(Outils.Champ<CarteKpi>(vue, nom), "_valeur").Text;
        Assert.Equal(("2", "38 %", "50 %"), (Carte("_kSatd"), Carte("_kTaux"), Carte("_kEfficacite")));
        var grille = Outils.Champ<DataGridView>(vue, "_grilleRisque");
        // With 2 claims and 100.5 as thresholds, only E1 qualifies, since X1 and X2 match no
        // imported claim.
        Assert.Equal(["DURAND Léa"], grille.Rows.Cast<DataGridViewRow>().Select(l => (string)l.Cells["eleve"].Value));

        Outils.Champ<NumericUpDown>(vue, "_seuilNb").Value = 1;
        Outils.Appeler(vue, "AppliquerSeuils");
        // AppliquerSeuils stores both spinner values, including the unchanged amount.
        Assert.Equal(1, PreferencesService.GetInt(PreferencesService.CleSeuilNbCreances, 0));
        Assert.Equal(100.5m, PreferencesService.GetDecimal(PreferencesService.CleSeuilMontantEuros, 0m));
        // A count of 1 still leaves E2 out, because its 45 is under 100.5.
        Assert.Equal(1, grille.Rows.Count);
        Outils.Champ<NumericUpDown>(vue, "_seuilMontant").Value = 0;
        Outils.Appeler(vue, "AppliquerSeuils");
        // An amount of 0 lets E2's 45 through, giving two rows.
        Assert.Equal(2, grille.Rows.Count);

        string eleve = "";
        // Row 0 opens the creation form modally; the callback reads its pupil label and cancels
        // it.
        Dialogues.Repondre(() => Outils.Appeler(vue, "CreerSatdPourLigne", 0), f =>
        {
            eleve = Outils.Champ<Label>(f, "_lblEleve").Text;
            f.DialogResult = DialogResult.Cancel;
            return true;
        });
        Assert.StartsWith("DURAND Léa", eleve);
    }
}
