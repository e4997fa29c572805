namespace SuiviSATD.Data;

/// <summary>
/// DDL des bases SQLite de l'application et scripts de migration.
/// </summary>
internal static class Schema
{
    /// <summary>Annuaire tiers issu d'Ygpie.</summary>
    public const string Annuaire = @"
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
";

    /// <summary>SATD, utilisateurs et paramétrage.</summary>
    public const string Satd = @"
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
";

    // ------------------------------------------------------------------
    // Migrations du fichier satd.
    // ------------------------------------------------------------------

    /// <summary>Migration satd vers la version 2 : champs v2 (naissance, bordereaux de réception).</summary>
    public const string SatdV2 = @"
ALTER TABLE satd ADD COLUMN deb_date_naissance   TEXT;
ALTER TABLE satd ADD COLUMN deb_lieu_naissance   TEXT;
ALTER TABLE satd ADD COLUMN rec_titre_numero     TEXT;
ALTER TABLE satd ADD COLUMN rec_titre_date       TEXT;
ALTER TABLE satd ADD COLUMN rec_debiteur_numero  TEXT;
ALTER TABLE satd ADD COLUMN rec_debiteur_date    TEXT;
ALTER TABLE satd ADD COLUMN rec_td_numero        TEXT;
ALTER TABLE satd ADD COLUMN rec_td_date          TEXT;
";

    /// <summary>Migration satd vers la version 3 : coordonnées bancaires de l'agence comptable.</summary>
    public const string SatdV3 = @"
ALTER TABLE agence_comptable ADD COLUMN ordre_cheque TEXT;
ALTER TABLE agence_comptable ADD COLUMN iban         TEXT;
ALTER TABLE agence_comptable ADD COLUMN bic          TEXT;
ALTER TABLE satd ADD COLUMN ac_ordre_cheque TEXT;
ALTER TABLE satd ADD COLUMN ac_iban         TEXT;
ALTER TABLE satd ADD COLUMN ac_bic          TEXT;
";

    /// <summary>Migration satd vers la version 4 : tables des imports YGPIE1 et des rattachements T/D.</summary>
    public const string SatdV4 = @"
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
";

    /// <summary>Migration satd vers la version 5 : champ commentaire.</summary>
    public const string SatdV5 = @"
ALTER TABLE satd ADD COLUMN commentaire TEXT;
";

    /// <summary>Migration satd vers la version 6 : table des archivages de dossiers.</summary>
    public const string SatdV6 = @"
CREATE TABLE satd_archives (
    id_satd         INTEGER PRIMARY KEY,
    date_archivage  TEXT
);
";

    /// <summary>Migration satd vers la version 8 : IBAN/BIC de l'établissement (fiche et snapshot par SATD).</summary>
    public const string SatdV8 = @"
ALTER TABLE etablissements ADD COLUMN iban TEXT;
ALTER TABLE etablissements ADD COLUMN bic  TEXT;
ALTER TABLE satd ADD COLUMN etab_iban TEXT;
ALTER TABLE satd ADD COLUMN etab_bic  TEXT;
";

    /// <summary>Migration satd vers la version 9 : libellés des comptes d'élève et de débiteur.</summary>
    public const string SatdV9 = @"
ALTER TABLE satd ADD COLUMN eleve_libelle TEXT;
ALTER TABLE satd ADD COLUMN deb_libelle   TEXT;
";

    /// <summary>Migration satd vers la version 10 : ordre des chèques de l'établissement (snapshot par SATD).</summary>
    public const string SatdV10 = @"
ALTER TABLE etablissements ADD COLUMN ordre_cheque      TEXT;
ALTER TABLE satd           ADD COLUMN etab_ordre_cheque TEXT;
";

    /// <summary>Migration satd vers la version 11 : table des préférences par utilisateur.</summary>
    public const string SatdV11 = @"
CREATE TABLE preferences (
    cle    TEXT PRIMARY KEY,
    valeur TEXT
);
";

    /// <summary>Migration satd vers la version 7 : montants des créances et encaissements en INTEGER (centimes).</summary>
    public const string SatdV7 = @"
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
";

    // ------------------------------------------------------------------
    // Migrations du fichier d'annuaire (table creances issue d'Ygpie).
    // ------------------------------------------------------------------

    /// <summary>Migration annuaire vers la version 2 : montants en INTEGER (centimes).</summary>
    public const string AnnuaireV2 = @"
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
";

    /// <summary>Migration annuaire vers la version 3 : noms de l'élève sur les créances.</summary>
    public const string AnnuaireV3 = @"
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
";

    /// <summary>Migration annuaire vers la version 4 : libellé complet de l'élève (tiers et créance).</summary>
    public const string AnnuaireV4 = @"
ALTER TABLE tiers    ADD COLUMN libelle       TEXT;
ALTER TABLE creances ADD COLUMN eleve_libelle TEXT;
";
}
