/*
 * Plain data classes for SATD dossiers. Satd holds one complete dossier as SatdService writes and
 * reads it: establishment, accounting agent, debtor, pupil, paying third party and correction
 * fields. SatdCreance is one debt line of a dossier. SatdResume is one row of the summary list
 * built by SatdService.Lister and read by the PDF report. Display names fall back from a typed
 * label to surname plus first name.
 */
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services;

/// <summary>Un titre de SATD complet : blocs ÉTABLISSEMENT, AGENT COMPTABLE, DÉBITEUR, ÉLÈVE, TIERS.</summary>
internal sealed class Satd
{
    public long Id;
    public long IdCreateur;
    public string Reference = "";
    public string DateCreation = "";
    /// <summary>
    /// Default for a new object; SatdService.Creer sets the status again when inserting.
    /// </summary>
    public string Statut = SatdService.StatutDossier;

    // Établissement (créancier)
    public string EtabNumeroOpale = "", EtabIntitule = "", EtabAdresse = "", EtabCodePostal = "",
                  EtabCommune = "", EtabTelephone = "", EtabEmail = "", EtabFonctionChef = "",
                  EtabNomChef = "", EtabIban = "", EtabBic = "", EtabOrdreCheque = "";
    /// <summary>
    /// Null when there is no logo, and then stored as SQL NULL.
    /// </summary>
    public byte[]? EtabLogo;

    // Agent comptable
    public string AcIntitule = "", AcAdresse = "", AcCodePostal = "", AcCommune = "",
                  AcTelephone = "", AcEmail = "", AcFonction = "", AcNomComptable = "",
                  AcOrdreCheque = "", AcIban = "", AcBic = "";

    public string Commentaire = "";

    // Débiteur
    public string DebIdTiers = "", DebCivilite = "", DebNom = "", DebPrenom = "", DebAdresse1 = "",
                  DebAdresse2 = "", DebAdresse3 = "", DebCodePostal = "", DebVille = "",
                  DebDateNaissance = "", DebLieuNaissance = "", DebLibelle = "";

    /// <summary>
    /// A typed label wins. Otherwise surname and first name are joined and trimmed, so a missing
    /// part leaves no stray space: DebNom « X » with an empty DebPrenom gives « X ».
    /// </summary>
    public string DebiteurNomComplet =>
        DebLibelle.Length > 0 ? DebLibelle : (DebNom + " " + DebPrenom).Trim();

    // Élève (source)
    public string EleveIdTiers = "", EleveNom = "", ElevePrenom = "", EleveLibelle = "";

    public string EleveNomComplet =>
        EleveLibelle.Length > 0 ? EleveLibelle : (EleveNom + " " + ElevePrenom).Trim();

    // Tiers de versement
    public string TdType = "", TdIntitule = "", TdAdresse = "", TdCodePostal = "", TdCommune = "",
                  TdIban = "", TdBic = "";

    // Rectifications
    public string RecTitreNumero = "", RecTitreDate = "", RecDebiteurNumero = "", RecDebiteurDate = "",
                  RecTdNumero = "", RecTdDate = "";
}

internal sealed class SatdCreance
{
    public long Id;
    public long IdSatd;
    public string Intitule = "";
    /// <summary>
    /// Amount in euros in memory; SatdService converts it with Montant.EnCentimes when saving.
    /// </summary>
    public decimal Montant;
    public string Reference = "";
    public string DateCreance = "";
}

/// <summary>Vue d'ensemble d'un SATD : sert à la liste principale.</summary>
internal sealed class SatdResume
{
    public long Id;
    public string Reference = "";
    public string DateCreation = "";
    public string Statut = "";
    public string Etablissement = "";
    public string Eleve = "";
    public string Debiteur = "";
    public decimal MontantTotal;
    public decimal Encaisse;      // somme des encaissements liés au SATD
    public bool Archivee;         // le dossier a été mis aux archives

    /// <summary>
    /// Negative when more has been collected than issued.
    /// </summary>
    public decimal Reste => MontantTotal - Encaisse;

    /// <summary>Part recouvrée, en pourcentage entier.</summary>
    public int Pourcentage =>
        MontantTotal <= 0 ? 0 : (int)Math.Round(Encaisse / MontantTotal * 100m);
}
