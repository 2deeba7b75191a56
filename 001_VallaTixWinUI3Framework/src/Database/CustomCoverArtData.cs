namespace VallaTix.Database
{
    /// <summary>
    /// The cover image the user chose for one audio file.
    /// </summary>
    public class CustomCoverArtData
    {
        public int Id { get; set; }
        public string AudioPath { get; set; }
        public string CoverImagePath { get; set; }
    }
}
