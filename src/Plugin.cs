/*
 * Adds custom wing meshes to player avatars and lets each client choose a wing mode and palette,
 * share the mode with the room and use an optional built-in third-person camera. Awake binds the
 * config entries, and the first Start or Update builds the renderer, the GameTools bridge and the
 * camera helper. Update handles the menu and mode-cycle shortcuts. LateUpdate publishes the local
 * mode as a Photon player property, works out a palette for each avatar, then shows, hides or
 * prunes its WingVisual. OnGUI draws the menu, launcher button or HUD hint, and OnDisable and
 * OnDestroy undo the camera, visuals and published property.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LanvaTor;

[BepInPlugin("selvolor.wings", "LanvaTor", "1.4.6")]
[BepInDependency("zichen.gametools", BepInDependency.DependencyFlags.SoftDependency)]
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Photon player custom property that carries this client's mode to the others; the three ints
    /// below are the values stored under it.
    /// </summary>
    private const string ModeProperty = "LanvaTor.Mode.v1";
    private const int Follow = 0;
    private const int Always = 1;
    private const int Off = 2;
    /// <summary>
    /// Found by reflection on PlayerAvatar; if a field is missing it stays null and IsSet then
    /// reports false, so the avatar counts as alive and enabled.
    /// </summary>
    private static readonly FieldInfo Dead = FindAvatarField("deadSet");
    private static readonly FieldInfo Disabled = FindAvatarField("isDisabled");
    /// <summary>
    /// Passed to DisableControlsExcept while the color menu is open, so Interact keeps working
    /// behind it.
    /// </summary>
    private static readonly List<InputKey> MenuInputExceptions = new() {
        InputKey.Interact
    };
    private ConfigEntry<WingMode> mode;
    private ConfigEntry<KeyboardShortcut> cycleKey;
    private ConfigEntry<KeyboardShortcut> menuKey;
    private ConfigEntry<WingPalette> localPalette;
    private ConfigEntry<bool> standaloneThirdPerson;
    private ConfigEntry<bool> replaceNative;
    private ConfigEntry<float> size;
    private GameToolsBridge gameTools;
    private WingColorMenu colorMenu;
    /// <summary>
    /// Holds one WingVisual per avatar; stale is a reused scratch list, because entries can't be
    /// removed from the dictionary while it is being enumerated.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, WingVisual> visuals = new();
    private readonly List<PlayerAvatar> stale = new();
    private readonly NativeWingCycle nativeCycle = new();
    private StandaloneCamera standaloneCamera;
    private Mesh wingMesh;
    private Material wingMaterial;
    private int wingColorProperty;
    /// <summary>
    /// Once set by startup or by a render error, this stays true for the session, so CanDrawWings
    /// stays false.
    /// </summary>
    private bool visualInitializationFailed;
    private bool startupAttempted;
    private bool nativeSharingFailed;
    /// <summary>
    /// Both hold Time.unscaledTime deadlines: mode publishing every 0.5 s and visual cleanup every
    /// 1 s.
    /// </summary>
    private float nextPublish;
    private float nextCleanup;
    /// <summary>
    /// The room the mode was last published to; a different room skips the 0.5 s throttle and
    /// publishes at once.
    /// </summary>
    private Room publishedRoom;
    private string hudText;
    private float hudUntil;
    private bool CanSync => gameTools?.HasWingSync ?? false;
    private WingMode EffectiveMode => WingColors.EffectiveMode(mode.Value, CanSync);

    private void Awake()
    {
        mode = Config.Bind("Wings", "Mode", WingMode.FollowGameTools, "FollowGameTools (GameTools Sync), Always, or Off.");
        cycleKey = Config.Bind("Wings", "CycleMode", new KeyboardShortcut(KeyCode.F8), "Cycle the local wing mode.");
        menuKey = Config.Bind("Wings", "ColorMenu", new KeyboardShortcut(KeyCode.F10), "Open the local color menu.");
        localPalette = Config.Bind("Colors", "LocalPalette", WingPalette.ModeDefault, "Override the color of your own wings on this client.");
        // Normalizes the loaded palette through WingColors and writes it back to the config.
        localPalette.Value = WingColors.SavedPalette(localPalette.Value);
        standaloneThirdPerson = Config.Bind("Camera", "ThirdPerson", false, "Enable the built-in third-person camera when GameTools camera control is unavailable.");
        var customRgb = Config.Bind("Colors", "CustomRGB", "33D9FF", "Custom RGB color in hexadecimal.");
        colorMenu = new WingColorMenu(mode, localPalette, customRgb, Logger);
        replaceNative = Config.Bind("Wings", "ReplaceNativeMeshes", true, "Hide stock tumble-wing meshes while LanvaTor are visible on this client.");
        // BepInEx keeps the value inside 0.65 to 1.5.
        size = Config.Bind("Wings", "Size", 1f, new ConfigDescription("Local wing size multiplier.", new AcceptableValueRange<float>(0.65f, 1.5f)));
        Logger.LogInfo($"Wings color menu ready. Shortcut: {menuKey.Value}.");
    }
    private void Start()
    {
        EnsureInitialized();
    }
    /// <summary>
    /// Runs its body only once; startupAttempted is set first so a failing step is not retried
    /// every frame. Each step has its own try, so one failure doesn't stop the rest. A renderer
    /// failure latches visualInitializationFailed, while a failed bridge or camera leaves that
    /// field null for the null-conditional callers.
    /// </summary>
    private void EnsureInitialized()
    {
        if (startupAttempted) return;
        startupAttempted = true;
        Logger.LogInfo("Wings startup: initializing custom renderer.");
        try { InitializeRenderer(); }
        catch (Exception exception) { visualInitializationFailed = true; Logger.LogError($"Wings startup: custom renderer failed. {exception}"); }
        try { gameTools = CreateGameToolsBridge(); }
        catch (Exception exception) { Logger.LogWarning($"Wings startup: GameTools bridge unavailable. {exception}"); }
        try { standaloneCamera = CreateStandaloneCamera(); }
        catch (Exception exception) { Logger.LogWarning($"Wings startup: built-in camera unavailable. {exception}"); }
        Logger.LogInfo($"Wings startup complete. Renderer ready: {CanDrawWings}.");
    }

    /// <summary>
    /// Kept as separate non-inlined methods so any failure to load the types they construct is
    /// raised when they are called, inside EnsureInitialized's try blocks.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private GameToolsBridge CreateGameToolsBridge() => new(Logger);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private StandaloneCamera CreateStandaloneCamera() => new(GetStandaloneCameraAvatar, Logger);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void InitializeRenderer()
    {
        wingMaterial = WingVisual.CreateMaterial(out wingColorProperty);
        // With no usable shader the mesh is never built, so CanDrawWings is false even though
        // visualInitializationFailed is not set.
        if (!wingMaterial)
        {
            Logger.LogWarning("Wings startup: no compatible shader found for custom wings.");
            return;
        }
        wingMesh = WingVisual.BuildMesh();
        Logger.LogInfo($"Custom wing renderer ready. Shader: {wingMaterial.shader.name}.");
    }

    /// <summary>
    /// Native sharing is switched on only when the mode is not Off and the menu palette is
    /// NativeRgb; the first exception turns it off for the rest of the session.
    /// </summary>
    private void UpdateNativeSharing(WingMode activeMode, WingPalette palette, PlayerAvatar local, List<PlayerAvatar> players)
    {
        if (nativeSharingFailed) return;
        try
        {
            nativeCycle.Tick(
                gameTools,
                activeMode != WingMode.Off && palette == WingPalette.NativeRgb,
                local,
                players);
        }
        catch (Exception exception)
        {
            nativeSharingFailed = true;
            Logger.LogWarning($"Native wing sharing stopped. {exception}");
        }
    }
    /// <summary>
    /// Uses Unity's object truth test, so a destroyed material or mesh counts as missing.
    /// </summary>
    private bool CanDrawWings => !visualInitializationFailed && wingMaterial && wingMesh;
    private void OnEnable()
    {
        SceneManager.activeSceneChanged += OnSceneChanged;
    }

    /// <summary>
    /// Drops every WingVisual and puts the camera back, so nothing from the previous scene is kept.
    /// </summary>
    private void OnSceneChanged(Scene previous, Scene current)
    {
        standaloneCamera?.Restore();
        ClearVisuals();
    }
    private void Update()
    {
        EnsureInitialized();
        // Installs the camera hook only when third person is requested, no install has failed yet,
        // it isn't installed, and a usable local avatar exists. If installing fails, the setting
        // is switched back off.
        if (standaloneThirdPerson.Value && standaloneCamera?.CanEnable == true
            && !standaloneCamera.Available && GetStandaloneCameraAvatar())
        {
            standaloneCamera.Install();
            if (!standaloneCamera.Available) standaloneThirdPerson.Value = false;
        }
        // The menu shortcut wins and returns, so the cycle key isn't read in the same frame.
        if (Application.isFocused && MenuShortcutPressed(menuKey.Value))
        {
            if (colorMenu.IsOpen) colorMenu.Close(true);
            else OpenColorMenu("keyboard");
            return;
        }
        if (colorMenu.IsOpen)
        {
            // Re-applies a 0.1 s control lock every frame while the menu is open, which keeps the
            // game inert until it closes. It is skipped on the main menu pages and while the
            // GameTools menu is open.
            if (InputManager.instance && SemiFunc.PlayerAvatarLocal() && !ShowMenuLauncher()
                && gameTools?.IsMenuOpen != true)
                InputManager.instance.DisableControlsExcept(0.1f, MenuInputExceptions);
            return;
        }
        if (CanDrawWings && SemiFunc.PlayerAvatarLocal() && !ShowMenuLauncher()
            && gameTools?.IsMenuOpen != true && cycleKey.Value.IsDown() && SemiFunc.NoTextInputsActive())
        {
            // Cycles from the effective mode, not the stored one: FollowGameTools goes to Always,
            // Always goes to Off, and Off goes to FollowGameTools if sync exists, otherwise to
            // Always. Example: Off with no GameTools sync becomes Always.
            mode.Value = EffectiveMode switch { WingMode.FollowGameTools => WingMode.Always, WingMode.Always => WingMode.Off, _ => CanSync ? WingMode.FollowGameTools : WingMode.Always };
            hudText = mode.Value == WingMode.FollowGameTools ? "Wings • GameTools Sync" : $"Wings • {mode.Value}";
            hudUntil = Time.unscaledTime + 2.5f;
        }
    }
    /// <summary>
    /// True on the main menu pages; this shows the launcher button and suspends the cycle key and
    /// the input lock.
    /// </summary>
    private static bool ShowMenuLauncher()
    {
        var menu = MenuManager.instance;
        return menu && (menu.PageCheck(MenuPageIndex.Main) || menu.PageCheck(MenuPageIndex.MainFreeze));
    }
    private void OpenColorMenu(string source)
    {
        EnsureInitialized();
        colorMenu.Open();
        Logger.LogDebug($"Wings color menu opened from {source}.");
        Logger.LogInfo($"Wings status: renderer ready={CanDrawWings}, mode={EffectiveMode}, palette={colorMenu.SelectedPalette}.");
    }
    private void LateUpdate()
    {
        // Frees the cursor again every frame, since the menu is only usable while the cursor stays
        // free.
        if (colorMenu.IsOpen && Application.isFocused) colorMenu.FreeCursor();
        float now = Time.unscaledTime;
        var local = SemiFunc.PlayerAvatarLocal();
        var players = GameDirector.instance ? GameDirector.instance.PlayerList : null;
        WingMode activeMode = EffectiveMode;
        WingPalette menuPalette = colorMenu.SelectedPalette;
        // Runs before the CanDrawWings check, so native sharing still works when the custom
        // renderer is unavailable.
        UpdateNativeSharing(activeMode, menuPalette, local, players);
        if (!CanDrawWings) return;
        PublishMode(now);
        // Inside a room, Photon's shared clock gives every client the same animation time;
        // otherwise the local game clock is used.
        double clock = PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.time;
        Camera camera = Camera.main;
        if (players != null)
        {
            foreach (var player in players)
            {
                // The local avatar is handled after the loop because it needs the menu's custom
                // color and the first-person check.
                if (!player || player == local) continue;
                Player owner = PhotonNetwork.InRoom && player.photonView ? player.photonView.Owner : null;
                // Avatars handled by native sharing get ModeDefault, which hides the custom wing.
                // The rest use their owner's published mode; outside a room the owner is null,
                // which reads as Follow.
                WingPalette color = !nativeSharingFailed && nativeCycle.UsesNative(owner)
                    ? WingPalette.ModeDefault
                    : GetRemoteColor(owner);
                UpdateVisual(player, color, clock, camera);
            }
        }
        if (local)
        {
            // GameTools' local color is asked for only in FollowGameTools mode with no menu
            // override.
            WingPalette synced = activeMode == WingMode.FollowGameTools && menuPalette == WingPalette.ModeDefault
                ? gameTools.LocalColor()
                : WingPalette.ModeDefault;
            WingPalette local3PPalette = WingColors.ResolveLocal(activeMode, menuPalette, synced);
            if (!nativeSharingFailed && nativeCycle.LocalUsesNative) local3PPalette = WingPalette.ModeDefault;
            var localVisuals = local.playerAvatarVisuals;
            // A camera within 0.35 units of the avatar's visuals root counts as first person, and
            // the wings are hidden there. Squared lengths are compared to avoid a square root.
            if (local3PPalette != WingPalette.ModeDefault && camera && localVisuals
                && (camera.transform.position - localVisuals.transform.position).sqrMagnitude < 0.35f * 0.35f)
                local3PPalette = WingPalette.ModeDefault;
            UpdateVisual(local, local3PPalette, clock, camera, colorMenu.CustomColor);
        }
        // Once a second, entries are pruned when the avatar is destroyed, its visuals object was
        // replaced, or a remote avatar has left PlayerList. The local avatar is kept even when the
        // list is null.
        if (now >= nextCleanup)
        {
            nextCleanup = now + 1f;
            foreach (var pair in visuals) if (!pair.Key || !pair.Value.IsAttachedTo(pair.Key.playerAvatarVisuals) || (pair.Key != local && (players == null || !players.Contains(pair.Key)))) stale.Add(pair.Key);
            foreach (var player in stale)
            {
                visuals[player].Dispose();
                visuals.Remove(player);
            }
            stale.Clear();
        }
    }
    private void OnGUI()
    {
        // The three branches are exclusive: open menu, then the main-menu launcher, then the timed
        // HUD hint.
        if (colorMenu is { IsOpen: true })
        {
            // GameTools' camera is preferred when it can toggle; otherwise the built-in camera is
            // used. A true result from Draw is treated as a request to flip third person.
            bool sharedCameraReady = gameTools?.CanToggleCamera() ?? false;
            bool cameraReady = sharedCameraReady || standaloneCamera?.CanEnable == true;
            bool thirdPerson = sharedCameraReady ? gameTools.ThirdPersonEnabled : standaloneThirdPerson.Value;
            if (colorMenu.Draw(PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.time, gameTools, nativeCycle.Status, cameraReady, thirdPerson, CanSync, CanDrawWings))
            {
                if (sharedCameraReady) gameTools.ToggleThirdPerson();
                else
                {
                    standaloneThirdPerson.Value = !standaloneThirdPerson.Value;
                    // Switching the built-in camera off puts the camera back at once instead of
                    // waiting for the next hook call.
                    if (!standaloneThirdPerson.Value) standaloneCamera.Restore();
                }
            }
        }
        else if (colorMenu != null && ShowMenuLauncher())
        {
            // Pinned top-right: x = width − 118 with a width of 106 leaves a 12-pixel right
            // margin, which matches the 12-pixel top.
            if (GUI.Button(new Rect(Screen.width - 118, 12, 106, 28), "Wings"))
                OpenColorMenu("menu button");
        }
        else if (Time.unscaledTime < hudUntil) GUI.Label(new Rect(18, Screen.height * 0.68f, 360, 32), hudText);
    }
    /// <summary>
    /// Returns the avatar the built-in camera follows, or null to stop it. Null comes back when the
    /// plugin is off, the setting is off, GameTools controls the camera, no run is active, a menu
    /// level is loaded, or the avatar is missing, dead or disabled.
    /// </summary>
    private PlayerAvatar GetStandaloneCameraAvatar()
    {
        if (!isActiveAndEnabled || !standaloneThirdPerson.Value || (gameTools?.CanToggleCamera() ?? false)
            || !RunManager.instance || SemiFunc.MenuLevel()) return null;
        var avatar = SemiFunc.PlayerAvatarLocal();
        if (!avatar || !avatar.isActiveAndEnabled || IsSet(Dead, avatar) || IsSet(Disabled, avatar)) return null;
        return avatar;
    }
    private void PublishMode(float now)
    {
        Room room = PhotonNetwork.CurrentRoom;
        // Clearing publishedRoom here makes the next room publish immediately.
        if (!PhotonNetwork.InRoom || room == null || PhotonNetwork.LocalPlayer == null) { publishedRoom = null; return; }
        if (ReferenceEquals(room, publishedRoom) && now < nextPublish) return;
        publishedRoom = room;
        nextPublish = now + 0.5f;
        int modeValue = EffectiveMode == WingMode.Off ? Off : EffectiveMode == WingMode.Always ? Always : Follow;
        Player owner = PhotonNetwork.LocalPlayer;
        // Sends only on change, so the 0.5 s ticks don't repeat the same network update.
        if (PublishedMode(owner) != modeValue)
            owner.SetCustomProperties(new Hashtable { { ModeProperty, modeValue } });
    }
    /// <summary>
    /// A missing property or a non-int value reads as Follow, which is what clients without this
    /// plugin appear as.
    /// </summary>
    private static int PublishedMode(Player owner) =>
        owner is not null && owner.CustomProperties.TryGetValue(ModeProperty, out var value) && value is int number ? number : Follow;
    /// <summary>
    /// Always shows the Alm palette, Off shows no custom wings, and Follow asks GameTools for that
    /// owner's color.
    /// </summary>
    private static WingPalette GetRemoteColor(Player owner) => PublishedMode(owner) switch
    {
        Always  => WingPalette.Alm,
        Off     => WingPalette.ModeDefault,
        _       => GameToolsBridge.RemoteColor(owner)
    };
    /// <summary>
    /// Rebuilds the WingVisual when the avatar's visuals object has been replaced. A hidden
    /// avatar's visual is only hidden, not disposed, so it can reappear without a rebuild. Any
    /// error latches the renderer off and disposes every visual.
    /// </summary>
    private void UpdateVisual(PlayerAvatar avatar, WingPalette color, double clock, Camera camera, Color customColor = default)
    {
        if (!CanDrawWings) return;
        var visual = avatar.playerAvatarVisuals;
        if (visuals.TryGetValue(avatar, out var existing) && !existing.IsAttachedTo(visual))
        {
            existing.Dispose();
            visuals.Remove(avatar);
            existing = null;
        }
        if (color == WingPalette.ModeDefault || !avatar.isActiveAndEnabled || !visual || !visual.isActiveAndEnabled || !visual.gameObject.activeInHierarchy || IsSet(Dead, avatar) || IsSet(Disabled, avatar))
        {
            existing?.Hide();
            return;
        }
        try
        {
            if (existing == null)
            {
                existing = new WingVisual(avatar, visual, wingMesh, wingMaterial, wingColorProperty);
                visuals.Add(avatar, existing);
                if (avatar == SemiFunc.PlayerAvatarLocal())
                    Logger.LogInfo($"Local wing model attached. Palette: {color}.");
            }
            existing.Show(color, customColor, size.Value, replaceNative.Value, clock, camera);
        }
        catch (Exception exception) { visualInitializationFailed = true; Logger.LogError($"Custom wing renderer stopped after an error. {exception}"); ClearVisuals(); }
    }
    private static FieldInfo FindAvatarField(string name) =>
        typeof(PlayerAvatar).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Only a field that exists and holds true counts as set.
    /// </summary>
    private static bool IsSet(FieldInfo field, PlayerAvatar avatar) =>
        field?.GetValue(avatar) is bool value && value;
    /// <summary>
    /// Resets the published mode to Follow, and only if it differs, so other clients stop applying
    /// this client's Always or Off.
    /// </summary>
    private void OnDisable()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
        standaloneCamera?.Restore();
        colorMenu?.Close(true);
        nativeCycle.Stop();
        ClearVisuals();
        var owner = PhotonNetwork.LocalPlayer;
        if (PhotonNetwork.InRoom && publishedRoom != null && owner != null && PublishedMode(owner) != Follow)
            owner.SetCustomProperties(new Hashtable { { ModeProperty, Follow } });
        publishedRoom = null;
    }
    private void ClearVisuals()
    {
        foreach (var visual in visuals.Values) visual.Dispose();
        visuals.Clear();
        stale.Clear();
    }
    private void OnDestroy()
    {
        // Shutdown also removes the Harmony camera patch.
        standaloneCamera?.Shutdown();
        colorMenu?.DestroyArtwork();
        Object.Destroy(wingMesh);
        Object.Destroy(wingMaterial);
    }
}
