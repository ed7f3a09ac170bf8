/*
 * Reports whether a game client installed under a given folder is running. It enumerates processes
 * named "l2" or "l2.bin", resolves each one's executable path, and accepts a process only when its
 * image file is named l2.bin and lies inside the normalized client root. The path is looked up
 * first through a kernel32 handle opened with limited query rights, falling back to
 * Process.MainModule. Every failure along the way is swallowed and counts as "not this process" or
 * "not running", and each fetched Process object is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SyveZo.Updater
{
    internal static class GameDetector
    {
        /// <summary>
        /// Access right that allows only limited queries, such as reading the image name, rather
        /// than full process access.
        /// </summary>
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// Buffer capacity in characters, enough for long paths well past the classic 260-character
        /// limit.
        /// </summary>
        const int MAX_PATH = 32768;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags,
            System.Text.StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int processAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// True if an "l2" or "l2.bin" process runs an l2.bin image under clientRoot.
        /// Use FullPath compare so "…\hf_76\l2.bin" counts for root "…\hf_76".
        /// </summary>
        public static bool IsOurGameRunning(string clientRoot)
        {
            if (string.IsNullOrEmpty(clientRoot)) return false;
            string root;
            try
            {
                // Trimming trailing separators makes "C:\game\" and "C:\game" the same root, so
                // the prefix test can append exactly one separator.
                root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { return false; }

            string[] names = { "l2", "l2.bin" };
            foreach (string name in names)
            {
                Process[] procs = null;
                try
                {
                    procs = Process.GetProcessesByName(name);
                    foreach (var p in procs)
                    {
                        try
                        {
                            string path = TryGetProcessPath(p);
                            if (path != null && IsOurL2Bin(root, path))
                                return true;
                        }
                        catch { }
                    }
                }
                catch { }
                finally
                {
                    // Runs even after an early return true, so every Process in the array is
                    // disposed.
                    if (procs != null)
                        foreach (var p in procs)
                        {
                            try { p.Dispose(); } catch { }
                        }
                }
            }
            return false;
        }

        static bool IsOurL2Bin(string root, string path)
        {
            try
            {
                path = Path.GetFullPath(path);

                // Must be l2.bin specifically
                if (!string.Equals(Path.GetFileName(path), "l2.bin", StringComparison.OrdinalIgnoreCase))
                    return false;

                // The appended separator stops root "C:\hf_76" from matching "C:\hf_761\l2.bin",
                // while "C:\hf_76\l2.bin" and deeper subfolders match.
                if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                if (path.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return false; }
        }

        static string TryGetProcessPath(Process p)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, p.Id);
                if (h != IntPtr.Zero)
                {
                    var sb = new System.Text.StringBuilder(MAX_PATH);
                    // len goes in as the buffer capacity and comes back as the number of
                    // characters written.
                    int len = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref len))
                        return sb.ToString();
                }
            }
            catch { }
            finally
            {
                // The handle is closed whether or not the query succeeded, before the fallback
                // runs.
                if (h != IntPtr.Zero)
                    CloseHandle(h);
            }

            // Fallback when the handle could not be opened or the query failed; MainModule can
            // throw for processes the caller cannot inspect, which yields null.
            try { return p.MainModule.FileName; } catch { }
            return null;
        }
    }
}
