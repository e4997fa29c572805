using Microsoft.Data.Sqlite;

namespace SuiviSATD.Data;

/// <summary>
/// Accès aux deux bases SQLite (SATD et Annuaire).
/// Création + migration des schémas selon le protocole « PRAGMA user_version ».
/// </summary>
internal static class Db
{
    /// <summary>
    /// These targets are compared with user_version at start. Raising one needs a matching case for
    /// the new number in the migration switch and the same change in the schema string, because a
    /// fresh file receives only the schema string and is stamped with this value.
    /// </summary>
    public const int AnnuaireSchemaVersion = 4;
    public const int SatdSchemaVersion = 11;

    /// <summary>
    /// Full SATD schema at version 11, run only on a file whose user_version is 0. It must equal
    /// what migrations 2 to 11 produce on an older file. The satd columns are listed in the order
    /// those migrations append them, so positional reads such as Str(reader, index) see the same
    /// layout either way. Amounts are INTEGER cents, as set up by migration 7. CREATE TABLE has no
    /// IF NOT EXISTS, so a file that already holds these tables while reporting version 0 makes the
    /// script throw, and its transaction is discarded.
    /// </summary>
    private const string SchemaSqlSatd = """
        CREATE TABLE utilisateurs (
            id                   INTEGER PRIMARY KEY AUTOINCREMENT,
            identifiant          TEXT NOT NULL UNIQUE,
            mot_de_passe_hash    TEXT NOT NULL,
            nom                  TEXT,
            role                 TEXT NOT NULL DEFAULT 'Utilisateur',
            actif                INTEGER NOT NULL DEFAULT 1,
            derniere_version_vue TEXT
        );

        CREATE TABLE agence_comptable (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            intitule       TEXT,
            adresse        TEXT,
            code_postal    TEXT,
            commune        TEXT,
            telephone      TEXT,
            email          TEXT,
            fonction       TEXT,
            nom_comptable  TEXT,
            ordre_cheque   TEXT,
            iban           TEXT,
            bic            TEXT
        );

        CREATE TABLE etablissements (
            id             INTEGER PRIMARY KEY AUTOINCREMENT,
            numero_opale   TEXT,
            intitule       TEXT,
            adresse        TEXT,
            code_postal    TEXT,
            commune        TEXT,
            telephone      TEXT,
            email          TEXT,
            fonction_chef  TEXT,
            nom_chef       TEXT,
            logo           BLOB,
            iban           TEXT,
            bic            TEXT,
            ordre_cheque   TEXT
        );

        CREATE TABLE employeurs (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            raison_sociale  TEXT,
            adresse         TEXT,
            code_postal     TEXT,
            commune         TEXT,
            telephone       TEXT,
            email           TEXT
        );

        CREATE TABLE satd (
            id                   INTEGER PRIMARY KEY AUTOINCREMENT,
            reference            TEXT,
            date_creation        TEXT,
            statut               TEXT,
            id_createur          INTEGER,
            etab_numero_opale    TEXT,
            etab_intitule        TEXT,
            etab_adresse         TEXT,
            etab_code_postal     TEXT,
            etab_commune         TEXT,
            etab_telephone       TEXT,
            etab_email           TEXT,
            etab_fonction_chef   TEXT,
            etab_nom_chef        TEXT,
            etab_logo            BLOB,
            ac_intitule          TEXT,
            ac_adresse           TEXT,
            ac_code_postal       TEXT,
            ac_commune           TEXT,
            ac_telephone         TEXT,
            ac_email             TEXT,
            ac_fonction          TEXT,
            ac_nom_comptable     TEXT,
            deb_id_tiers         TEXT,
            deb_civilite         TEXT,
            deb_nom              TEXT,
            deb_prenom           TEXT,
            deb_adresse1         TEXT,
            deb_adresse2         TEXT,
            deb_adresse3         TEXT,
            deb_code_postal      TEXT,
            deb_ville            TEXT,
            eleve_id_tiers       TEXT,
            eleve_nom            TEXT,
            eleve_prenom         TEXT,
            td_type              TEXT,
            td_intitule          TEXT,
            td_adresse           TEXT,
            td_code_postal       TEXT,
            td_commune           TEXT,
            td_iban              TEXT,
            td_bic               TEXT,
            deb_date_naissance   TEXT,
            deb_lieu_naissance   TEXT,
            rec_titre_numero     TEXT,
            rec_titre_date       TEXT,
            rec_debiteur_numero  TEXT,
            rec_debiteur_date    TEXT,
            rec_td_numero        TEXT,
            rec_td_date          TEXT,
            ac_ordre_cheque      TEXT,
            ac_iban              TEXT,
            ac_bic               TEXT,
            commentaire          TEXT,
            etab_iban            TEXT,
            etab_bic             TEXT,
            eleve_libelle        TEXT,
            deb_libelle          TEXT,
            etab_ordre_cheque    TEXT
        );

        CREATE TABLE satd_creances (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            id_satd       INTEGER NOT NULL,
            intitule      TEXT,
            reference     TEXT,
            date_creance  TEXT,
            montant       INTEGER
        );
        CREATE INDEX ix_satd_creances_satd ON satd_creances(id_satd);

        CREATE TABLE satd_courriers (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            id_satd            INTEGER NOT NULL,
            type_courrier      TEXT,
            date_generation    TEXT,
            chemin_pdf         TEXT,
            numero_recommande  TEXT,
            date_envoi         TEXT
        );
        CREATE INDEX ix_satd_courriers_satd ON satd_courriers(id_satd);

        CREATE TABLE satd_encaissements (
            id                INTEGER PRIMARY KEY AUTOINCREMENT,
            id_satd           INTEGER NOT NULL,
            montant           INTEGER,
            moyen             TEXT,
            date_paiement     TEXT,
            statut            TEXT,
            motif_annulation  TEXT,
            date_annulation   TEXT
        );
        CREATE INDEX ix_satd_encaissements_satd ON satd_encaissements(id_satd);

        CREATE TABLE imports_ygpie1 (
            numero_opale  TEXT PRIMARY KEY,
            date_import   TEXT,
            nb_creances   INTEGER
        );

        CREATE TABLE rattachements (
            id_eleve        TEXT NOT NULL,
            id_responsable  TEXT NOT NULL,
            PRIMARY KEY (id_eleve, id_responsable)
        );

        CREATE TABLE satd_archives (
            id_satd         INTEGER PRIMARY KEY,
            date_archivage  TEXT
        );

        CREATE TABLE preferences (
            cle    TEXT PRIMARY KEY,
            valeur TEXT
        );
        """;

