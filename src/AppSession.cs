using SuiviSATD.Services;

namespace SuiviSATD;

/// <summary>
/// État global de la session : utilisateur connecté, verrou d'écriture
/// et chemins des fichiers de l'application.
/// </summary>
internal static class AppSession
{
    /// <summary>
    /// Null until the login form succeeds; Program reads it to name the lock holder.
    /// </summary>
    public static Utilisateur? CurrentUser { get; set; }

    public static WriteLock? Lock { get; set; }

    /// <summary>Vrai si cette instance détient le verrou d'écriture.</summary>
    public static bool EstRedacteur => Lock?.IsHeld ?? false;

    /// <summary>
    /// Must run before any database access, because every path below is empty until then.
    /// </summary>
    public static void Initialize()
    {
        // Databases and lock file sit beside the executable, so every copy of the application
        // shares them.
        AppFolder = System.AppContext.BaseDirectory;
        AnnuaireDbPath = System.IO.Path.Combine(AppFolder, "annuaire.db");
        SatdDbPath = System.IO.Path.Combine(AppFolder, "satd.db");
        LockFilePath = System.IO.Path.Combine(AppFolder, "satd.lock");
        System.Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Without assembly version information, the "1.0.0" default stays.
        if (v != null)
            Version = $"{v.Major}.{v.Minor}.{v.Build}";
    }

    public static string AppFolder { get; private set; } = "";
    public static string AnnuaireDbPath { get; private set; } = "";
    public static string SatdDbPath { get; private set; } = "";
    public static string LockFilePath { get; private set; } = "";
    public static string Version { get; private set; } = "1.0.0";
}
