/*
 * Each frame, collects preview targets from PreviewTargetProvider into a reused list and draws the
 * card of each under-cursor target. The card is centred horizontally on the mouse pointer, placed
 * below it and kept on screen. Targets in other modes are skipped here, and CardRenderer supplies
 * and caches the textures.
 */
using System;
using System.Collections.Generic;
using ChestPreview.Configs;
using ChestPreview.Models;
using Vintagestory.API.Client;

namespace ChestPreview.Rendering;

internal sealed class StorageHoverHudRenderer : IRenderer, IDisposable
{
    private const float hud_offset_y = 24;

    private readonly List<PreviewTarget> frameTargets;
    private readonly CardRenderer cardRenderer;
    private readonly PreviewTargetProvider targetProvider;

    public StorageHoverHudRenderer(ICoreClientAPI api, Config config, CardRenderer cardRenderer)
    {
        this.frameTargets = new List<PreviewTarget>();
        this.cardRenderer = cardRenderer;
        this.targetProvider = new PreviewTargetProvider(api, config);
        Api = api;
    }

    public ICoreClientAPI Api { get; }
    public double RenderOrder => 5.0;
    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        frameTargets.Clear();
        targetProvider.CollectTargets(deltaTime, frameTargets);
        foreach (var target in frameTargets)
        {
            DrawHudForTarget(target);
        }
    }

    /// <summary>
    /// Disposes the target provider; the CardRenderer passed to the constructor is not disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        frameTargets.Clear();
        targetProvider.Dispose();
    }

    private void DrawHudForTarget(PreviewTarget target)
    {
        if (target.Mode != PreviewMode.UnderCursor)
        {
            return;
        }

        if (!cardRenderer.TryGetOrCreateCardTexture(target, out var texture))
        {
            return;
        }

        if (!TryGetHudPosition(texture.Width, texture.Height, out var x, out var y))
        {
            return;
        }

        cardRenderer.DrawAtScreen(x, y, texture);
    }

    private bool TryGetHudPosition(float cardWidth, float cardHeight, out float x, out float y)
    {
        // With the mouse at (500, 300) and a card 170 px wide, the card's corner is placed at
        // (415, 324) before clamping.
        x = Api.Input.MouseX - cardWidth / 2f;
        y = Api.Input.MouseY + hud_offset_y;
        cardRenderer.ClampToScreen(ref x, ref y, cardWidth, cardHeight);
        return true;
    }
}
