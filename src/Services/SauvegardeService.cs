using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SuiviSATD.Data;

namespace SuiviSATD.Services
{
    /// Sauvegardes de la base des SATD : une copie au plus par jour, et une
    /// sauvegarde immédiate à la demande. On en conserve 20 ; au-delà, les
    /// plus anciennes sont supprimées.
    ///
    /// La copie passe par l'API de sauvegarde en ligne de SQLite : le fichier
    /// source reste ouvert et valide pendant toute l'opération.
    internal static class SauvegardeService
    {
        private const int NombreConserve = 20;

        public static string Dossier => Path.Combine(AppSession.AppFolder, "Sauvegardes");

        public static void SauvegardeQuotidienne()
        {
            // The name carries only the date, so its existence marks today's copy as done.
            var aujourdhui = Path.Combine(Dossier,
                "satd-" + DateTime.Now.ToString("yyyy-MM-dd") + ".db");
            if (File.Exists(aujourdhui)) return;
            Copier(aujourdhui);
            Rotation();
        }

        /// Retourne le chemin de la sauvegarde créée.
        public static string SauvegarderMaintenant()
        {
            // The name carries hours and minutes: two backups in the same minute write to the same
            // file.
            var cible = Path.Combine(Dossier,
                "satd-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".db");
            Copier(cible);
            Rotation();
            return cible;
        }

        private static void Copier(string cible)
        {
            Directory.CreateDirectory(Dossier);
            using var source = Db.OpenSatd();
            // Pooling is turned off so no pooled connection keeps the backup file open after
            // disposal.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = cible,
                Pooling = false
            };
            using var dest = new SqliteConnection(csb.ToString());
            dest.Open();
            // The online backup copies a consistent image while the source stays open.
            source.BackupDatabase(dest);
        }   // connexions fermées : le fichier de sauvegarde est libéré

        private static void Rotation()
        {
            // Sorted by last write time, not by name; files 21 onward in that order are deleted.
            // Daily and on-demand copies count together in the 20.
            var fichiers = new DirectoryInfo(Dossier)
                .GetFiles("satd-*.db")
                .OrderByDescending(f => f.LastWriteTime)
                .Skip(NombreConserve);
            foreach (var f in fichiers)
                try { f.Delete(); } catch { /* fichier verrouillé : au prochain tour */ }
        }
    }
}
