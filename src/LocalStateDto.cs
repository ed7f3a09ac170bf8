using System.Collections.Generic;

namespace SyveZo.Updater
{
    /// <summary>Local accelerator mirroring manifest's files section plus build id.</summary>
    public sealed class LocalStateDto
    {
        public string build { get; set; }
        /// <summary>
        /// Keyed by '/'-separated relative path; a deserialized dictionary uses the default
        /// case-sensitive comparer.
        /// </summary>
        public Dictionary<string, LocalFileDto> files { get; set; }
    }

    public sealed class LocalFileDto
    {
        public string hash { get; set; }
        /// <summary>
        /// Bytes; must equal FileInfo.Length for a row to match.
        /// </summary>
        public long size { get; set; }
        /// <summary>UTC, DateTime "o" round-trip as string.</summary>
        public string mtime { get; set; }
    }
}
