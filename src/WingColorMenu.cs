/*
 * Draws an IMGUI settings panel in the top-right corner, shrunk to fit small screens, where the
 * user picks a wing mode, a preset or custom palette, a Native RGB override and a third-person
 * toggle. Mode and palette choices go straight into BepInEx config entries. The custom color is
 * held in memory and written as an RGB hex string only on a mouse release or when the panel
 * closes. Open saves the cursor state that Close later restores. Draw returns true only when the
 * enabled third-person button was clicked, and leaves the camera change to the caller.
 */
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace LanvaTor;

internal sealed class WingColorMenu
{
    private const float Width = 368f;
    private const float HeaderHeight = 62f;
    private const float ContentHeight = 409f;
    /// <summary>
    /// Equals HeaderHeight plus ContentHeight (62 + 409); it sets the outer group and the
    /// fit-to-screen scale.
    /// </summary>
    private const float Height = 471f;
    private const float WordmarkWidth = 278f;
    private const int TextSize = 10;
    private static readonly Color Accent = new(1f, 0.30f, 0.66f);
    /// <summary>
    /// Toolbar indices are cast straight to and from WingMode, so this label order must line up
    /// with that enum's numeric values.
    /// </summary>
    private static readonly GUIContent[] Modes =
    [
        new("GameTools Sync"),
        new("Always"),
        new("Off")
    ];
    /// <summary>
    /// Drawn as a three-column grid in this order; DrawActivePalette also takes its display names
    /// from here.
    /// </summary>
    private static readonly (WingPalette Palette, string Name)[] Presets =
    [
        (WingPalette.Pink, "Pink"),
        (WingPalette.Blue, "Blue"),
        (WingPalette.Crimson, "Crimson"),
        (WingPalette.Lime, "Lime"),
        (WingPalette.Violet, "Violet"),
        (WingPalette.Gold, "Gold"),
        (WingPalette.White, "White"),
        (WingPalette.RedBlue, "Red / Blue"),
        (WingPalette.Alm, "ALM")
    ];

    private readonly ConfigEntry<WingMode> mode;
    private readonly ConfigEntry<WingPalette> palette;
    private readonly ConfigEntry<string> customHex;
    private readonly Texture2D? wordmark;
    private GUIStyle? labelStyle;
    private GUIStyle? creditStyle;
    private GUIStyle? buttonStyle;
    private CursorLockMode previousLock;
    private bool previousCursorVisible;
    /// <summary>
    /// Set when a slider changes CustomColor and cleared by SaveCustomColor after writing, so an
    /// untouched color is never rewritten to config.
    /// </summary>
    private bool customEdited;
    /// <summary>
    /// Session-only override: it masks palette.Value in SelectedPalette without being written to
    /// config, and any explicit palette pick clears it.
    /// </summary>
    private bool nativeRgbSelected;
    /// <summary>
    /// The IMGUI hot control captured during the last Draw; Close releases it so a slider drag does
    /// not stay captured after the panel disappears.
    /// </summary>
    private int activeMouseControl;

    internal WingColorMenu(
        ConfigEntry<WingMode> mode,
        ConfigEntry<WingPalette> palette,
        ConfigEntry<string> customHex,
        ManualLogSource log)
    {
        this.mode = mode;
        this.palette = palette;
        this.customHex = customHex;
        wordmark = LoadWordmark(log);
        // A config value parses with or without a leading '#'. Alpha is dropped, and an
        // unparseable value falls back to a fixed color without changing the config.
        CustomColor = ColorUtility.TryParseHtmlString(
            "#" + customHex.Value.TrimStart('#'),
            out var parsed)
            ? new Color(parsed.r, parsed.g, parsed.b)
            : new Color(0.20f, 0.85f, 1f);
    }

    internal bool IsOpen { get; private set; }
    internal Color CustomColor { get; private set; }

    internal WingPalette SelectedPalette =>
        nativeRgbSelected ? WingPalette.NativeRgb : palette.Value;

    /// <summary>
    /// Any explicit palette pick ends the Native RGB override before storing the choice.
    /// </summary>
    private void SelectPalette(WingPalette selection)
    {
        nativeRgbSelected = false;
        palette.Value = selection;
    }