    /// <summary>
    /// Full directory schema at version 4, with the same contract as the SATD string. It must match
    /// the result of MigrerAnnuaire steps 2 to 4: creances as rebuilt in step 3, plus the
    /// eleve_libelle column and tiers.libelle added in step 4.
    /// </summary>
    private const string SchemaSqlAnnuaire = """
        CREATE TABLE tiers (
            id_tiers      TEXT PRIMARY KEY,
            nom           TEXT,
            prenom        TEXT,
            civilite      TEXT,
            adresse1      TEXT,
            adresse2      TEXT,
            adresse3      TEXT,
            code_postal   TEXT,
            ville         TEXT,
            tel_fixe      TEXT,
            tel_travail   TEXT,
            tel_portable  TEXT,
            courriel      TEXT,
            libelle       TEXT
        );

        CREATE TABLE bancaire (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_tiers        TEXT,
            banque          TEXT,
            bic             TEXT,
            iban            TEXT,
            code_banque     TEXT,
            code_guichet    TEXT,
            numero_compte   TEXT,
            cle_rib         TEXT,
            adresse_banque  TEXT,
            cp_banque       TEXT,
            ville_banque    TEXT
        );
        CREATE INDEX ix_bancaire_tiers ON bancaire(id_tiers);

        CREATE TABLE liens (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            id_eleve        TEXT,
            id_responsable  TEXT,
            numero_opale    TEXT,
            etat            TEXT
        );
        CREATE INDEX ix_liens_eleve ON liens(id_eleve);

        CREATE TABLE creances (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            reference        TEXT,
            piece            TEXT,
            type             TEXT,
            id_eleve         TEXT,
            id_responsable   TEXT,
            montant_du       INTEGER,
            montant_initial  INTEGER,
            echeance         TEXT,
            eleve_nom        TEXT,
            eleve_prenom     TEXT,
            eleve_libelle    TEXT
        );
        CREATE INDEX ix_creances_eleve ON creances(id_eleve);
        """;

