/*
 * Checks that release notes text is split into typed lines with indentation and into styled spans
 * for bold, italic, strike, code and links.
 */
using System.Linq;
using Xunit;

namespace SyveZo.Updater.Tests
{
    public class NotesTests
    {
        [Fact]
        public void NotesParseIntoLineKindsAndSpans()
        {
            // Mixes CRLF and LF endings, and ends with markers that are never closed.
            var lines = MainForm.ParseNotes("# Title\r\n  - item **bold** and [site](https://a.invalid/x)\n---\n> note\n\n"
                + "plain *it* ~~gone~~ `code` https://b.invalid/y end\n**open *also");

            Assert.Equal(new[] { NotesLineKind.Heading, NotesLineKind.Bullet, NotesLineKind.Rule, NotesLineKind.Callout,
                NotesLineKind.Blank, NotesLineKind.Text, NotesLineKind.Text }, lines.Select(l => l.Kind).ToArray());
            Assert.Equal("Title", lines[0].Spans.Single().Text);
            Assert.Equal(2, lines[1].Indent);
            Assert.Equal(new[] { "item ", "bold", " and ", "site" }, lines[1].Spans.Select(s => s.Text));
            Assert.True(lines[1].Spans[1].Bold);
            Assert.Equal("https://a.invalid/x", lines[1].Spans[3].Url);
            Assert.Equal("note", lines[3].Spans.Single().Text);

            // Spans alternate with the plain spaces between them, so the styled parts sit at odd
            // indices.
            var text = lines[5].Spans;
            Assert.True(text[1].Italic && text[1].Text == "it");
            Assert.True(text[3].Strike && text[3].Text == "gone");
            Assert.True(text[5].Code && text[5].Color != text[0].Color);
            Assert.Equal("https://b.invalid/y", text[7].Url);
            // Unclosed markers stay as literal text in a single span.
            Assert.Equal("**open *also", lines[6].Spans.Single().Text);
        }
    }
}