    /// <summary>
    /// Reads the embedded PNG into a clamped texture without mipmaps; markNonReadable drops the
    /// CPU-side copy after upload. A missing resource or bad image is logged as a warning and
    /// yields null, so Draw shows a text title instead.
    /// </summary>
    private static Texture2D? LoadWordmark(ManualLogSource log)
    {
        Texture2D? texture = null;
        try
        {
            using var stream = typeof(WingColorMenu).Assembly.GetManifestResourceStream(
                "LanvaTor.SelvoLorWordmark.png");
            if (stream is null)
            {
                throw new InvalidDataException("Missing embedded wordmark.");
            }

            using var data = new MemoryStream();
            stream.CopyTo(data);
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false)
            {
                name = "SelvoLor Menu wordmark",
                wrapMode = TextureWrapMode.Clamp
            };
            if (!ImageConversion.LoadImage(texture, data.ToArray(), markNonReadable: true))
            {
                throw new InvalidDataException("Invalid wordmark PNG.");
            }

            return texture;
        }
        catch (System.Exception error)
        {
            // A texture created before the failure is destroyed here so it does not leak.
            if (texture)
            {
                Object.Destroy(texture);
            }
            log.LogWarning("Could not load the Wings menu wordmark. " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Unity textures are not released by garbage collection, so the owner must call this when the
    /// menu is discarded.
    /// </summary>
    internal void DestroyArtwork()
    {
        if (wordmark)
        {
            Object.Destroy(wordmark);
        }
    }

    internal void Open()
    {
        // Stops a second Open from overwriting the saved cursor state with the already-freed
        // cursor.
        if (IsOpen)
        {
            return;
        }

        previousLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        IsOpen = true;
        FreeCursor();
    }

    /// <summary>
    /// Passing false leaves the cursor as it is; a pending custom color is saved either way.
    /// </summary>
    internal void Close(bool restoreCursor = true)
    {
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        // Clears the hot control only if it is still the one this menu captured, so another GUI's
        // active control is left alone.
        if (activeMouseControl != 0 && GUIUtility.hotControl == activeMouseControl)
        {
            GUIUtility.hotControl = 0;
        }

        activeMouseControl = 0;
        if (restoreCursor)
        {
            Cursor.lockState = previousLock;
            Cursor.visible = previousCursorVisible;
        }
        SaveCustomColor();
    }

    /// <summary>
    /// Writes only values that differ, so it can be called repeatedly while the panel is open.
    /// </summary>
    internal void FreeCursor()
    {
        if (Cursor.lockState != CursorLockMode.None)
        {
            Cursor.lockState = CursorLockMode.None;
        }
        if (!Cursor.visible)
        {
            Cursor.visible = true;
        }
    }

    internal bool Draw(
        double clock,
        GameToolsBridge gameTools,
        string nativeStatus,
        bool cameraAvailable,
        bool thirdPerson,
        bool canSync,
        bool wingRendererAvailable)
    {
        labelStyle ??= new GUIStyle(GUI.skin.label) { fontSize = TextSize };
        creditStyle ??= new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleRight };
        buttonStyle ??= new GUIStyle(GUI.skin.button) { name = "LanvaTorButton", fontSize = TextSize };
        // Capped at 1, and shrinks to keep a 12-pixel margin on each side; on a 1280x400 screen,
        // (400 - 24) / 471 ≈ 0.80 decides the scale.
        var scale = Mathf.Min(
            1f,
            (Screen.width - 24f) / Width,
            (Screen.height - 24f) / Height);
        var rect = new Rect(0, 0, Width, Height);
        // The matrix, depth and hot control are saved so they can be restored or compared once
        // drawing ends.
        var matrix = GUI.matrix;
        var depth = GUI.depth;
        var previousHotControl = GUIUtility.hotControl;
        // Keeps the panel's top-right corner 12 pixels from the screen edges at any scale; all
        // later rects use unscaled panel units.
        GUI.matrix = Matrix4x4.TRS(
            new Vector3(Screen.width - Width * scale - 12f, 12f, 0f),
            Quaternion.identity,
            new Vector3(scale, scale, 1f));
        GUI.depth = -30;
        GUI.BeginGroup(rect);
        Fill(rect, new Color(0.055f, 0.06f, 0.10f, 0.98f));
        Fill(new Rect(0, 0, Width / 2f, 3f), Accent);
        Fill(new Rect(Width / 2f, 0, Width / 2f, 3f), new Color(0.20f, 0.69f, 1f));
        if (wordmark)
        {
            GUI.DrawTexture(
                new Rect((Width - WordmarkWidth) / 2f, 5f, WordmarkWidth, HeaderHeight),
                wordmark,
                ScaleMode.ScaleToFit,
                alphaBlend: true);
        }
        else
        {
            GUI.Label(new Rect(16f, 11f, 300f, 50f), "SelvoLor Menu", labelStyle);
        }
        // Content rects below are relative to this group, which starts under the header.
        GUI.BeginGroup(new Rect(0f, HeaderHeight, Width, ContentHeight));
        GUI.Label(new Rect(123f, 10f, 156f, 24f), "Created by Zaldaren.Dev", creditStyle);
        // The click is acted on only after both groups and the GUI matrix are restored.
        var closeClicked = GUI.Button(new Rect(287f, 10f, 65f, 24f), "Close", buttonStyle);

        // When sync is unavailable, a stored FollowGameTools shows as Always, but the stored value
        // is not changed.
        var activeMode = WingColors.EffectiveMode(mode.Value, canSync);
        var selectedMode = GUI.Toolbar(new Rect(16f, 43f, 336f, 25f), (int)activeMode, Modes, buttonStyle);
        // Writes only a real change. Picking sync while it cannot be used is ignored, so the
        // config keeps its previous mode.
        if (selectedMode >= 0 && selectedMode != (int)activeMode && (canSync || selectedMode != (int)WingMode.FollowGameTools))
        {
            mode.Value = (WingMode)selectedMode;
        }

        // Recomputed so the rest of this frame reflects a mode change made just above.
        activeMode = WingColors.EffectiveMode(mode.Value, canSync);
        GUI.Label(new Rect(16f, 76f, 183f, 23f), "Local wing colors", labelStyle);
        if (ColorButton(new Rect(219f, 76f, 133f, 23f), "Mode default", SelectedPalette == WingPalette.ModeDefault))
        {
            SelectPalette(WingPalette.ModeDefault);
        }

        for (var index = 0; index < Presets.Length; index++)
        {
            var preset = Presets[index];
            // Three columns 114 apart and rows 28 apart: index 4 (Violet) lands at x = 16 + 1 *
            // 114 = 130, y = 107 + 1 * 28 = 135.
            var button = new Rect(16 + index % 3 * 114, 107 + index / 3 * 28, 108f, 25f);
            if (ColorButton(button, preset.Name, SelectedPalette == preset.Palette))
            {
                SelectPalette(preset.Palette);
            }
            // Two swatches inside each button preview the left and right wing colors; passing the
            // clock lets animated palettes change over time.
            var colors = WingColors.Resolve(preset.Palette, CustomColor, clock);
            Fill(new Rect(button.x + 5, button.y + 5, 4, 15), colors.Left);
            Fill(new Rect(button.x + 9, button.y + 5, 4, 15), colors.Right);
        }

        if (ColorButton(new Rect(16f, 199f, 98f, 24f), "Custom", SelectedPalette == WingPalette.Custom))
        {
            SelectPalette(WingPalette.Custom);
        }
        Fill(new Rect(125f, 202f, 34f, 18f), CustomColor);
        GUI.Label(new Rect(168f, 200f, 97f, 22f), "#" + ColorUtility.ToHtmlStringRGB(CustomColor), labelStyle);
        // GUI.changed is isolated around the sliders so earlier widgets do not count as a slider
        // edit. It is then merged back so code after this still sees any change.
        var previousChanged = GUI.changed;
        GUI.changed = false;
        var edited = new Color(
            Channel(233f, "R", CustomColor.r),
            Channel(255f, "G", CustomColor.g),
            Channel(277f, "B", CustomColor.b));
        var sliderChanged = GUI.changed;
        GUI.changed = previousChanged | sliderChanged;
        // Channels are quantized to byte steps, so a drag that lands on the same bytes does not
        // mark the color edited.
        if (sliderChanged && edited != CustomColor)
        {
            CustomColor = edited;
            customEdited = true;
            SelectPalette(WingPalette.Custom);
        }

        // Save only on a complete mouse release, never on each slider tick.
        if (Event.current.rawType == EventType.MouseUp)
        {
            // rawType still reports a release that another control has used. SaveCustomColor does
            // nothing unless a slider changed the color.
            SaveCustomColor();
        }

        // Toggles rather than selects: turning it off falls back to whatever palette.Value holds.
        if (ColorButton(new Rect(16f, 354f, 145f, 24f), "Native RGB", nativeRgbSelected))
        {
            nativeRgbSelected = !nativeRgbSelected;
        }

        // The bridge is queried only in sync mode; otherwise ModeDefault lets ResolveLocal choose.
        var synced = activeMode == WingMode.FollowGameTools
            ? gameTools.LocalColor()
            : WingPalette.ModeDefault;
        DrawActivePalette(clock, activeMode, WingColors.ResolveLocal(
            activeMode, SelectedPalette, synced));
        var result = DrawCameraControl(cameraAvailable, thirdPerson);
        // The Native RGB status wins while wings are on; after that, a missing renderer outranks
        // unavailable sync, which outranks the default message.
        var status = nativeRgbSelected && activeMode != WingMode.Off
            ? nativeStatus
            : !wingRendererAvailable
                ? "Custom wing renderer unavailable. See BepInEx log."
            : !canSync
                ? "Standalone wings. GameTools Sync is unavailable."
                : "Local colors are private.";
        GUI.Label(new Rect(16f, 382f, 336f, 21f), status, labelStyle);
        GUI.EndGroup();
        GUI.EndGroup();
        GUI.depth = depth;
        GUI.matrix = matrix;
        // A hot control gained during this Draw is remembered so Close can release it.
        if (previousHotControl != GUIUtility.hotControl)
        {
            activeMouseControl = GUIUtility.hotControl;
        }
        if (closeClicked)
        {
            Close();
        }
        return result;
    }

    /// <summary>
    /// When the camera is unavailable, the button is disabled, a notice is shown and the returned
    /// click is masked, so no toggle is ever reported.
    /// </summary>
    private bool DrawCameraControl(bool available, bool enabled)
    {
        var enabledState = GUI.enabled;
        GUI.enabled = enabledState && available;
        var clicked = ColorButton(
            new Rect(16f, 326f, 145f, 24f),
            enabled ? "Third person: On" : "Third person: Off",
            enabled);
        GUI.enabled = enabledState;
        if (!available)
        {
            GUI.Label(new Rect(171f, 326f, 181f, 24f), "Camera control unavailable.", labelStyle);
        }
        return clicked && available;
    }

    private void DrawActivePalette(double clock, WingMode activeMode, WingPalette active)
    {
        // ModeDefault here means no palette resolved, so a hint replaces the swatches.
        if (active == WingPalette.ModeDefault)
        {
            var none = activeMode == WingMode.Off
                ? "Wings are off. Select Always or GameTools Sync."
                : "Waiting for GameTools wings. Pick a local color to show yours.";
            GUI.Label(new Rect(16f, 303f, 336f, 21f), none, labelStyle);
            return;
        }
        // Names found in Presets override this switch; the switch covers palettes absent from
        // Presets, using the enum name for the rest, such as Custom.
        var name = active switch
        {
            WingPalette.NativeRgb => "Native RGB",
            WingPalette.GameToolsRedBlue => "Red / Blue",
            _ => active.ToString()
        };
        foreach (var preset in Presets)
        {
            if (preset.Palette == active)
            {
                name = preset.Name;
                break;
            }
        }
        var colors = WingColors.Resolve(active, CustomColor, clock);
        Fill(new Rect(17, 308, 10, 12), colors.Left);
        Fill(new Rect(27, 308, 10, 12), colors.Right);
        GUI.Label(new Rect(44f, 303f, 308f, 21f), "Active palette: " + name, labelStyle);
    }

    private void SaveCustomColor()
    {
        if (!customEdited)
        {
            return;
        }
        customHex.Value = ColorUtility.ToHtmlStringRGB(CustomColor);
        customEdited = false;
    }

    private float Channel(float y, string name, float value)
    {
        GUI.Label(new Rect(16f, y - 2f, 22f, 22f), name, labelStyle);
        // A slider at 0.5 shows 128 and returns 128 / 255 ≈ 0.502.
        var edited = GUI.HorizontalSlider(new Rect(38f, y + 5f, 270f, 18f), value, 0f, 1f);
        GUI.Label(new Rect(320f, y - 2f, 33f, 22f), Mathf.RoundToInt(edited * 255f).ToString(), labelStyle);
        // Snap immediately to the displayed byte. Repaint and input then use
        // the same value instead of feeding back an unquantized slider output.
        return Mathf.Round(edited * 255f) / 255f;
    }

    /// <summary>
    /// Selected buttons get the accent tint; the background color is restored so later widgets are
    /// unaffected.
    /// </summary>
    private bool ColorButton(Rect rect, string label, bool selected)
    {
        var background = GUI.backgroundColor;
        if (selected)
        {
            GUI.backgroundColor = Accent;
        }
        var clicked = GUI.Button(rect, label, buttonStyle);
        GUI.backgroundColor = background;
        return clicked;
    }

    /// <summary>
    /// Tints Unity's built-in white texture to draw a solid rectangle, then restores GUI.color.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        var previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }
}
