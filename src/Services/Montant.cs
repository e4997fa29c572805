using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SuiviSATD.Services;

/// <summary>Conversion entre les montants saisis et leur stockage en base.
/// Les montants sont conservés en centimes (INTEGER).</summary>
internal static class Montant
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Half-cents round away from zero: 12.345 becomes 1235 and −12.345 becomes −1235. A value
    /// whose cents exceed the long range throws on the cast.
    /// </summary>
    public static long EnCentimes(decimal montant)
        => (long)Math.Round(montant * 100m, MidpointRounding.AwayFromZero);

    public static decimal DepuisCentimes(long centimes) => centimes / 100m;

    /// <summary>
    /// A NULL column reads as zero, so a missing amount cannot be told apart from 0 €.
    /// </summary>
    public static decimal Lire(SqliteDataReader reader, int index)
        => reader.IsDBNull(index) ? 0m : DepuisCentimes(reader.GetInt64(index));

    /// <summary>Interprète un montant saisi : virgule ou point indifféremment,
    /// espaces et symbole euro ignorés. Retourne false si le texte n'est pas un montant.</summary>
    public static bool TryParseTexte(string? texte, out decimal valeur)
    {
        // Every comma becomes a point, so "1,234.5" turns into "1.234.5" and fails to parse rather
        // than being read as thousands.
        var nettoyé = new string((texte ?? "")
            .Where(c => !char.IsWhiteSpace(c) && c != '€')
            .ToArray())
            .Replace(',', '.');
        // NumberStyles.Any also accepts a leading minus, parentheses and exponents, so negative
        // amounts parse.
        return decimal.TryParse(nettoyé, NumberStyles.Any, CultureInfo.InvariantCulture, out valeur);
    }

    /// <summary>Valeur du texte saisi, 0 s'il n'est pas un montant.</summary>
    public static decimal DepuisTexte(string? texte)
        => TryParseTexte(texte, out var v) ? v : 0m;

    /// <summary>Montant affiché : séparateur et symbole français quelle que soit la
    /// culture du poste.</summary>
    public static string Formater(decimal montant) => montant.ToString("N2", Fr) + " €";
}
