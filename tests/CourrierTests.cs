/*
 * Generates every letter type for one SATD as a PDF and checks file names, page counts, the
 * per-SATD letter list, and what regenerating a letter does. It also checks which generate buttons
 * on FicheSatdForm are enabled before and after a holder is saved.
 */
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class CourrierTests
{
    public CourrierTests() => Outils.BasesNeuves();

    [Fact]
    public void SixCourriersEnPdfUneLigneChacuneRegenererRemplace()
    {
        long id = Outils.NouvelleSatd("Lycée A", ("C1", 100m), ("C2", 20.50m));
        var s = SatdService.Get(id)!;
        (s.TdType, s.TdIntitule) = ("EMPLOYEUR", "ACME SA");
        SatdService.MettreAJourTiersDetenteur(s);

        foreach (var (type, _, code) in CourrierService.Definitions)
        {
            string chemin = CourrierService.Generer(type, s);
            Assert.Equal(Path.Combine(CourrierService.Dossier, s.Reference + "_" + code + ".pdf"), chemin);
            // The debtor notice and the holder SATD take two pages; every other type takes one.
            Assert.Equal(type is TypeCourrier.AvisDebiteur or TypeCourrier.SatdDetenteur ? 2 : 1, Outils.Pages(chemin));
        }
        var avant = CourrierService.Lister(id);
        // Letters are listed in the same order as Definitions.
        Assert.Equal(CourrierService.Definitions.Select(d => d.Type), avant.Select(c => c.Type));

        CourrierService.Generer(TypeCourrier.Mainlevee, s);
        var apres = CourrierService.Lister(id);
        Assert.Equal(6, apres.Count);
        // Regenerating keeps six letters, but the Mainlevee entry now has an id above all earlier
        // ones, so the old row was replaced rather than updated.
        Assert.True(apres.Single(c => c.Type == TypeCourrier.Mainlevee).Id > avant.Max(c => c.Id));

        var longue = SatdService.Get(Outils.NouvelleSatd("Lycée B", Enumerable.Range(1, 8).Select(i => ("L" + i, 10m)).ToArray()))!;
        // Eight claim lines push the TitreExecutoire onto a second page, while the two claims
        // above fit on one.
        Assert.Equal(2, Outils.Pages(CourrierService.Generer(TypeCourrier.TitreExecutoire, longue)));
    }

    [Fact]
    public void CourriersDuTiersDetenteurVerrouillesJusquaSaSaisieEtRecommandesMarques()
    {
        Outils.Redacteur();
        long id = Outils.NouvelleSatd("Lycée A", ("C1", 100m));
        using (var fiche = new FicheSatdForm(SatdService.Get(id)!))
        {
            var generer = Outils.Champ<Dictionary<TypeCourrier, Button>>(fiche, "_courrierGenerer");
            // With no holder saved, only these three buttons are enabled.
            Assert.Equal([TypeCourrier.TitreExecutoire, TypeCourrier.Autorisation, TypeCourrier.DemandeDdfip],
                generer.Where(g => g.Value.Enabled).Select(g => g.Key));
            // Exactly these three letter captions carry the registered-mail suffix.
            Assert.Equal(["Titre exécutoire", "Avis de saisie au débiteur", "SATD au tiers détenteur"],
                Outils.Tous(fiche).Select(c => c.Text).Where(t => t.EndsWith("   (envoi recommandé)"))
                    .Select(t => t.Replace("   (envoi recommandé)", "")));
        }

        var s = SatdService.Get(id)!;
        (s.TdType, s.TdIntitule) = ("BANQUE", "CRÉDIT MUTUEL");
        SatdService.MettreAJourTiersDetenteur(s);
        using (var fiche = new FicheSatdForm(SatdService.Get(id)!))
            Assert.All(Outils.Champ<Dictionary<TypeCourrier, Button>>(fiche, "_courrierGenerer").Values, b => Assert.True(b.Enabled));
    }
}
