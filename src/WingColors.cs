/*
 * Maps wing modes and palettes to colors. EffectiveMode and ResolveLocal decide which palette
 * applies, SavedPalette folds session-only palettes into storable ones, and Resolve turns a
 * palette into left and right wing colors.
 */
using UnityEngine;

namespace LanvaTor;

internal static class WingColors
{
    private static readonly Color Pink = new(1f, 0.06f, 0.53f);
    private static readonly Color Blue = new(0.04f, 0.64f, 1f);
    private static readonly Color Red = new(1f, 0.09f, 0.20f);

    /// <summary>
    /// Sync mode becomes Always when sync is unavailable.
    /// </summary>
    internal static WingMode EffectiveMode(WingMode mode, bool canSync) =>
        mode == WingMode.FollowGameTools && !canSync ? WingMode.Always : mode;

    /// <summary>
    /// NativeRgb becomes ModeDefault and GameToolsRedBlue becomes RedBlue, so neither is stored as
    /// it is.
    /// </summary>
    internal static WingPalette SavedPalette(WingPalette palette) => palette switch
    {
        WingPalette.NativeRgb => WingPalette.ModeDefault,
        WingPalette.GameToolsRedBlue => WingPalette.RedBlue,
        _ => palette
    };

    /// <summary>
    /// Off always wins and a local pick beats sync. With no pick, Always falls back to Alm, while
    /// sync mode uses the synced palette, which may itself be ModeDefault.
    /// </summary>
    internal static WingPalette ResolveLocal(
        WingMode mode, WingPalette local, WingPalette synced)
    {
        if (mode == WingMode.Off)
        {
            return WingPalette.ModeDefault;
        }
        if (local != WingPalette.ModeDefault)
        {
            return local;
        }
        return mode == WingMode.Always ? WingPalette.Alm : synced;
    }

    /// <summary>
    /// Only NativeRgb reads the clock; ModeDefault and any unlisted palette fall through to solid
    /// blue.
    /// </summary>
    internal static (Color Left, Color Right) Resolve(
        WingPalette palette, Color custom, double clock) => palette switch
    {
        WingPalette.Alm => (Pink, Blue),
        WingPalette.RedBlue or WingPalette.GameToolsRedBlue => (Red, Blue),
        WingPalette.Pink => Uniform(Pink),
        WingPalette.Crimson => Uniform(Red),
        WingPalette.Lime => Uniform(new Color(0.45f, 1f, 0.10f)),
        WingPalette.Violet => Uniform(new Color(0.66f, 0.26f, 1f)),
        WingPalette.Gold => Uniform(new Color(1f, 0.72f, 0.14f)),
        WingPalette.White => Uniform(Color.white),
        WingPalette.Custom => Uniform(custom),
        WingPalette.NativeRgb => Uniform(NativeWingCycle.IsPink(clock) ? Pink : Blue),
        _ => Uniform(Blue)
    };

    private static (Color Left, Color Right) Uniform(Color color) => (color, color);
}
