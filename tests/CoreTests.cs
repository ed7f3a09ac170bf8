/*
 * Unit tests for the updater's helpers, each run against a fresh temporary folder that Dispose
 * removes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SyveZo.Updater.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps parallel runs from sharing a folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "syvezo-core-" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void FolderIsConfirmedOnceAndRemembered()
        {
            Assert.True(FolderConfirmForm.NeedsConfirm(_dir));
            var settings = AppSettings.Load(_dir);
            settings.folder_confirmed = true;
            settings.Save(_dir);
            Assert.False(FolderConfirmForm.NeedsConfirm(_dir));
        }

        [Fact]
        public void SelfTestPasses()
        {
            Assert.Equal(0, SelfTest.Run());
        }

        [Fact]
        public void IoRetryWaitsOutABusyFileAndRethrowsOtherErrorsAtOnce()
        {
            string path = Path.Combine(_dir, "busy.dat");
            var held = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // Releases the exclusive handle after half a second, so IoRetry.Open must wait until
            // the file is free.
            Task.Delay(500).ContinueWith(t => held.Dispose());
            using (var fs = IoRetry.Open(path, FileMode.Open, FileAccess.Write, FileShare.None, 4096))
                Assert.True(fs.CanWrite);

            int calls = 0;
            // A missing file is not a busy file, so IoRetry.Run rethrows on the first call instead
            // of retrying.
            Assert.Throws<FileNotFoundException>(() => IoRetry.Run(() => { calls++; throw new FileNotFoundException(); }, 5));
            Assert.Equal(1, calls);

            // While the handle is held, the IOException that Open finally throws must be one that
            // IsBusy recognises.
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                Assert.True(IoRetry.IsBusy(Assert.ThrowsAny<IOException>(() => IoRetry.Open(path, FileMode.Open, FileAccess.Read, FileShare.None, 4096))));
            // Deleting a file that does not exist must not throw.
            IoRetry.Delete(Path.Combine(_dir, "absent.dat"));
        }

        [Fact]
        public void BuildIdTreatsUnknownOrUnlikeIdsAsEqual()
        {
            // Parts compare as numbers, so 12011 is newer than 9999 even though it sorts lower as
            // text.
            Assert.True(BuildId.IsNewer("12005.12011", "12005.9999"));
            Assert.Equal(0, BuildId.Compare(null, "1.0"));
            Assert.Equal(0, BuildId.Compare("1.0", "1.0.1"));
            Assert.Equal(0, BuildId.Compare("1.x", "1.2"));
        }

        [Fact]
        public void DeleteListComesFromTheLastArrayWithEscapesAndStopsAtANonString()
        {
            // "delete" appears at the top level and again inside x; the strings must come from the
            // nested array, with escapes decoded, and reading stops at the number 3.
            string json = "{\"files\":[],\"delete\":[\"first\"],\"x\":{\"delete\":[\"a\\\"b\", \"c\\\\d\", \"\\u0444\\t\", 3, \"e\"]}}";
            Assert.Equal(new[] { "a\"b", "c\\d", "\u0444\t" }, JsonUtil.ExtractTopLevelStringArray(json, "delete"));
            Assert.Null(JsonUtil.ExtractTopLevelStringArray("{\"delete\":null}", "delete"));
            Assert.Empty(JsonUtil.ParseManifest("{\"files\":[]}").delete);
        }
    }
}
