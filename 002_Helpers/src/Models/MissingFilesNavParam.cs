/*
 * Carries an optional section name for navigation; it may be null.
 */
namespace VallaTix.Models
{
    public class MissingFilesNavParam
    {
        public string? Section { get; set; }
    }
}
