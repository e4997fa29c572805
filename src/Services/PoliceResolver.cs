/*
 * Supplies Arial to PdfSharp from the Windows fonts folder, choosing the regular or bold file and
 * keeping each file's bytes in memory after the first read.
 */
using PdfSharp.Fonts;

namespace SuiviSATD.Services;

/// <summary>
/// Résolution des polices pour PdfSharp : Arial, présente sur tout poste Windows.
/// </summary>
internal sealed class PoliceResolver : IFontResolver
{
    private static readonly Dictionary<string, byte[]> Cache = [];

    /// <summary>
    /// The requested family and italic flag are ignored: every font maps to "arialbd" when bold and
    /// to "arial" otherwise.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? "arialbd" : "arial");

    public byte[] GetFont(string faceName)
    {
        if (Cache.TryGetValue(faceName, out byte[]? octets))
        {
            return octets;
        }

        // Any face name other than "arialbd" loads the regular file.
        string fichier = faceName == "arialbd" ? "arialbd.ttf" : "arial.ttf";
        octets = File.ReadAllBytes(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fichier));
        Cache[faceName] = octets;
        return octets;
    }
}
