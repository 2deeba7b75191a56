/*
 * A folder item with a read-only title and a replaceable thumbnail image.
 */
using Microsoft.UI.Xaml.Media;

namespace VallaTix.Models
{
    public interface IVideoFolder
    {
        string Title { get; }
        ImageSource Thumbnail { get; set; }
    }
}
