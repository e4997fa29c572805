/*
 * Reads and writes employer rows in the employeurs table, and each method opens and disposes its
 * own connection from Db.OpenSatd. Lister maps every row through Lire, while Inserer and Modifier
 * both rely on Lier for the six data parameters, so the parameter names in both SQL texts must
 * match the ones Lier adds.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

internal static class EmployeurService
{
    public static List<Employeur> Lister()
    {
        var liste = new List<Employeur>();
        using (var cn = Db.OpenSatd())
        using (var cmd = cn.CreateCommand())
        {
            // Rows come back sorted by raison_sociale; Lire reads columns by position, so this
            // SELECT list and Lire's ordinals must change together.
            cmd.CommandText = @"SELECT id, raison_sociale, adresse, code_postal, commune, telephone, email
                            FROM employeurs ORDER BY raison_sociale;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                liste.Add(Lire(r));
            }
            return liste;
        }
    }

    public static void Inserer(Employeur e)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // The id column is left out, so the database assigns it; the new id is not read back into
        // e.
        cmd.CommandText = @"INSERT INTO employeurs
            (raison_sociale, adresse, code_postal, commune, telephone, email)
            VALUES ($rs, $adr, $cp, $com, $tel, $mail);";
        Lier(cmd, e);
        cmd.ExecuteNonQuery();
    }

    public static void Modifier(Employeur e)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"UPDATE employeurs SET
            raison_sociale=$rs, adresse=$adr, code_postal=$cp, commune=$com,
            telephone=$tel, email=$mail WHERE id=$id;";
        // Only $id is bound here because Lier binds the other six; if no row has this id the
        // update changes nothing and, with the affected count ignored, no error is raised.
        cmd.Parameters.AddWithValue("$id", e.Id);
        Lier(cmd, e);
        cmd.ExecuteNonQuery();
    }

    public static void Supprimer(long id)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // An unknown id deletes nothing and passes silently.
        cmd.CommandText = "DELETE FROM employeurs WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static void Lier(SqliteCommand cmd, Employeur e)
    {
        cmd.Parameters.AddWithValue("$rs", e.RaisonSociale);
        cmd.Parameters.AddWithValue("$adr", e.Adresse);
        cmd.Parameters.AddWithValue("$cp", e.CodePostal);
        cmd.Parameters.AddWithValue("$com", e.Commune);
        cmd.Parameters.AddWithValue("$tel", e.Telephone);
        cmd.Parameters.AddWithValue("$mail", e.Email);
    }

    private static Employeur Lire(SqliteDataReader r)
    {
        return new Employeur
        {
            Id = r.GetInt64(0),
            RaisonSociale = Db.Str(r, 1),
            Adresse = Db.Str(r, 2),
            CodePostal = Db.Str(r, 3),
            Commune = Db.Str(r, 4),
            Telephone = Db.Str(r, 5),
            Email = Db.Str(r, 6)
        };
    }
}
