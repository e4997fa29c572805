/*
 * Reads and writes string values in the preferences key/value table, opening a new connection from
 * Db.OpenSatd for each call. Set uses an upsert on cle, so writing a key again replaces its value.
 * The typed helpers store numbers as invariant-culture text. They read values back with TryParse
 * and return the given default when a key is missing, NULL or not a number.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>Accès à la table <c>preferences</c> (clé/valeur).
/// SuiviSATD y stocke les seuils d'alerte de la liste « Élèves à risque ».</summary>
internal static class PreferencesService
{
    public const string CleSeuilNbCreances = "eleves_risque.seuil_nb";
    public const string CleSeuilMontantEuros = "eleves_risque.seuil_montant_eur";

    public static string Get(string cle, string defaut = "")
    {
        using var c = Db.OpenSatd();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT valeur FROM preferences WHERE cle = $k;";
        cmd.Parameters.AddWithValue("$k", cle);
        var val = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row matches and DBNull when the column is NULL, and
        // both cases return defaut.
        return val is null or DBNull ? defaut : val.ToString() ?? defaut;
    }

    public static void Set(string cle, string valeur)
    {
        using var c = Db.OpenSatd();
        using var cmd = c.CreateCommand();
        // ON CONFLICT(cle) needs cle to carry a unique or primary-key constraint in the table.
        cmd.CommandText = """
            INSERT INTO preferences (cle, valeur) VALUES ($k, $v)
                                        ON CONFLICT(cle) DO UPDATE SET valeur = $v;
            """;
        cmd.Parameters.AddWithValue("$k", cle);
        cmd.Parameters.AddWithValue("$v", valeur);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Get is passed "" as its default, so a missing key fails to parse and yields defaut.
    /// </summary>
    public static int GetInt(string cle, int defaut)
        => int.TryParse(Get(cle, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaut;

    public static void SetInt(string cle, int valeur)
        => Set(cle, valeur.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Invariant culture matches SetDecimal, so "12.5" reads back as 12.5 whatever the machine's
    /// culture.
    /// </summary>
    public static decimal GetDecimal(string cle, decimal defaut)
        => decimal.TryParse(Get(cle, ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : defaut;

    public static void SetDecimal(string cle, decimal valeur)
        => Set(cle, valeur.ToString(CultureInfo.InvariantCulture));
}
