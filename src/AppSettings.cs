using System.Globalization;
using System.IO;

namespace SyveZo.Updater
{
    public sealed class AppSettings
    {
        public string language { get; set; }
        public bool folder_confirmed { get; set; }

        /// <summary>root/updater/settings.json; defaults when missing or unreadable.</summary>
        public static AppSettings Load(string root)
        {
            // Any read or parse failure, a missing file included, falls through to the defaults
            // below instead of throwing.
            try
            {
                var s = JsonUtil.Parse<AppSettings>(File.ReadAllText(PathOf(root)));
                if (s != null) return s;
            }
            catch { }
            // "ru" only for a Russian UI culture; every other culture gets "en".
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
            return new AppSettings { language = lang };
        }

        public void Save(string root)
        {
            string path = PathOf(root);
            // Creates the updater folder first so Save works on a fresh client root.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtil.ToJson(this));
        }

        static string PathOf(string root)
        {
            return Path.Combine(root, "updater", "settings.json");
        }
    }
}
