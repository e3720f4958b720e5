/*
 * Checks that AmigaGuide recognises a guide by its bytes and splits it into titled nodes. A node
 * link becomes a run whose Target resolves through Find to the other node, and bold markup becomes
 * a flag on runs. Plain text must not pass as a guide.
 */
using System.Text;
using MediaAnalyzer.Amiga.Formats;

namespace MediaAnalyzer.Tests.Amiga;

public class AmigaGuideTests
{
    /// <summary>
    /// Line ends become plain newlines before encoding, so the raw literal gives the same bytes
    /// whatever line ends the source uses. Latin-1 writes each character below 256 as one byte.
    /// </summary>
    static byte[] Guide(string text) => Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n"));

    [Fact]
    public void A_two_node_guide_is_parsed_and_its_link_followed()
    {
        var data = Guide("""
            @database Test.guide
            @node Main "The main page"
            Read @{"the other" link Other} page.
            @endnode
            @node Other "The other page"
            @{b}Bold@{ub} words here.
            @endnode
            """);

        Assert.True(AmigaGuide.IsGuide(data));
        var guide = AmigaGuide.Parse(data);

        Assert.Equal(2, guide.Nodes.Count);
        var main = guide.Main!;
        Assert.Equal("The main page", main.Title);
        var link = main.Paragraphs.SelectMany(p => p.Runs).Single(r => r.Link == GuideLinkKind.Node);
        Assert.Equal("the other", link.Text);

        var other = guide.Find(link.Target)!;
        Assert.Equal("The other page", other.Title);
        var runs = other.Paragraphs.SelectMany(p => p.Runs).ToList();
        Assert.Contains(runs, r => r.Bold && r.Text == "Bold");
        Assert.Contains(runs, r => !r.Bold && r.Text.Contains("words here"));
    }

    [Fact]
    public void Plain_text_is_not_a_guide()
    {
        Assert.False(AmigaGuide.IsGuide(Guide("just some text\n")));
    }
}
