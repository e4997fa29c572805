/*
 * Starts the application in a fixed order. Session paths and databases are set up first, and the
 * program exits with an error box if that fails. A daily backup is then attempted and its failure
 * is ignored. First-account setup runs when no user exists, and a login must succeed before the
 * write lock is taken and the main window runs.
 */
using System;
using System.Windows.Forms;
using SuiviSATD.Data;
using SuiviSATD.Forms;
using SuiviSATD.Services;

namespace SuiviSATD;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try
        {
            AppSession.Initialize();
            Db.EnsureDatabases();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible d'initialiser les bases de données :\n\n" + ex.Message,
                "Scolar SATD", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            SauvegardeService.SauvegardeQuotidienne();
        }
        catch
        {
            // Un échec de sauvegarde ne bloque pas le démarrage.
        }

        // Premier lancement : création du premier compte.
        if (!UserService.HasAnyUser())
        {
            using var setup = new SetupForm();
            if (setup.ShowDialog() != DialogResult.OK) return;
        }

        using (var login = new LoginForm())
        {
            if (login.ShowDialog() != DialogResult.OK) return;
        }

        string nom = AppSession.CurrentUser?.NomAffiche ?? "Utilisateur";
        // The result is stored even if it does not hold the lock, and EstRedacteur then reads
        // IsHeld or gives false for null.
        AppSession.Lock = WriteLock.TryAcquire(AppSession.LockFilePath, nom);
        Application.Run(new MainForm());
        AppSession.Lock?.Dispose();
    }
}
