/*
 * JSON shapes for the latest-build pointer, carrying build, manifest reference, minimum updater
 * and publish time, and for the manifest, listing files with size, hash, object name, download
 * size and policy plus paths to delete.
 */
using System.Collections.Generic;

namespace SyveZo.Updater
{
    public sealed class LatestDto
    {
        public int schema { get; set; }
        public string build { get; set; }
        public string manifest { get; set; }
        public string min_updater { get; set; }
        public string published_at { get; set; }
    }

    public sealed class ManifestDto
    {
        public int schema { get; set; }
        public string build { get; set; }
        public string hash_algo { get; set; }
        public string compression { get; set; }
        public string client_marker { get; set; }
        public List<ManifestFileDto> files { get; set; }
        public List<string> delete { get; set; }
    }

    public sealed class ManifestFileDto
    {
        public string path { get; set; }
        public long size { get; set; }
        public string hash { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword object serve as the JSON property name.
        /// </summary>
        public string @object { get; set; }
        public long download_size { get; set; }
        public string policy { get; set; }
    }
}
