// The host's part, on the stand-ins in stubs/: sets up the game world, loads LanvaTor as BepInEx
// does, runs Unity's frame loop on a fixed step, reads typed commands and prints what a player sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using GameTools;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using static System.FormattableString;
using Object = UnityEngine.Object;

namespace LanvaTor.Example;

public sealed class World : IDisposable
{
    /// <summary>
    /// Length of one frame in seconds; every EngineLoop.Step adds it to Time.time, and "wait" turns
    /// seconds into frames by dividing by it.
    /// </summary>
    public const float Step = 1f / 30f;
    /// <summary>
    /// Id under which Describe reads a renderer's custom colour from its property block.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    public readonly List<Player> Players = new();
    /// <summary>
    /// Filled in the same order as Players, so Avatars[actor - 1] is that actor's avatar; Local,
    /// "die" and "prop" rely on this.
    /// </summary>
    public readonly List<PlayerAvatar> Avatars = new();
    public readonly PlayerAvatar Local;
    public readonly Camera Camera;
    /// <summary>
    /// The instance that Chainloader registered under "selvolor.wings"; "disable" and "quit" act on
    /// it.
    /// </summary>
    public readonly BaseUnityPlugin Plugin;

    /// <param name="root">The game's folder; configs go to root/BepInEx/config.</param>
    /// <param name="room">Null offline, else "host" or "guest" in a room of actors 1 to 3, actor 1 the master.</param>
    public World(string root, bool gameTools = false, string room = null)
    {
        // Resetting first destroys every object left by an earlier World and zeroes the clock,
        // pressed keys and queued mouse events, so this world starts at time zero.
        EngineLoop.Reset();
        // Must be set before Chainloader.Load, because each plug-in's constructor builds its
        // config file path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        PhotonNetwork.CurrentRoom = room == null ? null : new Room("Lobby");
        Players.AddRange(Enumerable.Range(1, room == null ? 1 : 3).Select(actor => new Player(actor)));
        PhotonNetwork.MasterClient = room == null ? null : Players[0];
        // A guest plays actor 2 (Players[1]); a host or an offline world plays actor 1.
        PhotonNetwork.LocalPlayer = Players[room == "guest" ? 1 : 0];
        // The game singletons exist before the plug-ins load, so a plug-in's Awake, which runs
        // inside AddComponent, already finds them.
        var game = new GameObject("Game");
        GameDirector.instance = game.AddComponent<GameDirector>();
        RunManager.instance = game.AddComponent<RunManager>();
        MenuManager.instance = game.AddComponent<MenuManager>();
        InputManager.instance = game.AddComponent<InputManager>();
        CameraPosition.instance = game.AddComponent<CameraPosition>();
        Map.Instance = game.AddComponent<Map>();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        foreach (var player in Players)
        {
            var you = player == PhotonNetwork.LocalPlayer ? " (you)" : "";
            var avatar = new GameObject($"Player {player.ActorNumber}{you}").AddComponent<PlayerAvatar>();
            // Avatars stand 3 units apart on x: actor 1 at 0, actor 2 at 3, actor 3 at 6.
            avatar.transform.position = new Vector3(3f * Avatars.Count, 0f, 0f);
            avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
            avatar.photonView.Owner = player;
            AddVisuals(avatar);
            Avatars.Add(avatar);
        }
        GameDirector.instance.PlayerList.AddRange(Avatars);
        Local = SemiFunc.LocalAvatar = Avatars[PhotonNetwork.LocalPlayer.ActorNumber - 1];
        (Cursor.lockState, Cursor.visible, SemiFunc.TextInputActive) = (CursorLockMode.Locked, false, false);
        // Load adds each type as a component of one new manager object, running Awake and OnEnable
        // now; Start waits for the first frame.
        Chainloader.Load(gameTools ? [typeof(LanvaTor.Plugin), typeof(GameToolsPlugin)] : [typeof(LanvaTor.Plugin)]);
        Plugin = Chainloader.PluginInfos["selvolor.wings"].Instance;
        // One frame runs Start, Update and a repaint, so the first Screen already shows what the
        // plug-ins draw.
        Frames(1);
    }

