using System.Text;

namespace SuiviSATD.Services;

/// <summary>
/// Verrou fichier qui garantit qu'un seul poste à la fois peut écrire dans la base.
///
/// Principe : l'initialisation ouvre un fichier-verrou en écriture exclusive
/// (<see cref="FileShare.Read"/> : les autres ne peuvent que le lire). Tant que la
/// connexion reste ouverte, aucun autre processus ne peut ouvrir ce fichier en écriture,
/// donc aucun autre poste ne peut commencer la même opération. Le verrou est libéré dès
/// que le processus se termine — y compris brutalement (crash, coupure) : Windows ferme
/// alors automatiquement le descripteur du processus mort.
///
/// Compatibilité SMB : fiable, ne dépend d'aucun serveur.
///
/// Le contenu écrit dans le fichier (nom + machine + horodatage) n'est qu'informatif
/// pour le message d'attente ; il ne dépend pas du fait que l'écriture complète atteigne
/// le disque à un instant précis.
/// </summary>
internal sealed class WriteLock : IDisposable
{
    /// <summary>
    /// The open stream is the lock itself: while it stays open no other process can open the file
    /// for writing.
    /// </summary>
    private FileStream? _stream;

    /// <summary>Vrai si ce poste détient le verrou.</summary>
    public bool IsHeld { get; private set; }

    /// <summary>Nom de l'utilisateur qui détient le verrou (null si libre).</summary>
    public string? HolderName { get; private set; }

    /// <summary>Machine qui détient le verrou (null si libre).</summary>
    public string? HolderMachine { get; private set; }

    /// <summary>
    /// Instances are only created through TryAcquire.
    /// </summary>
    private WriteLock() { }

    /// <summary>
    /// Tente d'acquérir le verrou. Ne lève jamais d'exception pour un simple conflit :
    /// retourne un <see cref="WriteLock"/> avec <see cref="IsHeld"/> = false, et
    /// <see cref="HolderName"/>/<see cref="HolderMachine"/> renseignés si un autre poste
    /// a déjà le verrou.
    /// </summary>
    public static WriteLock TryAcquire(string lockFilePath, string userLabel)
    {
        var wl = new WriteLock();

        try
        {
            // OpenOrCreate + FileShare.Read = écriture exclusive immédiate, lecture permise
            // pour que les autres postes puissent afficher le titulaire.
            // Si un autre poste détient le verrou, l'ouverture lève une IOException.
            wl._stream = new FileStream(lockFilePath, FileMode.OpenOrCreate,
                                        FileAccess.ReadWrite, FileShare.Read);

            // On écrit les informations du titulaire (best-effort, pas bloquant).
            // L'encodage UTF-8 garantit que le nom de l'opérateur (accents, etc.)
            // est lisible depuis un autre poste.
            wl._stream.SetLength(0);
            // Content is name|machine|yyyy-MM-dd HH:mm. The file is truncated first so a shorter
            // entry leaves no tail of the previous holder.
            var content = $"{userLabel}|{Environment.MachineName}|{DateTime.Now:yyyy-MM-dd HH:mm}";
            var bytes = Encoding.UTF8.GetBytes(content);
            wl._stream.Write(bytes, 0, bytes.Length);
            // Flushing makes the holder details readable right away by other stations showing the
            // waiting message.
            wl._stream.Flush();

            wl.IsHeld = true;
        }
        catch (IOException)
        {
            // An IOException here means another process has the file open for writing.
            wl.IsHeld = false;
            // On tente de lire le titulaire actuel pour afficher un message utile.
            wl.ReadHolder(lockFilePath);
        }
        catch (UnauthorizedAccessException)
        {
            // An access refusal is handled like a conflict: the lock is not held and the holder is
            // read if possible.
            wl.IsHeld = false;
            wl.ReadHolder(lockFilePath);
        }

        return wl;
    }

    private void ReadHolder(string lockFilePath)
    {
        try
        {
            // On ouvre en lecture partagée (autorisé même si un autre poste tient le fichier ouvert).
            using var fs = new FileStream(lockFilePath, FileMode.Open,
                                          FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            var text = reader.ReadToEnd();
            // Split always returns at least one element, so an empty file gives an empty
            // HolderName and a null HolderMachine.
            var parts = text.Split('|');
            if (parts.Length > 0) HolderName = parts[0];
            if (parts.Length > 1) HolderMachine = parts[1];
        }
        catch
        {
            // Informations indisponibles : pas bloquant.
        }
    }

    public void Dispose()
    {
        // Closing the stream releases the lock for other stations; since the field is then null, a
        // second call does nothing.
        _stream?.Dispose();
        _stream = null;
    }
}
