/*
 * Keeps establishment records in the etablissements table: listing, fetching one by id, inserting,
 * updating and deleting, each on its own connection from Db.OpenSatd. Lister and Get share one
 * column list so Lire can read by fixed positions, and Inserer and Modifier share Lier for the
 * thirteen data parameters. The logo is the one nullable field; it travels as a byte array and is
 * stored as SQL NULL when absent.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

internal sealed class Etablissement
{
    public long Id { get; set; }
    public string NumeroOpale { get; set; } = "";
    public string Intitule { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string CodePostal { get; set; } = "";
    public string Commune { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Email { get; set; } = "";
    public string FonctionChef { get; set; } = "";
    public string NomChef { get; set; } = "";
    /// <summary>
    /// Raw logo bytes; null means no logo.
    /// </summary>
    public byte[]? Logo { get; set; }
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string OrdreCheque { get; set; } = "";
}

internal static class EtablissementService
{
    /// <summary>
    /// Ends without WHERE, ORDER BY or semicolon so each caller appends its own clause; its column
    /// order fixes the ordinals 0 to 13 that Lire reads.
    /// </summary>
    private const string SelectColonnes = @"SELECT id, numero_opale, intitule, adresse, code_postal, commune,
                 telephone, email, fonction_chef, nom_chef, logo, iban, bic, ordre_cheque
          FROM etablissements";

    public static List<Etablissement> Lister()
    {
        var liste = new List<Etablissement>();
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = SelectColonnes + " ORDER BY intitule;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            liste.Add(Lire(r));
        }
        return liste;
    }

    public static Etablissement? Get(long id)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = SelectColonnes + " WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Only the first row is read; when no row has this id the result is null rather than an
        // exception.
        return r.Read() ? Lire(r) : null;
    }

    public static void Inserer(Etablissement e)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO etablissements
            (numero_opale, intitule, adresse, code_postal, commune, telephone, email,
             fonction_chef, nom_chef, logo, iban, bic, ordre_cheque)
            VALUES ($op, $int, $adr, $cp, $com, $tel, $mail, $fc, $nc, $logo,
                    $iban, $bic, $ordre);";
        // The id column is not listed, so the database supplies it; the new id is not read back
        // into e.
        Lier(cmd, e);
        cmd.ExecuteNonQuery();
    }

    public static void Modifier(Etablissement e)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"UPDATE etablissements SET
            numero_opale=$op, intitule=$int, adresse=$adr, code_postal=$cp, commune=$com,
            telephone=$tel, email=$mail, fonction_chef=$fc, nom_chef=$nc, logo=$logo,
            iban=$iban, bic=$bic, ordre_cheque=$ordre
            WHERE id=$id;";
        // $id is bound here because Lier only adds the thirteen parameters the insert also uses;
        // an unknown id updates nothing and raises no error.
        cmd.Parameters.AddWithValue("$id", e.Id);
        Lier(cmd, e);
        cmd.ExecuteNonQuery();
    }

    public static void Supprimer(long id)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // An unknown id deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM etablissements WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static void Lier(SqliteCommand cmd, Etablissement e)
    {
        // These names must appear in both the INSERT and UPDATE texts, since each command receives
        // this same set.
        cmd.Parameters.AddWithValue("$op", e.NumeroOpale);
        cmd.Parameters.AddWithValue("$int", e.Intitule);
        cmd.Parameters.AddWithValue("$adr", e.Adresse);
        cmd.Parameters.AddWithValue("$cp", e.CodePostal);
        cmd.Parameters.AddWithValue("$com", e.Commune);
        cmd.Parameters.AddWithValue("$tel", e.Telephone);
        cmd.Parameters.AddWithValue("$mail", e.Email);
        cmd.Parameters.AddWithValue("$fc", e.FonctionChef);
        cmd.Parameters.AddWithValue("$nc", e.NomChef);
        // The cast to object lets ?? fall back to DBNull.Value, so a missing logo is stored as SQL
        // NULL.
        cmd.Parameters.AddWithValue("$logo", (object?)e.Logo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$iban", e.Iban);
        cmd.Parameters.AddWithValue("$bic", e.Bic);
        cmd.Parameters.AddWithValue("$ordre", e.OrdreCheque);
    }

    private static Etablissement Lire(SqliteDataReader r)
    {
        // Ordinals follow SelectColonnes; position 10 is tested for NULL first so an absent logo
        // comes back as null instead of being read as bytes.
        return new Etablissement
        {
            Id = r.GetInt64(0),
            NumeroOpale = Db.Str(r, 1),
            Intitule = Db.Str(r, 2),
            Adresse = Db.Str(r, 3),
            CodePostal = Db.Str(r, 4),
            Commune = Db.Str(r, 5),
            Telephone = Db.Str(r, 6),
            Email = Db.Str(r, 7),
            FonctionChef = Db.Str(r, 8),
            NomChef = Db.Str(r, 9),
            Logo = r.IsDBNull(10) ? null : r.GetFieldValue<byte[]>(10),
            Iban = Db.Str(r, 11),
            Bic = Db.Str(r, 12),
            OrdreCheque = Db.Str(r, 13)
        };
    }
}
