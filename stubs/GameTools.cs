// Stand-in for the GameTools plug-in (zichen.gametools), not GameTools: the public static members
// and the private _cfgThirdPersonEnabled that LanvaTor binds by reflection, backed by its own config.
using BepInEx;
using BepInEx.Configuration;

namespace GameTools;

/// <summary>
/// Awake binds four config entries and clears WindowOpen, and the static getters read those
/// entries, so calling one before Awake throws on a null entry.
/// </summary>
[BepInPlugin("zichen.gametools", "GameTools", "1.0.0")]
public sealed class GameToolsPlugin : BaseUnityPlugin
{
    private static ConfigEntry<bool> _cfgThirdPersonEnabled;
    public static ConfigEntry<bool> WingsAlwaysShow;
    public static ConfigEntry<int> WingsColorIndex;
    public static ConfigEntry<bool> CosmeticsEnabled;
    public static bool WindowOpen;

    private void Awake()
    {
        WindowOpen = false;
        WingsAlwaysShow = Config.Bind("Wings", "AlwaysShow", false, "Show global wings to everyone.");
        WingsColorIndex = Config.Bind("Wings", "ColorIndex", 0, "Global wing colour: 1 pink, 3 red/blue, else blue.");
        CosmeticsEnabled = Config.Bind("Cosmetics", "Enabled", true, "Cosmetics and camera features.");
        _cfgThirdPersonEnabled = Config.Bind("Camera", "ThirdPerson", false, "Third-person camera.");
    }

    public static bool IsWingsAlwaysShowEnabled() => WingsAlwaysShow.Value;
    public static int GetWingsColorIndex() => WingsColorIndex.Value;
    public static bool IsWindowOpen() => WindowOpen;
    public static bool IsCosmeticsEnabled() => CosmeticsEnabled.Value;
    public static void SaveRuntimeConfig() => _cfgThirdPersonEnabled.ConfigFile.Save();
}
