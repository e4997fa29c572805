using Microsoft.Data.Sqlite;
using SuiviSATD.Data;
using System.IO;

namespace SuiviSATD.Services;

/// <summary>Compteurs renvoyés après un import (une ligne est ignorée si elle a déjà
/// été importée : mêmes colonnes-clés).</summary>
internal sealed class ResultatImport
{
    public int Tiers { get; set; }
    public int Bancaire { get; set; }
    public int Liens { get; set; }
    public int Creances { get; set; }
}

/// <summary>Un import réussi, tracé par établissement (YGPie1).</summary>
internal sealed class ImportEtablissement
{
    public string NumeroOpale = "";
    public string DateImport = "";
    public int NbCreances;
}

/// <summary>
/// Import depuis les extractions Op@le : YGTIA6 (tiers), YGTID2 (coordonnées
/// bancaires), YELRECB (liens élève/responsable) et YGPIE1 (créances). Chaque
/// table est remplacée par l'export le plus récent ; seules les créances du
/// compte SATD sont importées, et l'import est tracé par établissement.
/// </summary>
internal static class ImportService
{
    /// <summary>Compte Opale qui porte les créances SATD : seules ses lignes
    /// de créances sont importées et comptées.</summary>
    private const string CompteSatd = "416000";

    /// <summary>
    /// Importe les quatre fichiers en une seule transaction : en cas d'erreur
    /// (fichier introuvable, colonne manquante), l'annuaire reste inchangé.
    /// </summary>
    public static ResultatImport ImporterTout(string ygtia6, string ygtid2, string yelrecb, string ygpie1)
    {
        // Vérifie d'abord la présence des quatre fichiers.
        foreach (var (chemin, nomFichier) in new[]
        {
            (ygtia6, "YGTIA6"), (ygtid2, "YGTID2"),
            (yelrecb, "YELRECB"), (ygpie1, "YGPIE1")
        })
        {
            // All four paths are checked before opening the transaction so a missing file fails
            // before anything is deleted.
            if (string.IsNullOrWhiteSpace(chemin) || !File.Exists(chemin))
            {
                throw new FileNotFoundException("Fichier " + nomFichier + " introuvable : " + chemin);
            }
        }

        var resultat = new ResultatImport();
        using (var cn = Db.OpenAnnuaire())
        using (var tx = cn.BeginTransaction())
        {
            // colonnes and enTetes are paired by position: each database column takes the value of
            // the header at the same index.
            resultat.Tiers = ImporterTable(cn, tx, ygtia6, "YGTIA6", "tiers", new[]
            {
                "id_tiers", "nom", "prenom", "civilite", "adresse1", "adresse2", "adresse3",
                "code_postal", "ville", "tel_fixe", "tel_travail", "tel_portable", "courriel", "libelle"
            }, new[]
            {
                "Tiers", "Nom complet", "Prénom", "Statut juridique", "Adresse 1", "Adresse 2",
                "Adresse 3", "Code postal", "Ville", "Fixe", "Travail", "Portable", "Courriel",
                "Libellé Tiers Principal"
            }, "Tiers", colonnesOptionnelles: new[] { "libelle" });

            resultat.Bancaire = ImporterTable(cn, tx, ygtid2, "YGTID2", "bancaire", new[]
            {
                "id_tiers", "banque", "bic", "iban", "code_banque", "code_guichet",
                "numero_compte", "cle_rib", "adresse_banque", "cp_banque", "ville_banque"
            }, new[]
            {
                "Tiers", "Nom complet de la banque", "Code BIC", "Code IBAN", "Banque",
                "Guichet", "Compte", "Clé", "Ligne 1", "Code postal", "Ville"
            }, "Tiers");

            resultat.Liens = ImporterTable(cn, tx, yelrecb, "YELRECB", "liens", new[]
            {
                "id_eleve", "id_responsable", "numero_opale", "etat"
            }, new[]
            {
                "Elève", "Responsable", "Etablissement", "Etat"
            }, "Elève");

            // Extra arguments: only rows whose Compte equals CompteSatd are kept, and both amounts
            // are stored as cents.
            resultat.Creances = ImporterTable(cn, tx, ygpie1, "YGPIE1", "creances", new[]
            {
                "reference", "piece", "type", "id_eleve", "id_responsable",
                "montant_du", "montant_initial", "echeance",
                "eleve_nom", "eleve_prenom",
                // Libellé en clair du tiers principal (colonne optionnelle).
                "eleve_libelle"
            }, new[]
            {
                "Référence", "Pièce", "Type", "Tiers principal", "Tiers associé",
                "Solde débit", "Montant débit", "Echéance",
                "Nom/libellé tiers principal", "Prénom/libellé tiers principal",
                "Libellé Tiers Principal"
            }, "Tiers principal",
                "Compte", CompteSatd,                    // seul le compte SATD est importé
                new[] { "montant_du", "montant_initial" },
                new[] { "eleve_libelle" });

            // Secours : libellé absent (colonne « Libellé Tiers Principal »
            // manquante ou vide) -> libellé reconstitué à partir du nom et du prénom,
            // pour les tiers comme pour les créances.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Runs after all imports inside the same transaction; e.g. nom "DUPONT" with
                // prenom empty gives "DUPONT" after TRIM.
                cmd.CommandText = @"
UPDATE tiers SET libelle = TRIM(COALESCE(nom,'') || ' ' || COALESCE(prenom,''))
 WHERE libelle IS NULL OR libelle = '';
UPDATE creances SET eleve_libelle = TRIM(COALESCE(eleve_nom,'') || ' ' || COALESCE(eleve_prenom,''))
 WHERE eleve_libelle IS NULL OR eleve_libelle = '';";
                cmd.ExecuteNonQuery();
            }
            // Everything above is committed together; any exception before this rolls back and
            // leaves the previous tables in place.
            tx.Commit();

            // Trace par établissement : nombre de créances du compte SATD de chacun.
            EnregistrerImportEtablissements(TallyEtablissements(ygpie1));

            return resultat;
        }
    }

    /// <summary>
    /// Vide l'annuaire et la trace d'import.
    /// </summary>
    public static void ViderImports()
    {
        using (var cn = Db.OpenAnnuaire())
        using (var tx = cn.BeginTransaction())
        {
            // Deleted dependents first (creances, liens) before tiers, in one transaction.
            foreach (var table in new[] { "creances", "liens", "bancaire", "tiers" })
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM " + table + ";";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // The trace lives in the SATD database, so it is cleared separately, after the annuaire
        // commit.
        using var cn2 = Db.OpenSatd();
        using var cmd2 = cn2.CreateCommand();
        cmd2.CommandText = "DELETE FROM imports_ygpie1;";
        cmd2.ExecuteNonQuery();
    }

    private static int ImporterTable(SqliteConnection cn, SqliteTransaction tx, string chemin, string nomFichier,
        string table, string[] colonnes, string[] enTetes, string cleObligatoire,
        string? filtreColonne = null, string? filtreValeur = null, string[]? colonnesMontant = null,
        string[]? colonnesOptionnelles = null)
    {
        // Row 0 is the header; data starts at row 1.
        var lignes = TableurReader.Lire(chemin);
        if (lignes.Count == 0)
        {
            throw new InvalidDataException("Le fichier " + nomFichier + " est vide.");
        }

        string[] entete = lignes[0];
        var indices = new int[enTetes.Length];
        for (int i = 0; i < enTetes.Length; i++)
        {
            // les colonnes optionnelles ne cassent pas l'import si elles manquent.
            bool optionnelle = colonnesOptionnelles != null && Array.Exists(colonnesOptionnelles, c => c == colonnes[i]);
            // A missing optional column gives index -1, which Cellule turns into an empty string
            // for every row.
            indices[i] = optionnelle ? IndexEnTete(entete, enTetes[i])
                                     : TrouverColonne(entete, enTetes[i], nomFichier);
        }
        // Rows with an empty key cell are skipped below, so the key column itself is always
        // required.
        int indiceCle = TrouverColonne(entete, cleObligatoire, nomFichier);
        int indiceFiltre = filtreColonne == null ? -1 : TrouverColonne(entete, filtreColonne, nomFichier);

        // Réimport : on remplace la table par l'export le plus récent.
        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            // Table names come only from the fixed literals in ImporterTout, never from the files.
            del.CommandText = "DELETE FROM " + table + ";";
            del.ExecuteNonQuery();
        }

        using var insert = cn.CreateCommand();
        insert.Transaction = tx;
        string listeColonnes = string.Join(", ", colonnes);
        string listeValeurs = string.Join(", ", Enumerable.Range(0, colonnes.Length).Select(i => "$p" + i));
        // OR IGNORE drops rows that break a unique constraint, so duplicates in the export are
        // counted as 0 instead of failing the import.
        insert.CommandText = $"INSERT OR IGNORE INTO {table} ({listeColonnes}) VALUES ({listeValeurs});";
        for (int i = 0; i < colonnes.Length; i++)
        {
            var p = insert.CreateParameter();
            p.ParameterName = "$p" + i;
            insert.Parameters.Add(p);
        }

        int nb = 0;
        for (int ligne = 1; ligne < lignes.Count; ligne++)
        {
            var cellules = lignes[ligne];
            // Compared after trimming; e.g. " 416000 " matches, "416000.0" does not.
            if (indiceFiltre >= 0 && Cellule(cellules, indiceFiltre) != filtreValeur) continue;
            if (Cellule(cellules, indiceCle).Length == 0) continue;

            for (int i = 0; i < indices.Length; i++)
            {
                string valeur = Cellule(cellules, indices[i]);
                // Amount columns are parsed as text then stored in cents; others are stored as
                // trimmed text.
                insert.Parameters[i].Value = colonnesMontant != null && Array.Exists(colonnesMontant, c => c == colonnes[i])
                    ? Montant.EnCentimes(Montant.DepuisTexte(valeur))
                    : valeur;
            }
            nb += insert.ExecuteNonQuery(); // 1 si insérée, 0 si déjà présente
        }
        return nb;
    }

    /// <summary>Position d'une colonne par son en-tête (insensible à la casse ;
    /// -1 si absente — le cas des colonnes optionnelles).</summary>
    private static int IndexEnTete(string[] entete, string nom)
    {
        for (int i = 0; i < entete.Length; i++)
        {
            // Headers are trimmed before comparison, names are not.
            if (string.Equals(entete[i].Trim(), nom, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private static int TrouverColonne(string[] entete, string nom, string nomFichier)
    {
        int i = IndexEnTete(entete, nom);
        if (i < 0)
        {
            throw new InvalidDataException(
                $"Colonne « {nom} » introuvable dans le fichier {nomFichier}. " +
                "Le format de cet export Op@le ne correspond pas à celui attendu.");
        }
        return i;
    }

    /// <summary>
    /// Short rows or index -1 yield an empty string instead of throwing.
    /// </summary>
    private static string Cellule(string[] ligne, int index)
        => index >= 0 && index < ligne.Length ? ligne[index].Trim() : "";

    public static ResultatImport CompterAnnuaire()
    {
        using var cn = Db.OpenAnnuaire();
        return new ResultatImport
        {
            Tiers = Compter(cn, "tiers"),
            Bancaire = Compter(cn, "bancaire"),
            Liens = Compter(cn, "liens"),
            Creances = Compter(cn, "creances")
        };
    }

    /// <summary>
    /// Table names come only from the fixed literals in CompterAnnuaire.
    /// </summary>
    private static int Compter(SqliteConnection cn, string table)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + table + ";";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Nombre de créances du compte SATD par numéro d'établissement
    /// (YGPie1).</summary>
    private static Dictionary<string, int> TallyEtablissements(string ygpie1)
    {
        var tally = new Dictionary<string, int>();
        var lignes = TableurReader.Lire(ygpie1);
        if (lignes.Count == 0) return tally;

        int iEts = IndexEnTete(lignes[0], "Ets");
        int iCompte = IndexEnTete(lignes[0], "Compte");
        // Without Ets or Compte headers no trace is written; the import itself does not need them.
        if (iEts < 0 || iCompte < 0) return tally;   // secours : pas de tally

        for (int ligne = 1; ligne < lignes.Count; ligne++)
        {
            if (Cellule(lignes[ligne], iCompte) != CompteSatd) continue;
            string ets = Cellule(lignes[ligne], iEts);
            if (ets.Length == 0) continue;
            // Counts every SATD row, even ones the import ignored as duplicates or with an empty
            // key, so it may exceed Creances.
            tally[ets] = tally.GetValueOrDefault(ets) + 1;
        }
        return tally;
    }

    /// <summary>Upsert des imports YGPie1 traités, un par établissement.</summary>
    private static void EnregistrerImportEtablissements(Dictionary<string, int> tally)
    {
        // No transaction is opened when nothing was counted, and existing trace rows are left as
        // they are.
        if (tally.Count == 0) return;
        string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        using var cn = Db.OpenSatd();
        using var tx = cn.BeginTransaction();
        foreach (var (ets, nb) in tally)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Relies on a unique constraint on numero_opale; one row per school keeps only the
            // latest import date and count.
            cmd.CommandText = @"INSERT INTO imports_ygpie1 (numero_opale, date_import, nb_creances)
                VALUES ($o, $d, $n)
                ON CONFLICT(numero_opale) DO UPDATE SET date_import = $d, nb_creances = $n;";
            cmd.Parameters.AddWithValue("$o", ets);
            cmd.Parameters.AddWithValue("$d", date);
            cmd.Parameters.AddWithValue("$n", nb);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Les établissements déjà importés, pour le sélecteur de mise à jour.</summary>
    public static List<ImportEtablissement> ImportsEtablissements()
    {
        var liste = new List<ImportEtablissement>();
        using var cn = Db.OpenSatd();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT numero_opale, date_import, nb_creances FROM imports_ygpie1 ORDER BY numero_opale;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            liste.Add(new ImportEtablissement
            {
                NumeroOpale = Db.Str(r, 0),
                DateImport = Db.Str(r, 1),
                NbCreances = r.IsDBNull(2) ? 0 : r.GetInt32(2)
            });
        }
        return liste;
    }
}
