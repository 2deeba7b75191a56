namespace VallaTix.Database
{
    /// <summary>
    /// A path that is excluded from the library.
    /// </summary>
    public class ExcludedPathData
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public string RootPath { get; set; }
    }
}
