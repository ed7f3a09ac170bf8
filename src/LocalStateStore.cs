/*
 * Keeps a JSON file under the client's updater folder recording, for each relative path, the hash,
 * size and UTC write time last seen, plus a build id. Matches lets callers skip re-hashing when
 * all three still agree with the file on disk. Remember, ForgetPath and SetBuild change only the
 * in-memory state, and nothing reaches disk until Save. Each public member takes the same lock, so
 * they can be called from several threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyveZo.Updater
{
    /// <summary>
    /// updater/local-state.json accelerator: path -> hash/size/mtime so we can
    /// skip re-hashing files already installed. hash/size must match;
    /// mtime must be within 2s (NTFS coarse granularity).
    /// </summary>
    internal sealed class LocalStateStore
    {
        readonly string _path;
        LocalStateDto _state;
        readonly object _gate = new object();

        public LocalStateStore(string clientRoot)
        {
            _path = Path.Combine(clientRoot, "updater", "local-state.json");
            _state = Load();
        }

        /// <summary>Build id last committed to disk. Empty on fresh/unknown clients.</summary>
        public string CurrentBuild
        {
            get
            {
                lock (_gate) { return _state.build ?? ""; }
            }
        }

        public bool Matches(string relPath, FileInfo fi, string expectedHash)
        {
            lock (_gate)
            {
                LocalFileDto e;
                // Keys are normalized to forward slashes, so "Data\A.dat" and "Data/A.dat" address
                // the same row.
                if (_state.files == null || !_state.files.TryGetValue(Norm(relPath), out e) || e == null)
                    return false;
                // Hash comparison ignores case, so upper- and lower-case hex digests match.
                if (!string.Equals(e.hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (e.size != fi.Length) return false;
                DateTime logged;
                // The stored time is read as UTC; a missing or unparsable mtime makes the row not
                // match.
                if (!DateTime.TryParse(e.mtime, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out logged))
                    return false;
                // Logged 10:00:00.0 against 10:00:01.9 on disk matches (1.9 s), while 10:00:02.0
                // does not.
                return AlmostEqualUtc(logged, fi.LastWriteTimeUtc);
            }
        }

        public void Remember(string relPath, FileInfo fi, string hash, string build)
        {
            lock (_gate)
            {
                // An empty build leaves the previously stored build id in place.
                if (!string.IsNullOrEmpty(build)) _state.build = build;
                if (_state.files == null) _state.files = new Dictionary<string, LocalFileDto>(StringComparer.OrdinalIgnoreCase);
                // The "o" format writes a round-trip ISO 8601 string that Matches parses back as
                // UTC.
                _state.files[Norm(relPath)] = new LocalFileDto
                {
                    hash = hash,
                    size = fi.Length,
                    mtime = fi.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture)
                };
            }
        }

        /// <summary>Sets the build id without touching any file rows.</summary>
        public void SetBuild(string build)
        {
            if (string.IsNullOrEmpty(build)) return;
            lock (_gate) _state.build = build;
        }

        /// <summary>Drop cached row so the file is re-hashed from disk.</summary>
        public void ForgetPath(string relPath)
        {
            lock (_gate)
            {
                if (_state.files == null) return;
                _state.files.Remove(Norm(relPath));
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Writing to a .tmp sibling first means a failure mid-write leaves the previous
                // state file intact.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonUtil.ToJson(_state));
                // File.Replace needs an existing target and File.Move needs none, hence the
                // branch.
                if (File.Exists(_path))
                    File.Replace(tmp, _path, null, true);
                else File.Move(tmp, _path);
            }
        }

        /// <summary>
        /// Any read or parse failure yields an empty state, so Matches returns false and
        /// CurrentBuild returns "".
        /// </summary>
        LocalStateDto Load()
        {
            try
            {
                if (File.Exists(_path))
                {
                    var s = JsonUtil.Parse<LocalStateDto>(File.ReadAllText(_path));
                    if (s != null)
                    {
                        if (s.files == null)
                            s.files = new Dictionary<string, LocalFileDto>(StringComparer.OrdinalIgnoreCase);
                        return s;
                    }
                }
            }
            catch { }
            return new LocalStateDto { files = new Dictionary<string, LocalFileDto>(StringComparer.OrdinalIgnoreCase) };
        }

        static string Norm(string relPath)
        {
            return (relPath ?? "").Replace('\\', '/');
        }

        static bool AlmostEqualUtc(DateTime a, DateTime b)
        {
            // Strictly under 2 seconds in either direction.
            return Math.Abs((a - b).TotalSeconds) < 2.0;
        }
    }
}
