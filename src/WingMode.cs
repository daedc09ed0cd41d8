namespace LanvaTor;

/// <summary>
/// WingColorMenu's toolbar index is the enum value, so the order must match its Modes.
/// </summary>
internal enum WingMode
{
    FollowGameTools,
    Always,
    Off
}
