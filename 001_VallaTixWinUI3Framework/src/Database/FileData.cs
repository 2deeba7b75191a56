/*
 * Entity row pairing a file path with a stored position and view count.
 */
namespace VallaTix.Database
{
    public class FileData
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public float Position { get; set; }
        public int Views { get; set; }
    }
}
