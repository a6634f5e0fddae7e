/*
 * Options for one update: the archive name, which defaults to update.7z, and flags for backups,
 * app and database update and restart, all off by default.
 */
namespace BusManager.Modeli
{
    public class UpdateSettings
    {
        public string File { get; set; } = "update.7z";
        public bool BackupApp { get; set; } = false;
        public bool BackupDb { get; set; } = false;
        public bool AppUpdate { get; set; } = false;
        public bool DbUpdate { get; set; } = false;
        public bool RestartApp { get; set; } = false;

    }
}
