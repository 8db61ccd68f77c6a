namespace selvovio
{
    /// <summary>
    /// Describes one downloadable update as plain settable properties, with nothing here tying
    /// fileSize or checksum to the actual file.
    /// </summary>
    public class UpdateInfo
    {
        public string version { get; set; }
        public string fileName { get; set; }
        public long fileSize { get; set; }
        public string checksum { get; set; }
        public string releaseNotes { get; set; }
        public bool isZipFile { get; set; }
    }

    /// <summary>
    /// Result of an update check; updateInfo stays null unless set, since no property has a default
    /// value.
    /// </summary>
    public class UpdateCheckResponse
    {
        public bool success { get; set; }
        public bool needsUpdate { get; set; }
        public string latestVersion { get; set; }
        public UpdateInfo updateInfo { get; set; }
        public string message { get; set; }
    }
} 