    /// <summary>
    /// Each call returns a new, already open connection that the caller owns and must dispose. The
    /// path is read from AppSession at call time.
    /// </summary>
    public static SqliteConnection OpenSatd() => Open(AppSession.SatdDbPath);
    public static SqliteConnection OpenAnnuaire() => Open(AppSession.AnnuaireDbPath);

    private static SqliteConnection Open(string path)
    {
        // Only DataSource is set, so the builder's default mode applies and a missing file is
        // created. Such a new file reports user_version 0, which makes EnsureDatabase build it
        // from scratch.
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        cn.Open();
        return cn;
    }

    /// <summary>Lit une colonne texte en tolérant les valeurs NULL.</summary>
    public static string Str(SqliteDataReader reader, int index)
        => reader.IsDBNull(index) ? "" : reader.GetString(index);

    /// <summary>Crée ou met à jour les deux bases selon leur version de schéma.</summary>
    public static void EnsureDatabases()
    {
        // The SATD file is handled first. If its creation or one of its migrations throws, the
        // exception leaves here and the directory file is not checked on this run.
        EnsureDatabase(AppSession.SatdDbPath, SatdSchemaVersion,
            SchemaSqlSatd, MigrerSatd);
        EnsureDatabase(AppSession.AnnuaireDbPath, AnnuaireSchemaVersion,
            SchemaSqlAnnuaire, MigrerAnnuaire);
    }

    /// <summary>
    /// Upgrades one step at a time from the stored version. With version 1 and target 11, steps 2
    /// through 11 each run in their own transaction, which also sets user_version.
    /// </summary>
    private static void EnsureDatabase(string path, int targetVersion,
                                       string schemaSql, Action<SqliteConnection, SqliteTransaction, int>? migrer)
    {
        // A single connection serves the version read, the creation or every migration step, and
        // it is disposed on return or when an exception escapes.
        using var connection = Open(path);
        var version = GetUserVersion(connection);
        // 0 is what SQLite reports for a file whose user_version was never set, including a newly
        // created empty file.
        if (version == 0)
        {
            ExecuterDansTransaction(connection, (cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                // Microsoft.Data.Sqlite rejects a command run on a connection with a pending
                // transaction unless the command names that transaction, so tx is assigned here
                // and in every other command built inside a step.
                cmd.Transaction = tx;
                cmd.CommandText = schemaSql;
                cmd.ExecuteNonQuery();
                // Written in the same transaction, so the file is only marked as created once all
                // tables exist, and tables never exist without their version.
                SetUserVersion(cn, targetVersion, tx);
            });
            // Returning here skips the migration loop, since the schema string is already at
            // targetVersion.
            return;
        }

        // Nothing runs when the stored version is already at or above the target, and a higher
        // stored version is left as it is. Nothing runs either when no migration callback is
        // given. Example: stored version 8 with target 11 runs steps 9, 10 and 11 in turn.
        while (version < targetVersion && migrer != null)
        {
            // versionCible is a fresh local on each pass, so the lambda captures that step's
            // number rather than a shared variable.
            var versionCible = version + 1;
            ExecuterDansTransaction(connection, (cn, tx) =>
            {
                migrer(cn, tx, versionCible);
                // Recorded inside the step's transaction, so a step and its version commit
                // together. The next start resumes at the following step.
                SetUserVersion(cn, versionCible, tx);
            });
            // The version advances only after the commit returns. If a step throws, the exception
            // ends the loop, earlier steps stay committed, and the failed step rolls back together
            // with its version write, so the next start retries that same step.
            version = versionCible;
        }
    }

