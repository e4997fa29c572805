/*
 * Checks the pure helpers: Montant reads typed amounts, converts to and from integer cents and
 * rounds, and Recherche builds LIKE patterns and matches with or without the % wildcard.
 */
using SuiviSATD.Services;

namespace SuiviSATD.Tests;

public class ReglesTests
{
    [Fact]
    public void MontantSaisiLuEtArrondiAuCentime()
    {
        Assert.True(Montant.TryParseTexte("1 234,56 €", out var montant));
        Assert.Equal(1234.56m, montant);
        // Narrow no-break space and no-break space are read as thousands separators, like a plain
        // space.
        Assert.Equal(1234.56m, Montant.DepuisTexte("1\u202F234,56\u00A0€"));
        Assert.Equal(1234.5m, Montant.DepuisTexte("1234.5"));
        // Comma and dot each work as the decimal mark, but "1,234.5" mixes them and fails.
        Assert.False(Montant.TryParseTexte("1,234.5", out _));
        // Unreadable text gives 0 instead of throwing.
        Assert.Equal(0m, Montant.DepuisTexte("abc"));
        // Halves round away from zero: 12.345 gives 1235 cents and -12.345 gives -1235.
        Assert.Equal((1235L, -1235L, 1999L), (Montant.EnCentimes(12.345m), Montant.EnCentimes(-12.345m), Montant.EnCentimes(19.99m)));
        Assert.Equal(12.34m, Montant.DepuisCentimes(1234));
    }

    [Fact]
    public void RechercheAvecOuSansJoker()
    {
        // Input is trimmed and wrapped in % on both sides unless it already holds a %, in which
        // case it is used as typed.
        Assert.Equal(("%dur%", "dur%"), (Recherche.MotifLike(" dur "), Recherche.MotifLike("dur%")));
        Assert.True(Recherche.Correspond("SATD-2026-017", "satd"));
        Assert.True(Recherche.Correspond("SATD-2026-017", "%017"));
        Assert.True(Recherche.Correspond("SATD-2026-017", "satd%017"));
        // "2026%" must match from the start, and the reference begins with "SATD", so it fails.
        Assert.False(Recherche.Correspond("SATD-2026-017", "2026%"));
        // A blank search matches even a null value.
        Assert.True(Recherche.Correspond(null, " "));
    }
}
