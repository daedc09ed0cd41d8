/*
 * Reports whether a menu shortcut's key went down this frame.
 */
using BepInEx.Configuration;

namespace LanvaTor;

public sealed partial class Plugin
{
    private static bool MenuShortcutPressed(KeyboardShortcut shortcut) => shortcut.IsDown();
}
