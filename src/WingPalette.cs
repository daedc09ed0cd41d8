namespace LanvaTor;

/// <summary>
/// ModeDefault means no pick of its own: the mode decides, and as a drawn palette it hides the
/// custom wings.
/// </summary>
internal enum WingPalette
{
    ModeDefault,
    NativeRgb,
    GameToolsRedBlue,
    RedBlue,
    Alm,
    Pink,
    Blue,
    Crimson,
    Lime,
    Violet,
    Gold,
    White,
    Custom
}
