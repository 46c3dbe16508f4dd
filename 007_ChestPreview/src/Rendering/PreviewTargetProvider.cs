/*
 * Each frame, appends the containers to preview to a list the caller supplies, and never clears
 * it. It reads the mode from config and the toggle state from ChestPreviewModSystem. Either the
 * held or toggled nearby key, or the preview key in OnNearbyContainers mode, scans a cube around
 * the player. Otherwise the preview key alone takes only the looked-at block. Every candidate's
 * block code passes the whitelist and blacklist test before it is added.
 */
using System;
using System.Collections.Generic;
using ChestPreview.Configs;
using ChestPreview.Core;
using ChestPreview.Models;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChestPreview.Rendering;

/// <summary>
/// Picks the containers to preview each frame: the looked-at one while the preview key is held or
/// toggled on, or every container within PreviewNearbyRadius while the nearby key is held or toggled
/// on (or the preview key in OnNearbyContainers mode). White- and blacklist filter both.
/// </summary>
internal sealed class PreviewTargetProvider : IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly Config config;

    public PreviewTargetProvider(ICoreClientAPI api, Config config)
    {
        this.api = api;
        this.config = config;
    }

    public void CollectTargets(float deltaTime, List<PreviewTarget> targets)
    {
        // Config strings are mapped first, so a None mode skips any hotkey or world lookups.
        var mode = ToPreviewMode(config.Mode);
        var state = api.ModLoader.GetModSystem<ChestPreviewModSystem>()?.State;
        // Returns without adding anything when the mod system, its state or the player entity is
        // not yet available.
        if (mode == PreviewMode.None || state == null || api.World.Player == null)
        {
            return;
        }

        var previewActive = state.PreviewToggleActive || api.Input.IsHotKeyPressed(ChestPreviewModSystem.PREVIEW_CONTAINERS_HOTKEY_CODE);
        var nearbyActive = state.PreviewNearbyToggleActive || api.Input.IsHotKeyPressed(ChestPreviewModSystem.PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE);
        // The nearby scan takes precedence: when it runs, the looked-at container is not added
        // separately, even if it is within range.
        if (nearbyActive || (previewActive && mode == PreviewMode.OnNearbyContainers))
        {
            CollectNearby(targets);
            return;
        }

        if (previewActive)
        {
            CollectLookedAt(mode, targets);
        }
    }

    public void Dispose()
    {
    }

    private void CollectLookedAt(PreviewMode mode, List<PreviewTarget> targets)
    {
        var blockSelection = api.World.Player.CurrentBlockSelection;
        if (blockSelection?.Position == null)
        {
            return;
        }

        var blockEntity = api.World.BlockAccessor.GetBlockEntity(blockSelection.Position);
        // Only blocks that have a block entity are candidates; plain blocks never produce a card.
        if (blockEntity != null && IsAllowed(blockEntity.Block))
        {
            // Hovered-container mode draws over the block; any other mode draws at the cursor.
            targets.Add(new PreviewTarget(mode == PreviewMode.OnHoveredContainer ? PreviewMode.OnHoveredContainer : PreviewMode.UnderCursor, blockEntity, blockEntity.Block));
        }
    }

    private void CollectNearby(List<PreviewTarget> targets)
    {
        // Scans a cube of (2r+1)^3 positions, so a radius of 3 means 343 block entity lookups per
        // frame. A radius of 0 checks only the player's own block, and a negative radius checks
        // none.
        var center = api.World.Player.Entity.Pos.AsBlockPos;
        var radius = config.PreviewNearbyRadius;
        // One BlockPos is reused for every cell to avoid an allocation per lookup. It keeps the
        // player's dimension so lookups stay in the same dimension.
        var pos = new BlockPos(0, 0, 0, center.dimension);
        for (var dx = -radius; dx <= radius; dx++)
        {
            for (var dy = -radius; dy <= radius; dy++)
            {
                for (var dz = -radius; dz <= radius; dz++)
                {
                    pos.Set(center.X + dx, center.Y + dy, center.Z + dz);
                    var blockEntity = api.World.BlockAccessor.GetBlockEntity(pos);
                    if (blockEntity != null && IsAllowed(blockEntity.Block))
                    {
                        targets.Add(new PreviewTarget(PreviewMode.OnNearbyContainers, blockEntity, blockEntity.Block));
                    }
                }
            }
        }
    }

    private bool IsAllowed(Block block)
    {
        // Blocks without a code path are rejected outright.
        var code = block?.Code?.Path;
        if (code == null)
        {
            return false;
        }

        // The whitelist applies only when WhitelistedContainersOnly is set. The blacklist is
        // always checked afterwards, so a code listed in both is rejected.
        if (config.WhitelistedContainersOnly && !MatchesAny(code, config.WhitelistedContainers))
        {
            return false;
        }

        return !MatchesAny(code, config.BlacklistedContainers);
    }

    /// <summary>
    /// Comma-separated codes, matched whole; a trailing * matches any suffix ("chest-*").
    /// </summary>
    private static bool MatchesAny(string code, string patterns)
    {
        // A null or empty pattern string matches nothing. Blank entries such as those in "chest-*,
        // ,trunk" are skipped.
        foreach (var rawPattern in (patterns ?? string.Empty).Split(','))
        {
            var pattern = rawPattern.Trim();
            if (pattern.Length == 0)
            {
                continue;
            }

            // Matching is ordinal and case-sensitive. "chest-*" matches "chest-east" but not
            // "Chest-east", and a lone "*" matches every code because its prefix is empty.
            var matches = pattern.EndsWith('*')
                ? code.StartsWith(pattern[..^1], StringComparison.Ordinal)
                : code == pattern;
            if (matches)
            {
                return true;
            }
        }

        return false;
    }

    private static PreviewMode ToPreviewMode(string mode)
    {
        // Any string that is not one of the three listed mode constants, including null, falls
        // back to OnHoveredContainer.
        return mode switch
        {
            PreviewModes.NONE => PreviewMode.None,
            PreviewModes.UNDER_CURSOR => PreviewMode.UnderCursor,
            PreviewModes.ON_NEARBY_CONTAINERS => PreviewMode.OnNearbyContainers,
            _ => PreviewMode.OnHoveredContainer
        };
    }
}