    /// <summary>Gives the avatar new visuals, as the game does when it rebuilds them.</summary>
    public static void AddVisuals(PlayerAvatar avatar)
    {
        // On the first call the visuals are null, and Destroy does nothing with null.
        Object.Destroy(avatar.playerAvatarVisuals?.gameObject);
        avatar.playerAvatarVisuals = new GameObject("Visuals").AddComponent<PlayerAvatarVisuals>();
        // With worldPositionStays false, the next line's offset puts the visuals 1.5 above the
        // avatar's origin; CameraPosition puts the camera there.
        avatar.playerAvatarVisuals.transform.SetParent(avatar.transform, false);
        avatar.playerAvatarVisuals.transform.localPosition = new Vector3(0f, 1.5f, 0f);
    }

    public void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++) EngineLoop.Step(Step);
    }

    public string Run(string line)
    {
        // Runs of spaces are dropped; a blank line gives no words, which the null case answers
        // with an empty string and no frame.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Numbers are read culture-invariant; a missing word or a bad number throws out of Run.
        float At(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        switch (words.FirstOrDefault())
        {
            case null:
                return "";
            case "key":
                // The key name is matched case-insensitively, so "key f8" presses F8; it counts as
                // down only in the next frame, since Step clears pressed keys at its end.
                Input.Press(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "click":
                // Both events are queued and replayed in order during the next frame's OnGUI
                // passes, ahead of that frame's repaint.
                EngineLoop.Mouse(EventType.MouseDown, At(1), At(2));
                EngineLoop.Mouse(EventType.MouseUp, At(1), At(2));
                break;
            case "drag":
                EngineLoop.Mouse(EventType.MouseDown, At(1), At(2));
                EngineLoop.Mouse(EventType.MouseDrag, At(3), At(4));
                EngineLoop.Mouse(EventType.MouseUp, At(3), At(4));
                break;
            case "wait":
                // Frames(1) after the switch adds the last frame: "wait 1" runs Round(30) - 1 = 29
                // frames plus 1, so 30; a wait under half a step gives -1, no loop, and just that
                // one frame.
                Frames((int)MathF.Round(At(1) / Step) - 1);
                break;
            // Used as "prop room KEY [VALUE]" or "prop ACTOR KEY [VALUE]"; outside a room the
            // guard fails and the next case answers.
            case "prop" when PhotonNetwork.InRoom:
                var changes = new Hashtable { { words[2], Value(words.Length > 3 ? words[3] : "none") } };
                if (words[1] == "room") PhotonNetwork.CurrentRoom.SetCustomProperties(changes);
                else Players[int.Parse(words[1]) - 1].SetCustomProperties(changes);
                break;
            case "prop":
                return "Not in a room.\n";
            case "scene":
                // "scene menu" sets the main menu page and menuLevel; any other name clears both,
                // and both are set before LoadScene so activeSceneChanged handlers already see
                // them.
                var menu = words[1] == "menu";
                (MenuManager.instance.currentPage, RunManager.instance.menuLevel) = (menu ? MenuPageIndex.Main : null, menu);
                SceneManager.LoadScene(menu ? "Main Menu" : "Level");
                break;
            case "die":
                Avatars[int.Parse(words[1]) - 1].deadSet = true;
                break;
            case "wall":
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                // The wall goes At(1) units behind the visuals, against the avatar's forward:
                // unrotated, forward is +z, so "wall 2" puts a 4 by 4 by 0.2 box 2 units back at
                // eye height.
                wall.transform.position = Local.playerAvatarVisuals.transform.position - Local.transform.forward * At(1);
                wall.size = new Vector3(4f, 4f, 0.2f);
                break;
            // The fields are static and set in GameTools' Awake, so this passes once any World in
            // the process has loaded GameTools; until then the command falls to default.
            case "gametools" when GameToolsPlugin.WingsAlwaysShow != null:
                if (words[1] == "wings") GameToolsPlugin.WingsAlwaysShow.Value = bool.Parse(words[2]);
                if (words[1] == "color") GameToolsPlugin.WingsColorIndex.Value = int.Parse(words[2]);
                if (words[1] == "cosmetics") GameToolsPlugin.CosmeticsEnabled.Value = bool.Parse(words[2]);
                if (words[1] == "window") GameToolsPlugin.WindowOpen = bool.Parse(words[2]);
                break;
            case "disable":
                // Sends OnDisable at once if the plug-in was active; the component stays attached.
                Plugin.enabled = false;
                break;
            case "quit":
                // Destroys the whole manager object, so every plug-in on it, GameTools too when
                // loaded, gets OnDisable and OnDestroy.
                Object.Destroy(Plugin.gameObject);
                break;
            default:
                return $"Unknown command: {line}\n";
        }
        // Every handled command ends with exactly one frame, so its effect and a fresh repaint are
        // in the returned screen.
        Frames(1);
        return Screen();
    }

    /// <summary>A typed property value: none deletes it; lease is one as this plug-in publishes it now.</summary>
    private static object Value(string text) => text switch
    {
        "none" => null,
        "true" or "false" => bool.Parse(text),
        "lease" => new object[] { PhotonNetwork.CurrentRoom.Name, PhotonNetwork.MasterClient.ActorNumber, PhotonNetwork.ServerTimestamp },
        _ => int.TryParse(text, out var number) ? number : text
    };

    public string Screen()
    {
        var text = new StringBuilder();
        // Drawn holds only the last repaint's drawings; colour fills are left out, sizes are
        // rounded to whole pixels, and "(on)" marks a tinted button or the selected toolbar cell.
        foreach (var drawn in GUI.Drawn.Where(d => d.Kind != "Fill"))
            text.AppendLine(Invariant($"{drawn.Kind} \"{drawn.Text}\" at {drawn.Screen.x:0},{drawn.Screen.y:0} {drawn.Screen.width:0}x{drawn.Screen.height:0}{(drawn.On ? " (on)" : "")}"));
        foreach (var avatar in Avatars) text.AppendLine(Describe(avatar));
        text.AppendLine($"Camera at {Camera.transform.position}; cursor {Cursor.lockState}, {(Cursor.visible ? "shown" : "hidden")}");
        if (PhotonNetwork.InRoom)
            text.AppendLine("You publish: " + string.Join(", ", PhotonNetwork.LocalPlayer.CustomProperties.Select(p => $"{p.Key}={Text(p.Value)}")));
        // Shown while a DisableControlsExcept period has not yet run out.
        if (InputManager.instance.disabledUntil > Time.time)
            text.AppendLine("Controls locked except " + string.Join(", ", InputManager.instance.enabledKeys));
        return text.ToString();
    }

    /// <summary>
    /// A null value prints as an empty string.
    /// </summary>
    private static string Text(object value) => value is object[] lease ? $"lease({string.Join(", ", lease)})" : $"{value}";

    /// <summary>The avatar's shown wings: stock ones by name, custom ones with colour and scale.</summary>
    public static string Describe(PlayerAvatar avatar)
    {
        if (!avatar) return "";
        // Only renderers on active objects with enabled set count, the visuals' own object
        // included.
        var shown = avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).Select(renderer =>
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // The block is empty unless a colour was set, so the "Tumble Wings" object made in
            // PlayerAvatarVisuals.Awake is listed by name only; otherwise the hex of _Color and
            // the world y-scale follow, as "#FF0000 x1.50".
            return block.isEmpty ? renderer.gameObject.name
                : Invariant($"{renderer.gameObject.name} #{ColorUtility.ToHtmlStringRGB(block.GetColor(ColorId))} x{renderer.transform.lossyScale.y:0.00}");
        });
        var tumble = avatar.tumbleWingsUntil > Time.time ? $"; tumble wings {(avatar.tumbleWingsPink ? "pink" : "blue")}" : "";
        return $"{avatar.gameObject.name}{(avatar.deadSet ? " (dead)" : "")}: {string.Join(", ", shown.DefaultIfEmpty("no wings"))}{tumble}";
    }

    /// <summary>
    /// Destroys every object this world made, so the next World starts empty.
    /// </summary>
    public void Dispose() => EngineLoop.Reset();
}
