/*
 * Draws the compass HUD strip each frame and picks one waypoint to name. The mod system shares its
 * settings, display flags, cartographer helper and text element, and the renderer reads them on
 * every frame. UpdateWaypoints takes a snapshot of the player's own waypoints, and drawing works
 * only from that copy until the next call. Every direction label and waypoint gets its bearing
 * relative to the player's heading and is placed across the strip by that angle. The waypoint
 * closest to the centre, within a few degrees of it, is written to the text line below the strip;
 * otherwise that line is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace MinimalCompass;

/// <summary>
/// Draws the compass strip across the top of the screen: the directions, the player's waypoints and a
/// centre line. The strip shows 90° either side of where the player faces (yaw measured clockwise
/// from north, the -Z direction). The waypoint nearest the centre is named in the CompassText.
/// </summary>
public class HudRenderer : IRenderer
{
    public const float  stripHeight   = 24f;
    /// <summary>
    /// Half of the visible arc, in degrees. A relative angle of ±90 maps to the strip's edges.
    /// </summary>
    private const double fieldOfView  = 90d;
    /// <summary>
    /// A waypoint is only named in the text when it lies strictly within this many degrees of the
    /// centre.
    /// </summary>
    private const double focusAngle   = 10d;

    private static readonly (string label, double bearing)[] mainDirections  = [("N", 0), ("E", 90), ("S", 180), ("W", 270)];
    private static readonly (string label, double bearing)[] moreDirections  = [("NE", 45), ("SE", 135), ("SW", 225), ("NW", 315)];

    private readonly ICoreClientAPI          capi;
    private readonly MinimalCompassModSystem parent;
    private readonly Dictionary<string, LoadedTexture> labels = new();
    private List<Waypoint>                   waypoints = new();
    /// <summary>
    /// Starts at -1 so the first DebugInfo call logs, even when there are no waypoints.
    /// </summary>
    private int                              lastWaypointCount = -1;

    public double RenderOrder => 0.5;
    public int    RenderRange => 0;

    public HudRenderer(ICoreClientAPI capi, MinimalCompassModSystem parent)
    {
        this.capi   = capi;
        this.parent = parent;
    }

    /// <summary>
    /// Copies the player's waypoints from the world map's waypoint layer.
    /// </summary>
    public void UpdateWaypoints()
    {
        var layer = capi.ModLoader.GetModSystem<WorldMapManager>()?.MapLayers.OfType<WaypointMapLayer>().FirstOrDefault();
        // With no map manager or no waypoint layer, the list is emptied. The copy means later
        // changes to the layer do not show until the next call.
        waypoints = layer?.ownWaypoints.ToList() ?? new();
    }

    /// <summary>
    /// Logs the number of waypoints the compass knows whenever it changes.
    /// </summary>
    public void DebugInfo()
    {
        if (waypoints.Count == lastWaypointCount)
        {
            return;
        }
        lastWaypointCount = waypoints.Count;
        capi.Logger.VerboseDebug("[minimalcompass] {0} waypoints on the compass", waypoints.Count);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        ClientSettings settings = parent.settingsManager.clientSettings;
        if (!parent.canDisplay || settings.hideCompass)
        {
            return;
        }
        // Another mod owns the block info HUD: without the bypass the compass only shows while that
        // HUD is hidden, so the two don't overlap.
        if (!parent.canPatchHud && !settings.overrideHudCheck && capi.Settings.Bool["showBlockInfoHud"])
        {
            return;
        }

        float left   = settings.horizontalMargin;
        float width  = capi.Render.FrameWidth - 2 * settings.horizontalMargin;
        // The margins can add up to more than the frame width, and then nothing is drawn.
        if (width <= 0)
        {
            return;
        }
        float top    = settings.verticalOffset;
        float height = stripHeight * settings.iconScale;
        float center = left + width / 2;

        if (settings.backgroundTexture == "solid")
        {
            // The opacity becomes the alpha byte and the RGB bytes stay zero, so the fill is
            // black. An opacity of 0.5 gives alpha 127.
            capi.Render.RenderRectangle(left, top, 50, width, height, (int)(settings.backgroundOpacity * 255) << 24);
        }
        else if (settings.backgroundTexture == "simple")
        {
            capi.Render.RenderRectangle(left, top + height - 1, 50, width, 1, unchecked((int)0x80ffffff));
        }

        var    entity  = capi.World.Player.Entity;
        // The yaw is in radians and is converted to degrees to match the bearings.
        double heading = entity.Pos.Yaw * 180 / Math.PI;

        if (settings.showDirections)
        {
            foreach (var (label, bearing) in settings.showMoreDirections ? mainDirections.Concat(moreDirections) : mainDirections)
            {
                double rel = Relative(bearing, heading);
                if (Math.Abs(rel) > fieldOfView) continue;
                LoadedTexture texture = Label(label, settings.textSize);
                // The offset from the centre is the relative angle's share of the half-arc times
                // half the width. With a width of 1280, rel 45 lands 320 to the right, and the
                // label is centred on that point.
                capi.Render.Render2DLoadedTexture(texture, (float)(center + rel / fieldOfView * width / 2 - texture.Width / 2f), top);
            }
        }

        if (settings.showCenterLine)
        {
            capi.Render.RenderRectangle(center - 1, top, 50, 2, height, unchecked((int)0xffffffff));
        }

        Waypoint focused     = null;
        // Seeding with focusAngle means only waypoints within 10° can win. On a tie the earlier
        // waypoint keeps the focus.
        double   focusedRel  = focusAngle;
        double   focusedDist = 0;
        if (settings.showWaypoints)
        {
            foreach (var wp in waypoints)
            {
                double dx   = wp.Position.X - entity.Pos.X;
                double dz   = wp.Position.Z - entity.Pos.Z;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (!Shown(wp, dist, settings)) continue;

                // Atan2(dx, -dz) gives 0 for a waypoint straight along -Z and 90 for one straight
                // along +X. For example, dx 10 and dz 0 give 90.
                double rel = Relative(Math.Atan2(dx, -dz) * 180 / Math.PI, heading);
                if (Math.Abs(rel) > fieldOfView) continue;

                float size = height * 0.75f;
                float x    = (float)(center + rel / fieldOfView * width / 2 - size / 2);
                int   icon = capi.Render.GetOrLoadTexture(new AssetLocation("game", "textures/icons/worldmap/" + wp.Icon + ".png"));
                Vec4f shadow = settings.waypointShadowColor == "white" ? new Vec4f(1, 1, 1, 1) : new Vec4f(0, 0, 0, 1);
                // The shadow is offset by one pixel and drawn at depth 49, one below the icon.
                capi.Render.Render2DTexture(icon, x + 1, top + 1, size, size, 49, shadow);
                capi.Render.Render2DTexture(icon, x, top, size, size, 50, ColorOf(wp.Color));

                if (Math.Abs(rel) < Math.Abs(focusedRel))
                {
                    focused     = wp;
                    focusedRel  = rel;
                    focusedDist = dist;
                }
            }
        }

        if (settings.showText && focused != null)
        {
            string owner = settings.showSharedWpOwner ? parent.cartographerSupport.OwnerName(focused.OwningPlayerUid) : null;
            // This runs on every frame, but CompassText skips the update when the string has not
            // changed.
            parent.text.SetText($"{focused.Title} {focusedDist:0}m" + (owner != null ? $" ({owner})" : ""));
        }
        else
        {
            parent.text.Clear();
        }
    }

    /// <summary>
    /// Pinned waypoints show unless out of range; unpinned ones only with showUnpinned. A maximum
    /// distance of 0 is no limit, and pinnedAlwaysShow exempts pinned waypoints from it.
    /// </summary>
    private static bool Shown(Waypoint wp, double dist, ClientSettings settings)
    {
        if (!wp.Pinned && !settings.showUnpinned) return false;
        if (dist < settings.minWpDistance) return false;
        if (settings.maxWpDistance > 0 && dist > settings.maxWpDistance)
        {
            // Beyond the maximum, a waypoint stays only when it is pinned and both
            // pinnedAlwaysShow and showUnpinned are set.
            return wp.Pinned && settings.pinnedAlwaysShow && settings.showUnpinned;
        }
        return true;
    }

    /// <summary>
    /// The bearing relative to the heading, from -180 to 180 degrees.
    /// </summary>
    private static double Relative(double bearing, double heading)
    {
        // In C# the remainder keeps the sign of its left operand, so this is between -360 and 360
        // before the corrections. For example, a bearing of 10 against a heading of 350 gives
        // -340, which becomes +20.
        double rel = (bearing - heading) % 360;
        if (rel > 180) rel -= 360;
        if (rel < -180) rel += 360;
        return rel;
    }

    private static Vec4f ColorOf(int argb)
    {
        // The top byte of the colour is ignored and alpha is always 1.
        return new Vec4f(((argb >> 16) & 0xff) / 255f, ((argb >> 8) & 0xff) / 255f, (argb & 0xff) / 255f, 1);
    }

    private LoadedTexture Label(string label, float size)
    {
        // The size is part of the key, so a change of text size builds new textures. The old ones
        // stay cached until Dispose.
        string key = label + "@" + size;
        if (!labels.TryGetValue(key, out var texture))
        {
            labels[key] = texture = capi.Gui.TextTexture.GenUnscaledTextTexture(label, CairoFont.WhiteSmallText().WithFontSize(size));
        }
        return texture;
    }

    public void Dispose()
    {
        foreach (var texture in labels.Values) texture.Dispose();
        labels.Clear();
    }
}
