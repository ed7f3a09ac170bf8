namespace SyveZo.Updater
{
    public sealed class AppSettings
    {
        public string language { get; set; }
        public bool folder_confirmed { get; set; }
    }
}
