/*
 * Writes a desktop shortcut named "Scolar SATD.lnk" that points at the running executable, using
 * WScript.Shell through dynamic calls, and returns the shortcut's path. Throws
 * InvalidOperationException when the process path or the WScript.Shell ProgID cannot be found.
 */
namespace SuiviSATD.Services;

/// <summary>Création d'un raccourci Bureau via l'objet COM WScript.Shell,
/// piloté en liaison tardive (dynamic).</summary>
internal static class Raccourci
{
    public static string CreerSurBureau()
    {
        var chemin = Environment.ProcessPath
            ?? throw new InvalidOperationException("Chemin de l'application introuvable.");
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Scolar SATD.lnk");

        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host indisponible sur ce poste.");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = chemin;
        // The working directory is the executable's folder, or an empty string if the path has no
        // directory part.
        sc.WorkingDirectory = Path.GetDirectoryName(chemin) ?? "";
        sc.Description = "Suivi des saisies administratives à tiers détenteur";
        sc.Save();
        return lnk;
    }
}
