/*
 * Writes the dossier, payments, report and pupil-list PDFs into CourrierService.Dossier and checks
 * that each opens and has the expected page count. Sixty claim lines force the dossier onto a
 * second page.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class PdfTests
{
    public PdfTests() => Outils.BasesNeuves();

    /// <summary>
    /// Places every output in the letters folder that BasesNeuves deletes, so nothing carries over
    /// between tests.
    /// </summary>
    private static string Fichier(string nom) => Path.Combine(CourrierService.Dossier, nom);

    [Fact]
    public void DossierEtEncaissementsEnPdfLisiblesAvecSautDePage()
    {
        // BasesNeuves deletes this folder, so it is recreated before writing.
        Directory.CreateDirectory(CourrierService.Dossier);
        long id = Outils.NouvelleSatd("Lycée A", ("C1", 100m), ("C2", 50m));
        EncaissementService.Ajouter(id, 40m, "Chèque", DateTime.Today);
        var s = SatdService.Get(id)!;
        // One generated letter gives the dossier a letter to list.
        CourrierService.Generer(TypeCourrier.TitreExecutoire, s);

        DossierPdf.Encaissements(s, SatdService.CreancesDeSatd(id), EncaissementService.Lister(id), Fichier("encaissements.pdf"));
        Assert.Equal(1, Outils.Pages(Fichier("encaissements.pdf")));
        DossierPdf.Dossier(s, SatdService.CreancesDeSatd(id), EncaissementService.Lister(id), CourrierService.Lister(id),
            "Relance faite\nAppel au débiteur", Fichier("dossier.pdf"));
        Assert.Equal(1, Outils.Pages(Fichier("dossier.pdf")));

        // Sixty claim lines cannot fit on one page, so at least two pages are expected.
        var nombreuses = Enumerable.Range(1, 60).Select(i => new SatdCreance { Intitule = "Cantine", Reference = "R" + i, Montant = 10m }).ToList();
        DossierPdf.Dossier(s, nombreuses, [], [], "", Fichier("long.pdf"));
        Assert.True(Outils.Pages(Fichier("long.pdf")) >= 2);
    }

    [Fact]
    public void RapportEtListeDesElevesSansResponsableEnPdf()
    {
        Directory.CreateDirectory(CourrierService.Dossier);
        Outils.NouvelleSatd("Lycée A", ("C1", 100m));
        long b = Outils.NouvelleSatd("Lycée B", ("C2", 300m));
        SatdService.ChangerStatut(b, SatdService.StatutAbandonnee);
        var toutes = SatdService.Lister();

        // Both the report over all SATDs, including the abandoned one, and the report for Lycée B
        // fit on one page.
        RapportPdf.Generer("tous les établissements", toutes, true, Fichier("rapport.pdf"));
        Assert.Equal(1, Outils.Pages(Fichier("rapport.pdf")));
        RapportPdf.Generer("Lycée B", toutes.Where(x => x.Etablissement == "Lycée B").ToList(), false, Fichier("rapport-b.pdf"));
        Assert.Equal(1, Outils.Pages(Fichier("rapport-b.pdf")));

        Outils.Importer();
        // The list comes from the fixture import, which leaves one pupil without a responsible
        // party.
        ListePdf.ElevesSansResponsable(AnnuaireService.ElevesSansResponsable(), Fichier("liste.pdf"));
        Assert.Equal(1, Outils.Pages(Fichier("liste.pdf")));
    }
}