    /// <summary>
    /// Maps a target version to the SQL that lifts the SATD schema from the version just below it.
    /// Each string is one batch of statements executed by a single ExecuteNonQuery inside the
    /// caller's transaction.
    /// </summary>
    private static void MigrerSatd(SqliteConnection connection, SqliteTransaction transaction, int versionCible)
    {
        // Step 4 also renames the stored status value 'Émise'. Step 7 rebuilds satd_creances and
        // satd_encaissements: it copies every row with its id into a new table and converts
        // amounts to cents, so 12.5 becomes 1250 and NULL becomes 0. It then drops the old table
        // and renames the new one. The index is created again because DROP TABLE removed it. Since
        // ids are copied explicitly, AUTOINCREMENT continues past the highest copied id.
        string? sql = versionCible switch
        {
            2 => """
                ALTER TABLE satd ADD COLUMN deb_date_naissance   TEXT;
                ALTER TABLE satd ADD COLUMN deb_lieu_naissance   TEXT;
                ALTER TABLE satd ADD COLUMN rec_titre_numero     TEXT;
                ALTER TABLE satd ADD COLUMN rec_titre_date       TEXT;
                ALTER TABLE satd ADD COLUMN rec_debiteur_numero  TEXT;
                ALTER TABLE satd ADD COLUMN rec_debiteur_date    TEXT;
                ALTER TABLE satd ADD COLUMN rec_td_numero        TEXT;
                ALTER TABLE satd ADD COLUMN rec_td_date          TEXT;
                """,
            3 => """
                ALTER TABLE agence_comptable ADD COLUMN ordre_cheque TEXT;
                ALTER TABLE agence_comptable ADD COLUMN iban         TEXT;
                ALTER TABLE agence_comptable ADD COLUMN bic          TEXT;
                ALTER TABLE satd ADD COLUMN ac_ordre_cheque TEXT;
                ALTER TABLE satd ADD COLUMN ac_iban         TEXT;
                ALTER TABLE satd ADD COLUMN ac_bic          TEXT;
                """,
            // v4 : libellé de statut « SATD émise »
            // + tables d'archive des imports YGPIE1 et des rattachements élève ↔ responsable.
            4 => """
                CREATE TABLE imports_ygpie1 (
                    numero_opale  TEXT PRIMARY KEY,
                    date_import   TEXT,
                    nb_creances   INTEGER
                );
                CREATE TABLE rattachements (
                    id_eleve        TEXT NOT NULL,
                    id_responsable  TEXT NOT NULL,
                    PRIMARY KEY (id_eleve, id_responsable)
                );
                UPDATE satd SET statut = 'SATD émise' WHERE statut = 'Émise';
                """,
            // v5 : commentaire libre sur la SATD.
            5 => """
                ALTER TABLE satd ADD COLUMN commentaire TEXT;
                """,
            // v6 : dossiers archivés — date d'archivage par SATD.
            6 => """
                CREATE TABLE satd_archives (
                    id_satd         INTEGER PRIMARY KEY,
                    date_archivage  TEXT
                );
                """,
            // v7 : montants stockés en centimes entiers (INTEGER) au lieu de réels.
            // Les valeurs existantes sont converties en arrondissant au centime près.
            7 => """
                CREATE TABLE satd_creances_new (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    id_satd       INTEGER NOT NULL,
                    intitule      TEXT,
                    reference     TEXT,
                    date_creance  TEXT,
                    montant       INTEGER
                );
                INSERT INTO satd_creances_new (id, id_satd, intitule, reference, date_creance, montant)
                SELECT id, id_satd, intitule, reference, date_creance,
                       CAST(ROUND(IFNULL(montant, 0) * 100) AS INTEGER)
                FROM satd_creances;
                DROP TABLE satd_creances;
                ALTER TABLE satd_creances_new RENAME TO satd_creances;
                CREATE INDEX ix_satd_creances_satd ON satd_creances(id_satd);

                CREATE TABLE satd_encaissements_new (
                    id                INTEGER PRIMARY KEY AUTOINCREMENT,
                    id_satd           INTEGER NOT NULL,
                    montant           INTEGER,
                    moyen             TEXT,
                    date_paiement     TEXT,
                    statut            TEXT,
                    motif_annulation  TEXT,
                    date_annulation   TEXT
                );
                INSERT INTO satd_encaissements_new
                    (id, id_satd, montant, moyen, date_paiement, statut, motif_annulation, date_annulation)
                SELECT id, id_satd,
                       CAST(ROUND(IFNULL(montant, 0) * 100) AS INTEGER),
                       moyen, date_paiement, statut, motif_annulation, date_annulation
                FROM satd_encaissements;
                DROP TABLE satd_encaissements;
                ALTER TABLE satd_encaissements_new RENAME TO satd_encaissements;
                CREATE INDEX ix_satd_encaissements_satd ON satd_encaissements(id_satd);
                """,
            // v8 : RIB de l'établissement, avec sa copie dans la SATD.
            8 => """
                ALTER TABLE etablissements ADD COLUMN iban TEXT;
                ALTER TABLE etablissements ADD COLUMN bic  TEXT;
                ALTER TABLE satd ADD COLUMN etab_iban TEXT;
                ALTER TABLE satd ADD COLUMN etab_bic  TEXT;
                """,
            // v9 : libellés de l'élève et du débiteur dans la SATD.
            9 => """
                ALTER TABLE satd ADD COLUMN eleve_libelle TEXT;
                ALTER TABLE satd ADD COLUMN deb_libelle   TEXT;
                """,
            // v10 : ordre du chèque de l'établissement, avec sa copie dans la SATD,
            // distinct de celui de l'Agence (v3).
            10 => """
                ALTER TABLE etablissements ADD COLUMN ordre_cheque      TEXT;
                ALTER TABLE satd           ADD COLUMN etab_ordre_cheque TEXT;
                """,
            // v11 : préférences de l'application (clé / valeur).
            11 => """
                CREATE TABLE preferences (
                    cle    TEXT PRIMARY KEY,
                    valeur TEXT
                );
                """,
            _ => null
        };
        // Versions with no case (1, or anything above 11) run no SQL, yet EnsureDatabase still
        // records their number.
        if (sql is null) return;
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same pattern for the directory file. Steps 2 and 3 drop creances and create it anew, so any
    /// rows it held are discarded rather than copied. Step 4 only adds columns and keeps existing
    /// data.
    /// </summary>
    private static void MigrerAnnuaire(SqliteConnection connection, SqliteTransaction transaction, int versionCible)
    {
        string? sql = versionCible switch
        {
            // v2 : creances est recréée avec référence, pièce, échéance…
            2 => """
                DROP TABLE creances;
                CREATE TABLE creances (
                    id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    reference        TEXT,
                    piece            TEXT,
                    type             TEXT,
                    id_eleve         TEXT,
                    id_responsable   TEXT,
                    montant_du       INTEGER,
                    montant_initial  INTEGER,
                    echeance         TEXT
                );
                CREATE INDEX ix_creances_eleve ON creances(id_eleve);
                """,
            // v3 : creances est recréée avec le nom / prénom de l'élève.
            3 => """
                DROP TABLE creances;
                CREATE TABLE creances (
                    id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    reference        TEXT,
                    piece            TEXT,
                    type             TEXT,
                    id_eleve         TEXT,
                    id_responsable   TEXT,
                    montant_du       INTEGER,
                    montant_initial  INTEGER,
                    echeance         TEXT,
                    eleve_nom        TEXT,
                    eleve_prenom     TEXT
                );
                CREATE INDEX ix_creances_eleve ON creances(id_eleve);
                """,
            // v4 : libellé des fiches tiers + libellé de l'élève sur les créances.
            4 => """
                ALTER TABLE tiers    ADD COLUMN libelle       TEXT;
                ALTER TABLE creances ADD COLUMN eleve_libelle TEXT;
                """,
            _ => null
        };
        // As in MigrerSatd, a version with no case runs nothing, but the caller still stamps it.
        if (sql is null) return;
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Commits only if the action returns normally. If it throws, Commit is skipped and disposing
    /// the transaction rolls it back. This undoes both the schema changes and the user_version
    /// write made inside it, since SQLite treats both as part of the transaction.
    /// </summary>
    private static void ExecuterDansTransaction(SqliteConnection connection,
                                                Action<SqliteConnection, SqliteTransaction> action)
    {
        using var transaction = connection.BeginTransaction();
        action(connection, transaction);
        transaction.Commit();
    }

    private static int GetUserVersion(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var result = cmd.ExecuteScalar();
        return result == null ? 0 : Convert.ToInt32(result);
    }

    private static void SetUserVersion(SqliteConnection connection, int version, SqliteTransaction transaction)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // The version is an int formatted straight into the text. The command is bound to the
        // step's transaction, so this write commits or rolls back together with that step's schema
        // changes.
        cmd.CommandText = $"PRAGMA user_version = {version};";
        cmd.ExecuteNonQuery();
    }
}
