/*
 * Entry point: registers a resolver that loads assemblies from embedded resources, then reads
 * command-line options. With --selftest it runs the self-test and exits; otherwise it configures
 * HTTP, settles the install root, asks for folder confirmation when required and runs the main
 * window. --origin and --geoip replace the server addresses before any network code uses them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;

namespace SyveZo.Updater {
    static class Program {
        public const string Version   = "1.1.1";
        public const string UserAgent = "SyveZo-Updater/" + Version;
        public const string DefaultOrigin = "https://updates.syvezo.invalid/";
        public const string DefaultGeoIp = "http://ip-api.com/json/?fields=status,countryCode";

        /// <summary>
        /// Writable so Main can replace them from the command line before MainForm reads them.
        /// </summary>
        public static string Origin = DefaultOrigin;
        public static string GeoIp = DefaultGeoIp;

        [STAThread]
        static void Main(string[] args) {
            // Registered first so assemblies needed later in Main can be found among the embedded
            // resources.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string root = null;
            bool selftest = false;
            for (int i = 0; i < args.Length; i++) {
                // Options that take a value are read only when a next argument exists; unknown
                // arguments are ignored.
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--selftest") selftest = true;
                else if (args[i] == "--origin" && i + 1 < args.Length) Origin = args[++i];
                else if (args[i] == "--geoip" && i + 1 < args.Length) GeoIp = args[++i];
            }

            if (selftest) {
                // Runs without a window or HTTP setup; its result, or 1 on an exception, becomes
                // the exit code.
                try { Environment.ExitCode = SelfTest.Run(); }
                catch (Exception e) {
                    Console.Error.WriteLine("selftest failed: " + e);
                    Environment.ExitCode = 1;
                }
                return;
            }

            HttpDownload.Configure();
            // Without --root the executable's directory is used, with trailing slashes removed.
            if (string.IsNullOrEmpty(root))
                root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            if (FolderConfirmForm.NeedsConfirm(root)) {
                using (var confirm = new FolderConfirmForm(root)) {
                    // Closing the confirmation without OK ends the program before the main window
                    // opens.
                    if (confirm.ShowDialog() != DialogResult.OK) return;
                }
            }

            Application.Run(new MainForm(root));
        }

        /// <summary>
        /// Appends ".dll" to the requested simple name and loads the first resource whose name ends
        /// with it, ignoring case, so "Foo" matches "App.Libs.Foo.dll"; null leaves the load
        /// failing as usual.
        /// </summary>
        private static Assembly ResolveEmbedded(object sender, ResolveEventArgs args) {
            AssemblyName an = new AssemblyName(args.Name);
            string name = an.Name;
            if (string.IsNullOrEmpty(name)) return null;
            Assembly self = Assembly.GetExecutingAssembly();
            string want = name + ".dll";
            foreach (string resName in self.GetManifestResourceNames()) {
                if (resName.EndsWith(want, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(resName, want, StringComparison.OrdinalIgnoreCase)) {
                    using (Stream s = self.GetManifestResourceStream(resName)) {
                        if (s == null) return null;
                        byte[] bytes = new byte[s.Length];
                        s.Read(bytes, 0, bytes.Length);
                        return Assembly.Load(bytes);
                    }
                }
            }
            return null;
        }
    }
}
