/*
 * Stores payments recorded against a SATD entry in satd_encaissements, converting euro amounts
 * with Montant on the way in and out. Rows are never deleted here: Annuler switches a row to the
 * cancelled status and stamps a reason and a date, and TotalValide sums only rows still marked
 * valid. The status literals written in the SQL must equal StatutValide and StatutAnnule, since
 * EstValide and the total compare against the same text.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>
/// Un encaissement enregistré : jamais supprimé, seulement annulé, pour garder la trace
/// d'une éventuelle erreur de saisie.
/// </summary>
internal sealed class Encaissement
{
    public long Id;
    /// <summary>
    /// Id of the SATD entry the payment belongs to; Lister and TotalValide filter on it.
    /// </summary>
    public long IdSatd;

    /// <summary>En euros.</summary>
    public decimal Montant;
    public string Moyen = "";

    /// <summary>Date du paiement.</summary>
    public string DatePaiement = "";
    /// <summary>
    /// New objects start as valid, which matches the status Ajouter writes.
    /// </summary>
    public string Statut = EncaissementService.StatutValide;
    public string MotifAnnulation = "";
    public string DateAnnulation = "";

    public bool EstValide => Statut == EncaissementService.StatutValide;
}

internal static class EncaissementService
{
    public const string StatutValide = "VALIDE";
    public const string StatutAnnule = "ANNULE";

    public static List<Encaissement> Lister(long idSatd)
    {
        var liste = new List<Encaissement>();
        using (var cn = Db.OpenSatd())
        using (var cmd = cn.CreateCommand())
        {
            // Dates are stored as yyyy-MM-dd text, so text order is date order; id breaks ties
            // between payments of the same day, and cancelled rows are listed too.
            cmd.CommandText = @"SELECT id, id_satd, montant, moyen, date_paiement, statut,
                                   motif_annulation, date_annulation
                            FROM satd_encaissements WHERE id_satd = $s
                            ORDER BY date_paiement, id;";
            cmd.Parameters.AddWithValue("$s", idSatd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                liste.Add(new Encaissement
                {
                    Id = r.GetInt64(0),
                    IdSatd = r.GetInt64(1),
                    Montant = Montant.Lire(r, 2),
                    Moyen = Db.Str(r, 3),
                    DatePaiement = Db.Str(r, 4),
                    Statut = Db.Str(r, 5),
                    MotifAnnulation = Db.Str(r, 6),
                    DateAnnulation = Db.Str(r, 7)
                });
            }
            return liste;
        }
    }

    public static void Ajouter(long idSatd, decimal montant, string moyen, DateTime datePaiement)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"INSERT INTO satd_encaissements
            (id_satd, montant, moyen, date_paiement, statut)
            VALUES ($s, $m, $moy, $d, 'VALIDE');";
        cmd.Parameters.AddWithValue("$s", idSatd);
        cmd.Parameters.AddWithValue("$m", Montant.EnCentimes(montant));
        cmd.Parameters.AddWithValue("$moy", moyen);
        // Only the day is kept; any time part of datePaiement is dropped.
        cmd.Parameters.AddWithValue("$d", datePaiement.ToString("yyyy-MM-dd"));
        cmd.ExecuteNonQuery();
    }

    public static void Annuler(long id, string motif)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // The current status is not checked: cancelling an already cancelled row overwrites its
        // reason and date, and an unknown id changes nothing.
        cmd.CommandText = @"UPDATE satd_encaissements
            SET statut = 'ANNULE', motif_annulation = $motif, date_annulation = $d
            WHERE id = $id;";
        cmd.Parameters.AddWithValue("$motif", motif);
        cmd.Parameters.AddWithValue("$d", DateTime.Now.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Somme des encaissements valides, en euros.</summary>
    public static decimal TotalValide(long idSatd)
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // IFNULL turns the NULL that SUM yields when no valid row exists into 0, which
        // Convert.ToInt64 can convert. Example: stored amounts 1000 VALIDE, 500 ANNULE and 250
        // VALIDE give 1250 before conversion back to euros.
        cmd.CommandText = "SELECT IFNULL(SUM(montant), 0) FROM satd_encaissements WHERE id_satd = $s AND statut = 'VALIDE';";
        cmd.Parameters.AddWithValue("$s", idSatd);
        return Montant.DepuisCentimes(Convert.ToInt64(cmd.ExecuteScalar()));
    }
}
