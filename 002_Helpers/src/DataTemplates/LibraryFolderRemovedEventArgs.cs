using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using VallaTix.Models;
using System.Reflection.Metadata.Ecma335;
using System.Linq;
using System.Diagnostics.Contracts;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using System.ComponentModel.DataAnnotations;
using VallaTix.Helpers;
using System.Security.Cryptography;
namespace VallaTix.DataTemplates;

/// <summary>
/// Represents an event raised when a folder has been removed from the library.
/// </summary>
public class LibraryFolderRemovedEventArgs
{
    /// <summary>
    /// Represents folder sent via e
    /// </summary>
    public Folder? MyFolder { get; set; }
}
