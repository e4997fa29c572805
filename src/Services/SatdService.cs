/*
 * Stores and reads SATD dossiers in the SATD SQLite database: creation with debt lines, the
 * summary list, full reads, partial updates, status changes and archiving. Every method opens and
 * disposes its own connection through Db.OpenSatd. Only Creer wraps its statements in a
 * transaction, so its reference number, dossier row and debt lines are written together or not at
 * all. Amounts are stored as integer centimes and converted with the Montant helpers. Archive
 * state lives in the separate satd_archives table and leaves the status column alone.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services
{
    /// <summary>
    /// Status values are stored as these exact strings in satd.statut and compared by equality in
    /// queries and in the report, so changing a text leaves existing rows under the old value.
    /// </summary>
    internal static class SatdService
    {
        public const string StatutDossier = "Dossier créé";          // étape 1
        public const string StatutTitre = "Titre exécutoire envoyé"; // étape 2
        public const string StatutEmise = "SATD émise";              // étape 3
        public const string StatutPaiement = "En cours de paiement"; // étape 4
        public const string StatutSoldee = "Soldée";                 // étape 5
        public const string StatutAbandonnee = "Abandonnée";
        public const string StatutAttente = "En attente d'éléments";

        /// <summary>
        /// This order sets the row order of the per-status table in RapportPdf; the abandoned and
        /// waiting statuses come after the five numbered steps.
        /// </summary>
        public static readonly string[] TousStatuts =
        {
            StatutDossier, StatutTitre, StatutEmise, StatutPaiement, StatutSoldee,
            StatutAbandonnee, StatutAttente
        };

        /// <summary>
        /// Overwrites Reference, DateCreation, IdCreateur and Statut on the given object whatever
        /// the caller set, and fills s.Id after commit; IdCreateur is 0 when no user is logged in.
        /// If any statement throws, the transaction is disposed without Commit and rolled back, so
        /// no partial dossier remains.
        /// </summary>
        public static long Creer(Satd s, List<SatdCreance> creances)
        {
            using var cn = Db.OpenSatd();
            using var tx = cn.BeginTransaction();

            // Runs inside the transaction and before the insert, so the count does not yet include
            // the new dossier.
            s.Reference = ProchaineReference(cn, tx);
            // Stored as yyyy-MM-dd text taken from the local clock.
            s.DateCreation = DateTime.Now.ToString("yyyy-MM-dd");
            s.IdCreateur = AppSession.CurrentUser?.Id ?? 0L;
            s.Statut = StatutDossier;

            long id;
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The insert has no commentaire column; that text is written later by
                // MettreAJourCommentaire.
                cmd.CommandText = @"INSERT INTO satd
(reference, date_creation, statut, id_createur,
 etab_numero_opale, etab_intitule, etab_adresse, etab_code_postal, etab_commune,
 etab_telephone, etab_email, etab_fonction_chef, etab_nom_chef, etab_logo,
 etab_iban, etab_bic, etab_ordre_cheque,
 ac_intitule, ac_adresse, ac_code_postal, ac_commune, ac_telephone, ac_email,
 ac_fonction, ac_nom_comptable,
 deb_id_tiers, deb_civilite, deb_nom, deb_prenom, deb_adresse1, deb_adresse2,
 deb_adresse3, deb_code_postal, deb_ville, deb_date_naissance, deb_lieu_naissance,
 deb_libelle,
 eleve_id_tiers, eleve_nom, eleve_prenom, eleve_libelle,
 td_type, td_intitule, td_adresse, td_code_postal, td_commune, td_iban, td_bic,
 rec_titre_numero, rec_titre_date, rec_debiteur_numero, rec_debiteur_date,
 rec_td_numero, rec_td_date,
 ac_ordre_cheque, ac_iban, ac_bic)
VALUES
($ref,$date,$statut,$createur,
 $eOp,$eInt,$eAdr,$eCp,$eCom,$eTel,$eMail,$eFc,$eNc,$eLogo,$eIban,$eBic,$eOrdre,
 $aInt,$aAdr,$aCp,$aCom,$aTel,$aMail,$aFon,$aNom,
 $dId,$dCiv,$dNom,$dPre,$dA1,$dA2,$dA3,$dCp,$dVille,$dNais,$lNais,$dLib,
 $elId,$elNom,$elPre,$elLib,
 $tType,$tInt,$tAdr,$tCp,$tCom,$tIban,$tBic,
 $recTitreN,$recTitreD,$recDebN,$recDebD,$recTdN,$recTdD,
 $acOrdre,$acIban,$acBic);";
                // Every placeholder in the SQL needs a parameter of the same name; if one is
                // missing, execution fails.
                var p = cmd.Parameters;
                p.AddWithValue("$ref", s.Reference);
                p.AddWithValue("$date", s.DateCreation);
                p.AddWithValue("$statut", s.Statut);
                p.AddWithValue("$createur", s.IdCreateur);
                p.AddWithValue("$eOp", s.EtabNumeroOpale);
                p.AddWithValue("$eInt", s.EtabIntitule);
                p.AddWithValue("$eAdr", s.EtabAdresse);
                p.AddWithValue("$eCp", s.EtabCodePostal);
                p.AddWithValue("$eCom", s.EtabCommune);
                p.AddWithValue("$eTel", s.EtabTelephone);
                p.AddWithValue("$eMail", s.EtabEmail);
                p.AddWithValue("$eFc", s.EtabFonctionChef);
                p.AddWithValue("$eNc", s.EtabNomChef);
                // A null logo is passed as DBNull.Value so the column receives SQL NULL.
                p.AddWithValue("$eLogo", (object?)s.EtabLogo ?? DBNull.Value);
                p.AddWithValue("$eIban", s.EtabIban);
                p.AddWithValue("$eBic", s.EtabBic);
                p.AddWithValue("$eOrdre", s.EtabOrdreCheque);
                p.AddWithValue("$aInt", s.AcIntitule);
                p.AddWithValue("$aAdr", s.AcAdresse);
                p.AddWithValue("$aCp", s.AcCodePostal);
                p.AddWithValue("$aCom", s.AcCommune);
                p.AddWithValue("$aTel", s.AcTelephone);
                p.AddWithValue("$aMail", s.AcEmail);
                p.AddWithValue("$aFon", s.AcFonction);
                p.AddWithValue("$aNom", s.AcNomComptable);
                p.AddWithValue("$dId", s.DebIdTiers);
                p.AddWithValue("$dCiv", s.DebCivilite);
                p.AddWithValue("$dNom", s.DebNom);
                p.AddWithValue("$dPre", s.DebPrenom);
                p.AddWithValue("$dA1", s.DebAdresse1);
                p.AddWithValue("$dA2", s.DebAdresse2);
                p.AddWithValue("$dA3", s.DebAdresse3);
                p.AddWithValue("$dCp", s.DebCodePostal);
                p.AddWithValue("$dVille", s.DebVille);
                p.AddWithValue("$dNais", s.DebDateNaissance);
                p.AddWithValue("$lNais", s.DebLieuNaissance);
                p.AddWithValue("$dLib", s.DebLibelle);
                p.AddWithValue("$elId", s.EleveIdTiers);
                p.AddWithValue("$elNom", s.EleveNom);
                p.AddWithValue("$elPre", s.ElevePrenom);
                p.AddWithValue("$elLib", s.EleveLibelle);
                p.AddWithValue("$tType", s.TdType);
                p.AddWithValue("$tInt", s.TdIntitule);
                p.AddWithValue("$tAdr", s.TdAdresse);
                p.AddWithValue("$tCp", s.TdCodePostal);
                p.AddWithValue("$tCom", s.TdCommune);
                p.AddWithValue("$tIban", s.TdIban);
                p.AddWithValue("$tBic", s.TdBic);
                p.AddWithValue("$recTitreN", s.RecTitreNumero);
                p.AddWithValue("$recTitreD", s.RecTitreDate);
                p.AddWithValue("$recDebN", s.RecDebiteurNumero);
                p.AddWithValue("$recDebD", s.RecDebiteurDate);
                p.AddWithValue("$recTdN", s.RecTdNumero);
                p.AddWithValue("$recTdD", s.RecTdDate);
                p.AddWithValue("$acOrdre", s.AcOrdreCheque);
                p.AddWithValue("$acIban", s.AcIban);
                p.AddWithValue("$acBic", s.AcBic);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Read right after the satd insert, on the same connection and before any
                // debt-line insert, because each later insert would change last_insert_rowid.
                cmd.CommandText = "SELECT last_insert_rowid();";
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }

            // One command is reused for every line: its parameters are created once with
            // placeholder values, and then only their values change. An empty creances list stores
            // the dossier with no lines.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO satd_creances
                (id_satd, intitule, reference, date_creance, montant)
                VALUES ($s, $int, $ref, $date, $mt);";
                cmd.Parameters.AddWithValue("$s", id);
                cmd.Parameters.AddWithValue("$int", "");
                cmd.Parameters.AddWithValue("$ref", "");
                cmd.Parameters.AddWithValue("$date", "");
                cmd.Parameters.AddWithValue("$mt", 0L);
                foreach (var c in creances)
                {
                    cmd.Parameters["$int"].Value = c.Intitule;
                    cmd.Parameters["$ref"].Value = c.Reference;
                    cmd.Parameters["$date"].Value = c.DateCreance;
                    // Amounts go to the database as integer centimes; Lister and CreancesDeSatd
                    // convert them back.
                    cmd.Parameters["$mt"].Value = Montant.EnCentimes(c.Montant);
                    cmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
            // s.Id is set only after a successful commit.
            s.Id = id;
            return id;
        }

        /// <summary>
        /// Returns every dossier, newest id first, archived ones included and marked by Archivee.
        /// </summary>
        public static List<SatdResume> Lister()
        {
            var liste = new List<SatdResume>();
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            // The totals come from correlated subqueries wrapped in IFNULL, so a dossier with no
            // lines or no payments gets 0. Only payments whose statut is 'VALIDE' count toward
            // Encaisse. EXISTS returns 0 or 1, which is read as Archivee.
            cmd.CommandText = @"
SELECT s.id, s.reference, s.date_creation, s.statut, s.etab_intitule,
       s.eleve_nom, s.eleve_prenom, s.deb_nom, s.deb_prenom,
       IFNULL((SELECT SUM(montant) FROM satd_creances WHERE id_satd = s.id), 0),
       IFNULL((SELECT SUM(montant) FROM satd_encaissements
               WHERE id_satd = s.id AND statut = 'VALIDE'), 0),
       EXISTS(SELECT 1 FROM satd_archives WHERE id_satd = s.id),
       COALESCE(s.eleve_libelle,''), COALESCE(s.deb_libelle,'')
FROM satd s
ORDER BY s.id DESC;";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Libellés affichés dans la liste : le libellé saisi, sinon
                // le nom et le prénom.
                var elevePerso = Db.Str(rd, 12);
                var dbPerso = Db.Str(rd, 13);
                // The two sums come back as integer centimes and are converted with
                // Montant.DepuisCentimes; the names follow the same label-or-name fallback as
                // Satd.
                liste.Add(new SatdResume
                {
                    Id = rd.GetInt64(0),
                    Reference = Db.Str(rd, 1),
                    DateCreation = Db.Str(rd, 2),
                    Statut = Db.Str(rd, 3),
                    Etablissement = Db.Str(rd, 4),
                    Eleve = elevePerso.Length > 0
                        ? elevePerso
                        : $"{Db.Str(rd, 5)} {Db.Str(rd, 6)}".Trim(),
                    Debiteur = dbPerso.Length > 0
                        ? dbPerso
                        : $"{Db.Str(rd, 7)} {Db.Str(rd, 8)}".Trim(),
                    MontantTotal = Montant.DepuisCentimes(rd.GetInt64(9)),
                    Encaisse = Montant.DepuisCentimes(rd.GetInt64(10)),
                    Archivee = rd.GetInt64(11) != 0
                });
            }
            return liste;
        }

        /// <summary>
        /// Returns null when no row has this id. Columns are read by position, so the SELECT list
        /// and the indexes below must stay in step: a new column is appended and read at index 59.
        /// </summary>
        public static Satd? Get(long id)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT
            id, reference, date_creation, statut, id_createur,
            etab_numero_opale, etab_intitule, etab_adresse, etab_code_postal, etab_commune,
            etab_telephone, etab_email, etab_fonction_chef, etab_nom_chef, etab_logo,
            ac_intitule, ac_adresse, ac_code_postal, ac_commune, ac_telephone, ac_email,
            ac_fonction, ac_nom_comptable,
            deb_id_tiers, deb_civilite, deb_nom, deb_prenom, deb_adresse1, deb_adresse2,
            deb_adresse3, deb_code_postal, deb_ville,
            eleve_id_tiers, eleve_nom, eleve_prenom,
            td_type, td_intitule, td_adresse, td_code_postal, td_commune, td_iban, td_bic,
            deb_date_naissance, deb_lieu_naissance,
            rec_titre_numero, rec_titre_date, rec_debiteur_numero, rec_debiteur_date,
            rec_td_numero, rec_td_date,
            ac_ordre_cheque, ac_iban, ac_bic, commentaire,
            etab_iban, etab_bic,
            eleve_libelle, deb_libelle,
            etab_ordre_cheque
            FROM satd WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;

            // Only IdCreateur and EtabLogo get explicit null checks; the text columns go through
            // Db.Str.
            return new Satd
            {
                Id = rd.GetInt64(0),
                Reference = Db.Str(rd, 1),
                DateCreation = Db.Str(rd, 2),
                Statut = Db.Str(rd, 3),
                IdCreateur = rd.IsDBNull(4) ? 0L : rd.GetInt64(4),
                EtabNumeroOpale = Db.Str(rd, 5),
                EtabIntitule = Db.Str(rd, 6),
                EtabAdresse = Db.Str(rd, 7),
                EtabCodePostal = Db.Str(rd, 8),
                EtabCommune = Db.Str(rd, 9),
                EtabTelephone = Db.Str(rd, 10),
                EtabEmail = Db.Str(rd, 11),
                EtabFonctionChef = Db.Str(rd, 12),
                EtabNomChef = Db.Str(rd, 13),
                EtabLogo = rd.IsDBNull(14) ? null : rd.GetFieldValue<byte[]>(14),
                AcIntitule = Db.Str(rd, 15),
                AcAdresse = Db.Str(rd, 16),
                AcCodePostal = Db.Str(rd, 17),
                AcCommune = Db.Str(rd, 18),
                AcTelephone = Db.Str(rd, 19),
                AcEmail = Db.Str(rd, 20),
                AcFonction = Db.Str(rd, 21),
                AcNomComptable = Db.Str(rd, 22),
                DebIdTiers = Db.Str(rd, 23),
                DebCivilite = Db.Str(rd, 24),
                DebNom = Db.Str(rd, 25),
                DebPrenom = Db.Str(rd, 26),
                DebAdresse1 = Db.Str(rd, 27),
                DebAdresse2 = Db.Str(rd, 28),
                DebAdresse3 = Db.Str(rd, 29),
                DebCodePostal = Db.Str(rd, 30),
                DebVille = Db.Str(rd, 31),
                EleveIdTiers = Db.Str(rd, 32),
                EleveNom = Db.Str(rd, 33),
                ElevePrenom = Db.Str(rd, 34),
                TdType = Db.Str(rd, 35),
                TdIntitule = Db.Str(rd, 36),
                TdAdresse = Db.Str(rd, 37),
                TdCodePostal = Db.Str(rd, 38),
                TdCommune = Db.Str(rd, 39),
                TdIban = Db.Str(rd, 40),
                TdBic = Db.Str(rd, 41),
                DebDateNaissance = Db.Str(rd, 42),
                DebLieuNaissance = Db.Str(rd, 43),
                RecTitreNumero = Db.Str(rd, 44),
                RecTitreDate = Db.Str(rd, 45),
                RecDebiteurNumero = Db.Str(rd, 46),
                RecDebiteurDate = Db.Str(rd, 47),
                RecTdNumero = Db.Str(rd, 48),
                RecTdDate = Db.Str(rd, 49),
                AcOrdreCheque = Db.Str(rd, 50),
                AcIban = Db.Str(rd, 51),
                AcBic = Db.Str(rd, 52),
                Commentaire = Db.Str(rd, 53),
                EtabIban = Db.Str(rd, 54),
                EtabBic = Db.Str(rd, 55),
                EleveLibelle = Db.Str(rd, 56),
                DebLibelle = Db.Str(rd, 57),
                EtabOrdreCheque = Db.Str(rd, 58)
            };
        }

        /// <summary>
        /// Lines come in ascending id order; an unknown dossier id gives an empty list.
        /// </summary>
        public static List<SatdCreance> CreancesDeSatd(long idSatd)
        {
            var liste = new List<SatdCreance>();
            using (var cn = Db.OpenSatd())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id, id_satd, intitule, reference, date_creance, montant
                                    FROM satd_creances WHERE id_satd = $s ORDER BY id;";
                cmd.Parameters.AddWithValue("$s", idSatd);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    liste.Add(new SatdCreance
                    {
                        Id = rd.GetInt64(0),
                        IdSatd = rd.GetInt64(1),
                        Intitule = Db.Str(rd, 2),
                        Reference = Db.Str(rd, 3),
                        DateCreance = Db.Str(rd, 4),
                        Montant = Montant.Lire(rd, 5)
                    });
            }
            return liste;
        }

        /// Références de créance déjà affectées à un SATD non abandonné.
        /// Retourne la référence de créance → le numéro de dossier déjà en base.
        public static Dictionary<string, string> ReferencesCreancesSaisies()
        {
            // Default comparer, so reference keys are compared ordinally and with case.
            var result = new Dictionary<string, string>();
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            // Dossiers with the abandoned status are left out, so their debt references count as
            // free again; empty references are skipped.
            cmd.CommandText = @"SELECT sc.reference, s.reference
                            FROM satd_creances sc
                            JOIN satd s ON s.id = sc.id_satd
                            WHERE sc.reference <> '' AND s.statut <> $abandon;";
            cmd.Parameters.AddWithValue("$abandon", StatutAbandonnee);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var refCreance = Db.Str(rd, 0);
                // With no ORDER BY, when one reference appears on several dossiers the first row
                // returned wins and the rest are ignored. Example: rows (R1, A) then (R1, B) give
                // R1 → A.
                if (refCreance.Length > 0 && !result.ContainsKey(refCreance))
                    result[refCreance] = Db.Str(rd, 1);
            }
            return result;
        }

        /// <summary>
        /// Writes the text as given. An unknown id updates no row and raises no error.
        /// </summary>
        public static void ChangerStatut(long id, string statut)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE satd SET statut = $st WHERE id = $id;";
            cmd.Parameters.AddWithValue("$st", statut);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a row to satd_archives with today's local date; the status is not changed. INSERT
        /// OR IGNORE skips the row instead of failing when a table constraint rejects it.
        /// </summary>
        public static void Archiver(long id)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"INSERT OR IGNORE INTO satd_archives (id_satd, date_archivage)
                            VALUES ($id, $date);";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$date", DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every archive row for the dossier; nothing happens when there is none.
        /// </summary>
        public static void Desarchiver(long id)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "DELETE FROM satd_archives WHERE id_satd = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Updates only the birth date, the birthplace and the six correction fields; every other
        /// column keeps its stored value.
        /// </summary>
        public static void MettreAJourSuivi(Satd s)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"UPDATE satd SET
            deb_date_naissance = $dNais, deb_lieu_naissance = $lNais,
            rec_titre_numero = $recTitreN, rec_titre_date = $recTitreD,
            rec_debiteur_numero = $recDebN, rec_debiteur_date = $recDebD,
            rec_td_numero = $recTdN, rec_td_date = $recTdD
            WHERE id = $id;";
            cmd.Parameters.AddWithValue("$dNais", s.DebDateNaissance);
            cmd.Parameters.AddWithValue("$lNais", s.DebLieuNaissance);
            cmd.Parameters.AddWithValue("$recTitreN", s.RecTitreNumero);
            cmd.Parameters.AddWithValue("$recTitreD", s.RecTitreDate);
            cmd.Parameters.AddWithValue("$recDebN", s.RecDebiteurNumero);
            cmd.Parameters.AddWithValue("$recDebD", s.RecDebiteurDate);
            cmd.Parameters.AddWithValue("$recTdN", s.RecTdNumero);
            cmd.Parameters.AddWithValue("$recTdD", s.RecTdDate);
            cmd.Parameters.AddWithValue("$id", s.Id);
            cmd.ExecuteNonQuery();
        }

        /// Tiers détenteur propre à ce SATD — modifiable sans répercussion sur
        /// l'annuaire. Les autres champs du dossier restent inchangés.
        public static void MettreAJourTiersDetenteur(Satd s)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            // The seven td_ columns are replaced by the object's values, empty strings included.
            cmd.CommandText = @"UPDATE satd SET
            td_type = $type, td_intitule = $int, td_adresse = $adr,
            td_code_postal = $cp, td_commune = $com, td_iban = $iban, td_bic = $bic
            WHERE id = $id;";
            cmd.Parameters.AddWithValue("$type", s.TdType);
            cmd.Parameters.AddWithValue("$int", s.TdIntitule);
            cmd.Parameters.AddWithValue("$adr", s.TdAdresse);
            cmd.Parameters.AddWithValue("$cp", s.TdCodePostal);
            cmd.Parameters.AddWithValue("$com", s.TdCommune);
            cmd.Parameters.AddWithValue("$iban", s.TdIban);
            cmd.Parameters.AddWithValue("$bic", s.TdBic);
            cmd.Parameters.AddWithValue("$id", s.Id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets the free-text comment; no other method in this class writes that column.
        /// </summary>
        public static void MettreAJourCommentaire(long id, string commentaire)
        {
            using var cn = Db.OpenSatd();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE satd SET commentaire = $c WHERE id = $id;";
            cmd.Parameters.AddWithValue("$c", commentaire);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// « SATD-2026-017 » : le prochain rang = nombre de dossiers + 1.
        private static string ProchaineReference(SqliteConnection cn, SqliteTransaction tx)
        {
            // Runs on the caller's transaction. The count covers all years, so the number keeps
            // growing from year to year instead of restarting. The {1:000} format pads to at least
            // three digits: with 4 dossiers the next is 005, and with 1 234 it is 1235.
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(*) FROM satd;";
            long seq = Convert.ToInt64(cmd.ExecuteScalar()) + 1;
            // The year comes from the local clock at creation time.
            var annee = DateTime.Now.Year;
            return string.Format("SATD-{0}-{1:000}", annee, seq);
        }
    }
}
