/*
 * Four scroll navigation directions, each tagged through EnumString with text equal to its member
 * name.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Extensions
{
    public enum ScrollNavigationDirection
    {
        [EnumString("Left")]
        Left,

        [EnumString("Up")]
        Up,

        [EnumString("Right")]
        Right,

        [EnumString("Down")]
        Down,
    }
}
