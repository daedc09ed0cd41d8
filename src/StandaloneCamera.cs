/*
 * Moves the main camera back and up into a third-person view by Harmony-patching
 * CameraPosition.Update. The postfix moves the camera after the game has placed it, and the prefix
 * puts it back before the next update, so the game's own positioning always starts from its own
 * value. Static patch methods reach the installed instance through current. Installing is tried
 * once, and Shutdown unpatches and clears current.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanvaTor;

internal sealed class StandaloneCamera(System.Func<PlayerAvatar> getAvatar, ManualLogSource log)
{
    private const string PatchId = "selvolor.wings.camera";
    /// <summary>
    /// Static because Harmony calls static patch methods; it is set only after a successful
    /// install.
    /// </summary>
    private static StandaloneCamera current;
    private readonly System.Func<PlayerAvatar> getAvatar = getAvatar;
    private readonly ManualLogSource log = log;
    private readonly Harmony patches = new(PatchId);
    private readonly int collisionLayers = LayerMask.GetMask("Default", "World", "Terrain");
    private MethodInfo update;
    private bool installAttempted;
    /// <summary>
    /// Record what Apply moved, so Restore can undo the move only if nothing else changed the
    /// camera since.
    /// </summary>
    private Transform displacedCamera;
    private Transform originalParent;
    private Vector3 originalPosition;
    private Vector3 appliedPosition;

    /// <summary>
    /// Checks that Update and a bool overridePositionActive field both exist, then patches with the
    /// prefix first and the postfix last. Any failure runs Shutdown, leaving Available false and
    /// CanEnable false from then on.
    /// </summary>
    internal void Install()
    {
        if (installAttempted) return;
        installAttempted = true;
        try
        {
            update = AccessTools.DeclaredMethod(typeof(CameraPosition), "Update");
            if (update == null || AccessTools.DeclaredField(typeof(CameraPosition), "overridePositionActive")?.FieldType != typeof(bool))
                throw new System.MissingMemberException("The game camera update or override flag could not be found.");
            log.LogInfo("Installing the built-in third-person camera hook.");
            patches.Patch(update,
                prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(StandaloneCamera), nameof(BeforeUpdate))) { priority = Priority.First },
                postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(StandaloneCamera), nameof(AfterUpdate))) { priority = Priority.Last });
            current = this;
            Available = true;
            log.LogInfo("Built-in third-person camera hook ready.");
        }
        catch (System.Exception exception)
        {
            Shutdown();
            log.LogWarning($"Built-in third person unavailable. {exception.GetBaseException().Message}");
        }
    }

    internal bool Available { get; private set; }

    internal bool CanEnable => Available || !installAttempted;

    private static void BeforeUpdate(CameraPosition __instance)
    {
        if (__instance == CameraPosition.instance) current?.Restore();
    }

    /// <summary>
    /// Harmony fills ___overridePositionActive from the private field; while the game overrides the
    /// camera, it is left alone. An error disables the camera for the session.
    /// </summary>
    private static void AfterUpdate(CameraPosition __instance, bool ___overridePositionActive)
    {
        if (current == null || __instance != CameraPosition.instance || ___overridePositionActive) return;
        try { current.Apply(); }
        catch (System.Exception exception)
        {
            current.Restore();
            current.Available = false;
            current.log.LogWarning($"Built-in third person stopped. {exception.GetBaseException().Message}");
        }
    }

    private void Apply()
    {
        if (!Available) return;
        var avatar = getAvatar();
        var visuals = avatar ? avatar.playerAvatarVisuals : null;
        if (!visuals || Map.Instance && Map.Instance.Active) return;
        var camera = Camera.main;
        if (!camera || !camera.isActiveAndEnabled) return;

        // Only lift the already-final camera.
        var transform = camera.transform;
        var pivot = transform.position;
        // Example: a back offset of 2.2 plus a lift of 0.45 gives a distance of about 2.25. A
        // radius-0.2 sphere cast backs off 0.05 from any hit, so a hit at 1.0 moves the camera
        // 0.95.
        Vector3 direction = -transform.forward * 2.2f + Vector3.up * 0.45f;
        float distance = direction.magnitude;
        var unit = direction / distance;
        if (Physics.SphereCast(pivot, 0.2f, unit, out var hit, distance, collisionLayers,
                QueryTriggerInteraction.Ignore)) distance = Mathf.Max(0f, hit.distance - 0.05f);
        // Less than 0.35 units of room leaves the camera where the game put it.
        if (distance < 0.35f) return;

        visuals.ShowSelfOverride(0.15f);
        displacedCamera = transform;
        originalParent = transform.parent;
        originalPosition = transform.localPosition;
        transform.position = pivot + unit * distance;
        appliedPosition = transform.localPosition;
    }

    internal void Restore()
    {
        // If the parent or local position changed after Apply, the game has moved the camera
        // itself, so the saved position is not written back.
        if (displacedCamera && displacedCamera.parent == originalParent &&
            displacedCamera.localPosition == appliedPosition)
            displacedCamera.localPosition = originalPosition;
        displacedCamera = null;
    }

    internal void Shutdown()
    {
        Restore();
        if (ReferenceEquals(current, this)) current = null;
        try { if (update != null) patches.Unpatch(update, HarmonyPatchType.All, PatchId); }
        catch (System.Exception exception) { log.LogWarning($"Built-in camera patch cleanup failed. {exception.GetBaseException().Message}"); }
        Available = false;
    }
}
