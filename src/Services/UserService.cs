/*
 * Reads and writes the utilisateurs SQLite table. Each method opens its own connection with
 * Db.OpenSatd and disposes it at the end. Passwords are stored only as the output of
 * Passwords.Hash and are checked with Passwords.Verify. A NULL role column is read as
 * RoleUtilisateur. Utilisateur is the in-memory form of a row and never carries the password hash.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

internal sealed class Utilisateur
{
    public long Id { get; set; }
    public string Identifiant { get; set; } = "";
    public string Nom { get; set; } = "";
    /// <summary>
    /// New instances default to an active account with the ordinary role.
    /// </summary>
    public string Role { get; set; } = UserService.RoleUtilisateur;
    public bool Actif { get; set; } = true;
    /// <summary>
    /// This is an exact, case-sensitive string comparison with RoleAdmin, so any other role text
    /// counts as non-administrator.
    /// </summary>
    public bool EstAdministrateur => Role == UserService.RoleAdmin;
    /// <summary>Nom d'affichage : le nom complet s'il est renseigné, sinon l'identifiant.</summary>
    public string NomAffiche => string.IsNullOrWhiteSpace(Nom) ? Identifiant : Nom;
}

internal static class UserService
{
    /// <summary>
    /// These exact strings are written to and compared against the role column. Changing them would
    /// stop stored rows from matching.
    /// </summary>
    public const string RoleAdmin = "Administrateur";
    public const string RoleUtilisateur = "Utilisateur";

    /// <summary>
    /// Counts every row, whether the account is active or not.
    /// </summary>
    public static bool HasAnyUser()
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM utilisateurs;";
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    public static bool IdentifiantExiste(string identifiant)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        // CreerUtilisateur does not call this method, so any duplicate check before an insert has
        // to be made separately.
        cmd.CommandText = "SELECT COUNT(*) FROM utilisateurs WHERE identifiant = $id;";
        cmd.Parameters.AddWithValue("$id", identifiant);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>Crée un utilisateur actif avec le rôle indiqué.</summary>
    public static void CreerUtilisateur(string identifiant, string nom, string motDePasse, string role)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        // The account is always created with actif = 1. The role is stored as given and is not
        // checked against the two constants.
        cmd.CommandText = @"INSERT INTO utilisateurs (identifiant, mot_de_passe_hash, nom, role, actif)
              VALUES ($id, $hash, $nom, $role, 1);";
        cmd.Parameters.AddWithValue("$id", identifiant);
        cmd.Parameters.AddWithValue("$hash", Passwords.Hash(motDePasse));
        cmd.Parameters.AddWithValue("$nom", nom);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null for an unknown identifier, an inactive account and a wrong password alike.
    /// Because of this, a null result does not say which case occurred.
    /// </summary>
    public static Utilisateur? Authentifier(string identifiant, string motDePasse)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, identifiant, mot_de_passe_hash, nom, role, actif
              FROM utilisateurs WHERE identifiant = $id;";
        cmd.Parameters.AddWithValue("$id", identifiant);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var actif = reader.GetInt64(5) != 0;
        // The active flag is checked before the hash, so an inactive account is rejected without
        // running Passwords.Verify.
        if (!actif) return null;
        var hash = reader.GetString(2);
        if (!Passwords.Verify(motDePasse, hash)) return null;

        // A NULL role is read as RoleUtilisateur. The resulting object therefore cannot be an
        // administrator unless the column explicitly holds RoleAdmin.
        return new Utilisateur
        {
            Id = reader.GetInt64(0),
            Identifiant = reader.GetString(1),
            Nom = Db.Str(reader, 3),
            Role = reader.IsDBNull(4) ? RoleUtilisateur : reader.GetString(4),
            Actif = actif,
        };
    }

    public static List<Utilisateur> Lister()
    {
        var liste = new List<Utilisateur>();
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        // Inactive accounts are included. Rows are sorted by nom first, then by identifiant, for
        // rows with the same nom.
        cmd.CommandText = @"SELECT id, identifiant, nom, role, actif FROM utilisateurs ORDER BY nom, identifiant;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            liste.Add(new Utilisateur
            {
                Id = reader.GetInt64(0),
                Identifiant = reader.GetString(1),
                Nom = Db.Str(reader, 2),
                Role = reader.IsDBNull(3) ? RoleUtilisateur : reader.GetString(3),
                Actif = reader.GetInt64(4) != 0,
            });
        }
        return liste;
    }

    public static void Modifier(Utilisateur utilisateur)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        // Only nom, role and actif are updated; identifiant and the hash stay unchanged. An
        // unknown Id updates zero rows and raises no error.
        cmd.CommandText = "UPDATE utilisateurs SET nom=$nom, role=$role, actif=$actif WHERE id=$id;";
        cmd.Parameters.AddWithValue("$nom", utilisateur.Nom);
        cmd.Parameters.AddWithValue("$role", utilisateur.Role);
        cmd.Parameters.AddWithValue("$actif", utilisateur.Actif ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", utilisateur.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Does not check the account's role or active flag. An unknown id simply changes nothing.
    /// </summary>
    public static void ChangerMotDePasse(long id, string nouveauMotDePasse)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE utilisateurs SET mot_de_passe_hash=$hash WHERE id=$id;";
        cmd.Parameters.AddWithValue("$hash", Passwords.Hash(nouveauMotDePasse));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Réinitialise le mot de passe du compte administrateur identifié par
    /// <paramref name="identifiant"/>. Ne touche que les comptes portant le
    /// rôle <see cref="RoleAdmin"/>, renvoie <c>false</c> si aucun compte
    /// administrateur ne correspond à l'identifiant donné.
    /// </summary>
    public static bool ReinitialiserMotDePasseAdmin(string identifiant, string nouveauMotDePasse)
    {
        using var conn = Db.OpenSatd();

        // Both the lookup and the update below use this one connection.
        long? id;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id FROM utilisateurs WHERE identifiant = $id AND role = $role;";
            cmd.Parameters.AddWithValue("$id", identifiant);
            cmd.Parameters.AddWithValue("$role", RoleAdmin);
            var scalaire = cmd.ExecuteScalar();
            // ExecuteScalar returns null when no row matches, which here means the identifier is
            // missing or the account is not an administrator.
            id = scalaire is null or DBNull ? null : Convert.ToInt64(scalaire);
        }
        if (id is null) return false;

        using var maj = conn.CreateCommand();
        maj.CommandText = "UPDATE utilisateurs SET mot_de_passe_hash=$hash WHERE id=$id;";
        maj.Parameters.AddWithValue("$hash", Passwords.Hash(nouveauMotDePasse));
        maj.Parameters.AddWithValue("$id", id.Value);
        maj.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// The row is deleted without checking whether this leaves any active administrator.
    /// </summary>
    public static void SupprimerUtilisateur(long id)
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM utilisateurs WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static int CompterAdministrateursActifs()
    {
        using var conn = Db.OpenSatd();
        using var cmd = conn.CreateCommand();
        // An administrator counts only when its role equals RoleAdmin and actif = 1, so disabled
        // administrators are excluded.
        cmd.CommandText = "SELECT COUNT(*) FROM utilisateurs WHERE role = $role AND actif = 1;";
        cmd.Parameters.AddWithValue("$role", RoleAdmin);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}
