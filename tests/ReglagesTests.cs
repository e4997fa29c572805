/*
 * Covers the settings data: the accounting agency record, establishments with a logo, and users.
 * It also covers the immediate backup with its limit of 20 kept files. UtilisateursPanel is driven
 * in a shown window, with its dialogs answered by Dialogues.Repondre.
 */
using System.Drawing.Imaging;
using Microsoft.Data.Sqlite;
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class ReglagesTests
{
    public ReglagesTests() => Outils.BasesNeuves();

    [Fact]
    public void AgenceComptableEnregistreeEtRelue()
    {
        var agence = AgenceComptableService.Get();
        // A fresh database holds an agency with an empty name and "Comptable public" as function.
        Assert.Equal(("", "Comptable public"), (agence.Intitule, agence.Fonction));
        agence.Intitule = "Agence comptable du lycée Kléber";
        AgenceComptableService.Save(agence);
        agence.NomComptable = "M. Dupont";
        agence.Iban = "FR7630001007941234567890185";
        // Saving twice updates one row, read back with id 1.
        AgenceComptableService.Save(agence);

        var lue = AgenceComptableService.Get();
        Assert.Equal((1L, "Agence comptable du lycée Kléber", "M. Dupont", "FR7630001007941234567890185"),
            (lue.Id, lue.Intitule, lue.NomComptable, lue.Iban));
    }

    [Fact]
    public void EtablissementAvecLogoAjouteModifieSupprime()
    {
        byte[] logo;
        // A 4x4 PNG is encoded to bytes to stand as a logo.
        using (var image = new Bitmap(4, 4))
        using (var flux = new MemoryStream())
        {
            image.Save(flux, ImageFormat.Png);
            logo = flux.ToArray();
        }
        EtablissementService.Inserer(new Etablissement { NumeroOpale = "0670001A", Intitule = "Lycée Kléber", Logo = logo, OrdreCheque = "Agent comptable" });
        var e = Assert.Single(EtablissementService.Lister());
        // The logo bytes come back exactly as stored.
        Assert.Equal(logo, e.Logo);
        Assert.Equal("Agent comptable", e.OrdreCheque);

        (e.Intitule, e.Logo) = ("Lycée Jean Kléber", null);
        EtablissementService.Modifier(e);
        var lu = EtablissementService.Get(e.Id)!;
        Assert.Null(lu.Logo);
        Assert.Equal(("Lycée Jean Kléber", "0670001A"), (lu.Intitule, lu.NumeroOpale));

        EtablissementService.Supprimer(e.Id);
        Assert.Empty(EtablissementService.Lister());
    }

    [Fact]
    public void DernierAdministrateurActifNiSupprimeNiRetrograde()
    {
        UserService.CreerUtilisateur("admin", "Admin", "secret1", UserService.RoleAdmin);
        Outils.Redacteur();
        using var panneau = new UtilisateursPanel();
        using var fenetre = Outils.Afficher(panneau);
        var grille = Outils.Champ<DataGridView>(panneau, "_grille");
        // Answers the user edit dialog by choosing the user role and validating; it returns true
        // so the dialog is not handled again.
        bool Retrograder(Form f)
        {
            Outils.Champ<ComboBox>(f, "_role").SelectedItem = UserService.RoleUtilisateur;
            Outils.Appeler(f, "Valider");
            return true;
        }
        // Selects the row whose id cell matches, then runs the panel action and returns the
        // message texts shown.
        List<string> Sur(string identifiant, string action)
        {
            grille.CurrentCell = grille.Rows.Cast<DataGridViewRow>().Single(l => (string)l.Cells["id"].Value == identifiant).Cells[0];
            return Dialogues.Repondre(() => Outils.Appeler(panneau, action), Retrograder);
        }

        const string refus = "Impossible : il doit rester au moins un administrateur actif.";
        // With one administrator, deletion and demotion are both refused with the same message,
        // and the account stays an administrator.
        Assert.Equal([refus], Sur("admin", "Supprimer"));
        Assert.Equal([refus], Sur("admin", "Modifier"));
        Assert.True(Assert.Single(UserService.Lister()).EstAdministrateur);

        UserService.CreerUtilisateur("adjoint", "Adjoint", "secret2", UserService.RoleAdmin);
        Outils.Appeler(panneau, "Recharger");
        // With a second administrator, demotion goes through without any message.
        Assert.Empty(Sur("admin", "Modifier"));
        Assert.Equal(UserService.RoleUtilisateur, UserService.Lister().Single(u => u.Identifiant == "admin").Role);
        // Deleting now shows a single box, which Repondre answers Yes, and only the other account
        // remains.
        Assert.Single(Sur("admin", "Supprimer"));
        Assert.Equal(["adjoint"], UserService.Lister().Select(u => u.Identifiant));
    }

    [Fact]
    public void SauvegardeImmediateLisibleEtVingtConservees()
    {
        UserService.CreerUtilisateur("admin", "Admin", "secret1", UserService.RoleAdmin);
        Directory.CreateDirectory(SauvegardeService.Dossier);
        // Writes 21 empty old backups whose write times rise one day per file.
        for (int i = 1; i <= 21; i++)
        {
            var ancienne = Path.Combine(SauvegardeService.Dossier, $"satd-2020-01-{i:00}.db");
            File.WriteAllText(ancienne, "");
            File.SetLastWriteTime(ancienne, new DateTime(2020, 1, i));
        }

        string chemin = SauvegardeService.SauvegarderMaintenant();
        // Pooling is off so the copy is closed once this connection is disposed.
        using (var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = chemin, Pooling = false }.ToString()))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT identifiant FROM utilisateurs;";
            Assert.Equal("admin", cmd.ExecuteScalar());
        }
        var restantes = Directory.GetFiles(SauvegardeService.Dossier).Select(Path.GetFileName).ToList();
        // 21 old files plus the new one make 22. Twenty are kept, so the two oldest by write time
        // go, the first two days, and the third day stays.
        Assert.Equal(20, restantes.Count);
        Assert.Contains(Path.GetFileName(chemin), restantes);
        Assert.DoesNotContain("satd-2020-01-02.db", restantes);
        Assert.Contains("satd-2020-01-03.db", restantes);
    }
}
