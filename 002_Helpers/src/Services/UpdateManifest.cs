namespace VallaTix.Services
{
    /// <summary>
    /// The update server's description of the newest release (JSON), read by <see cref="UpdateService"/>.
    /// </summary>
    public class UpdateManifest
    {
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string Changelog { get; set; }
        public string DownloadUrl { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
    }
}
