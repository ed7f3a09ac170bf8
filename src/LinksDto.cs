/*
 * JSON shapes for a versioned list of links, each with ru and en labels, a url, an alternative
 * url_en and a spacer flag.
 */
using System.Collections.Generic;

namespace SyveZo.Updater
{
    public sealed class LinksDto
    {
        public int schema { get; set; }
        public List<LinkDto> items { get; set; }
    }

    public sealed class LinkDto
    {
        public string ru { get; set; }
        public string en { get; set; }
        public string url { get; set; }
        public string url_en { get; set; }
        public bool spacer { get; set; }
    }
}
