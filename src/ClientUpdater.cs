/*
 * Updates a client folder from a remote release in one pass. Update reads latest.json, refuses
 * when the running version is below min_updater, fetches the manifest relative to origin and picks
 * one download source. It then scans every listed file, installs those that differ, removes the
 * delete list and records the new build. The per-file state is saved in a finally block, so work
 * done before a failure or cancellation is kept. Progress counters and the Pause event are public
 * so another thread can read and steer a running update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace SyveZo.Updater
{
    /// <summary>
    /// Brings root to the build of origin's latest.json: verifies each manifest
    /// file, downloads what differs from the country's mirror (else origin),
    /// unpacks, checks the hash, deletes the manifest's delete list.
    /// </summary>
    internal sealed class ClientUpdater
    {
        readonly string _root, _origin, _geoIp;
        /// <summary>
        /// Holds the recorded current build and per-path hashes, letting later runs skip rehashing
        /// files that are already known to match.
        /// </summary>
        readonly LocalStateStore _state;

        /// <summary>
        /// Starts signalled and is passed to every download.
        /// </summary>
        public readonly ManualResetEventSlim Pause = new ManualResetEventSlim(true);
        public LatestDto Latest;
        /// <summary>
        /// Read from outside while Update runs; BytesDone is added to with Interlocked from the
        /// download callback.
        /// </summary>
        public int FilesChecked, FilesTotal;
        public long BytesDone, BytesTotal;

        public ClientUpdater(string root, string origin, string geoIp)
        {
            // Normalised to exactly one trailing separator so TargetOf's prefix check cannot
            // accept a sibling folder: with root C:\game the prefix is C:\game\, so C:\game2\x is
            // refused.
            _root = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            _origin = origin;
            _geoIp = geoIp;
            _state = new LocalStateStore(root);
        }

        public bool TooOld
        {
            // Stays false until Check has loaded Latest.
            get { return Latest != null && BuildId.IsOlder(Program.Version, Latest.min_updater); }
        }

        public bool UpToDate
        {
            get { return Latest != null && Latest.build == _state.CurrentBuild; }
        }

        public void Check()
        {
            Latest = JsonUtil.Parse<LatestDto>(HttpDownload.GetString(_origin + "latest.json", 15000));
        }

        public void Update(CancellationToken ct)
        {
            Check();
            if (TooOld)
                throw new InvalidOperationException("updater " + Program.Version + " < min_updater " + Latest.min_updater);
            string manifestUrl = new Uri(new Uri(_origin), Latest.manifest).ToString();
            var m = JsonUtil.ParseManifest(HttpDownload.GetString(manifestUrl, 30000));
            string source = PickSource();
            FilesChecked = 0;
            FilesTotal = m.files.Count;
            BytesDone = BytesTotal = 0;
            try
            {
                var todo = new List<ManifestFileDto>();
                // Everything is scanned before any download so BytesTotal is complete before the
                // first byte arrives; cancellation is checked once per file.
                foreach (var f in m.files)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!IsCurrent(f, m.hash_algo))
                    {
                        todo.Add(f);
                        BytesTotal += f.download_size;
                    }
                    FilesChecked++;
                }
                foreach (var f in todo)
                    Install(f, m, source, ct);
                // Delete paths go through TargetOf, so the same root check guards removals.
                foreach (string path in m.delete)
                {
                    IoRetry.Delete(TargetOf(path));
                    _state.ForgetPath(path);
                }
                // Reached only when every install and delete has succeeded, so a failed run never
                // records the new build.
                _state.SetBuild(m.build);
            }
            finally
            {
                _state.Save();
            }
        }

        /// <summary>
        /// Checks go cheapest first: existence and size, then the stored record, and only then a
        /// full hash, which is remembered so the next run can skip it.
        /// </summary>
        bool IsCurrent(ManifestFileDto f, string algo)
        {
            var fi = new FileInfo(TargetOf(f.path));
            if (!fi.Exists || fi.Length != f.size) return false;
            if (_state.Matches(f.path, fi, f.hash)) return true;
            if (!string.Equals(HashOf(fi.FullName, algo), f.hash, StringComparison.OrdinalIgnoreCase)) return false;
            _state.Remember(f.path, fi, f.hash, null);
            return true;
        }

        void Install(ManifestFileDto f, ManifestDto m, string source, CancellationToken ct)
        {
            string tmp = TargetOf("updater/tmp/" + f.hash);
            // A mirror failure that is not-found or transient is retried once from origin, which
            // runs its own Fetch retries; failures from origin itself propagate.
            try
            {
                Fetch(source + f.@object, tmp, f.download_size, ct);
            }
            catch (Exception ex) when (source != _origin && (HttpDownload.IsNotFound(ex) || HttpDownload.IsTransient(ex)))
            {
                Fetch(_origin + f.@object, tmp, f.download_size, ct);
            }

            string target = TargetOf(f.path);
            // Data is decompressed into a .part file beside the target, so the existing file stays
            // untouched until the new content's hash has been verified.
            string part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var input = File.OpenRead(tmp))
            using (var data = m.compression == "gzip" ? new GZipStream(input, CompressionMode.Decompress) : (Stream)input)
            using (var output = File.Create(part))
                data.CopyTo(output);
            if (!string.Equals(HashOf(part, m.hash_algo), f.hash, StringComparison.OrdinalIgnoreCase))
            {
                _state.ForgetPath(f.path);
                IoRetry.Delete(part);
                IoRetry.Delete(tmp);
                throw new IOException("hash mismatch: " + f.path);
            }
            IoRetry.Delete(target);
            // File.Move refuses an existing destination, so the old target is deleted first.
            IoRetry.Run(() => File.Move(part, target), 10);
            _state.Remember(f.path, new FileInfo(target), f.hash, null);
            IoRetry.Delete(tmp);
        }

        void Fetch(string url, string tmp, long size, CancellationToken ct)
        {
            // Makes up to three attempts; transient failures on the first two wait one and then
            // two seconds. Waiting on the token's handle cuts the wait short when the update is
            // cancelled.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    HttpDownload.DownloadFile(url, tmp, size, n => Interlocked.Add(ref BytesDone, n), ct, Pause);
                    return;
                }
                catch (Exception ex) when (attempt < 3 && HttpDownload.IsTransient(ex))
                {
                    ct.WaitHandle.WaitOne(1000 * attempt);
                }
            }
        }

        /// <summary>
        /// Any failure in the lookup or the mirror list falls back to origin. The first mirror
        /// listing the country wins: DE matches a mirror whose regions are DE and AT.
        /// </summary>
        string PickSource()
        {
            try
            {
                var geo = JsonUtil.Parse<GeoIpDto>(HttpDownload.GetString(_geoIp, 10000));
                var mirrors = JsonUtil.Parse<MirrorsDto>(HttpDownload.GetString(_origin + "mirrors.json", 10000));
                if (geo.status == "success")
                    foreach (var mirror in mirrors.mirrors)
                        if (mirror.regions.Contains(geo.countryCode))
                            return mirror.base_url;
            }
            catch { }
            return _origin;
        }

        string TargetOf(string relPath)
        {
            // GetFullPath resolves "..", so "../outside.txt" lands beside the root and fails the
            // prefix check.
            string path = Path.GetFullPath(Path.Combine(_root, relPath.Replace('\\', '/')));
            if (!path.StartsWith(_root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("path outside the client folder: " + relPath);
            return path;
        }

        /// <summary>
        /// Produces lowercase hex without dashes; callers still compare ignoring case.
        /// </summary>
        static string HashOf(string path, string algo)
        {
            using (var h = HashAlgorithm.Create(algo))
            using (var s = File.OpenRead(path))
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
    }
}
