// Stand-in for the game's own types, not the game: the avatars with their visuals and stock tumble
// wings, the singletons LanvaTor reads, and a CameraPosition whose Update puts the main camera at the
// local avatar's eyes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Game state is held in plain fields, and the override methods store Time.time plus a duration as
/// an expiry that nothing here reads back. Each visuals object gets a child named "Tumble Wings"
/// with a MeshRenderer, and CameraPosition.Update puts Camera.main at the local avatar's visuals
/// with the avatar's rotation unless its override flag is set.
/// </summary>
public sealed class PlayerAvatar : MonoBehaviour
{
    public Photon.Pun.PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public bool deadSet;
    public bool isDisabled;
    public bool tumbleWingsPink;
    public float tumbleWingsUntil;

    public void OverrideTumbleWings(bool pink, float time) => (tumbleWingsPink, tumbleWingsUntil) = (pink, Time.time + time);
}

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
    public float showSelfUntil;

    private void Awake()
    {
        var wings = new GameObject("Tumble Wings");
        wings.transform.SetParent(transform, false);
        wings.AddComponent<MeshRenderer>();
    }

    public void ShowSelfOverride(float time) => showSelfUntil = Time.time + time;
}

public static class SemiFunc
{
    public static PlayerAvatar LocalAvatar;
    public static bool TextInputActive;
    public static PlayerAvatar PlayerAvatarLocal() => LocalAvatar;
    public static bool NoTextInputsActive() => !TextInputActive;
    public static bool MenuLevel() => RunManager.instance && RunManager.instance.menuLevel;
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool menuLevel;
}

public enum MenuPageIndex { Main, MainFreeze }

public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPageIndex? currentPage;
    public bool PageCheck(MenuPageIndex page) => currentPage == page;
}

public enum InputKey { Interact }

public sealed class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disabledUntil;
    public List<InputKey> enabledKeys = new();

    public void DisableControlsExcept(float time, List<InputKey> except) => (disabledUntil, enabledKeys) = (Time.time + time, except);
}

public sealed class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    private bool overridePositionActive;

    private void Update()
    {
        var avatar = SemiFunc.PlayerAvatarLocal();
        var camera = Camera.main;
        if (overridePositionActive || !avatar || !camera) return;
        camera.transform.position = avatar.playerAvatarVisuals.transform.position;
        camera.transform.rotation = avatar.transform.rotation;
    }
}

public sealed class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
}
