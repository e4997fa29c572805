/*
 * Covers the employer list: insert, edit and delete through EmployeurService. It also covers CSV
 * import through EmployeursView, which skips names already stored or repeated in the file, skips
 * blank lines, and reports counts in one message.
 */
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class EmployeurTests
{
    public EmployeurTests() => Outils.BasesNeuves();

    [Fact]
    public void EmployeurAjouteModifieSupprime()
    {
        EmployeurService.Inserer(new Employeur { RaisonSociale = "Beta SARL", Commune = "Metz" });
        EmployeurService.Inserer(new Employeur { RaisonSociale = "Alpha SA" });
        var liste = EmployeurService.Lister();
        // Alpha comes first although inserted second, so Lister orders by name.
        Assert.Equal(["Alpha SA", "Beta SARL"], liste.Select(e => e.RaisonSociale));

        liste[1].Commune = "Nancy";
        EmployeurService.Modifier(liste[1]);
        // liste[0] is Alpha, the one removed; Beta keeps its new commune.
        EmployeurService.Supprimer(liste[0].Id);
        var reste = Assert.Single(EmployeurService.Lister());
        Assert.Equal(("Beta SARL", "Nancy"), (reste.RaisonSociale, reste.Commune));
    }

    [Fact]
    public void ImportCsvIgnoreLesDoublonsDeLaBaseEtDuFichier()
    {
        Outils.Redacteur();
        EmployeurService.Inserer(new Employeur { RaisonSociale = "ACME SA" });
        var dossier = Path.Combine(AppSession.AppFolder, "Employeurs");
        Directory.CreateDirectory(dossier);
        var csv = Path.Combine(dossier, "employeurs.csv");
        // The rows are a header and " acme sa ", which matches the stored employer once trimmed
        // and case folded. Then come a quoted address holding the separator, "BETA SARL" repeating
        // the row above, and an empty row.
        File.WriteAllLines(csv, ["Raison sociale;Adresse;Code postal;Commune;Téléphone;Email",
            " acme sa ;2 rue Haute;67000;STRASBOURG;;", "Beta SARL;\"1; rue Basse\";57000;METZ;;", "BETA SARL;;;;;", ";;;;;"]);
        Environment.CurrentDirectory = dossier;   // la boîte d'ouverture s'ouvre sur ce petit dossier

        using var vue = new EmployeursView();
        // Repondre accepts the summary box and picks the CSV in the open-file dialog.
        var messages = Dialogues.Repondre(() => Outils.Appeler(vue, "ImporterCsv"), f => Dialogues.ChoisirFichier(f, csv));

        Assert.Equal(["Import terminé : 1 employeur(s) ajouté(s), 2 doublon(s) ignoré(s), 1 ligne(s) vide(s) ignorée(s)."], messages);
        // The stored employer keeps its empty address, and the quoted semicolon stays inside the
        // imported address.
        Assert.Equal([("ACME SA", ""), ("Beta SARL", "1; rue Basse")], EmployeurService.Lister().Select(e => (e.RaisonSociale, e.Adresse)));
    }
}
