/*
 * Data holders for notes text: styled spans with an optional link target, clickable rectangles
 * mapped to URLs, and lines that carry a kind, an indent and their spans.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SyveZo.Updater
{
    internal sealed class NotesSpan
    {
        public string Text;
        public bool Bold, Italic, Strike, Code;
        public Color Color;
        public string Url;    // set for [text](url) or bare links
    }

    internal sealed class NotesHit
    {
        public RectangleF Rect;
        public string Url;
    }

    internal sealed class NotesLine
    {
        public NotesLineKind Kind;
        public int Indent;
        public List<NotesSpan> Spans;
    }
}
