/*
 * Hosts AideView in a shown window and checks its layout. It expects 14 links whose texts match
 * the section anchors, text blocks stacked without overlap, and an opening paragraph wrapped over
 * at least three lines.
 */
using SuiviSATD.Forms;

namespace SuiviSATD.Tests;

public class AideTests
{
    [Fact]
    public void AideUnLienParSectionEtParagraphesEntiers()
    {
        using var vue = new AideView();
        using var fenetre = Outils.Afficher(vue);
        var liens = vue.Controls.OfType<LinkLabel>().ToList();
        Assert.Equal(14, liens.Count);
        Assert.Equal(liens.Select(l => l.Text), Outils.Champ<List<Label>>(vue, "_ancresSections").Select(l => l.Text));

        var blocs = vue.Controls.OfType<Label>().ToList();
        // Each Label must start at or below the bottom of the one before it. The failing label's
        // text is passed as the message.
        Assert.All(blocs.Zip(blocs.Skip(1), (a, b) => (a, b)), p => Assert.True(p.b.Top >= p.a.Bottom, p.b.Text));
        var presentation = blocs.First(l => l.Text.StartsWith("Scolar SATD assiste"));
        Assert.True(presentation.Height >= 3 * presentation.Font.Height);

        // Index 13 is the last of the 14 sections, so reaching it needs scrolling; a negative
        // AutoScrollPosition.Y shows the view moved down.
        Outils.Appeler(vue, "AllerASection", 13);
        Assert.True(vue.AutoScrollPosition.Y < 0);
    }
}
