/*
 * End-to-end tests that run ClientUpdater against a local HttpListener serving files from a
 * temporary srv folder. Publish gzips content under an object name derived from its SHA-256;
 * Release writes latest.json, the manifest, the mirror list and a geo answer, then returns an
 * updater for the root folder. Serve records every requested path, so tests can assert which
 * objects were downloaded and from where.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace SyveZo.Updater.Tests
{
    /// <summary>Updates against an HttpListener serving a release written to a temporary folder.</summary>
    public class UpdateTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "syvezo-update-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener _listener = new HttpListener();
        readonly List<string> _requests = new List<string>();
        readonly string _origin;

        public UpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "srv", "mirror", "objects"));
            Directory.CreateDirectory(Path.Combine(_dir, "srv", "objects"));
            Directory.CreateDirectory(Path.Combine(_dir, "root"));
            // Binding to port 0 makes the system choose a free port, which is read and then
            // released for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(_origin);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_dir, true);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); }
                catch { return; }
                string path = c.Request.Url.AbsolutePath;
                lock (_requests) _requests.Add(path);
                // Request paths map straight onto files under srv, and anything missing gets a
                // 404, which is how a mirror lacking an object is simulated.
                string file = Path.Combine(_dir, "srv", path.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        string Root(string relPath)
        {
            string path = Path.Combine(_dir, "root", relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        string[] ObjectRequests()
        {
            lock (_requests) return _requests.Where(r => r.Contains("/objects/")).ToArray();
        }

        ManifestFileDto Publish(string path, string text, bool onMirror = false)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            var packed = new MemoryStream();
            // The gzip stream is disposed before the buffer is read, so the packed bytes are
            // complete.
            using (var gz = new GZipStream(packed, CompressionMode.Compress))
                gz.Write(data, 0, data.Length);
            string obj = "objects/" + hash + ".gz";
            File.WriteAllBytes(Path.Combine(_dir, "srv", obj), packed.ToArray());
            if (onMirror)
                File.WriteAllBytes(Path.Combine(_dir, "srv", "mirror", obj), packed.ToArray());
            return new ManifestFileDto { path = path, size = data.Length, hash = hash, @object = obj, download_size = packed.ToArray().Length };
        }

        ClientUpdater Release(string minUpdater, string country, params ManifestFileDto[] files)
        {
            string srv = Path.Combine(_dir, "srv");
            File.WriteAllText(Path.Combine(srv, "latest.json"),
                JsonUtil.ToJson(new LatestDto { build = "7.2", manifest = "m/7.2.json", min_updater = minUpdater }));
            Directory.CreateDirectory(Path.Combine(srv, "m"));
            File.WriteAllText(Path.Combine(srv, "m", "7.2.json"), JsonUtil.ToJson(new ManifestDto {
                build = "7.2", hash_algo = "sha256", compression = "gzip", files = files.ToList(), delete = new List<string> { "old.dat" }
            }));
            // Only DE and AT are routed to the mirror; any other country downloads from origin.
            File.WriteAllText(Path.Combine(srv, "mirrors.json"), JsonUtil.ToJson(new MirrorsDto { mirrors = new List<MirrorDto> {
                new MirrorDto { id = "de", regions = new List<string> { "DE", "AT" }, base_url = _origin + "mirror/" } } }));
            File.WriteAllText(Path.Combine(srv, "geoip.json"), JsonUtil.ToJson(new GeoIpDto { status = "success", countryCode = country }));
            return new ClientUpdater(Path.Combine(_dir, "root"), _origin, _origin + "geoip.json");
        }

        [Fact]
        public void UpdateBringsTheRootToTheBuildAndASecondRunDownloadsNothing()
        {
            File.WriteAllText(Root("sys/changed.ini"), "before");
            File.WriteAllText(Root("sys/current.ini"), "same");
            File.WriteAllText(Root("old.dat"), "gone");
            var updater = Release("1.0.0", "US", Publish("maps/new.txt", "new file"), Publish("sys/changed.ini", "after"),
                Publish("sys/current.ini", "same"));

            // A token that is already cancelled fails on the first file check, after latest.json
            // and the manifest have been read but before anything is installed.
            Assert.Throws<OperationCanceledException>(() => updater.Update(new CancellationToken(true)));
            updater.Update(CancellationToken.None);

            Assert.Equal("new file", File.ReadAllText(Root("maps/new.txt")));
            Assert.Equal("after", File.ReadAllText(Root("sys/changed.ini")));
            Assert.False(File.Exists(Root("old.dat")));
            // current.ini already matches in size and hash, so only the new and the changed file
            // are downloaded.
            Assert.Equal(2, ObjectRequests().Length);
            Assert.All(ObjectRequests(), r => Assert.StartsWith("/objects/", r));
            Assert.Equal("7.2", new LocalStateStore(Path.Combine(_dir, "root")).CurrentBuild);
            Assert.True(updater.UpToDate);

            lock (_requests) _requests.Clear();
            // A fresh updater reloads the saved state from disk and finds every file current, so
            // no object is requested.
            new ClientUpdater(Path.Combine(_dir, "root"), _origin, _origin + "geoip.json").Update(CancellationToken.None);
            Assert.Empty(ObjectRequests());
        }

        [Fact]
        public void TheCountrysMirrorServesAndOriginTakesOverWhatItLacks()
        {
            var onMirror = Publish("a.txt", "from mirror", true);
            var notOnMirror = Publish("b.txt", "from origin");
            Release("1.1.1", "DE", onMirror, notOnMirror).Update(CancellationToken.None);

            // b.txt is requested from the mirror once, gets a 404 and is then fetched from origin,
            // so a not-found answer is not retried on the mirror.
            Assert.Equal(new[] { "/mirror/" + onMirror.@object, "/mirror/" + notOnMirror.@object, "/" + notOnMirror.@object },
                ObjectRequests());
            Assert.Equal("from origin", File.ReadAllText(Root("b.txt")));
        }

        [Fact]
        public void AHashMismatchFailsAndLeavesTheTargetAlone()
        {
            var bad = Publish("a.txt", "real");
            // The object on the server keeps its real content, but the manifest now expects a
            // different hash, so the check after decompressing must fail.
            bad.hash = new string('0', 64);
            var updater = Release("1.1.1", "US", bad);

            Assert.Throws<IOException>(() => updater.Update(CancellationToken.None));
            Assert.False(File.Exists(Root("a.txt")));
            Assert.False(updater.UpToDate);
        }

        [Fact]
        public void AFilePathOutsideTheRootFailsAndWritesNothingThere()
        {
            var updater = Release("1.1.1", "US", Publish("../outside.txt", "x"));

            // TargetOf rejects the path during the scan, before any download starts.
            Assert.Throws<IOException>(() => updater.Update(CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(_dir, "outside.txt")));
        }

        [Fact]
        public void AnUpdaterOlderThanMinUpdaterRefuses()
        {
            var updater = Release("1.2.0", "US", Publish("a.txt", "x"));

            // Update throws right after reading latest.json, so no manifest files or objects are
            // fetched.
            Assert.Throws<InvalidOperationException>(() => updater.Update(CancellationToken.None));
            Assert.True(updater.TooOld);
            Assert.Empty(ObjectRequests());
        }
    }
}
