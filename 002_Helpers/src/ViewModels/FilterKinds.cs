/*
 * Declares two filter enumerations: one for library media type, and one for a rating match of
 * exact, all, or a minimum level.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.UI.Dispatching;
using VallaTix.Helpers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace VallaTix.ViewModels
{
    public enum LibraryTypeFilter { All, Videos, Images, Music }
    public enum RatedFilterKind { Exact, All, AtLeast1, AtLeast2, AtLeast3, AtLeast4 }
}
