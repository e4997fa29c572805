using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>Un courrier déjà généré pour une SATD (table satd_courriers).</summary>
internal sealed class CourrierGenere
{
    /// <summary>Id local SQLite.</summary>
    public long Id;
    public TypeCourrier Type;
    public string DateGeneration = "";
    public string CheminPdf = "";
}

/// <summary>
/// Génération et suivi des courriers du comptable public.
/// </summary>
internal static class CourrierService
{
    /// <summary>Libellé officiel de chaque courrier, dans l'ordre chronologique de la procédure.</summary>
    public static readonly IReadOnlyList<(TypeCourrier Type, string Libelle, string Code)> Definitions =
    [
        (TypeCourrier.TitreExecutoire, "Titre exécutoire", "titre-executoire"),
        (TypeCourrier.Autorisation, "Autorisation préalable de poursuites", "autorisation-poursuites"),
        (TypeCourrier.DemandeDdfip, "Demande de renseignement (DDFIP)", "demande-ddfip"),
        (TypeCourrier.AvisDebiteur, "Avis de saisie au débiteur", "avis-debiteur"),
        (TypeCourrier.SatdDetenteur, "SATD au tiers détenteur", "satd-detenteur"),
        (TypeCourrier.Mainlevee, "Mainlevée", "mainlevee"),
    ];

    /// <summary>
    /// Throws if the type has no entry in Definitions, so every new TypeCourrier needs a row there.
    /// </summary>
    public static string Libelle(TypeCourrier type)
        => Definitions.First(d => d.Type == type).Libelle;

    public static string Code(TypeCourrier type)
        => Definitions.First(d => d.Type == type).Code;

    /// <summary>Dossier des fichiers générés (PDF).</summary>
    public static string Dossier => Path.Combine(AppSession.AppFolder, "Courriers");

    /// <summary>
    /// Génère le PDF du courrier souhaité, l'enregistre dans le dossier des courriers et le trace
    /// dans la base. Régénérer remplace l'enregistrement et le PDF de même nom. Retourne le chemin du PDF.
    /// </summary>
    public static string Generer(TypeCourrier type, Satd satd)
    {
        var creances = SatdService.CreancesDeSatd(satd.Id);
        Directory.CreateDirectory(Dossier);
        // The file name depends only on the reference and the letter code, so regenerating a
        // letter overwrites the earlier PDF. An empty reference gives "SATD_<code>.pdf".
        string nom = NomSur(satd.Reference) + "_" + Code(type) + ".pdf";
        string chemin = Path.Combine(Dossier, nom);
        // The PDF is written before the database row; if writing fails, nothing is logged.
        CourrierPdf.Generer(type, satd, creances, chemin);
        // Logging after the file exists keeps every stored path pointing at a generated PDF.
        Tracer(satd.Id, type, chemin);
        return chemin;
    }

    /// <summary>Courriers déjà générés pour une SATD.</summary>
    public static List<CourrierGenere> Lister(long idSatd)
    {
        var liste = new List<CourrierGenere>();
        using SqliteConnection cnx = Db.OpenSatd();
        using SqliteCommand cmd = cnx.CreateCommand();
        cmd.CommandText = """
                            SELECT id, type_courrier, date_generation, chemin_pdf
                            FROM satd_courriers WHERE id_satd = $s ORDER BY id;
                            """;
        cmd.Parameters.AddWithValue("$s", idSatd);
        using SqliteDataReader lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            // Rows whose type no longer parses as a TypeCourrier are skipped rather than failing
            // the whole list.
            if (Enum.TryParse(Db.Str(lecteur, 1), out TypeCourrier type))
            {
                liste.Add(new CourrierGenere
                {
                    Id = lecteur.GetInt64(0),
                    Type = type,
                    DateGeneration = Db.Str(lecteur, 2),
                    CheminPdf = Db.Str(lecteur, 3),
                });
            }
        }
        return liste;
    }

    /// <summary>Enregistre la génération (suppression puis insertion pour ce couple).</summary>
    private static void Tracer(long idSatd, TypeCourrier type, string chemin)
    {
        using SqliteConnection cnx = Db.OpenSatd();
        using SqliteTransaction tx = cnx.BeginTransaction();

        // Régénérer remplace l'enregistrement (une seule ligne par couple SATD/courrier en base).
        using (SqliteCommand suppr = cnx.CreateCommand())
        {
            suppr.Transaction = tx;
            // Delete and insert share one transaction, so a failure leaves the previous row in
            // place.
            suppr.CommandText = "DELETE FROM satd_courriers WHERE id_satd = $s AND type_courrier = $t;";
            suppr.Parameters.AddWithValue("$s", idSatd);
            // The type is stored by its enum name; Lister parses it back the same way, so renaming
            // a member orphans existing rows.
            suppr.Parameters.AddWithValue("$t", type.ToString());
            suppr.ExecuteNonQuery();
        }

        using (SqliteCommand cmd = cnx.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                              INSERT INTO satd_courriers
                                (id_satd, type_courrier, date_generation, chemin_pdf)
                              VALUES ($s, $t, $d, $c);
                              """;
            cmd.Parameters.AddWithValue("$s", idSatd);
            cmd.Parameters.AddWithValue("$t", type.ToString());
            // Local time in "yyyy-MM-dd HH:mm" sorts correctly as a string, which the summary
            // relies on when ordering letters.
            cmd.Parameters.AddWithValue("$d", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            cmd.Parameters.AddWithValue("$c", chemin);
            cmd.ExecuteNonQuery();
        }
        // Disposing without this commit rolls back both the delete and the insert.
        tx.Commit();
    }

    private static string NomSur(string reference)
    {
        string sur = reference;
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            // Each character forbidden in file names becomes '-', for example "12/2024" becomes
            // "12-2024".
            sur = sur.Replace(c, '-');
        }
        // Falls back to a fixed stem so the file name never starts with an underscore.
        return sur.Length > 0 ? sur : "SATD";
    }
}
