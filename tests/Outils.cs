using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuiviSATD.Tests;

/// <summary>Bases neuves à côté de l'assemblage, comme au premier démarrage du programme.</summary>
internal static class Outils
{
    public static void BasesNeuves()
    {
        SqliteConnection.ClearAllPools();
        AppSession.Initialize();
        foreach (var f in new[] { AppSession.SatdDbPath, AppSession.AnnuaireDbPath, AppSession.LockFilePath })
            File.Delete(f);
        Db.EnsureDatabases();
        AppSession.CurrentUser = null;
    }
}
