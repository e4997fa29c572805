/*
 * Checks what Db.EnsureDatabases leaves on disk: schema versions 11 and 4, and a version-6 file
 * migrated to 11 with REAL euro amounts turned into integer cents. It also checks that
 * SauvegardeQuotidienne writes one dated copy per day.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class DemarrageTests
{
    public DemarrageTests() => Outils.BasesNeuves();

    /// <summary>
    /// Opens its own connection on any path, so it can read a backup copy as well as the live
    /// files.
    /// </summary>
    private static long Scalaire(string chemin, string sql)
    {
        using var cn = new SqliteConnection("Data Source=" + chemin);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public void BasesCreeesAuxVersionsDuSchemaEtSauvegardeDuJourUneFois()
    {
        Assert.Equal(Db.SatdSchemaVersion, Scalaire(AppSession.SatdDbPath, "PRAGMA user_version;"));
        Assert.Equal(11, Db.SatdSchemaVersion);
        Assert.Equal(4, Scalaire(AppSession.AnnuaireDbPath, "PRAGMA user_version;"));

        // Two calls in a row leave one file named after today's date, so the daily copy is made
        // once per day.
        SauvegardeService.SauvegardeQuotidienne();
        SauvegardeService.SauvegardeQuotidienne();
        var copie = Assert.Single(Directory.GetFiles(SauvegardeService.Dossier));
        Assert.Equal("satd-" + DateTime.Now.ToString("yyyy-MM-dd") + ".db", Path.GetFileName(copie));
        // The copy comes from fresh databases, so the users table exists but is empty.
        Assert.Equal(0, Scalaire(copie, "SELECT COUNT(*) FROM utilisateurs;"));
    }

    [Fact]
    public void BaseEnVersion6MigreeJusqua11AvecLesMontantsEnCentimes()
    {
        // Pools are cleared so no pooled connection keeps the file open while it is deleted and
        // rebuilt.
        SqliteConnection.ClearAllPools();
        File.Delete(AppSession.SatdDbPath);
        using (var cn = new SqliteConnection("Data Source=" + AppSession.SatdDbPath))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // A version-6 schema with REAL amounts of 19.99 and 10.5, one claim and one valid
            // payment.
            cmd.CommandText = """
                CREATE TABLE satd (id INTEGER PRIMARY KEY AUTOINCREMENT, reference TEXT, statut TEXT);
                CREATE TABLE etablissements (id INTEGER PRIMARY KEY AUTOINCREMENT, intitule TEXT);
                CREATE TABLE satd_creances (id INTEGER PRIMARY KEY AUTOINCREMENT, id_satd INTEGER NOT NULL,
                    intitule TEXT, reference TEXT, date_creance TEXT, montant REAL);
                CREATE TABLE satd_encaissements (id INTEGER PRIMARY KEY AUTOINCREMENT, id_satd INTEGER NOT NULL,
                    montant REAL, moyen TEXT, date_paiement TEXT, statut TEXT, motif_annulation TEXT, date_annulation TEXT);
                INSERT INTO satd (reference, statut) VALUES ('SATD-2024-001', 'SATD émise');
                INSERT INTO satd_creances (id_satd, intitule, montant) VALUES (1, 'Cantine', 19.99);
                INSERT INTO satd_encaissements (id_satd, montant, statut) VALUES (1, 10.5, 'VALIDE');
                PRAGMA user_version = 6;
                """;
            cmd.ExecuteNonQuery();
        }
        // Cleared again so EnsureDatabases reopens the file written above.
        SqliteConnection.ClearAllPools();

        Db.EnsureDatabases();

        Assert.Equal(11, Scalaire(AppSession.SatdDbPath, "PRAGMA user_version;"));
        // After migration, 19.99 is stored as 1999 and 10.5 as 1050. The services still return
        // 19.99 and 10.50 in euros.
        Assert.Equal(1999, Scalaire(AppSession.SatdDbPath, "SELECT montant FROM satd_creances;"));
        Assert.Equal(1050, Scalaire(AppSession.SatdDbPath, "SELECT montant FROM satd_encaissements;"));
        Assert.Equal(19.99m, Assert.Single(SatdService.CreancesDeSatd(1)).Montant);
        Assert.Equal(10.50m, EncaissementService.TotalValide(1));
        // Preferences still save and read back on the migrated database.
        PreferencesService.SetInt(PreferencesService.CleSeuilNbCreances, 3);
        Assert.Equal(3, PreferencesService.GetInt(PreferencesService.CleSeuilNbCreances, 0));
    }
}
