/*
 * JSON shapes for a versioned list of download mirrors, each with an id, its regions and a base
 * URL.
 */
using System.Collections.Generic;

namespace SyveZo.Updater
{
    public sealed class MirrorsDto
    {
        public int schema { get; set; }
        public List<MirrorDto> mirrors { get; set; }
    }

    public sealed class MirrorDto
    {
        public string id { get; set; }
        public List<string> regions { get; set; }
        public string base_url { get; set; }
    }
}
