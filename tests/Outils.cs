/*
 * Shared test helpers: they reset the databases, take the write lock, locate and import the
 * fixtures, and create SATDs. They also reach private fields and methods by reflection, host a
 * view in a shown form, walk the control tree and count PDF pages. Parallel runs are turned off
 * because every test uses the same database files and the static AppSession state.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using PdfSharp.Pdf.IO;
using SuiviSATD.Data;
using SuiviSATD.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuiviSATD.Tests;

internal static class Outils
{
    /// <summary>Bases neuves à côté de l'assemblage, comme au premier démarrage du programme.</summary>
    public static void BasesNeuves()
    {
        // The previous test's lock and user are dropped before the lock file is deleted below.
        AppSession.Lock?.Dispose();
        AppSession.Lock = null;
        AppSession.CurrentUser = null;
        // Clearing the pools leaves no pooled connection holding the database files when they are
        // deleted.
        SqliteConnection.ClearAllPools();
        // Initialize runs before the paths are read, since they come from AppSession.
        AppSession.Initialize();
        foreach (var f in new[] { AppSession.SatdDbPath, AppSession.AnnuaireDbPath, AppSession.LockFilePath })
            File.Delete(f);
        foreach (var d in new[] { SauvegardeService.Dossier, CourrierService.Dossier })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        // Recreates both databases at their current schema after the files and folders above are
        // removed.
        Db.EnsureDatabases();
    }

    /// <summary>Ce poste prend le verrou d'écriture, comme Program après la connexion.</summary>
    public static void Redacteur() => AppSession.Lock = WriteLock.TryAcquire(AppSession.LockFilePath, "Test");

    /// <summary>
    /// Fixture files sit in a Donnees folder under AppFolder.
    /// </summary>
    public static string Donnees(string nom) => Path.Combine(AppSession.AppFolder, "Donnees", nom);

    /// <summary>
    /// Only the claims file can be swapped, so a test can import an xlsx or a missing path.
    /// </summary>
    public static ResultatImport Importer(string? ygpie1 = null) => ImportService.ImporterTout(
        Donnees("YGTIA6.csv"), Donnees("YGTID2.csv"), Donnees("YELRECB.csv"), ygpie1 ?? Donnees("YGPIE1.csv"));

    /// <summary>
    /// Every SATD gets the same pupil and debtor and one "Cantine" claim per pair, all with the
    /// same date; it returns the new id.
    /// </summary>
    public static long NouvelleSatd(string etablissement, params (string Reference, decimal Montant)[] creances)
    {
        var satd = new Satd
        {
            EtabIntitule = etablissement, EleveNom = "DURAND", ElevePrenom = "Léa",
            DebNom = "DURAND", DebPrenom = "Paul", DebAdresse1 = "3 rue des Lilas", DebCodePostal = "67000", DebVille = "STRASBOURG"
        };
        return SatdService.Creer(satd, creances.Select(c => new SatdCreance
        {
            Intitule = "Cantine", Reference = c.Reference, DateCreance = "2025-09-15", Montant = c.Montant
        }).ToList());
    }

    /// <summary>
    /// Reads a private instance field by name. A wrong name throws because the null result is
    /// dereferenced.
    /// </summary>
    public static T Champ<T>(object objet, string nom)
        => (T)objet.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objet)!;

    /// <summary>
    /// Invokes a private instance method. An exception inside it reaches the test wrapped in
    /// TargetInvocationException.
    /// </summary>
    public static void Appeler(object objet, string nom, params object[] arguments)
        => objet.GetType().GetMethod(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(objet, arguments);

    /// <summary>Pose une vue dans une fenêtre affichée, comme MainForm le fait.</summary>
    public static Form Afficher(Control vue)
    {
        // The window is shown so that layout and data binding run as they would in the program.
        var fenetre = new Form { ClientSize = new Size(1040, 680) };
        vue.Dock = DockStyle.Fill;
        fenetre.Controls.Add(vue);
        fenetre.Show();
        return fenetre;
    }

    /// <summary>
    /// Depth first: each control comes before its own descendants.
    /// </summary>
    public static IEnumerable<Control> Tous(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tous(c)));

    public static int Pages(string pdf)
    {
        // Import mode is enough to read the page count.
        using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }
}
