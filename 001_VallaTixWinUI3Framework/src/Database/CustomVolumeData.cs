namespace VallaTix.Database
{
    /// <summary>
    /// The volume the user set for one media file.
    /// </summary>
    public class CustomVolumeData
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public int Volume { get; set; }
    }
}
