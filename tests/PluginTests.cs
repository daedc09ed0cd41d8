/*
 * Drives the wings plugin end to end through a scripted World. Each test may seed a config file,
 * then starts a world with or without GameTools and as room host or guest. It then runs text
 * commands such as key presses, clicks, property changes and waits, and asserts on the returned
 * screen text, the saved config and the log. Pure rules in WingColors, GameToolsBridge and
 * NativeWingCycle are also called directly. Tests share static state such as GUI.Drawn,
 * ManualLogSource.Lines, PhotonNetwork and Harmony patches, which is why the assembly turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using LanvaTor.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static System.FormattableString;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaTor.Tests;

/// <summary>
/// xUnit builds one instance per test, so every test gets its own temp root and world, and Dispose
/// tears both down afterwards.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private static readonly string NewLine = Environment.NewLine;
    /// <summary>
    /// Unique to each test instance and deleted recursively in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("lanvator").FullName;
    /// <summary>
    /// Stays null until Start runs; the pure-rule tests never set it, hence the null check in
    /// Dispose.
    /// </summary>
    private World world;

    /// <summary>
    /// The default guid names the wings plugin's own file; passing "zichen.gametools" reads
    /// GameTools' config instead, as the third-person test does.
    /// </summary>
    private string ConfigPath(string guid = "selvolor.wings") => Path.Combine(root, "BepInEx", "config", guid + ".cfg");
    /// <summary>
    /// Rereads the file on every access, so asserts see whatever the plugin saved last.
    /// </summary>
    private string Config => File.ReadAllText(ConfigPath());

    private World Start(bool gameTools = false, string room = null, string config = null)
    {
        // The seeded file must exist before World is created so the plugin binds against it rather
        // than its defaults.
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath()));
            File.WriteAllText(ConfigPath(), config);
        }
        // The log lines are static, so clearing them before construction keeps earlier tests'
        // messages out of the asserts.
        ManualLogSource.Lines.Clear();
        return world = new World(root, gameTools, room);
    }

    // Clicks the middle of the last drawn control that shows the text.
    private string Click(string text)
    {
        // GUI.Drawn can hold several entries with the same text; Last takes the most recently
        // drawn one.
        var control = GUI.Drawn.Last(d => d.Text == text).Screen;
        // Invariant formatting keeps a dot as the decimal mark in any culture; a 200×40 control at
        // (100, 50) is clicked with "click 200 70".
        return world.Run(Invariant($"click {control.x + control.width / 2} {control.y + control.height / 2}"));
    }

    public void Dispose()
    {
        // The world is disposed first, then its directory tree is deleted.
        world?.Dispose();
        Directory.Delete(root, true);
    }

    [Fact]
    public void LoadBindsSettingsAndReadiesTheRenderer()
    {
        // A stored Size of 3 is expected back as 1.5, while every other key is written with its
        // default.
        Start(config: "[Wings]" + NewLine + "Size = 3" + NewLine);
        foreach (var setting in new[] { "Mode = FollowGameTools", "CycleMode = F8", "ColorMenu = F10", "LocalPalette = ModeDefault",
                     "ThirdPerson = False", "CustomRGB = 33D9FF", "ReplaceNativeMeshes = True", "Size = 1.5" })
            Assert.Contains(setting, Config);
        Assert.Contains(ManualLogSource.Lines, line => line.EndsWith("Shortcut: F10."));
        Assert.Contains(ManualLogSource.Lines, line => line.EndsWith("Renderer ready: True."));
    }

    [Fact]
    public void AvatarsWearThePaletteInPlaceOfStockWingsWhileAlive()
    {
        // Size 1.2 shows as x1.20 on both wings of the remote avatar.
        Start(room: "host", config: "[Wings]" + NewLine + "Size = 1.2" + NewLine);
        var screen = world.Run("prop 2 LanvaTor.Mode.v1 1");
        Assert.Contains("Player 2: LanvaTor Wing Left #FF0F87 x1.20, LanvaTor Wing Right #0AA3FF x1.20" + NewLine, screen);
        // First person: the camera is at the local avatar, which keeps its stock wings.
        Assert.Contains("Player 1 (you): Tumble Wings" + NewLine, screen);
        // Marking player 2 dead swaps the palette wings back to the stock Tumble Wings.
        Assert.Contains("Player 2 (dead): Tumble Wings" + NewLine, world.Run("die 2"));
    }

    [Fact]
    public void WingsAreRebuiltOnNewVisualsAndDroppedOnceTheAvatarLeaves()
    {
        Start(room: "host");
        world.Run("prop 2 LanvaTor.Mode.v1 1");
        var avatar = world.Avatars[1];
        // New visuals replace the old ones, and one frame is enough for the plugin to attach wings
        // again.
        World.AddVisuals(avatar);
        world.Frames(1);
        Assert.StartsWith("Player 2: LanvaTor Wing Left", World.Describe(avatar));
        // Once the avatar leaves the player list, one second later it shows only stock wings.
        GameDirector.instance.PlayerList.Remove(avatar);
        world.Run("wait 1");
        Assert.Equal("Player 2: Tumble Wings", World.Describe(avatar));
    }

    [Fact]
    public void F8CyclesTheModeSavesItAndShowsItBriefly()
    {
        Start();
        // Without GameTools, Follow counts as Always.
        Assert.Contains("Label \"Wings • Off\"", world.Run("key F8"));
        Assert.Contains("Mode = Off", Config);
        // The mode label is gone after 2.6 seconds.
        Assert.DoesNotContain("Wings •", world.Run("wait 2.6"));
        Assert.Contains("Label \"Wings • Always\"", world.Run("key F8"));
        world.Run("key F10");
        // F8 pressed while the colour menu is open leaves the saved mode at Always.
        world.Run("key F8");
        Assert.Contains("Mode = Always", Config);
    }

    [Fact]
    public void ColorMenuPicksPresetsAndSavesTheCustomColourOnRelease()
    {
        Start();
        // Opening the menu frees the cursor at once; the control lock follows and is seen after a
        // 0.1 s wait.
        Assert.Contains("cursor None, shown", world.Run("key F10"));
        Assert.Contains("Controls locked except Interact", world.Run("wait 0.1"));
        Assert.Contains("Active palette: Crimson", Click("Crimson"));
        Assert.Contains("LocalPalette = Crimson", Config);
        var red = GUI.Drawn.First(d => d.Kind == "Slider").Screen;
        // Dragging the first slider from its left edge to its right edge raises only the first
        // byte of the default 33D9FF, giving FFD9FF, and switches the saved palette to Custom.
        world.Run(Invariant($"drag {red.x + 1} {red.y + 5} {red.x + red.width} {red.y + 5}"));
        Assert.Contains("CustomRGB = FFD9FF", Config);
        Assert.Contains("LocalPalette = Custom", Config);
        // Closing the menu locks and hides the cursor again.
        Assert.Contains("cursor Locked, hidden", Click("Close"));
    }

    [Theory]
    [InlineData("#FF0000", "#FF0000")]
    [InlineData("00FF00", "#00FF00")]
    [InlineData("not a colour", "#33D9FF")]
    public void ColorMenuReadsTheStoredCustomColour(string stored, string shown)
    {
        Start(config: "[Colors]" + NewLine + "CustomRGB = " + stored + NewLine);
        // The hex is read with or without a leading #, and text that does not parse shows the
        // default #33D9FF.
        Assert.Contains($"Label \"{shown}\"", world.Run("key F10"));
    }

    [Fact]
    public void RoomSyncPublishesTheModeAndFollowsEachPlayersMode()
    {
        Start(room: "host");
        // The value published on joining the room with no GameTools loaded.
        Assert.Contains("You publish: LanvaTor.Mode.v1=1", world.Screen());
        world.Run("prop 2 GT_WingsAlwaysShow true");
        // With only GameTools properties set, player 2's colour follows GT_WingsColorIndex; index
        // 1 gives both wings the same colour.
        Assert.Contains("Player 2: LanvaTor Wing Left #FF0F87 x1.00, LanvaTor Wing Right #FF0F87", world.Run("prop 2 GT_WingsColorIndex 1"));
        // A mode property of 2 overrides the GameTools properties and brings back stock wings.
        Assert.Contains("Player 2: Tumble Wings", world.Run("prop 2 LanvaTor.Mode.v1 2"));
        world.Run("prop 2 LanvaTor.Mode.v1 0");
        world.Run("prop 1 GT_Active true");
        // With mode 0, the room's GT_ProhibitOthers takes effect once the host also reports
        // GT_Active.
        Assert.Contains("Player 2: Tumble Wings", world.Run("prop room GT_ProhibitOthers true"));
    }

    [Fact]
    public void GameToolsGivesTheFollowColourBlocksF8AndOwnsThirdPerson()
    {
        Start(gameTools: true);
        // GameTools' wings switch and colour index feed Follow mode, and index 3 maps to the Red /
        // Blue palette.
        world.Run("gametools wings true");
        world.Run("gametools color 3");
        Assert.Contains("Active palette: Red / Blue", world.Run("key F10"));
        Assert.Contains("Third person: On", Click("Third person: Off"));
        // When GameTools is loaded, third person is saved in GameTools' config rather than the
        // wings file.
        Assert.Contains("ThirdPerson = True", File.ReadAllText(ConfigPath("zichen.gametools")));
        Click("Close");
        world.Run("gametools window true");
        // While GameTools' own window is open, F8 shows no mode label.
        Assert.DoesNotContain("Wings •", world.Run("key F8"));
    }

    [Fact]
    public void NativeRgbHostCyclesRequestersTumbleWingsUntilDisabled()
    {
        Start(gameTools: true, room: "host");
        world.Run("key F10");
        Assert.Contains("Native lobby sharing ready.", Click("Native RGB"));
        // A guest's lease request makes the host cycle that guest's stock Tumble Wings, pink first
        // and blue after 1.6 s. The host answers with its own lease, which starts with the room
        // name and actor number.
        var screen = world.Run("prop 2 LanvaTor.NativeCycle.v1 lease");
        Assert.Contains("Player 2: Tumble Wings; tumble wings pink", screen);
        Assert.Contains("LanvaTor.NativeHost.v1=lease(Lobby, 1, ", screen);
        Assert.Contains("Player 2: Tumble Wings; tumble wings blue", world.Run("wait 1.6"));
        // Disabling clears everything the host published.
        Assert.Contains("You publish: " + NewLine, world.Run("disable"));
    }

    [Fact]
    public void NativeRgbGuestTrustsOnlyAFreshHostLeaseForThisRoomAndMaster()
    {
        Start(room: "guest");
        world.Run("prop 1 LanvaTor.NativeHost.v1 lease");
        world.Run("key F10");
        Click("Native RGB");
        // Having seen the host lease, the guest publishes its own request.
        Assert.Contains("LanvaTor.NativeCycle.v1=lease(Lobby, 1, ", world.Run("wait 0.1"));
        // A lease naming another room, or an actor number other than the master's, is refused.
        foreach (var lease in new[] { new object[] { "Other", 1, PhotonNetwork.ServerTimestamp }, ["Lobby", 3, PhotonNetwork.ServerTimestamp] })
        {
            world.Players[0].CustomProperties["LanvaTor.NativeHost.v1"] = lease;
            Assert.Contains("Host needs GameTools", world.Run("wait 0.1"));
        }
        // Freshness must survive the Int32 wrap of ServerTimestamp. Unchecked, first minus second
        // is 1000 here and counts as fresh, while 1000 − 1001 = −1 and 5001 − 2000 = 3001 are both
        // rejected.
        Assert.True(NativeWingCycle.IsFresh(int.MinValue + 500, int.MaxValue - 499));
        Assert.False(NativeWingCycle.IsFresh(1000, 1001));
        Assert.False(NativeWingCycle.IsFresh(5001, 2000));
    }

    [Fact]
    public void BuiltInCameraLiftsShortensBeforeWallsAndRestores()
    {
        Start();
        world.Run("key F10");
        Click("Third person: Off");
        // Built-in third person puts the camera 0.45 above and 2.2 behind the first-person spot at
        // (0, 1.5, 0), and keeps the local visuals shown.
        Assert.Contains("Camera at (0.00, 1.95, -2.20)", world.Run("wait 0.1"));
        Assert.True(world.Local.playerAvatarVisuals.showSelfUntil > Time.time);
        Assert.Contains("Camera at (0.00, 1.50, 0.00)", Click("Third person: On"));
        Click("Third person: Off");
        // The wall command at 1 pulls the camera in to −0.65 and lowers it to 1.63; at 0.4 it
        // falls back onto the first-person spot.
        Assert.Contains("Camera at (0.00, 1.63, -0.65)", world.Run("wall 1"));
        Assert.Contains("Camera at (0.00, 1.50, 0.00)", world.Run("wall 0.4"));
    }

    [Fact]
    public void SceneChangeDisableAndDestroyCleanUp()
    {
        Start(room: "guest");
        world.Run("prop 1 LanvaTor.Mode.v1 1");
        world.Run("key F10");
        Click("Third person: Off");
        var wing = world.Avatars[0].playerAvatarVisuals.GetComponentsInChildren<MeshRenderer>(true).First(r => r.gameObject.name.StartsWith("LanvaTor"));
        // Switching to the menu scene resets the camera and destroys the attached wing, which
        // Unity's bool conversion then reports as false.
        Assert.Contains("Camera at (3.00, 1.50, 0.00)", world.Run("scene menu"));
        Assert.False(wing);
        world.Run("scene level");
        // Disabling restores the camera and cursor, removes the wings and publishes mode 0.
        var screen = world.Run("disable");
        Assert.Contains("Camera at (3.00, 1.50, 0.00); cursor Locked, hidden", screen);
        Assert.Contains("Player 1: Tumble Wings", screen);
        Assert.Contains("You publish: LanvaTor.Mode.v1=0", screen);
        // The CameraPosition.Update postfix stays while the plugin is disabled and goes only on
        // quit; GetPatchInfo returns null once nothing is patched, hence the ?? fallback.
        var update = AccessTools.DeclaredMethod(typeof(CameraPosition), "Update");
        Assert.NotEmpty(Harmony.GetPatchInfo(update).Postfixes);
        world.Run("quit");
        Assert.Empty(Harmony.GetPatchInfo(update)?.Postfixes ?? []);
        // Quitting also destroys the private wing mesh, which is read here through reflection.
        Assert.False((Mesh)typeof(Plugin).GetField("wingMesh", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(world.Plugin));
    }

    [Fact]
    public void WingColorsRules()
    {
        // Follow counts as Always when the second argument says GameTools is absent.
        Assert.Equal(WingMode.Always, WingColors.EffectiveMode(WingMode.FollowGameTools, false));
        Assert.Equal(WingMode.FollowGameTools, WingColors.EffectiveMode(WingMode.FollowGameTools, true));
        // NativeRgb and GameTools' Red / Blue are never saved as themselves; they are stored as
        // ModeDefault and RedBlue.
        Assert.Equal(WingPalette.ModeDefault, WingColors.SavedPalette(WingPalette.NativeRgb));
        Assert.Equal(WingPalette.RedBlue, WingColors.SavedPalette(WingPalette.GameToolsRedBlue));
        // Off ignores the chosen palette. Under Always a chosen palette wins and ModeDefault means
        // Alm, while under Follow ModeDefault takes the GameTools colour.
        Assert.Equal(WingPalette.ModeDefault, WingColors.ResolveLocal(WingMode.Off, WingPalette.Pink, WingPalette.Blue));
        Assert.Equal(WingPalette.Pink, WingColors.ResolveLocal(WingMode.Always, WingPalette.Pink, WingPalette.Blue));
        Assert.Equal(WingPalette.Alm, WingColors.ResolveLocal(WingMode.Always, WingPalette.ModeDefault, WingPalette.Blue));
        Assert.Equal(WingPalette.Blue, WingColors.ResolveLocal(WingMode.FollowGameTools, WingPalette.ModeDefault, WingPalette.Blue));
        Color Left(WingPalette palette, double clock) => WingColors.Resolve(palette, new Color(0.5f, 0.5f, 0.5f), clock).Left;
        // NativeRgb alternates with the clock: at 4.2 its left wing matches Pink, at 4.6 it
        // matches Blue.
        Assert.Equal(Left(WingPalette.Pink, 0), Left(WingPalette.NativeRgb, 4.2));
        Assert.Equal(Left(WingPalette.Blue, 0), Left(WingPalette.NativeRgb, 4.6));
        // ModeDefault resolves to Blue's left wing, and Custom passes the given colour through
        // unchanged.
        Assert.Equal(Left(WingPalette.Blue, 0), Left(WingPalette.ModeDefault, 0));
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Left(WingPalette.Custom, 0));
    }

    [Fact]
    public void RemoteColourFollowsTheGameToolsIndexAndTheHostRestriction()
    {
        Start(room: "host");
        Player host = world.Players[0], guest = world.Players[1];
        guest.CustomProperties["GT_WingsAlwaysShow"] = host.CustomProperties["GT_WingsAlwaysShow"] = true;
        // Both players showing wings with no colour index gives Blue.
        Assert.Equal(WingPalette.Blue, GameToolsBridge.RemoteColor(guest));
        // Index 1 maps to Pink and 3 to RedBlue; an unknown 7 and the string "1" both fall back to
        // Blue, so only an int index is read.
        foreach (var (index, palette) in new (object, WingPalette)[] { (1, WingPalette.Pink), (3, WingPalette.RedBlue), (7, WingPalette.Blue), ("1", WingPalette.Blue) })
        {
            guest.CustomProperties["GT_WingsColorIndex"] = index;
            Assert.Equal(palette, GameToolsBridge.RemoteColor(guest));
        }
        // The room flag alone changes nothing. Once the host also sets GT_Active, the guest drops
        // to ModeDefault while the host keeps its colour.
        PhotonNetwork.CurrentRoom.CustomProperties["GT_ProhibitOthers"] = true;
        Assert.Equal(WingPalette.Blue, GameToolsBridge.RemoteColor(guest));
        host.CustomProperties["GT_Active"] = true;
        Assert.Equal(WingPalette.ModeDefault, GameToolsBridge.RemoteColor(guest));
        Assert.Equal(WingPalette.Blue, GameToolsBridge.RemoteColor(host));
    }

    /// <summary>
    /// Registered under GameTools' plugin id with only the wing methods, so the bridge finds wing
    /// sync but no menu or camera hooks.
    /// </summary>
    [BepInPlugin(GameToolsBridge.PluginId, "GameTools", "0.9.0")]
    public sealed class GameToolsWithoutWindow : BaseUnityPlugin
    {
        public static bool IsWingsAlwaysShowEnabled() => true;
        public static int GetWingsColorIndex() => 1;
    }

    /// <summary>
    /// Same id, but the colour index is a string, which the bridge rejects: HasWingSync comes out
    /// false.
    /// </summary>
    [BepInPlugin(GameToolsBridge.PluginId, "GameTools", "0.1.0")]
    public sealed class GameToolsWithTextIndex : BaseUnityPlugin
    {
        public static bool IsWingsAlwaysShowEnabled() => true;
        public static string GetWingsColorIndex() => "1";
    }

    [Fact]
    public void BridgeKeepsWhatAnOlderGameToolsOffers()
    {
        var log = new ManualLogSource("Test");
        Chainloader.Load(typeof(GameToolsWithoutWindow));
        var bridge = new GameToolsBridge(log);
        Assert.True(bridge.HasWingSync);
        Assert.False(bridge.IsMenuOpen);
        Assert.False(bridge.HasCameraControl);
        // A colour index of 1 from GetWingsColorIndex maps to Pink.
        Assert.Equal(WingPalette.Pink, bridge.LocalColor());
        Chainloader.Load(typeof(GameToolsWithTextIndex));
        Assert.False(new GameToolsBridge(log).HasWingSync);
        EngineLoop.Reset();
    }
}
