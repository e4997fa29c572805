using System.Security.Cryptography;

namespace SuiviSATD.Services;

/// <summary>Hachage des mots de passe utilisateur — Rfc2898DeriveBytes (PBKDF2) avec sel
/// aléatoire. Format stocké : "BASE64(sel):BASE64(hash)".</summary>
internal static class Passwords
{
    /// <summary>
    /// Changing these constants makes existing stored hashes unverifiable, since only salt and hash
    /// are stored.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string Hash(string motDePasse)
    {
        var sel = RandomNumberGenerator.GetBytes(SaltSize);
        var empreinte = Rfc2898DeriveBytes.Pbkdf2(motDePasse, sel, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Convert.ToBase64String(sel)}:{Convert.ToBase64String(empreinte)}";
    }

    /// <summary>Compare en temps constant pour ne pas fournir de signal par le timing.</summary>
    public static bool Verify(string motDePasse, string stocke)
    {
        var morceaux = stocke.Split(':');
        if (morceaux.Length != 2) return false;
        try
        {
            var sel = Convert.FromBase64String(morceaux[0]);
            var attendu = Convert.FromBase64String(morceaux[1]);
            // The derived length follows the stored hash, so a hash of any stored length is
            // compared at its own size.
            var calcule = Rfc2898DeriveBytes.Pbkdf2(motDePasse, sel, Iterations, HashAlgorithmName.SHA256, attendu.Length);
            return CryptographicOperations.FixedTimeEquals(calcule, attendu);
        }
        catch
        {
            return false;
        }
    }
}
