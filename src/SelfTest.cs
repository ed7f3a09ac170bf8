/*
 * Runs three offline checks and prints "ok" or "FAIL" followed by each check's name. It returns 0
 * only when every check passes, otherwise 1.
 */
using System;
using System.IO;

namespace SyveZo.Updater
{
    /// <summary>--selftest: offline checks of the core, one line each.</summary>
    internal static class SelfTest
    {
        public static int Run()
        {
            // Expects numeric comparison per component: "1.9.9" must be older than "1.10.0", which
            // an ordinal string comparison would reverse.
            int failed = Check("BuildId ordering", () =>
                BuildId.IsOlder("1.9.9", "1.10.0") && BuildId.IsNewer("12005.12011", "12005.12009")
                && BuildId.Compare("1.1.1", "1.1.1") == 0);
            failed += Check("JsonUtil.ParseManifest delete list", () => {
                // The C# literal yields JSON text containing sys\\b.dat, which decodes to a single
                // backslash and so equals the expected "sys\\b.dat".
                var m = JsonUtil.ParseManifest("{\"build\":\"7\",\"files\":[],\"delete\":[\"a.dat\",\"sys\\\\b.dat\"]}");
                return m.build == "7" && m.delete.Count == 2 && m.delete[1] == "sys\\b.dat";
            });
            failed += Check("LocalStateStore round trip", StateRoundTrip);
            return failed == 0 ? 0 : 1;
        }

        static int Check(string name, Func<bool> check)
        {
            bool ok;
            // An exception inside a check counts as a failure rather than stopping the remaining
            // checks.
            try { ok = check(); }
            catch { ok = false; }
            Console.WriteLine((ok ? "ok   " : "FAIL ") + name);
            return ok ? 0 : 1;
        }

        static bool StateRoundTrip()
        {
            // A GUID-named temp folder keeps runs apart, and the finally block deletes it
            // recursively.
            string dir = Path.Combine(Path.GetTempPath(), "syvezo-selftest-" + Guid.NewGuid().ToString("N"));
            try
            {
                string file = Path.Combine(dir, "a.dat");
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, "abc");
                var store = new LocalStateStore(dir);
                store.Remember("a.dat", new FileInfo(file), "ab01", "7.1");
                store.Save();
                var again = new LocalStateStore(dir);
                // A freshly loaded store must return the saved build, match "AB01" against the
                // stored "ab01" despite the case difference, and reject a different hash.
                return again.CurrentBuild == "7.1" && again.Matches("a.dat", new FileInfo(file), "AB01")
                    && !again.Matches("a.dat", new FileInfo(file), "cd02");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
