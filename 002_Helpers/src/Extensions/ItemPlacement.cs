/*
 * Lists item placement options, each tagged through EnumString with text equal to its own member
 * name.
 */
namespace VallaTix.Extensions
{
    public enum ItemPlacement
    {
        [EnumString("Default")]
        Default,

        [EnumString("Left")]
        Left,

        [EnumString("Top")]
        Top,

        [EnumString("Centre")]
        Centre,

        [EnumString("Right")]
        Right,

        [EnumString("Bottom")]
        Bottom,
    }
}
