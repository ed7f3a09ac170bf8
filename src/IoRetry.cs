/*
 * Wraps file operations in a retry loop that repeats only on an IOException whose Win32 code,
 * taken from the low 16 bits of HResult, is a sharing or lock violation. It sleeps 200 ms between
 * attempts. Delete and Open allow ten attempts. Any other exception, or a busy error on the last
 * attempt, reaches the caller.
 */
using System;
using System.IO;
using System.Threading;

namespace SyveZo.Updater
{
    /// <summary>Retries file operations while another process holds the file.</summary>
    internal static class IoRetry
    {
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;

        public static void Run(Action action, int tries)
        {
            // The filter fails once attempt reaches tries, so a tries value of 1 or less runs the
            // action exactly once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < tries && IsBusy(ex))
                {
                    Thread.Sleep(200);
                }
            }
        }

        public static void Delete(string path)
        {
            Run(() => {
                if (File.Exists(path)) File.Delete(path);
            }, 10);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
        {
            FileStream fs = null;
            Run(() => { fs = new FileStream(path, mode, access, share, bufferSize); }, 10);
            return fs;
        }

        public static bool IsBusy(Exception ex)
        {
            if (!(ex is IOException)) return false;
            int code = ex.HResult & 0xFFFF;
            return code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION;
        }
    }
}
