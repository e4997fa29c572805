/*
 * Stores and reads links between a pupil id and the ids of responsible persons in the
 * rattachements table of the SATD database. Each method opens and disposes its own connection, and
 * no transaction spans two calls.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

internal static class RattachementService
{
    public static void Ajouter(string idEleve, string idResponsable)
    {
        using var c = Db.OpenSatd();
        using var cmd = c.CreateCommand();
        // INSERT OR IGNORE: a row that a uniqueness or other constraint rejects is skipped
        // silently instead of raising an error.
        cmd.CommandText = @"INSERT OR IGNORE INTO rattachements (id_eleve, id_responsable)
                            VALUES ($e, $r);";
        cmd.Parameters.AddWithValue("$e", idEleve);
        cmd.Parameters.AddWithValue("$r", idResponsable);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Les id des responsables liés à un élève.</summary>
    public static List<string> ResponsablesDe(string idEleve)
    {
        var ids = new List<string>();
        using var c = Db.OpenSatd();
        using var cmd = c.CreateCommand();
        // There is no ORDER BY, so the ids come back in whatever order SQLite returns them.
        cmd.CommandText = "SELECT id_responsable FROM rattachements WHERE id_eleve = $e;";
        cmd.Parameters.AddWithValue("$e", idEleve);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(Db.Str(r, 0));
        return ids;
    }

    /// <summary>Les id des élèves ayant au moins un rattachement.</summary>
    public static HashSet<string> ElevesRattaches()
    {
        // Ordinal comparison: ids that differ only by case are kept as separate entries.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var c = Db.OpenSatd();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT id_eleve FROM rattachements;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(Db.Str(r, 0));
        return ids;
    }
}
