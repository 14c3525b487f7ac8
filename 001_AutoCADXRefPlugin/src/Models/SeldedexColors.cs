/*
 * Named colours whose values store red in the lowest byte and blue in the highest, so Red is
 * 0x0000FF.
 */
namespace ElviDor.Models
{
    public enum SeldedexColors
    {
        Black = 0x000000,
        Red   = 0x0000FF,
        Green = 0x00FF00,
        Yellow = 0x00FFFF,
        Blue = 0xFF0000,
        Magenta = 0xFF00FF,
        Cyan = 0xFFFF00,
        White = 0xFFFFFF
    }
}
