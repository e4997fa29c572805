/*
 * Reads the annuaire database into plain record objects: tiers (people with address and contact
 * fields), creances (amounts owed, tied to a pupil and possibly a responsable) and bank details.
 * Searches match a pattern from Recherche.MotifLike against several name and id columns and return
 * at most 200 rows. Responsables merges responsable ids from liens, creances and
 * RattachementService into one set, then loads the matching tiers. The two aggregation methods
 * fold creance rows per pupil in a dictionary, summing count and amount, then filter using data
 * from RattachementService or SatdService.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>
/// Row of the tiers table, where every field defaults to an empty string so NomComplet and
/// AdresseLignes can concatenate without null checks.
/// </summary>
internal sealed class Tiers
{
    public string IdTiers { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Prenom { get; set; } = "";
    public string Civilite { get; set; } = "";
    public string Adresse1 { get; set; } = "";
    public string Adresse2 { get; set; } = "";
    public string Adresse3 { get; set; } = "";
    public string CodePostal { get; set; } = "";
    public string Ville { get; set; } = "";
    public string TelFixe { get; set; } = "";
    public string TelTravail { get; set; } = "";
    public string TelPortable { get; set; } = "";
    public string Courriel { get; set; } = "";

    /// <summary>
    /// Intitulé du tiers tel qu'il figure dans ORIGAMI (champ "Libelle").
    /// </summary>
    public string Libelle { get; set; } = "";

    /// <summary>
    /// Libellé d'affichage : l'intitulé ORIGAMI s'il est renseigné, sinon
    /// le couple Nom + Prénom.
    /// </summary>
    public string NomComplet =>
        Libelle.Length > 0 ? Libelle : (Nom + " " + Prenom).Trim();

    /// <summary>
    /// Joins the non-blank address lines with single spaces, without trimming them. For example, "3
    /// rue X", " " and "Bât B" give "3 rue X Bât B".
    /// </summary>
    public string AdresseLignes =>
        string.Join(" ",
            new[] { Adresse1, Adresse2, Adresse3 }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// One creances row, with both amounts read through Montant.Lire.
/// </summary>
internal sealed class Creance
{
    public long Id { get; set; }
    public string Reference { get; set; } = "";
    public string Piece { get; set; } = "";
    public string Type { get; set; } = "";
    public string IdEleve { get; set; } = "";
    public string IdResponsable { get; set; } = "";
    public decimal MontantDu { get; set; }
    public decimal MontantInitial { get; set; }
    /// <summary>
    /// Kept as text, and CreancesEleve sorts on this column in SQL, so the order follows the text
    /// of the stored values.
    /// </summary>
    public string Echeance { get; set; } = "";
}

internal sealed class Banque
{
    public string IdTiers { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Iban { get; set; } = "";
    public string CodeBanque { get; set; } = "";
    public string CodeGuichet { get; set; } = "";
    public string NumeroCompte { get; set; } = "";
    public string CleRib { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string CodePostal { get; set; } = "";
    public string Ville { get; set; } = "";
    /// <summary>
    /// For example, Nom "Banque A" with an empty Iban gives just "Banque A", and with an Iban it
    /// gives "Banque A — " followed by the IBAN.
    /// </summary>
    public string Designation
        => string.IsNullOrWhiteSpace(Iban) ? Nom : Nom + " — " + Iban;
}

/// <summary>Un élève avec ses créances non reprises dans une saisie.</summary>
internal sealed class EleveRisque
{
    public string IdTiers = "";
    public string Nom = "";
    public string Prenom = "";
    /// <summary>Intitulé ORIGAMI de l'élève (souvent renseigné à la place de Nom/Prenom).</summary>
    public string Libelle = "";
    /// <summary>
    /// Accumulated one creance row at a time by ElevesAvecCreancesOrphelines.
    /// </summary>
    public int NbCreances;
    public decimal TotalDu;
    /// <summary>Libellé d'affichage : l'intitulé ORIGAMI s'il existe, sinon Nom Prénom.</summary>
    public string NomComplet => Libelle.Length > 0 ? Libelle : (Nom + " " + Prenom).Trim();
}

/// <summary>
/// Un élève porté par des créances mais sans lien avec un responsable.
/// </summary>
internal sealed class EleveSansResponsable
{
    public string IdTiers = "";
    public string Nom = "";
    public string Prenom = "";
    public string Libelle = "";
    /// <summary>
    /// Accumulated one creance row at a time by ElevesSansResponsable.
    /// </summary>
    public int NbCreances;
    public decimal TotalDu;
    public string NomComplet => Libelle.Length > 0 ? Libelle : (Nom + " " + Prenom).Trim();
}

/// <summary>
/// Lecture de l'annuaire (base importée d'ORIGAMI, en lecture seule).
/// </summary>
internal static class AnnuaireService
{
    /// <summary>
    /// The order of these columns is the index order LireTiers reads, 0 to 13, so adding or moving
    /// a column means changing both.
    /// </summary>
    private const string ColonnesTiers =
        "id_tiers, nom, prenom, civilite, adresse1, adresse2, adresse3, " +
        "code_postal, ville, tel_fixe, tel_travail, tel_portable, courriel, libelle";

    public static System.Collections.Generic.List<Tiers> RechercherEleves(string terme)
    {
        var resultats = new System.Collections.Generic.List<Tiers>();
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        // Pupils come from creances, not tiers, so only pupils with at least one creance are
        // found. DISTINCT covers all four columns, so one pupil whose rows differ in name or
        // libelle appears more than once. The sort uses libelle when it is non-empty and otherwise
        // "nom prenom", which matches NomComplet.
        cmd.CommandText =
            @"SELECT DISTINCT id_eleve, eleve_nom, eleve_prenom, COALESCE(eleve_libelle,'')
              FROM creances
              WHERE id_eleve <> ''
                AND (eleve_libelle LIKE $q OR eleve_nom LIKE $q OR eleve_prenom LIKE $q
                     OR id_eleve LIKE $q)
              ORDER BY COALESCE(NULLIF(eleve_libelle,''), eleve_nom || ' ' || eleve_prenom)
              LIMIT 200;";
        cmd.Parameters.AddWithValue("$q", Recherche.MotifLike(terme));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            resultats.Add(new Tiers
            {
                IdTiers = Db.Str(r, 0),
                Nom = Db.Str(r, 1),
                Prenom = Db.Str(r, 2),
                Libelle = Db.Str(r, 3)
            });
        return resultats;
    }

    /// <summary>
    /// Les responsables d'un élève : liens déclarés, responsables portés par
    /// ses créances et rattachements saisis dans l'application, dédoublonnés.
    /// </summary>
    public static System.Collections.Generic.List<Tiers> Responsables(string idEleve)
    {
        // Ordinal comparison removes duplicate ids exactly across the SQL results and the
        // application links.
        var ids = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.Ordinal);
        // UNION already removes repeats between liens and creances, and the set then absorbs
        // repeats coming from RattachementService.
        using (var cn = Db.OpenAnnuaire())
        using (var cmd = cn.CreateCommand())
        {
            // Les deux sources se cumulent : lien déclaré ET responsable
            // porté directement par les créances de l'élève.
            cmd.CommandText =
                @"SELECT id_responsable FROM liens
                  WHERE id_eleve = $e AND id_responsable <> ''
                  UNION
                  SELECT id_responsable FROM creances
                  WHERE id_eleve = $e AND id_responsable <> '';";
            cmd.Parameters.AddWithValue("$e", idEleve);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(Db.Str(r, 0));
        }
        // Liens saisis dans l'application.
        foreach (string idParent in RattachementService.ResponsablesDe(idEleve))
            if (idParent.Length > 0) ids.Add(idParent);
        // Ids that have no row in tiers simply drop out, so the list can be shorter than the set.
        return TiersParIds(ids);
    }

    private static System.Collections.Generic.List<Tiers> TiersParIds(
        System.Collections.Generic.ICollection<string> ids)
    {
        var liste = new System.Collections.Generic.List<Tiers>();
        // With no ids there is nothing to look up, so no connection is opened.
        if (ids.Count == 0) return liste;
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        // Builds one numbered parameter per id; for example, three ids give IN ($i0,$i1,$i2).
        // Names and values are paired by enumerating ids twice in the same order.
        string[] noms = ids.Select((_, i) => "$i" + i.ToString()).ToArray();
        cmd.CommandText =
            $"SELECT {ColonnesTiers} FROM tiers " +
            $"WHERE id_tiers IN ({string.Join(",", noms)}) ORDER BY nom, prenom;";
        int k = 0;
        foreach (string id in ids) cmd.Parameters.AddWithValue("$i" + (k++).ToString(), id);
        using var r = cmd.ExecuteReader();
        while (r.Read()) liste.Add(LireTiers(r));
        return liste;
    }

    /// <summary>
    /// Searches tiers directly, so it finds any tiers with or without creances, sorted by nom and
    /// prenom rather than by libelle.
    /// </summary>
    public static System.Collections.Generic.List<Tiers> RechercherTiers(string terme)
    {
        var resultats = new System.Collections.Generic.List<Tiers>();
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $@"SELECT {ColonnesTiers} FROM tiers
              WHERE nom LIKE $q OR prenom LIKE $q OR id_tiers LIKE $q OR libelle LIKE $q
              ORDER BY nom, prenom LIMIT 200;";
        cmd.Parameters.AddWithValue("$q", Recherche.MotifLike(terme));
        using var r = cmd.ExecuteReader();
        while (r.Read()) resultats.Add(LireTiers(r));
        return resultats;
    }

    /// <summary>
    /// Returns null when no tiers has this id.
    /// </summary>
    public static Tiers? TiersParId(string idTiers)
    {
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {ColonnesTiers} FROM tiers WHERE id_tiers = $id;";
        cmd.Parameters.AddWithValue("$id", idTiers);
        using var r = cmd.ExecuteReader();
        return r.Read() ? LireTiers(r) : null;
    }

    /// <summary>
    /// Returns every creance row of the pupil, with no filter on amount and none on SATD saisies.
    /// </summary>
    public static System.Collections.Generic.List<Creance> CreancesEleve(string idEleve)
    {
        var creances = new System.Collections.Generic.List<Creance>();
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT id, reference, piece, type, id_eleve, id_responsable,
                     montant_du, montant_initial, echeance
              FROM creances WHERE id_eleve = $e ORDER BY echeance;";
        cmd.Parameters.AddWithValue("$e", idEleve);
        using var r = cmd.ExecuteReader();
        while (r.Read()) creances.Add(LireCreance(r));
        return creances;
    }

    /// <summary>
    /// A tiers may have several bank rows, and all of them are returned in no set order.
    /// </summary>
    public static System.Collections.Generic.List<Banque> BanquesTiers(string idTiers)
    {
        var banques = new System.Collections.Generic.List<Banque>();
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT id_tiers, banque, bic, iban, code_banque, code_guichet,
                     numero_compte, cle_rib, adresse_banque, cp_banque, ville_banque
              FROM bancaire WHERE id_tiers = $t;";
        cmd.Parameters.AddWithValue("$t", idTiers);
        using var r = cmd.ExecuteReader();
        while (r.Read()) banques.Add(LireBanque(r));
        return banques;
    }

    /// <summary>
    /// Numéro OPALE de l'élève, lu dans la table liens. Vide quand il n'est
    /// pas renseigné.
    /// </summary>
    public static string NumeroOpaleEleve(string idEleve)
    {
        using var cn = Db.OpenAnnuaire();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            @"SELECT numero_opale FROM liens
              WHERE id_eleve = $e AND numero_opale <> '' LIMIT 1;";
        cmd.Parameters.AddWithValue("$e", idEleve);
        object? v = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row matches and DBNull for a NULL column, and both
        // become "".
        return v is null or DBNull ? "" : v.ToString() ?? "";
    }

    /// <summary>
    /// Élèves portés par des créances mais sans AUCUN lien avec un responsable
    /// (ni table liens, ni id_responsable sur leurs créances).
    /// </summary>
    public static System.Collections.Generic.List<EleveSansResponsable> ElevesSansResponsable()
    {
        // Rows of one pupil fold into a single entry keyed by id_eleve, and the first row seen
        // supplies the names.
        var par = new System.Collections.Generic.Dictionary<string, EleveSansResponsable>();
        using (var cn = Db.OpenAnnuaire())
        using (var cmd = cn.CreateCommand())
        {
            // Any liens row for the pupil excludes it, whatever its id_responsable holds. A
            // responsable on any one of the pupil's creances also excludes all of its rows.
            cmd.CommandText =
                @"
SELECT c.id_eleve, c.eleve_nom, c.eleve_prenom, c.montant_du, COALESCE(c.eleve_libelle,'')
FROM creances c
WHERE c.id_eleve <> ''
  AND c.id_eleve NOT IN (SELECT id_eleve FROM liens WHERE id_eleve <> '')
  AND c.id_eleve NOT IN (SELECT id_eleve FROM creances WHERE id_responsable <> '')
ORDER BY COALESCE(NULLIF(c.eleve_libelle,''), c.eleve_nom || ' ' || c.eleve_prenom);";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string id = Db.Str(r, 0);
                if (!par.TryGetValue(id, out EleveSansResponsable? e))
                {
                    e = new EleveSansResponsable
                    {
                        IdTiers = id,
                        Nom = Db.Str(r, 1),
                        Prenom = Db.Str(r, 2),
                        Libelle = Db.Str(r, 4)
                    };
                    par[id] = e;
                }
                e.NbCreances++;
                // Every row counts, including zero amounts. For example, rows of 10.50, 0 and 4.50
                // give NbCreances 3 and TotalDu 15.00.
                e.TotalDu += Montant.Lire(r, 3);
            }
        }
        // Exclut les élèves déjà rattachés à un responsable dans l'application.
        System.Collections.Generic.HashSet<string> rattaches =
            RattachementService.ElevesRattaches();
        // The final order comes from this culture-aware, case-insensitive sort on NomComplet,
        // applied after removing pupils already linked in the application.
        return par.Values.Where(e => !rattaches.Contains(e.IdTiers))
                  .OrderBy(e => e.NomComplet,
                           System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Élèves dont les créances non reprises dans une saisie atteignent les
    /// seuils de nombre et de montant — signal de risque.
    /// </summary>
    public static System.Collections.Generic.List<EleveRisque> ElevesAvecCreancesOrphelines(
        int seuilNb, decimal seuilMontant)
    {
        // Les créances dont la référence de pièce figure déjà dans une saisie
        // SATD ne sont pas comptées.
        System.Collections.Generic.Dictionary<string, string> refsSaisies =
            SatdService.ReferencesCreancesSaisies();
        var par = new System.Collections.Generic.Dictionary<string, EleveRisque>();
        using (var cn = Db.OpenAnnuaire())
        using (var cmd = cn.CreateCommand())
        {
            // Every creance that has a pupil is read, and the exclusion and thresholds are applied
            // in C#.
            cmd.CommandText =
                @"
SELECT id_eleve, eleve_nom, eleve_prenom, COALESCE(eleve_libelle,''),
       reference, montant_du
FROM creances WHERE id_eleve <> '';";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Only the keys of refsSaisies are consulted. A row with an empty reference is
                // never looked up and so is always counted.
                string refPiece = Db.Str(r, 4);
                if (refPiece.Length > 0 && refsSaisies.ContainsKey(refPiece))
                    continue;
                string id = Db.Str(r, 0);
                if (!par.TryGetValue(id, out EleveRisque? e))
                {
                    e = new EleveRisque
                    {
                        IdTiers = id,
                        Nom = Db.Str(r, 1),
                        Prenom = Db.Str(r, 2),
                        Libelle = Db.Str(r, 3)
                    };
                    par[id] = e;
                }
                e.NbCreances++;
                e.TotalDu += Montant.Lire(r, 5);
            }
        }
        // Both thresholds are inclusive and must both be met. For example, seuilNb 2 and
        // seuilMontant 100 keep 3 creances totalling 100 but drop 5 totalling 99.99. A pupil whose
        // creances are all in saisies never enters par, so it is absent even with zero thresholds.
        return par.Values
                  .Where(e => e.NbCreances >= seuilNb && e.TotalDu >= seuilMontant)
                  .OrderByDescending(e => e.TotalDu).ThenByDescending(e => e.NbCreances)
                  .ToList();
    }

    /// <summary>
    /// Reads by position, so the query must select ColonnesTiers in exactly that order.
    /// </summary>
    private static Tiers LireTiers(SqliteDataReader r) => new()
    {
        IdTiers = Db.Str(r, 0),
        Nom = Db.Str(r, 1),
        Prenom = Db.Str(r, 2),
        Civilite = Db.Str(r, 3),
        Adresse1 = Db.Str(r, 4),
        Adresse2 = Db.Str(r, 5),
        Adresse3 = Db.Str(r, 6),
        CodePostal = Db.Str(r, 7),
        Ville = Db.Str(r, 8),
        TelFixe = Db.Str(r, 9),
        TelTravail = Db.Str(r, 10),
        TelPortable = Db.Str(r, 11),
        Courriel = Db.Str(r, 12),
        Libelle = Db.Str(r, 13)
    };

    /// <summary>
    /// Positions match the column list selected in CreancesEleve.
    /// </summary>
    private static Creance LireCreance(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Reference = Db.Str(r, 1),
        Piece = Db.Str(r, 2),
        Type = Db.Str(r, 3),
        IdEleve = Db.Str(r, 4),
        IdResponsable = Db.Str(r, 5),
        MontantDu = Montant.Lire(r, 6),
        MontantInitial = Montant.Lire(r, 7),
        Echeance = Db.Str(r, 8)
    };

    /// <summary>
    /// Positions match the SELECT in BanquesTiers, where banque, adresse_banque, cp_banque and
    /// ville_banque feed Nom, Adresse, CodePostal and Ville.
    /// </summary>
    private static Banque LireBanque(SqliteDataReader r) => new()
    {
        IdTiers = Db.Str(r, 0),
        Nom = Db.Str(r, 1),
        Bic = Db.Str(r, 2),
        Iban = Db.Str(r, 3),
        CodeBanque = Db.Str(r, 4),
        CodeGuichet = Db.Str(r, 5),
        NumeroCompte = Db.Str(r, 6),
        CleRib = Db.Str(r, 7),
        Adresse = Db.Str(r, 8),
        CodePostal = Db.Str(r, 9),
        Ville = Db.Str(r, 10)
    };
}
