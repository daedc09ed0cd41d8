using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanvaTor;

/// <summary>
/// One avatar's custom wings: a left and a mirrored right wing under the avatar's visuals. Colours
/// go through a property block, so every avatar shares the one material.
/// </summary>
internal sealed class WingVisual
{
    /// <summary>
    /// Colour-capable shaders in order of preference, each with the name of its colour property.
    /// </summary>
    private static readonly (string Shader, string Color)[] Shaders =
    [
        ("Universal Render Pipeline/Unlit", "_BaseColor"),
        ("Unlit/Color", "_Color"),
        ("Standard", "_Color")
    ];
    /// <summary>
    /// One beat every 1.2 s of the shared clock, swinging 25° either way.
    /// </summary>
    private const double FlapPeriod = 1.2;
    private const float FlapAngle = 25f;
    private readonly PlayerAvatarVisuals visuals;
    private readonly GameObject root;
    private readonly MeshRenderer left;
    private readonly MeshRenderer right;
    private readonly int colorProperty;
    private readonly MaterialPropertyBlock block = new();
    /// <summary>
    /// Stock tumble-wing renderers switched off by this instance, to be switched back on.
    /// </summary>
    private readonly List<Renderer> hiddenNative = new();

    internal WingVisual(PlayerAvatar avatar, PlayerAvatarVisuals visuals, Mesh mesh, Material material, int colorProperty)
    {
        this.visuals = visuals;
        this.colorProperty = colorProperty;
        root = new GameObject("LanvaTor Wings " + avatar.gameObject.name);
        root.transform.SetParent(visuals.transform, false);
        // Behind the shoulders, below the head.
        root.transform.localPosition = new Vector3(0f, -0.45f, -0.2f);
        left = CreateWing("LanvaTor Wing Left", -1f, mesh, material);
        right = CreateWing("LanvaTor Wing Right", 1f, mesh, material);
        root.SetActive(false);
    }

    internal static Material CreateMaterial(out int colorProperty)
    {
        foreach (var (name, property) in Shaders)
        {
            var shader = Shader.Find(name);
            if (!shader) continue;
            colorProperty = Shader.PropertyToID(property);
            return new Material(shader) { name = "LanvaTor Wings" };
        }
        colorProperty = 0;
        return null;
    }

    /// <summary>
    /// A flat, swept wing in the XY plane reaching out along +X from its root at the origin. Each
    /// face is listed in both windings so it shows from either side.
    /// </summary>
    internal static Mesh BuildMesh() => new()
    {
        name = "LanvaTor Wing",
        vertices = [new(0f, 0f, 0f), new(0.15f, 0.3f, 0f), new(0.7f, 0.45f, 0f), new(0.85f, 0.1f, 0f), new(0.45f, -0.25f, 0f)],
        triangles = [0, 1, 2, 0, 2, 3, 0, 3, 4, 2, 1, 0, 3, 2, 0, 4, 3, 0]
    };

    internal bool IsAttachedTo(PlayerAvatarVisuals target) =>
        target && root && left && right && root.transform.parent == target.transform;

    internal void Show(WingPalette palette, Color custom, float size, bool replaceNative, double clock, Camera camera)
    {
        var colors = WingColors.Resolve(palette, custom, clock);
        Paint(left, colors.Left);
        Paint(right, colors.Right);
        root.transform.localScale = new Vector3(size, size, size);
        // The clock is reduced in double precision first, so a large server time keeps a smooth
        // phase.
        var angle = Mathf.Sin((float)(clock % FlapPeriod / FlapPeriod) * 2f * Mathf.PI) * FlapAngle;
        left.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
        right.transform.localRotation = Quaternion.Euler(0f, -angle, 0f);
        root.SetActive(true);
        if (replaceNative) HideNative();
        else RestoreNative();
    }

    internal void Hide()
    {
        root.SetActive(false);
        RestoreNative();
    }

    internal void Dispose()
    {
        Object.Destroy(root);
        RestoreNative();
    }

    private MeshRenderer CreateWing(string name, float mirror, Mesh mesh, Material material)
    {
        var wing = new GameObject(name);
        wing.transform.SetParent(root.transform, false);
        wing.transform.localScale = new Vector3(mirror, 1f, 1f);
        wing.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = wing.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private void Paint(Renderer renderer, Color color)
    {
        block.SetColor(colorProperty, color);
        renderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// Stock tumble wings are the renderers under the visuals whose name holds "wing", other than
    /// these two.
    /// </summary>
    private void HideNative()
    {
        foreach (var renderer in visuals.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.enabled && renderer != left && renderer != right
                && renderer.gameObject.name.Contains("wing", StringComparison.OrdinalIgnoreCase))
            {
                renderer.enabled = false;
                hiddenNative.Add(renderer);
            }
        }
    }

    private void RestoreNative()
    {
        foreach (var renderer in hiddenNative) if (renderer) renderer.enabled = true;
        hiddenNative.Clear();
    }
}
