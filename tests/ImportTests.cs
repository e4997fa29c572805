/*
 * Imports the four fixture exports and checks counts and queries on the result. It checks that a
 * missing required column or file aborts the import without touching the data, that an xlsx claims
 * file reads like the CSV, and that ViderImports empties everything.
 */
using NPOI.XSSF.UserModel;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class ImportTests
{
    public ImportTests() => Outils.BasesNeuves();

    /// <summary>
    /// Turns a result into a tuple in the order tiers, bank records, links, claims, so counts
    /// compare in one assertion.
    /// </summary>
    private static (int, int, int, int) Comptes(ResultatImport r) => (r.Tiers, r.Bancaire, r.Liens, r.Creances);

    [Fact]
    public void QuatreExportsImportesEnUneFoisSeulesLesCreances416000()
    {
        // The fixture gives 5 tiers, 1 bank record, 3 links and 3 claims; counting afterwards
        // gives the same.
        Assert.Equal((5, 1, 3, 3), Comptes(Outils.Importer()));
        Assert.Equal((5, 1, 3, 3), Comptes(ImportService.CompterAnnuaire()));

        // E1's claims are listed C2 before C1.
        Assert.Equal([("C2", 1080m), ("C1", 120.50m)], AnnuaireService.CreancesEleve("E1").Select(c => (c.Reference, c.MontantDu)));
        Assert.Equal([("0670001A", 2), ("0670002B", 1)], ImportService.ImportsEtablissements().Select(i => (i.NumeroOpale, i.NbCreances)));
        Assert.Equal("MARTIN Tom", AnnuaireService.TiersParId("E2")!.NomComplet);
        Assert.Equal("FR7610278000000000000000001", Assert.Single(AnnuaireService.BanquesTiers("R1")).Iban);
        Assert.Equal("0670001A", AnnuaireService.NumeroOpaleEleve("E1"));
    }

    [Fact]
    public void ColonneObligatoireManquanteAnnuleToutLImport()
    {
        Outils.Importer();
        var dossier = Path.Combine(AppSession.AppFolder, "Donnees-invalides");
        Directory.CreateDirectory(dossier);
        var tiers = Path.Combine(dossier, "YGTIA6.csv");
        // The tiers file is cut to its header and first row, so a partly applied import would
        // change the counts.
        File.WriteAllLines(tiers, File.ReadAllLines(Outils.Donnees("YGTIA6.csv")).Take(2));
        var creances = Path.Combine(dossier, "YGPIE1.csv");
        // Renaming the header "Solde débit" to "Solde" in the claims file removes a required
        // column.
        File.WriteAllLines(creances, File.ReadAllLines(Outils.Donnees("YGPIE1.csv")).Select((l, i) => i == 0 ? l.Replace("Solde débit", "Solde") : l));

        var erreur = Assert.Throws<InvalidDataException>(() => ImportService.ImporterTout(
            tiers, Outils.Donnees("YGTID2.csv"), Outils.Donnees("YELRECB.csv"), creances));
        Assert.Contains("« Solde débit »", erreur.Message);
        // The message names the column, and counts stay at the earlier import's values, so nothing
        // from the truncated tiers file was kept.
        Assert.Equal((5, 1, 3, 3), Comptes(ImportService.CompterAnnuaire()));
        // A missing claims file throws rather than importing nothing.
        Assert.Throws<FileNotFoundException>(() => Outils.Importer(Path.Combine(dossier, "absent.csv")));
    }

    [Fact]
    public void ExportXlsxLuCommeLeCsvPuisReinitialisation()
    {
        // Each row is a string array and row 0 is the header; the loop copies it cell by cell into
        // a sheet.
        var lignes = TableurReader.Lire(Outils.Donnees("YGPIE1.csv"));
        var xlsx = Path.Combine(AppSession.AppFolder, "YGPIE1.xlsx");
        using (var classeur = new XSSFWorkbook())
        {
            var feuille = classeur.CreateSheet("Export");
            for (int i = 0; i < lignes.Count; i++)
            {
                var ligne = feuille.CreateRow(i);
                for (int j = 0; j < lignes[i].Length; j++)
                {
                    // Les montants sont des nombres dans un classeur, du texte dans le CSV.
                    if (i > 0 && j is 5 or 6) ligne.CreateCell(j).SetCellValue((double)Montant.DepuisTexte(lignes[i][j]));
                    else ligne.CreateCell(j).SetCellValue(lignes[i][j]);
                }
            }
            using var flux = File.Create(xlsx);
            classeur.Write(flux);
        }

        // The xlsx with numeric amount cells gives the same counts and the same E1 amounts as the
        // CSV.
        Assert.Equal((5, 1, 3, 3), Comptes(Outils.Importer(xlsx)));
        Assert.Equal([("C2", 1080m), ("C1", 120.50m)], AnnuaireService.CreancesEleve("E1").Select(c => (c.Reference, c.MontantDu)));

        // ViderImports empties all four counts and the per-establishment import list.
        ImportService.ViderImports();
        Assert.Equal((0, 0, 0, 0), Comptes(ImportService.CompterAnnuaire()));
        Assert.Empty(ImportService.ImportsEtablissements());
    }
}
