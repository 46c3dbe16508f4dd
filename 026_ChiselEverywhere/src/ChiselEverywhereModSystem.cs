/*
 * Adds chiseled voxel shapes ("overlays") that live in chunk mod data instead of as blocks, and
 * lets a player holding an enabled ItemChiselCE copy, paste, carve, grow and clear them. On the
 * client, clicks arrive through three routes: in-world actions, mouse-down events and a 10 ms
 * button poll. Each route ray-marches ClientOverlays and weighs the hit against the vanilla block
 * selection before it sends a packet. The server checks every packet in MayEditCell and rewrites
 * the chunk's serialized overlay dictionary. It then broadcasts that dictionary as
 * ChunkOverlayData, refreshes the collision cache and prods the room registry. Clients rebuild
 * ClientOverlays, collision entries and renderer state per chunk when that data arrives or a chunk
 * turns dirty, and the Harmony patches are shared process-wide and removed by the last instance
 * disposed.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ChiselEverywhere
{
    public class ChiselEverywhereModSystem : ModSystem
    {
        public const string Key = "chiseleverywhere";
        /// <summary>
        /// Cells per chunk side; world positions become chunk coordinates by dividing by it or
        /// shifting right by 5, and local coordinates by taking them modulo it.
        /// </summary>
        const int CS = 32;

        ICoreAPI api;
        ICoreClientAPI capi;
        ICoreServerAPI sapi;
        IServerNetworkChannel serverChannel;
        ChiselOverlayRenderer renderer;
        /// <summary>
        /// Client mirror of every received overlay, keyed by world cell; only
        /// LoadChunkOverlaysToClient writes it, and the aim, copy and gesture code reads it.
        /// </summary>
        public readonly Dictionary<BlockPos, ChiselOverlay> ClientOverlays = new Dictionary<BlockPos, ChiselOverlay>();
        /// <summary>
        /// Per-cell collision boxes and retention heat, created by OverlayCollision for whichever
        /// side started; both sides keep it in step with each overlay save or load.
        /// </summary>
        ConcurrentDictionary<CellKey, CellData> collisionCache;
        RoomRegistry roomRegistry;
        /// <summary>
        /// Reflected private RoomRegistry handler, looked up on first use and then reused;
        /// roomInvalidateChecked keeps the failure warning to one log line.
        /// </summary>
        System.Reflection.MethodInfo roomInvalidator;
        bool roomInvalidateChecked;

        const string HarmonyId = "chiseleverywhere.collision";
        /// <summary>
        /// Static, so one patch set serves every instance in the process; liveInstances counts
        /// Start calls so that only the last Dispose unpatches.
        /// </summary>
        static Harmony sharedHarmony;
        static bool collisionPatched;
        static readonly object patchLock = new object();
        static int liveInstances;

        ChiselOverlay clipboard;
        /// <summary>
        /// Debounce timestamps per button, shared by all three input routes, so one physical click
        /// seen by several handlers sends at most one packet.
        /// </summary>
        long lastRightMs, lastLeftMs;
        long mousePollListenerId;
        /// <summary>
        /// Button states from the previous poll tick, used to turn held buttons into single press
        /// edges.
        /// </summary>
        bool polledLeftDown, polledRightDown;
        bool debugAim;
        /// <summary>
        /// Camera snapshot filled by CaptureCameraSnapshot; once HasCamSnapshot is set,
        /// TryGetAimRay uses it instead of the live entity pose.
        /// </summary>
        public Vec3d LastCamPos;
        public Vec3d LastViewDir;
        public bool HasCamSnapshot;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            this.api = api;
            // Incremented before any patching so it pairs with the decrement in Dispose.
            lock (patchLock) liveInstances++;
            api.RegisterItemClass("ItemChiselCE", typeof(ItemChiselCE));
            // Registered on both sides in Start so client and server agree on the channel and its
            // message types.
            api.Network.RegisterChannel(Key)
                .RegisterMessageType<ChunkOverlayData>()
                .RegisterMessageType<EditOverlayPacket>()
                .RegisterMessageType<PasteOverlayPacket>()
                .RegisterMessageType<EditVoxelPacket>();
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            // The lock and static flag let the first instance that gets here apply the patches;
            // every later instance returns at once.
            lock (patchLock)
            {
                if (collisionPatched) return;
                collisionPatched = true;
                try
                {
                    sharedHarmony = new Harmony(HarmonyId);
                    OverlayCollisionPatch.ApplyAll(sharedHarmony, api);
                    OverlayRetentionPatch.ApplyAll(sharedHarmony, api);
                }
                catch (Exception e)
                {
                    api.Logger.Error("[chiseleverywhere] collision patch failed, overlays will not be solid: " + e);
                    // Resetting the flag lets a later instance try again, and clearing
                    // sharedHarmony stops Dispose from unpatching something never applied.
                    collisionPatched = false;
                    sharedHarmony = null;
                }
            }
        }

        public void CaptureCameraSnapshot(Vec3d camPos, Vec3f viewDir)
        {
            LastCamPos = camPos;
            // Stored as a double vector so TryGetAimRay can return it beside the camera position
            // without converting it again.
            LastViewDir = new Vec3d(viewDir.X, viewDir.Y, viewDir.Z);
            HasCamSnapshot = true;
        }

        /// <summary>
        /// Prefers the snapshot; otherwise builds the ray from the entity's camera position plus
        /// its local eye offset and its view vector. It fails only when there is no snapshot and no
        /// entity, and dir is not normalized, so callers divide by its length.
        /// </summary>
        bool TryGetAimRay(EntityPlayer ep, out Vec3d cam, out Vec3d dir)
        {
            if (HasCamSnapshot && LastCamPos != null && LastViewDir != null)
            {
                cam = LastCamPos;
                dir = LastViewDir;
                return true;
            }
            if (ep == null) { cam = null; dir = null; return false; }
            cam = ep.CameraPos.Clone().Add(ep.LocalEyePos);
            Vec3f view = ep.Pos.GetViewVector();
            dir = new Vec3d(view.X, view.Y, view.Z);
            return true;
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);
            this.capi = capi;
            // The client collision cache is filled by LoadChunkOverlaysToClient as overlay data
            // arrives.
            collisionCache = OverlayCollision.CreateClient();
            capi.Network.GetChannel(Key)
                .SetMessageHandler<ChunkOverlayData>(OnChunkOverlayData);

            // Chunk dirty events reload overlays from the chunk's own mod data, so changes made
            // locally to that data reach ClientOverlays.
            capi.Event.ChunkDirty += OnChunkDirty;
            renderer = new ChiselOverlayRenderer(capi, this);
            capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, Key);

            capi.Input.RegisterHotKey("chiseleverywhere_copy", "Chisel it Everywhere: copy shape you aim at", GlKeys.N, HotkeyType.CharacterControls);
            capi.Input.SetHotKeyHandler("chiseleverywhere_copy", OnCopyHotkey);

            capi.Input.InWorldAction += OnInWorldAction;
            capi.Event.MouseDown += OnMouseDown;
            // Polling every 10 ms catches presses that neither InWorldAction nor MouseDown
            // delivered; the shared debounce keeps the routes from doubling up.
            mousePollListenerId = capi.Event.RegisterGameTickListener(OnMousePollTick, 10);

            capi.ChatCommands.Create("chiseltest")
                .WithDescription("Chisel it Everywhere: stamp/clear a test overlay on the targeted block")
                .WithAdditionalInformation("Usage: .chiseltest  |  .chiseltest clear")
                .WithArgs(capi.ChatCommands.Parsers.OptionalWord("mode"))
                .HandleWith(OnChiselTestClient);
            capi.ChatCommands.Create("chiselaim")
                .WithDescription("Chisel it Everywhere: debug the current overlay aim ray")
                .HandleWith(OnChiselAimClient);
            capi.ChatCommands.Create("chiseldebug")
                .WithDescription("Chisel it Everywhere: toggle mouse/aim debug logging")
                .WithAdditionalInformation("Usage: .chiseldebug  |  .chiseldebug on  |  .chiseldebug off")
                .WithArgs(capi.ChatCommands.Parsers.OptionalWord("mode"))
                .HandleWith(OnChiselDebugClient);
            capi.Logger.Notification("[chiseleverywhere] client ready, .chiseltest registered");
        }

        /// <summary>
        /// Sends a stamp request for the selected block. With "clear", the overlay along the aim
        /// ray wins over the selection, so an overlay hidden behind or inside a block can still be
        /// removed; the server stamps only in creative mode.
        /// </summary>
        TextCommandResult OnChiselTestClient(TextCommandCallingArgs args)
        {
            var arg = args[0] as string;
            bool clear = string.Equals(arg, "clear", StringComparison.OrdinalIgnoreCase);
            var sel = capi.World.Player?.CurrentBlockSelection;
            BlockPos pos = sel?.Position;
            if (clear && TryAimOverlay(capi.World.Player?.Entity, out var ca))
                pos = ca.Pos;
            if (pos == null)
                return TextCommandResult.Error(clear ? "Look at an overlay or block first." : "Look at a block first.");
            var ch = capi.Network.GetChannel(Key);
            ch.SendPacket(new EditOverlayPacket { X = pos.X, Y = pos.Y, Z = pos.Z, Clear = clear });
            return TextCommandResult.Success((clear ? "Clearing overlay at " : "Stamping overlay at ") + pos);
        }

        TextCommandResult OnChiselAimClient(TextCommandCallingArgs args)
        {
            var plr = capi.World.Player;
            string report = BuildAimDebugReport(plr?.Entity, plr?.CurrentBlockSelection);
            capi.Logger.Notification("[chiseleverywhere] " + report);
            return TextCommandResult.Success(report);
        }

        TextCommandResult OnChiselDebugClient(TextCommandCallingArgs args)
        {
            string mode = args[0] as string;
            if (string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase))
                debugAim = true;
            else if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase))
                debugAim = false;
            else
                debugAim = !debugAim;
            return TextCommandResult.Success("Chisel Everywhere debug " + (debugAim ? "ON" : "OFF"));
        }

        /// <summary>
        /// Gate for every client gesture and the highlight: the active hotbar stack must be an
        /// ItemChiselCE that reports itself enabled.
        /// </summary>
        static bool CanUseMod(IClientPlayer plr)
        {
            var stack = plr?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            return stack?.Collectible is ItemChiselCE && ItemChiselCE.IsEnabled(stack);
        }

        // return true to consume the key press
        bool OnCopyHotkey(KeyCombination comb)
        {
            // Even after an exception the key press is consumed, so the N key does nothing else
            // while the handler fails.
            try { return CopyHotkeyImpl(); }
            catch (Exception e) { capi.Logger.Warning("[chiseleverywhere] copy error: " + e); return true; }
        }

        /// <summary>
        /// Returns false, leaving the key to others, only when the mod is not in use. An overlay at
        /// the selection takes priority over a vanilla microblock there, and the overlay's arrays
        /// are cloned so later changes to ClientOverlays entries leave the clipboard alone.
        /// </summary>
        bool CopyHotkeyImpl()
        {
            var plr = capi.World.Player;
            if (!CanUseMod(plr)) return false;
            var sel = plr.CurrentBlockSelection;
            if (sel?.Position == null)
            {
                capi.TriggerIngameError(this, "nothing", "Aim at a chiseled block or overlay to copy.");
                return true;
            }
            if (ClientOverlays.TryGetValue(sel.Position, out var ov) && ov != null && !ov.IsEmpty)
            {
                clipboard = new ChiselOverlay
                {
                    Cuboids = (uint[])ov.Cuboids.Clone(),
                    MaterialCodes = (string[])ov.MaterialCodes.Clone()
                };
                capi.ShowChatMessage("[Chisel Everywhere] Copied overlay (" + clipboard.Cuboids.Length + " cuboids).");
                return true;
            }
            var be = capi.World.BlockAccessor.GetBlockEntity(sel.Position) as BlockEntityMicroBlock;
            if (be != null && be.VoxelCuboids != null && be.VoxelCuboids.Count > 0)
            {
                clipboard = FromMicroBlock(be);
                capi.ShowChatMessage("[Chisel Everywhere] Copied chiseled shape (" + clipboard.Cuboids.Length + " cuboids). Sneak+Right-click a block to stamp it.");
                return true;
            }
            capi.TriggerIngameError(this, "nothing", "Nothing chiseled to copy here.");
            return true;
        }

        /// <summary>
        /// Overlays store material codes rather than numeric ids, so each BlockIds entry is turned
        /// into its code string in the same order; an id whose block has no code becomes
        /// "game:air". Cuboids are copied with ToArray.
        /// </summary>
        ChiselOverlay FromMicroBlock(BlockEntityMicroBlock be)
        {
            int[] ids = be.BlockIds ?? new int[0];
            var codes = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
                codes[i] = capi.World.Blocks[ids[i]]?.Code?.ToString() ?? "game:air";
            return new ChiselOverlay { Cuboids = be.VoxelCuboids.ToArray(), MaterialCodes = codes };
        }

        /// <summary>
        /// Acts only on the press of the left or right in-world button. Sneaking routes to
        /// paste/clear, otherwise to carve/add, and both handlers set handled to keep vanilla from
        /// also acting.
        /// </summary>
        void OnInWorldAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            bool isLeft = action == EnumEntityAction.InWorldLeftMouseDown;
            bool isRight = action == EnumEntityAction.InWorldRightMouseDown;
            if ((!isLeft && !isRight) || !on) return;

            var plr = capi.World.Player;
            var ep = plr?.Entity;
            if (ep == null || !CanUseMod(plr)) return;
            var bs = plr.CurrentBlockSelection;

            try
            {
                if (ep.Controls.ShiftKey) HandleSneakGesture(plr, bs, isLeft, isRight, ref handled);
                else HandleCarveGesture(plr, ep, bs, isLeft, isRight, ref handled);
            }
            catch (Exception e) { capi.Logger.Warning("[chiseleverywhere] OnInWorldAction error: " + e); }
        }

        void OnMouseDown(MouseEvent args)
        {
            // Events already handled elsewhere are skipped unless the mouse is grabbed, that is,
            // while the player is looking around in the world.
            if (args.Handled && !capi.Input.MouseGrabbed) return;
            bool isLeft = args.Button == EnumMouseButton.Left;
            bool isRight = args.Button == EnumMouseButton.Right;
            if (!isLeft && !isRight) return;

            var plr = capi.World.Player;
            var ep = plr?.Entity;
            if (ep == null || !CanUseMod(plr)) return;
            var bs = plr.CurrentBlockSelection;
            // A selection that already lands on an overlay cell is left to OnInWorldAction, whose
            // carve path covers hits on overlay cells.
            if (bs?.Position != null && ClientOverlays.ContainsKey(bs.Position)) return;
            LogAimDebug("mousedown", ep, bs, isLeft, isRight, args.Handled);

            try
            {
                if (ep.Controls.ShiftKey)
                {
                    // While sneaking, only a left click does anything here (it clears);
                    // sneak+right paste is handled by HandleSneakGesture.
                    if (!isLeft || !TryAimOverlay(ep, out var aim)) return;
                    if (!OverlayBeatsVanilla(ep, bs, aim)) return;
                    args.Handled = true;
                    long now = Environment.TickCount64;
                    // A repeat inside 250 ms is dropped but still moves the timestamp. Clicks at
                    // 0, 200 and 400 ms send only the first, because each of the later ones is
                    // within 250 ms of the one before it.
                    if (now - lastLeftMs < 250) { lastLeftMs = now; return; }
                    lastLeftMs = now;
                    var ch = capi.Network.GetChannel(Key);
                    ch.SendPacket(new EditOverlayPacket
                    {
                        X = aim.Pos.X,
                        Y = aim.Pos.Y,
                        Z = aim.Pos.Z,
                        Clear = true
                    });
                    return;
                }
                if (!TryAimOverlay(ep, out var oAim)) return;
                if (!OverlayBeatsVanilla(ep, bs, oAim)) return;
                args.Handled = true;
                SendVoxelEdit(plr, oAim, isLeft, isRight);
            }
            catch (Exception e) { capi.Logger.Warning("[chiseleverywhere] OnMouseDown error: " + e); }
        }

        /// <summary>
        /// Detects press edges by comparing the current MouseButton state with the last tick. While
        /// the mod is unusable or the mouse is not grabbed it forgets the old state, so a button
        /// still held when those checks pass counts as a new press.
        /// </summary>
        void OnMousePollTick(float dt)
        {
            var plr = capi.World.Player;
            var ep = plr?.Entity;
            if (ep == null || !CanUseMod(plr))
            {
                polledLeftDown = polledRightDown = false;
                return;
            }
            if (!capi.Input.MouseGrabbed)
            {
                polledLeftDown = polledRightDown = false;
                return;
            }

            var mb = capi.Input.MouseButton;
            bool left = mb?.Left ?? false;
            bool right = mb?.Right ?? false;
            // Example: left goes true while polledLeftDown is false, so leftDown is true for this
            // tick only; it stays false until the button is released and pressed again.
            bool leftDown = left && !polledLeftDown;
            bool rightDown = right && !polledRightDown;
            polledLeftDown = left;
            polledRightDown = right;
            if (!leftDown && !rightDown) return;
            // When both buttons go down in the same tick, left (carve or clear) wins.
            if (leftDown && rightDown) rightDown = false;

            LogAimDebug("mousepoll", ep, plr.CurrentBlockSelection, leftDown, rightDown, false);
            try
            {
                var bs = plr.CurrentBlockSelection;
                if (ep.Controls.ShiftKey)
                {
                    if (!leftDown || !TryAimOverlay(ep, out var aim)) return;
                    if (!OverlayBeatsVanilla(ep, bs, aim)) return;
                    long now = Environment.TickCount64;
                    if (now - lastLeftMs < 250) { lastLeftMs = now; return; }
                    lastLeftMs = now;
                    var ch = capi.Network.GetChannel(Key);
                    ch.SendPacket(new EditOverlayPacket
                    {
                        X = aim.Pos.X,
                        Y = aim.Pos.Y,
                        Z = aim.Pos.Z,
                        Clear = true
                    });
                    return;
                }
                if (!TryAimOverlay(ep, out var oAim)) return;
                if (!OverlayBeatsVanilla(ep, bs, oAim)) return;
                // No event to mark handled on this route, so only the shared debounce stops a
                // second packet for the same click.
                SendVoxelEdit(plr, oAim, leftDown, rightDown);
            }
            catch (Exception e) { capi.Logger.Warning("[chiseleverywhere] mouse poll error: " + e); }
        }

        /// <summary>
        /// Writes one line per click while .chiseldebug is on, combining the raw button states with
        /// the full aim report.
        /// </summary>
        void LogAimDebug(string source, EntityPlayer ep, BlockSelection bs, bool left, bool right, bool handled)
        {
            if (!debugAim) return;
            capi.Logger.Notification("[chiseleverywhere] debug " + source +
                " left=" + left + " right=" + right +
                " shift=" + (ep?.Controls?.ShiftKey == true) +
                " grabbed=" + capi.Input.MouseGrabbed +
                " handled=" + handled +
                " mouse=" + MouseStateString(capi.Input.MouseButton) +
                " inworld=" + MouseStateString(capi.Input.InWorldMouseButton) +
                " " + BuildAimDebugReport(ep, bs));
        }

        /// <summary>
        /// Collects selection, camera source, ray, overlay hit and nearest overlay into one line
        /// for .chiselaim and debug logging.
        /// </summary>
        string BuildAimDebugReport(EntityPlayer ep, BlockSelection bs)
        {
            string selText = bs?.Position == null
                ? "sel=null"
                : "sel=" + bs.Position + " face=" + bs.Face;
            if (ep == null) return "aim ep=null overlays=" + ClientOverlays.Count + " " + selText;

            // The return value is ignored; cam and dir come back null when no ray exists, and the
            // text below prints "null" for them.
            TryGetAimRay(ep, out var cam, out var dir);
            string camSrc = HasCamSnapshot ? "snap" : "live";
            bool aimHit = TryAimOverlay(ep, out var aim);
            string nearest = cam != null ? NearestOverlayDebug(cam, dir) : "nearest=?";
            string aimText = aimHit
                ? "aim=hit pos=" + aim.Pos + " hit=" + aim.Hit + " place=" + aim.Place + " t=" + F(aim.T)
                : "aim=miss";

            return "aim overlays=" + ClientOverlays.Count + " " + selText +
                   " cam[" + camSrc + "]=" + (cam != null ? F(cam.X) + "," + F(cam.Y) + "," + F(cam.Z) : "null") +
                   " dir=" + (dir != null ? F(dir.X) + "," + F(dir.Y) + "," + F(dir.Z) : "null") +
                   " " + aimText + " " + nearest;
        }

        /// <summary>
        /// Overload without a direction, so only the distance to the nearest overlay is reported.
        /// </summary>
        string NearestOverlayDebug(Vec3d cam) => NearestOverlayDebug(cam, null);

        /// <summary>
        /// Picks the non-empty overlay whose cell centre is closest to the camera by squared
        /// distance. With a direction it also projects that centre onto the ray: for cam (0,0,0),
        /// dir (2,0,0) and cell (3,0,0), centre (3.5,0.5,0.5) gives along 3.5 and perp about 0.707.
        /// </summary>
        string NearestOverlayDebug(Vec3d cam, Vec3d dir)
        {
            BlockPos best = null;
            double bestD = double.MaxValue;
            foreach (var kv in ClientOverlays)
            {
                if (kv.Value == null || kv.Value.IsEmpty) continue;
                double dx = kv.Key.X + 0.5 - cam.X;
                double dy = kv.Key.Y + 0.5 - cam.Y;
                double dz = kv.Key.Z + 0.5 - cam.Z;
                double d = dx * dx + dy * dy + dz * dz;
                if (d >= bestD) continue;
                bestD = d;
                best = kv.Key;
            }
            if (best == null) return "nearest=null";
            string text = "nearest=" + best + " dist=" + F(Math.Sqrt(bestD));

            if (dir != null)
            {
                double dirSq = dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z;
                if (dirSq > 1e-9)
                {
                    double invLen = 1.0 / Math.Sqrt(dirSq);
                    double cx = best.X + 0.5 - cam.X;
                    double cy = best.Y + 0.5 - cam.Y;
                    double cz = best.Z + 0.5 - cam.Z;
                    double along = (cx * dir.X + cy * dir.Y + cz * dir.Z) * invLen;
                    double px = cam.X + dir.X * invLen * along;
                    double py = cam.Y + dir.Y * invLen * along;
                    double pz = cam.Z + dir.Z * invLen * along;
                    double pdx = best.X + 0.5 - px;
                    double pdy = best.Y + 0.5 - py;
                    double pdz = best.Z + 0.5 - pz;
                    double perp = Math.Sqrt(pdx * pdx + pdy * pdy + pdz * pdz);
                    text += " along=" + F(along) + " perp=" + F(perp);
                }
            }
            return text;
        }

        /// <summary>
        /// Three characters for left, middle and right, for example "L-R" when left and right are
        /// down.
        /// </summary>
        static string MouseStateString(MouseButtonState state)
        {
            if (state == null) return "null";
            return (state.Left ? "L" : "-") + (state.Middle ? "M" : "-") + (state.Right ? "R" : "-");
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in logs whatever the player's
        /// locale, with up to three decimals.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // sneak+right pastes the copied shape, sneak+left clears.
        void HandleSneakGesture(IClientPlayer plr, BlockSelection bs, bool left, bool right, ref EnumHandling handled)
        {
            // True when the vanilla selection sits on a cell that has an overlay entry, even an
            // empty one.
            bool overlayHere = bs?.Position != null && ClientOverlays.ContainsKey(bs.Position);

            if (left)
            {
                BlockPos clearPos = null;
                if (bs?.Position != null && ClientOverlays.ContainsKey(bs.Position))
                    clearPos = bs.Position; // sneak+left on an overlay clears it even when its hidden under a host block
                else if (TryAimOverlay(plr.Entity, out var aim))
                    clearPos = aim.Pos; // otherwise the overlay seen along the aim ray
                if (clearPos == null) return; // nothing of ours in view, vanilla acts

                // handled is set before the debounce, so a dropped repeat click is still kept from
                // vanilla breaking the block.
                handled = EnumHandling.PreventSubsequent;
                long now = Environment.TickCount64;
                if (now - lastLeftMs < 250) { lastLeftMs = now; return; }
                lastLeftMs = now;
                var ch = capi.Network.GetChannel(Key);
                ch.SendPacket(new EditOverlayPacket { X = clearPos.X, Y = clearPos.Y, Z = clearPos.Z, Clear = true });
                return;
            }

            // right: paste the copied shape at the targeted position
            if (bs?.Position == null) return; // aimed at air, let vanilla go on
            if (clipboard == null || clipboard.IsEmpty)
            {
                capi.TriggerIngameError(this, "noclip", "Copy a chiseled shape first (aim at one, press the copy key).");
                return;
            }
            // Paste is refused to vanilla when no overlay is here and the target is a microblock
            // or valid chisel material, so normal chiseling keeps working; an overlay cell always
            // pastes.
            var block = capi.World.BlockAccessor.GetBlock(bs.Position);
            bool isValid;
            try { isValid = ItemChisel.IsValidChiselingMaterial(capi, bs.Position, block, plr); }
            catch { isValid = false; } // never risk the sneak gesture on a gate query failure
            if (!overlayHere && (block is BlockMicroBlock || isValid))
                return; // an existing microblock or carve target, let vanilla chisel/place

            handled = EnumHandling.PreventSubsequent;
            long now2 = Environment.TickCount64;
            // Same debounce rule as clearing, with its own right-button timestamp.
            if (now2 - lastRightMs < 250) { lastRightMs = now2; return; }
            lastRightMs = now2;
            var ch2 = capi.Network.GetChannel(Key);
            // The clipboard arrays go into the packet as they are; the server replaces the whole
            // overlay with them.
            ch2.SendPacket(new PasteOverlayPacket
            {
                X = bs.Position.X, Y = bs.Position.Y, Z = bs.Position.Z,
                Cuboids = clipboard.Cuboids,
                MaterialCodes = clipboard.MaterialCodes
            });
        }

        // plain right adds voxels, plain left carves. prevent both so vanilla doesnt gobble them
        void HandleCarveGesture(IClientPlayer plr, EntityPlayer ep, BlockSelection bs, bool left, bool right, ref EnumHandling handled)
        {
            // Four cases. With no ray hit and no selection on an overlay, vanilla acts. With a ray
            // hit but a selection elsewhere, the overlay must be no farther than the vanilla hit.
            // With a selection on an overlay but no ray hit, aim falls back to the selection
            // geometry. Otherwise the ray hit is used.
            bool hasOverlayAim = TryAimOverlay(ep, out var aim);
            bool onOverlayCell = bs?.Position != null
                && ClientOverlays.TryGetValue(bs.Position, out var selOv) && selOv != null && !selOv.IsEmpty;
            if (!hasOverlayAim && !onOverlayCell) return;
            if (hasOverlayAim && !onOverlayCell && !OverlayBeatsVanilla(ep, bs, aim))
                return;

            // Set before the fallback aim, so a click on an overlay cell never reaches vanilla
            // even when the fallback finds no voxel.
            handled = EnumHandling.PreventSubsequent;
            if (!hasOverlayAim && onOverlayCell)
                hasOverlayAim = TrySelectionOverlayAim(bs, left, out aim);
            if (!hasOverlayAim) return;
            SendVoxelEdit(plr, aim, left, right);
        }

        /// <summary>
        /// Debounces 200 ms per button, then works out the grid-aligned corner to edit. Left carves
        /// at the hit voxel snapped to the chisel size. Right steps one brush width from the hit
        /// through the face toward Place, and Add is true only for right.
        /// </summary>
        void SendVoxelEdit(IClientPlayer plr, OverlayAim aim, bool left, bool right)
        {
            long now = Environment.TickCount64;
            if (left)
            {
                if (now - lastLeftMs < 200) { lastLeftMs = now; return; }
                lastLeftMs = now;
            }
            else
            {
                if (now - lastRightMs < 200) { lastRightMs = now; return; }
                lastRightMs = now;
            }

            int size = ChiselSize(plr);
            Vec3i modified;
            if (left)
            {
                modified = SnapToGrid(aim.Hit, size);
            }
            else
            {
                Vec3i cell = SnapToGrid(aim.Hit, size);
                // Place is Hit moved one voxel across the struck face, so this is a unit offset
                // along one axis.
                Vec3i step = new Vec3i(aim.Place.X - aim.Hit.X, aim.Place.Y - aim.Hit.Y, aim.Place.Z - aim.Hit.Z);
                // Example with size 4, Hit (5,9,2) and Place (5,10,2): cell (4,8,0), step (0,1,0),
                // so the added brush starts at (4,12,0).
                modified = new Vec3i(cell.X + step.X * size, cell.Y + step.Y * size, cell.Z + step.Z * size);
                // A brush whose corner leaves 0..15 is dropped, since one overlay edits only its
                // own cell; with size 4 and Hit y 13, the corner would be y 16.
                if (modified.X < 0 || modified.X > 15 || modified.Y < 0 || modified.Y > 15 || modified.Z < 0 || modified.Z > 15)
                    return;
            }

            var ch = capi.Network.GetChannel(Key);
            ch.SendPacket(new EditVoxelPacket
            {
                X = aim.Pos.X,
                Y = aim.Pos.Y,
                Z = aim.Pos.Z,
                Vx = modified.X,
                Vy = modified.Y,
                Vz = modified.Z,
                Size = size,
                Add = right
            });
        }

        // selection-geometry aim, used when the ray misses
        bool TrySelectionOverlayAim(BlockSelection bs, bool left, out OverlayAim aim)
        {
            aim = null;
            if (bs?.Position == null || bs.HitPosition == null) return false;
            if (!ClientOverlays.TryGetValue(bs.Position, out var ov) || ov == null || ov.IsEmpty) return false;

            int hx = ClampVoxel((int)Math.Floor(bs.HitPosition.X * OverlayVoxels.GRID));
            int hy = ClampVoxel((int)Math.Floor(bs.HitPosition.Y * OverlayVoxels.GRID));
            int hz = ClampVoxel((int)Math.Floor(bs.HitPosition.Z * OverlayVoxels.GRID));
            Vec3i hit = new Vec3i(hx, hy, hz);

            Vec3i place = hit;
            // Null when the selection has no face, in which case Place stays equal to Hit.
            Vec3i fn = bs.Face?.Normali;
            if (bs.Face != null)
            {
                place = new Vec3i(hx + fn.X, hy + fn.Y, hz + fn.Z);
            }

            OverlayVoxels.ToVoxels(ov.Cuboids, out var solid, out _);
            if (left)
            {
                // A carve on an empty voxel moves to the nearest solid voxel within two steps, so
                // clicks that land just off the shape's surface still carve.
                if (!solid[hit.X, hit.Y, hit.Z])
                    hit = NearestSolidVoxel(solid, hit, 2);
                // NearestSolidVoxel returns (-1,-1,-1) when it finds nothing, so a negative X
                // means no target.
                if (hit.X < 0) return false; // nothing solid near the click
            }

            // T is 0 because this aim does not come from the ray distance.
            aim = new OverlayAim { Pos = bs.Position, Hit = hit, Place = place, T = 0 };
            return true;
        }

        static int ClampVoxel(int v) => v < 0 ? 0 : (v > 15 ? 15 : v);

        /// <summary>
        /// Scans the cube of the given radius around center, clipped to 0..15, and keeps the solid
        /// voxel with the smallest squared distance. On ties the first found in x, y, z loop order
        /// wins, and (-1,-1,-1) means none.
        /// </summary>
        static Vec3i NearestSolidVoxel(bool[,,] solid, Vec3i center, int radius)
        {
            Vec3i best = new Vec3i(-1, -1, -1);
            int bestD = int.MaxValue;
            for (int x = Math.Max(0, center.X - radius); x <= Math.Min(15, center.X + radius); x++)
                for (int y = Math.Max(0, center.Y - radius); y <= Math.Min(15, center.Y + radius); y++)
                    for (int z = Math.Max(0, center.Z - radius); z <= Math.Min(15, center.Z + radius); z++)
                    {
                        if (!solid[x, y, z]) continue;
                        int dx = x - center.X, dy = y - center.Y, dz = z - center.Z;
                        int d = dx * dx + dy * dy + dz * dz;
                        if (d < bestD) { bestD = d; best = new Vec3i(x, y, z); }
                    }
            return best;
        }

        // closest overlay hit the player ray meets
        bool TryAimOverlay(EntityPlayer ep, out OverlayAim best)
        {
            best = null;
            if (ep == null || ClientOverlays.Count == 0) return false;
            if (!TryGetAimRay(ep, out var cam, out var dir)) return false;
            double dirLenSq = dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z;
            // A zero-length direction cannot be normalized, so there is no aim.
            if (dirLenSq < 1e-9) return false;
            double invLen = 1.0 / Math.Sqrt(dirLenSq);
            double reach = capi.World?.Player?.WorldData?.PickingRange ?? 4.5;
            double reachSq = reach * reach;
            foreach (var kv in ClientOverlays)
            {
                var pos = kv.Key;
                var ov = kv.Value;
                if (ov == null || ov.IsEmpty) continue;
                double dx = pos.X + 0.5 - cam.X;
                double dy = pos.Y + 0.5 - cam.Y;
                double dz = pos.Z + 0.5 - cam.Z;
                if (dx * dx + dy * dy + dz * dz > reachSq) continue;
                OverlayVoxels.ToVoxels(ov.Cuboids, out var solid, out _);
                if (!OverlayVoxels.RayMarch(cam, dir, pos, solid, out var hit, out var place)) continue;
                // Voxel centres sit at (index + 0.5) / GRID inside the cell, so the hit is
                // measured from the middle of the struck voxel.
                double bx = pos.X + (hit.X + 0.5) / OverlayVoxels.GRID - cam.X;
                double by = pos.Y + (hit.Y + 0.5) / OverlayVoxels.GRID - cam.Y;
                double bz = pos.Z + (hit.Z + 0.5) / OverlayVoxels.GRID - cam.Z;
                double along = (bx * dir.X + by * dir.Y + bz * dir.Z) * invLen;
                if (along < 0 || along > reach) continue;
                if (best != null && along >= best.T) continue;
                best = new OverlayAim { Pos = pos, Hit = hit, Place = place, T = along };
            }
            return best != null;
        }

        // the overlay cell and voxel corner currently aimed at
        public bool TryGetAimHighlight(out BlockPos cell, out Vec3i corner, out int size)
        {
            // Defaults give callers a null cell and corner and size 1 whenever this returns false.
            cell = null;
            corner = null;
            size = 1;
            var plr = capi?.World?.Player;
            var ep = plr?.Entity;
            if (ep == null || !CanUseMod(plr)) return false;
            // No highlight while sneaking, because sneak clicks paste or clear whole overlays
            // rather than edit voxels.
            if (ep.Controls.ShiftKey) return false;
            if (!TryAimOverlay(ep, out var aim)) return false;
            if (!OverlayBeatsVanilla(ep, plr.CurrentBlockSelection, aim))
                return false; // real block aim stays with the vanilla line
            size = ChiselSize(plr);
            // The corner is snapped exactly as SendVoxelEdit snaps it, so the highlight matches
            // the brush an edit would use.
            corner = SnapToGrid(aim.Hit, size);
            cell = aim.Pos;
            return true;
        }

        /// <summary>
        /// Integer division rounds non-negative coordinates down to a multiple of size: with size
        /// 4, 7 becomes 4; with size 8, 15 becomes 8.
        /// </summary>
        static Vec3i SnapToGrid(Vec3i v, int size)
        {
            if (size <= 1) return v;
            return new Vec3i(
                v.X / size * size,
                v.Y / size * size,
                v.Z / size * size);
        }

        /// <summary>
        /// True when there is no vanilla selection or it is the overlay's own cell. Otherwise it
        /// compares the overlay's T with the camera's straight-line distance to the vanilla hit
        /// point, or to the block centre when HitPosition is missing. The 0.01 margin lets the
        /// overlay win near-ties, for example T 2.30 against host 2.295.
        /// </summary>
        bool OverlayBeatsVanilla(EntityPlayer ep, BlockSelection bs, OverlayAim aim)
        {
            if (bs?.Position == null || aim == null) return true;
            if (aim.Pos != null && bs.Position.X == aim.Pos.X && bs.Position.Y == aim.Pos.Y && bs.Position.Z == aim.Pos.Z)
                return true;
            if (!TryGetAimRay(ep, out var cam, out _)) return true;
            double bx = bs.Position.X + (bs.HitPosition?.X ?? 0.5) - cam.X;
            double by = bs.Position.Y + (bs.HitPosition?.Y ?? 0.5) - cam.Y;
            double bz = bs.Position.Z + (bs.HitPosition?.Z ?? 0.5) - cam.Z;
            double host = Math.Sqrt(bx * bx + by * by + bz * bz);
            return aim.T <= host + 0.01;
        }

        static int ChiselSize(IClientPlayer plr)
        {
            var stack = plr?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            int mode = stack?.Attributes?.GetInt("toolMode", 0) ?? 0;
            // toolMode 0..3 maps to brush widths 1, 2, 4 and 8; a missing or out-of-range mode
            // gives 1.
            return (mode >= 0 && mode <= 3) ? (1 << mode) : 1;
        }

        void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
        {
            // MarkedDirty events are skipped; any other reason reloads this chunk's overlays from
            // its mod data.
            if (reason == EnumChunkDirtyReason.MarkedDirty) return;
            LoadChunkOverlaysToClient(chunkCoord.X, chunkCoord.Y, chunkCoord.Z, chunk);
        }

        void OnChunkOverlayData(ChunkOverlayData msg)
        {
            try
            {
                var chunk = capi.World.BlockAccessor.GetChunk(msg.chunkX, msg.chunkY, msg.chunkZ);
                // Stored in the chunk so later dirty reloads see the same data; the payload is
                // also passed directly, so overlays register even when the client does not have
                // the chunk.
                chunk?.SetModdata(Key, msg.Data);
                LoadChunkOverlaysToClient(msg.chunkX, msg.chunkY, msg.chunkZ, chunk, msg.Data);
            }
            catch (Exception e)
            {
                capi.Logger.Warning("[chiseleverywhere] chunk sync error: " + e);
            }
        }

        /// <summary>
        /// Rebuilds one chunk's share of ClientOverlays from serialized data. Missing or unreadable
        /// data counts as an empty dictionary, which removes every overlay this chunk had, and
        /// entries equal to the current ones leave the collision and render state alone.
        /// </summary>
        void LoadChunkOverlaysToClient(int cx, int cy, int cz, IWorldChunk chunk, byte[] dataOverride = null)
        {
            byte[] data = dataOverride ?? chunk?.GetModdata(Key);
            Dictionary<int, ChiselOverlay> dict = null;
            if (data != null)
            {
                try { dict = SerializerUtil.Deserialize<Dictionary<int, ChiselOverlay>>(data); }
                catch { dict = null; }
            }
            if (dict == null) dict = new Dictionary<int, ChiselOverlay>();

            var incoming = new Dictionary<BlockPos, ChiselOverlay>();
            foreach (var kv in dict)
            {
                UnpackLocal(kv.Key, out int lx, out int ly, out int lz);
                // Local index to world cell: chunk (1,0,2) with local (3,5,7) gives world
                // (35,5,71).
                incoming[new BlockPos(cx * CS + lx, cy * CS + ly, cz * CS + lz)] = kv.Value;
            }

            // dirty fires a lot without a real content change, so unchanged cells stay alone
            List<BlockPos> stale = null;
            foreach (var key in ClientOverlays.Keys)
            {
                // Shifting right by 5 turns a world coordinate into its 32-wide chunk coordinate,
                // so only this chunk's keys are checked.
                if (key.X >> 5 != cx || key.Y >> 5 != cy || key.Z >> 5 != cz) continue;
                if (!incoming.ContainsKey(key)) (stale ?? (stale = new List<BlockPos>())).Add(key);
            }
            if (stale != null)
            {
                foreach (var key in stale)
                {
                    ClientOverlays.Remove(key);
                    collisionCache?.TryRemove(new CellKey(key.X, key.Y, key.Z), out _);
                    renderer?.Invalidate(key);
                }
            }
            foreach (var kv in incoming)
            {
                if (ClientOverlays.TryGetValue(kv.Key, out var prev) && SameContent(prev, kv.Value))
                    continue;
                ClientOverlays[kv.Key] = kv.Value;
                if (collisionCache != null)
                {
                    var ck = new CellKey(kv.Key.X, kv.Key.Y, kv.Key.Z);
                    // An empty overlay still stays in ClientOverlays but loses its collision
                    // entry, so it is neither solid nor retains heat.
                    if (kv.Value != null && !kv.Value.IsEmpty)
                        collisionCache[ck] = new CellData(kv.Value.ToCollisionBoxes(), kv.Value.ComputeRetentionHeat(api.World));
                    else collisionCache.TryRemove(ck, out _);
                }
                renderer?.Invalidate(kv.Key);
            }
        }

        /// <summary>
        /// Compares both arrays element by element, counting null arrays as empty; a null overlay
        /// never matches, so it is always reapplied.
        /// </summary>
        static bool SameContent(ChiselOverlay a, ChiselOverlay b)
        {
            if (a == null || b == null) return false;
            var ca = a.Cuboids ?? Array.Empty<uint>();
            var cb = b.Cuboids ?? Array.Empty<uint>();
            if (ca.Length != cb.Length) return false;
            for (int i = 0; i < ca.Length; i++) if (ca[i] != cb[i]) return false;
            var ma = a.MaterialCodes ?? Array.Empty<string>();
            var mb = b.MaterialCodes ?? Array.Empty<string>();
            if (ma.Length != mb.Length) return false;
            for (int i = 0; i < ma.Length; i++) if (ma[i] != mb[i]) return false;
            return true;
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            base.StartServerSide(sapi);
            this.sapi = sapi;
            // The server has its own collision cache, filled when chunk columns load and kept
            // current by SaveChunkOverlays.
            collisionCache = OverlayCollision.CreateServer();
            serverChannel = sapi.Network.GetChannel(Key);
            serverChannel.SetMessageHandler<EditOverlayPacket>(OnEditOverlay);
            serverChannel.SetMessageHandler<PasteOverlayPacket>(OnPasteOverlay);
            serverChannel.SetMessageHandler<EditVoxelPacket>(OnEditVoxel);
            sapi.Event.ChunkColumnLoaded += OnServerChunkColumnLoaded;
            sapi.Event.ChunkColumnUnloaded += OnServerChunkColumnUnloaded;
            sapi.Logger.Notification("[chiseleverywhere] server ready, edit handler registered");
        }

        /// <summary>
        /// Fills the server collision cache from each chunk in a loaded column: chunkCoord.Y is the
        /// column's Z, and the array index is the chunk's Y. A chunk whose data will not
        /// deserialize is skipped without affecting the others.
        /// </summary>
        void OnServerChunkColumnLoaded(Vec2i chunkCoord, IWorldChunk[] chunks)
        {
            if (collisionCache == null || chunks == null) return;
            try
            {
                int cx = chunkCoord.X;
                int cz = chunkCoord.Y;
                for (int lcy = 0; lcy < chunks.Length; lcy++)
                {
                    var chunk = chunks[lcy];
                    byte[] data = chunk?.GetModdata(Key);
                    if (data == null) continue;
                    Dictionary<int, ChiselOverlay> dict;
                    try { dict = SerializerUtil.Deserialize<Dictionary<int, ChiselOverlay>>(data); }
                    catch { continue; }
                    if (dict == null) continue;
                    foreach (var kv in dict)
                    {
                        if (kv.Value == null || kv.Value.IsEmpty) continue;
                        UnpackLocal(kv.Key, out int lx, out int ly, out int lz);
                        collisionCache[new CellKey(cx * CS + lx, lcy * CS + ly, cz * CS + lz)] =
                            new CellData(kv.Value.ToCollisionBoxes(), kv.Value.ComputeRetentionHeat(api.World));
                    }
                }
            }
            catch (Exception e) { sapi.Logger.Warning("[chiseleverywhere] chunk-load collision error: " + e); }
        }

        /// <summary>
        /// Drops collision entries for every cell in the unloaded chunk; Keys on a
        /// ConcurrentDictionary enumerates a snapshot, so removing during the loop does not disturb
        /// it.
        /// </summary>
        void OnServerChunkColumnUnloaded(Vec3i chunkCoord)
        {
            if (collisionCache == null) return;
            int cx = chunkCoord.X, cy = chunkCoord.Y, cz = chunkCoord.Z;
            foreach (var key in collisionCache.Keys)
                if (key.X >> 5 == cx && key.Y >> 5 == cy && key.Z >> 5 == cz)
                    collisionCache.TryRemove(key, out _);
        }

        void OnPasteOverlay(IServerPlayer fromPlayer, PasteOverlayPacket p)
        {
            try { PasteOverlayImpl(fromPlayer, p); }
            catch (Exception e) { sapi.Logger.Warning("[chiseleverywhere] paste error: " + e); }
        }

        /// <summary>
        /// Replaces the whole overlay at the target cell. Outside creative mode the player must
        /// hold one of each distinct material, and exactly one item per material is taken however
        /// many voxels use it. When anything is missing the error lists it and nothing is taken.
        /// </summary>
        void PasteOverlayImpl(IServerPlayer fromPlayer, PasteOverlayPacket p)
        {
            if (p.Cuboids == null || p.Cuboids.Length == 0) return;
            var pos = new BlockPos(p.X, p.Y, p.Z);
            if (!MayEditCell(fromPlayer, pos)) return;
            var ov = new ChiselOverlay { Cuboids = p.Cuboids, MaterialCodes = p.MaterialCodes ?? new string[0] };

            if (fromPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                var needed = new HashSet<CollectibleObject>();
                foreach (var code in new HashSet<string>(ov.MaterialCodes ?? new string[0]))
                {
                    var b = sapi.World.GetBlock(new AssetLocation(code));
                    // Unknown codes and block id 0 need no material.
                    if (b == null || b.Id == 0) continue;
                    // The set removes duplicates, so two codes that pick to the same item cost
                    // that item only once.
                    needed.Add(MaterialCollectible(b, pos));
                }
                var missing = new List<string>();
                foreach (var c in needed)
                    if (!HasCollectibleInInventory(fromPlayer, c))
                        missing.Add(c.Code?.ToString() ?? "?");
                if (missing.Count > 0)
                {
                    fromPlayer.SendIngameError("nomaterials", "Missing material blocks: " + string.Join(", ", missing));
                    return;
                }
                foreach (var c in needed) TakeOneCollectibleFromInventory(fromPlayer, c);
            }

            SetOverlay(pos, ov);
            sapi.Logger.Notification("[chiseleverywhere] pasted overlay at " + pos + " (" + ov.Cuboids.Length + " cuboids)");
        }

        // prefer the pick block item, fall back to the block itself
        CollectibleObject MaterialCollectible(Block b, BlockPos pos)
        {
            try
            {
                var pick = b.OnPickBlock(sapi.World, pos);
                if (pick?.Collectible != null) return pick.Collectible;
            }
            catch { }
            return b;
        }

        /// <summary>
        /// Searches only player inventories (InventoryBasePlayer), matching the collectible by
        /// reference.
        /// </summary>
        static bool HasCollectibleInInventory(IServerPlayer player, CollectibleObject want)
        {
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (!(inv is InventoryBasePlayer)) continue;
                foreach (var slot in inv)
                    if (slot?.Itemstack?.Collectible == want && slot.Itemstack.StackSize > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes one item from the first matching slot found in the same search order as
        /// HasCollectibleInInventory and marks it dirty so the change is sent on.
        /// </summary>
        static void TakeOneCollectibleFromInventory(IServerPlayer player, CollectibleObject want)
        {
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (!(inv is InventoryBasePlayer)) continue;
                foreach (var slot in inv)
                {
                    if (slot?.Itemstack?.Collectible != want || slot.Itemstack.StackSize <= 0) continue;
                    slot.TakeOut(1);
                    slot.MarkDirty();
                    return;
                }
            }
        }

        void OnEditVoxel(IServerPlayer fromPlayer, EditVoxelPacket p)
        {
            try { EditVoxelImpl(fromPlayer, p); }
            catch (Exception e) { sapi.Logger.Warning("[chiseleverywhere] editvoxel error: " + e); }
        }

        /// <summary>
        /// Edits only an existing non-empty overlay. It expands the cuboids to a voxel grid,
        /// applies the brush clamped to 1..GRID, repacks, and saves only when SetBlock reports a
        /// change; carving the last voxel removes the entry entirely.
        /// </summary>
        void EditVoxelImpl(IServerPlayer fromPlayer, EditVoxelPacket p)
        {
            var pos = new BlockPos(p.X, p.Y, p.Z);
            if (!MayEditCell(fromPlayer, pos)) return;
            var dict = GetChunkOverlays(pos);
            if (dict == null) return;
            int idx = ToLocalIndex(pos);
            if (!dict.TryGetValue(idx, out var ov) || ov == null || ov.IsEmpty) return;

            OverlayVoxels.ToVoxels(ov.Cuboids, out var solid, out var mats);

            int size = p.Size;
            if (size < 1) size = 1;
            if (size > OverlayVoxels.GRID) size = OverlayVoxels.GRID;

            // Passed to SetBlock as its fill value.
            byte fill = 0;
            bool changed = OverlayVoxels.SetBlock(solid, mats, new Vec3i(p.Vx, p.Vy, p.Vz), size, p.Add, fill);
            if (!changed) return;

            uint[] cuboids = OverlayVoxels.Repack(solid, mats);
            if (cuboids.Length == 0)
            {
                dict.Remove(idx);
                SaveChunkOverlays(dict, pos);
                sapi.Logger.Notification("[chiseleverywhere] carved away last voxel at " + pos);
                return;
            }

            ov.Cuboids = cuboids;
            dict[idx] = ov;
            SaveChunkOverlays(dict, pos);
        }

        // tool, game mode, reach and claim checks for an overlay cell edit
        bool MayEditCell(IServerPlayer player, BlockPos pos)
        {
            var ep = player?.Entity;
            if (ep == null) return false;
            var mode = player.WorldData.CurrentGameMode;
            if (mode == EnumGameMode.Spectator) return false;
            var held = player.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            if (mode != EnumGameMode.Creative && !(held?.Collectible is ItemChiselCE && ItemChiselCE.IsEnabled(held))) return false;
            double ex = ep.Pos.X + ep.LocalEyePos.X, ey = ep.Pos.Y + ep.LocalEyePos.Y, ez = ep.Pos.Z + ep.LocalEyePos.Z;
            // Per-axis distance outside the box, or zero inside: eye x 10.2 against cell x 12
            // gives max(0, max(1.8, -2.8)) = 1.8.
            double dx = Math.Max(0, Math.Max(pos.X - ex, ex - (pos.X + 1)));
            double dy = Math.Max(0, Math.Max(pos.Y - ey, ey - (pos.Y + 1)));
            double dz = Math.Max(0, Math.Max(pos.Z - ez, ez - (pos.Z + 1)));
            double range = player.WorldData.PickingRange;
            if (dx * dx + dy * dy + dz * dz > range * range) return false;
            return sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak);
        }

        void OnEditOverlay(IServerPlayer fromPlayer, EditOverlayPacket p)
        {
            try { EditOverlayImpl(fromPlayer, p); }
            catch (Exception e) { sapi.Logger.Warning("[chiseleverywhere] edit error: " + e); }
        }

        void EditOverlayImpl(IServerPlayer fromPlayer, EditOverlayPacket p)
        {
            var pos = new BlockPos(p.X, p.Y, p.Z);
            if (!MayEditCell(fromPlayer, pos)) return;
            // Clearing is allowed in any mode that passed MayEditCell; stamping the test shape
            // below needs creative mode.
            if (p.Clear)
            {
                SetOverlay(pos, null);
                sapi.Logger.Notification("[chiseleverywhere] cleared overlay at " + pos);
                return;
            }
            if (fromPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative) return;
            string material = "game:rock-granite";
            var held = fromPlayer.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            var heldBlock = held?.Block;
            // Only a held block drawn as TransparentCube replaces the default granite material.
            if (heldBlock != null && heldBlock.DrawType == EnumDrawType.TransparentCube && heldBlock.Id != 0)
                material = heldBlock.Code.ToString();

            // test shape: a thin plate with a pole, pixel 0 is min edge, 16 is full cube
            var ov = new ChiselOverlay
            {
                MaterialCodes = new[] { material },
                Cuboids = new[]
                {
                    BlockEntityMicroBlock.ToUint(2, 0, 2, 14, 3, 14, 0), // 2-14 wide, 0-3 tall
                    BlockEntityMicroBlock.ToUint(2, 0, 2, 5, 16, 5, 0)   // 2-5, full height
                }
            };
            SetOverlay(pos, ov);
            sapi.Logger.Notification("[chiseleverywhere] stamped overlay at " + pos + " material=" + material);
        }

        /// <summary>
        /// A null or empty overlay removes the cell's entry, so empty overlays are never stored.
        /// </summary>
        public void SetOverlay(BlockPos pos, ChiselOverlay overlay)
        {
            var dict = GetChunkOverlays(pos);
            if (dict == null) return;
            int lidx = ToLocalIndex(pos);
            if (overlay == null || overlay.IsEmpty) dict.Remove(lidx);
            else dict[lidx] = overlay;
            SaveChunkOverlays(dict, pos);
        }

        /// <summary>
        /// Returns null when the chunk is not loaded, and callers then abort; missing or unreadable
        /// data yields an empty dictionary, so the next save replaces unreadable data.
        /// </summary>
        Dictionary<int, ChiselOverlay> GetChunkOverlays(BlockPos pos)
        {
            var chunk = api.World.BlockAccessor.GetChunkAtBlockPos(pos);
            if (chunk == null) return null;
            byte[] data = chunk.GetModdata(Key);
            if (data == null) return new Dictionary<int, ChiselOverlay>();
            try { return SerializerUtil.Deserialize<Dictionary<int, ChiselOverlay>>(data) ?? new Dictionary<int, ChiselOverlay>(); }
            catch { return new Dictionary<int, ChiselOverlay>(); }
        }

        /// <summary>
        /// The single write path: serializes the whole chunk dictionary, stores it in the chunk,
        /// broadcasts it to every client, updates the collision entry for this one cell and then
        /// asks rooms to recompute.
        /// </summary>
        void SaveChunkOverlays(Dictionary<int, ChiselOverlay> dict, BlockPos pos)
        {
            int cx = pos.X / CS, cy = pos.Y / CS, cz = pos.Z / CS;
            var chunk = api.World.BlockAccessor.GetChunk(cx, cy, cz);
            byte[] data = SerializerUtil.Serialize(dict);
            chunk?.SetModdata(Key, data);
            serverChannel?.BroadcastPacket(new ChunkOverlayData { chunkX = cx, chunkY = cy, chunkZ = cz, Data = data });
            if (collisionCache != null)
            {
                var k = new CellKey(pos.X, pos.Y, pos.Z);
                if (dict.TryGetValue(ToLocalIndex(pos), out var ov) && ov != null && !ov.IsEmpty)
                    collisionCache[k] = new CellData(ov.ToCollisionBoxes(), ov.ComputeRetentionHeat(api.World));
                else
                    collisionCache.TryRemove(k, out _);
            }
            InvalidateRoomCache(cx, cy, cz);
        }

        // overlay edits dont change blocks, so vanilla leaves rooms alone
        void InvalidateRoomCache(int cx, int cy, int cz)
        {
            if (sapi == null) return;
            try
            {
                if (roomInvalidator == null)
                {
                    var rr = sapi.ModLoader.GetModSystem<RoomRegistry>(true);
                    if (rr == null) { roomInvalidateChecked = true; return; }
                    var mi = typeof(RoomRegistry).GetMethod("Event_ChunkDirty",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (mi == null) { roomInvalidateChecked = true; return; }
                    roomRegistry = rr;
                    roomInvalidator = mi;
                }
                var wc = sapi.WorldManager.GetChunk(cx, cy, cz);
                if (wc == null) return;
                roomInvalidator.Invoke(roomRegistry,
                    new object[] { new Vec3i(cx, cy, cz), wc, EnumChunkDirtyReason.MarkedDirty });
            }
            catch (Exception e)
            {
                if (!roomInvalidateChecked)
                {
                    roomInvalidateChecked = true;
                    api.Logger.Warning("[chiseleverywhere] room sealing: could not invalidate room cache ("
                        + e.Message + "); rooms will refresh on the next block change instead.");
                }
            }
        }

        /// <summary>
        /// Packs local y, z and x into bits 16, 8 and 0: world (35,5,71) gives local (3,5,7), which
        /// becomes 5&lt;&lt;16 | 7&lt;&lt;8 | 3 = 329475; UnpackLocal reverses it.
        /// </summary>
        static int ToLocalIndex(BlockPos pos) => (pos.Y % CS) << 16 | (pos.Z % CS) << 8 | (pos.X % CS);
        static void UnpackLocal(int idx, out int x, out int y, out int z) { x = idx & 255; z = (idx >> 8) & 255; y = (idx >> 16) & 255; }

        /// <summary>
        /// Unhooks input and chunk events for whichever side this instance served, clears that
        /// side's collision store and disposes the renderer. Harmony is unpatched only when the
        /// count of live instances reaches zero.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (capi != null)
            {
                capi.Event.MouseDown -= OnMouseDown;
                capi.Input.InWorldAction -= OnInWorldAction;
                if (mousePollListenerId != 0) capi.Event.UnregisterGameTickListener(mousePollListenerId);
                OverlayCollision.ClearClient();
            }
            if (sapi != null)
            {
                sapi.Event.ChunkColumnLoaded -= OnServerChunkColumnLoaded;
                sapi.Event.ChunkColumnUnloaded -= OnServerChunkColumnUnloaded;
                OverlayCollision.ClearServer();
            }
            renderer?.Dispose();
            lock (patchLock)
            {
                if (liveInstances > 0) liveInstances--;
                if (liveInstances == 0 && sharedHarmony != null)
                {
                    try { sharedHarmony.UnpatchAll(HarmonyId); }
                    catch (Exception e) { api?.Logger?.Warning("[chiseleverywhere] collision unpatch error: " + e); }
                    sharedHarmony = null;
                    collisionPatched = false;
                }
            }
        }

        /// <summary>
        /// One ray or selection hit: Pos is the overlay cell, Hit the struck voxel, Place the empty
        /// neighbour across the struck face, and T the distance along the ray (0 for
        /// selection-based aims).
        /// </summary>
        class OverlayAim
        {
            public BlockPos Pos;
            public Vec3i Hit;
            public Vec3i Place;
            public double T;
        }
    }
}
