/*
 * Keeps the accounting office's details as one row in the satd database. Get reads the first row
 * of agence_comptable. When the table is empty it returns a new object with empty strings,
 * Fonction "Comptable public" and Id 0. Save writes the object with INSERT OR REPLACE on id 1, so
 * saving again rewrites that row instead of adding another.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>
/// Coordonnées de l'agence comptable (enregistrement unique).
/// </summary>
internal sealed class AgenceComptable
{
    /// <summary>
    /// Stays 0 on an object built for an empty table until Save sets it to 1.
    /// </summary>
    public long Id { get; set; }
    public string Intitule { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string CodePostal { get; set; } = "";
    public string Commune { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// This default only survives on a new object, because Get overwrites it with whatever is
    /// stored in the column.
    /// </summary>
    public string Fonction { get; set; } = "Comptable public";
    public string NomComptable { get; set; } = "";
    public string OrdreCheque { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
}

internal static class AgenceComptableService
{
    public static AgenceComptable Get()
    {
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // There is no ORDER BY, and rows written by Save all carry id 1, so the first row read is
        // the one Save maintains.
        cmd.CommandText =
            @"SELECT id, intitule, adresse, code_postal, commune,
                                   telephone, email, fonction, nom_comptable,
                                   ordre_cheque, iban, bic
                            FROM agence_comptable LIMIT 1;";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return new AgenceComptable(); // table vide : tout à saisir
        return new AgenceComptable
        {
            Id = r.GetInt64(0),
            Intitule = Db.Str(r, 1),
            Adresse = Db.Str(r, 2),
            CodePostal = Db.Str(r, 3),
            Commune = Db.Str(r, 4),
            Telephone = Db.Str(r, 5),
            Email = Db.Str(r, 6),
            Fonction = Db.Str(r, 7),
            NomComptable = Db.Str(r, 8),
            OrdreCheque = Db.Str(r, 9),
            Iban = Db.Str(r, 10),
            Bic = Db.Str(r, 11)
        };
    }

    public static void Save(AgenceComptable a)
    {
        // id = 1 fixe : c'est un enregistrement unique.
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        // INSERT OR REPLACE replaces a conflicting row whole, so every column takes its value from
        // a, and fields left empty in a are stored empty.
        cmd.CommandText =
            @"INSERT OR REPLACE INTO agence_comptable
            (id, intitule, adresse, code_postal, commune, telephone, email, fonction, nom_comptable,
             ordre_cheque, iban, bic)
            VALUES (1, $int, $adr, $cp, $com, $tel, $mail, $fon, $nom, $ordre, $iban, $bic);";
        cmd.Parameters.AddWithValue("$int", a.Intitule);
        cmd.Parameters.AddWithValue("$adr", a.Adresse);
        cmd.Parameters.AddWithValue("$cp", a.CodePostal);
        cmd.Parameters.AddWithValue("$com", a.Commune);
        cmd.Parameters.AddWithValue("$tel", a.Telephone);
        cmd.Parameters.AddWithValue("$mail", a.Email);
        cmd.Parameters.AddWithValue("$fon", a.Fonction);
        cmd.Parameters.AddWithValue("$nom", a.NomComptable);
        cmd.Parameters.AddWithValue("$ordre", a.OrdreCheque);
        cmd.Parameters.AddWithValue("$iban", a.Iban);
        cmd.Parameters.AddWithValue("$bic", a.Bic);
        cmd.ExecuteNonQuery();
        // Brings the in-memory object in line with the fixed row id, so the caller holds the same
        // Id that Get would return.
        a.Id = 1;
    }
}
