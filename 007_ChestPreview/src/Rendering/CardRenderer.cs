/*
 * Builds and caches one texture per block position showing a storage block's contents as a grid of
 * item icons with total counts. TryGetOrCreateCardTexture first resolves the contents. These come
 * from a bag held in ground storage, from a bloomery or forge through its serialized tree, or from
 * the block's container interface. Equivalent stacks are then merged, sorted by total count, laid
 * out, and summarised as a fingerprint string, and the texture is recomposed only when that string
 * changes. Icons are rendered asynchronously into the item atlas, with the stack's plain atlas
 * position used until they are ready. A version counter bumped on each finished render is part of
 * every fingerprint, so cards redraw once their icons arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Cairo;
using ChestPreview.Configs;
using ChestPreview.Models;
using ChestPreview.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChestPreview.Rendering;

internal class CardRenderer : IDisposable
{
    /// <summary>
    /// Pixel size requested when a stack is rendered into the item atlas.
    /// </summary>
    private static readonly int rendered_icon_size = 64;
    private static readonly float hud_z = 0f;
    private static readonly double hud_outer_alpha = 0.36;
    /// <summary>
    /// Layout constants in pixels: each cell is 72×86 with 6 px between cells and 10 px of padding
    /// around the grid, so three columns give 10*2 + 3*72 + 2*6 = 248 px of width.
    /// </summary>
    private static readonly float cell_padding = 10;
    private static readonly float cell_gap = 6;
    private static readonly float cell_width = 72;
    private static readonly float cell_height = 86;
    private static readonly float icon_size = 64;
    private static readonly double count_font_size = 20;
    private static readonly float count_anchor_inset = 2;

    private readonly ICoreClientAPI api;
    private readonly Config config;
    /// <summary>
    /// Scratch tree reused for every bloomery or forge serialization; it is cleared before each
    /// use.
    /// </summary>
    private readonly TreeAttribute tempTree;
    /// <summary>
    /// One 64-slot inventory shared by all bloomery and forge targets, so an inventory returned for
    /// one target is overwritten by the next resolution.
    /// </summary>
    private readonly InventoryGeneric sharedPreviewInventory;
    /// <summary>
    /// Cached card per block position, keyed by CreateTargetKey as "X:Y:Z".
    /// </summary>
    private readonly Dictionary<string, CachedCardTexture> cardTextureByTarget;
    /// <summary>
    /// LoadedTexture wrappers around raw atlas texture ids, keyed by id; Dispose clears these
    /// without disposing them.
    /// </summary>
    private readonly Dictionary<int, LoadedTexture> atlasTextureById;
    private readonly Dictionary<string, RenderedIconEntry> renderedIconByStack;
    /// <summary>
    /// Incremented by each finished icon render and written into every fingerprint, so any card
    /// built before an icon finished no longer matches.
    /// </summary>
    private int iconRenderVersion;

    public CardRenderer(ICoreClientAPI api, Config config)
    {
        this.api = api;
        this.config = config;
        tempTree = new TreeAttribute();
        sharedPreviewInventory = new InventoryGeneric(64, "inventory-preview", null, null);
        cardTextureByTarget = new Dictionary<string, CachedCardTexture>();
        atlasTextureById = new Dictionary<int, LoadedTexture>();
        renderedIconByStack = new Dictionary<string, RenderedIconEntry>();
    }

    /// <summary>
    /// Size of a one-cell card: 10*2 + 72 = 92 wide and 10*2 + 86 = 106 high.
    /// </summary>
    public static float Width => GetCardWidth(1);
    public static float Height => GetCardHeight(1);

    public bool TryGetOrCreateCardTexture(PreviewTarget target, out LoadedTexture texture)
    {
        // Uses the column count configured for the target's preview mode.
        return TryGetOrCreateCardTexture(target, GetDefaultMaxColumns(target), out texture);
    }

    public bool TryGetOrCreateCardTexture(PreviewTarget target, int maxColumns, out LoadedTexture texture)
    {
        texture = null;

        // A bag held in ground storage is handled before the GroundStorageOnlyContainers check and
        // before the player access check, so its contents are shown regardless of either.
        if (TryResolveHeldBagContents(target.BlockEntity, out var heldBagContents))
        {
            // Uses the same position key as the normal path, so a ground storage block has one
            // cache entry whichever path fills it.
            var heldBagTargetKey = CreateTargetKey(target.BlockEntity.Pos);
            if (!cardTextureByTarget.TryGetValue(heldBagTargetKey, out var heldBagCachedCard))
            {
                // A new entry starts with an empty fingerprint, and built fingerprints always
                // start with 'm', so the first build always composes the texture.
                heldBagCachedCard = new CachedCardTexture(
                    new LoadedTexture(api),
                    string.Empty
                );
                cardTextureByTarget[heldBagTargetKey] = heldBagCachedCard;
            }

            BuildLayoutFromStacks(heldBagContents, maxColumns, out var heldBagCells, out var heldBagUsedColumns, out var heldBagUsedRows, out var heldBagFingerprint);
            if (heldBagCachedCard.Fingerprint != heldBagFingerprint)
            {
                ComposeTexture(heldBagCachedCard.Texture, heldBagCells, heldBagUsedColumns, heldBagUsedRows);
                heldBagCachedCard.Fingerprint = heldBagFingerprint;
            }

            texture = heldBagCachedCard.Texture;
            // False while the texture has never been uploaded and still has id 0.
            return texture.TextureId != 0;
        }

        if (config.GroundStorageOnlyContainers && target.BlockEntity is BlockEntityGroundStorage)
        {
            return false;
        }

        if (!TryResolveInventory(target, out var inventoryBase))
        {
            return false;
        }

        var inventory = inventoryBase;
        var player = api.World.Player;
        var playerEntity = player?.Entity;
        // Access is checked against the player entity's current position; without a player or
        // entity no card is made.
        if (player == null
            || playerEntity == null
            || !inventory.CanPlayerAccess(player, CompatibilityUtil.GetPos(playerEntity)))
        {
            return false;
        }

        var targetKey = CreateTargetKey(target.BlockEntity.Pos);
        if (!cardTextureByTarget.TryGetValue(targetKey, out var cachedCard))
        {
            cachedCard = new CachedCardTexture(
                new LoadedTexture(api),
                string.Empty
            );
            cardTextureByTarget[targetKey] = cachedCard;
        }

        // Layout and fingerprint are rebuilt on every call; only the texture composition is
        // skipped when nothing changed.
        BuildLayout(inventory, maxColumns, out var cells, out var usedColumns, out var usedRows, out var fingerprint);
        if (cachedCard.Fingerprint != fingerprint)
        {
            ComposeTexture(cachedCard.Texture, cells, usedColumns, usedRows);
            cachedCard.Fingerprint = fingerprint;
        }

        texture = cachedCard.Texture;
        return texture.TextureId != 0;
    }

    /// <summary>
    /// Uses the first slot whose collectible exposes IHeldBag and whose GetContents neither throws
    /// nor returns null; such slots are skipped and the scan moves on. Null and empty stacks are
    /// dropped. An empty bag still returns true with an empty list, which yields a one-cell card
    /// with only the background.
    /// </summary>
    private bool TryResolveHeldBagContents(BlockEntity blockEntity, [NotNullWhen(true)] out List<ItemStack> contents)
    {
        contents = null;
        if (blockEntity is not BlockEntityGroundStorage groundStorage)
        {
            return false;
        }

        foreach (var slot in groundStorage.Inventory)
        {
            var stack = slot?.Itemstack;
            var collectible = stack?.Collectible;
            if (collectible == null)
            {
                continue;
            }

            var heldBag = collectible.GetCollectibleInterface<IHeldBag>();
            if (heldBag == null)
            {
                continue;
            }

            ItemStack[] resolvedContents;
            try
            {
                resolvedContents = heldBag.GetContents(stack, api.World);
            }
            catch
            {
                continue;
            }

            if (resolvedContents == null)
            {
                continue;
            }

            contents = [];
            foreach (var contentStack in resolvedContents)
            {
                if (contentStack != null && contentStack.StackSize > 0)
                {
                    contents.Add(contentStack);
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Bloomery and forge are resolved first; otherwise the block's container interface is used,
    /// and only an inventory derived from InventoryBase is accepted.
    /// </summary>
    private bool TryResolveInventory(PreviewTarget target, [NotNullWhen(true)] out InventoryBase inventory)
    {
        inventory = null;

        if (TryResolveSpecialInventory(target.BlockEntity, out var specialInventory))
        {
            inventory = specialInventory;
            return true;
        }

        var blockPos = target.BlockEntity.Pos;

        var containerInventory = target.Block.GetInterface<IBlockEntityContainer>(api.World, blockPos);
        if (containerInventory != null && containerInventory.Inventory is InventoryBase inventoryBase)
        {
            inventory = inventoryBase;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads a bloomery or forge by serializing the block entity into tempTree and loading that
    /// tree into the shared preview inventory.
    /// </summary>
    private bool TryResolveSpecialInventory(BlockEntity blockEntity, [NotNullWhen(true)] out InventoryBase inventory)
    {
        inventory = null;

        if (blockEntity is not BlockEntityBloomery && blockEntity is not BlockEntityForge)
        {
            return false;
        }

        tempTree.Clear();
        blockEntity.ToTreeAttributes(tempTree);

        ITreeAttribute inventoryTree = tempTree;
        // A forge's slots are read from its nested "inventory" tree when present; otherwise the
        // root tree is used, as for the bloomery.
        if (blockEntity is BlockEntityForge)
        {
            var nestedInventory = tempTree.GetTreeAttribute("inventory") as ITreeAttribute;
            if (nestedInventory != null)
            {
                inventoryTree = nestedInventory;
            }
        }

        sharedPreviewInventory.FromTreeAttributes(inventoryTree);

        // If the forge's first slot is still empty after loading, the tree's "contents" stack is
        // placed there so it is still shown.
        if (blockEntity is BlockEntityForge && sharedPreviewInventory[0].Itemstack == null)
        {
            var contentsStack = tempTree.GetItemstack("contents");
            if (contentsStack != null)
            {
                sharedPreviewInventory[0].Itemstack = contentsStack;
            }
        }

        inventory = sharedPreviewInventory;
        return true;
    }

    public void DrawAtScreen(float x, float y, LoadedTexture texture)
    {
        if (texture.TextureId == 0)
        {
            return;
        }

        // Drawn at the texture's own pixel size with a white tint, which leaves its colours
        // unchanged.
        api.Render.RenderTexture(
            texture.TextureId,
            x,
            y,
            texture.Width,
            texture.Height,
            hud_z,
            new Vec4f(1, 1, 1, 1));
    }

    public void ClampToScreen(ref float x, ref float y)
    {
        // Clamps with the one-cell card size, which is smaller than multi-column or multi-row
        // cards.
        ClampToScreen(ref x, ref y, Width, Height);
    }

    /// <summary>
    /// The card is pushed back inside the frame; if it is larger than the frame, it is placed at
    /// the frame's origin on that axis.
    /// </summary>
    public void ClampToScreen(ref float x, ref float y, float cardWidth, float cardHeight)
    {
        // With a 1920 px wide frame and a 248 px card, maxX is 1672, so x = 1800 becomes 1672 and
        // x = -5 becomes 0; a 2000 px card gives maxX 0.
        var maxX = Math.Max(0f, api.Render.FrameWidth - cardWidth);
        var maxY = Math.Max(0f, api.Render.FrameHeight - cardHeight);
        x = Math.Clamp(x, 0, maxX);
        y = Math.Clamp(y, 0, maxY);
    }

    /// <summary>
    /// Disposes every cached card texture; the atlas wrappers and icon render entries are only
    /// dropped from their dictionaries.
    /// </summary>
    public void Dispose()
    {
        foreach (var card in cardTextureByTarget.Values)
        {
            card.Texture.Dispose();
        }

        cardTextureByTarget.Clear();
        atlasTextureById.Clear();
        renderedIconByStack.Clear();
    }

    /// <summary>
    /// Collects the non-empty slot stacks in slot order; that order sets the tie-break used by the
    /// sort.
    /// </summary>
    private void BuildLayout(IInventory inventory, int maxColumns, out List<GroupedItemCell> cells, out int usedColumns, out int usedRows, out string fingerprint)
    {
        var stacks = new List<ItemStack>();
        foreach (var slot in inventory)
        {
            if (slot?.Itemstack != null && !slot.Empty)
            {
                stacks.Add(slot.Itemstack);
            }
        }

        BuildLayoutFromStacks(stacks, maxColumns, out cells, out usedColumns, out usedRows, out fingerprint);
    }

    /// <summary>
    /// Merges equivalent stacks by summing StackSize, keeping a size-1 clone of the first
    /// occurrence as the cell's icon stack and its first-seen index as NaturalOrder. Cells are then
    /// sorted by total count, largest first. For example, A×10, B×5, A×3, C×13 groups to A 13, B 5,
    /// C 13 and sorts to A, C, B.
    /// </summary>
    private void BuildLayoutFromStacks(IEnumerable<ItemStack> stacks, int maxColumns, out List<GroupedItemCell> cells, out int usedColumns, out int usedRows, out string fingerprint)
    {
        var groupedItems = new List<GroupedItemCell>();

        var naturalOrder = 0;
        foreach (var stack in stacks)
        {
            if (stack == null || stack.StackSize <= 0)
            {
                continue;
            }

            var groupedIndex = FindMatchingItemIndex(groupedItems, stack);
            if (groupedIndex >= 0)
            {
                groupedItems[groupedIndex].Count += stack.StackSize;
            }
            else
            {
                var previewStack = stack.Clone();
                previewStack.StackSize = 1;
                groupedItems.Add(new GroupedItemCell(previewStack, stack.StackSize, naturalOrder));
                naturalOrder++;
            }
        }

        // List.Sort is not stable, so equal counts are ordered explicitly by first appearance to
        // keep the layout from shuffling between builds.
        groupedItems.Sort((left, right) =>
        {
            var countComparison = right.Count.CompareTo(left.Count);
            return countComparison == 0
                ? left.NaturalOrder.CompareTo(right.NaturalOrder)
                : countComparison;
        });

        // For example, five cells with three columns give min(5, 3) = 3 used columns and (5 + 2) /
        // 3 = 2 rows; no cells give one column and one row.
        maxColumns = Math.Max(1, maxColumns);
        usedColumns = GetUsedColumnCount(groupedItems.Count, maxColumns);
        usedRows = GetRowCount(groupedItems.Count, maxColumns);
        cells = groupedItems;
        fingerprint = BuildFingerprint(cells, maxColumns, usedColumns, usedRows);
    }

    /// <summary>
    /// Linear scan over the cells built so far; returns -1 when the stack starts a new cell.
    /// </summary>
    private int FindMatchingItemIndex(List<GroupedItemCell> groupedItems, ItemStack stack)
    {
        for (var index = 0; index < groupedItems.Count; index++)
        {
            if (AreStacksEquivalent(groupedItems[index].Stack, stack))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Class and id are compared first as a quick reject. Both stacks are then cloned at size 1, so
    /// stacks differing only in size count as equal, and they are compared while ignoring
    /// GlobalConstants.IgnoredStackAttributes.
    /// </summary>
    private bool AreStacksEquivalent(ItemStack left, ItemStack right)
    {
        if (left.Class != right.Class || left.Id != right.Id)
        {
            return false;
        }

        var leftComparable = left.Clone();
        var rightComparable = right.Clone();
        leftComparable.StackSize = 1;
        rightComparable.StackSize = 1;

        return leftComparable.Equals(api.World, rightComparable, GlobalConstants.IgnoredStackAttributes);
    }

    /// <summary>
    /// Encodes everything that changes the image: the column limit, the card's pixel size, the icon
    /// render version, and for each cell in display order its class, id, total count and a hash of
    /// its serialized size-1 stack. Two columns in one row with a limit of three give a prefix of
    /// "m3|w170h106|iv0|".
    /// </summary>
    private string BuildFingerprint(List<GroupedItemCell> cells, int maxColumns, int usedColumns, int usedRows)
    {
        var builder = new StringBuilder();
        builder.Append('m');
        builder.Append(maxColumns);
        builder.Append('|');
        builder.Append('w');
        builder.Append(GetCardWidth(usedColumns).ToString(CultureInfo.InvariantCulture));
        builder.Append('h');
        builder.Append(GetCardHeight(usedRows).ToString(CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append("iv");
        builder.Append(iconRenderVersion);
        builder.Append('|');
        foreach (var cell in cells)
        {
            builder.Append((int)cell.Stack.Class);
            builder.Append(':');
            builder.Append(cell.Stack.Id);
            builder.Append(':');
            builder.Append(cell.Count);
            builder.Append(':');
            builder.Append(HashBytes(cell.Stack.ToBytes()));
            builder.Append('|');
        }

        return builder.ToString();
    }

    /// <summary>
    /// 32-bit FNV-1a: each byte is XORed in and then multiplied by the FNV prime, with the
    /// multiplication allowed to wrap. An empty array returns the offset basis.
    /// </summary>
    private static uint HashBytes(byte[] bytes)
    {
        unchecked
        {
            var hash = 2166136261u;
            for (var i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= 16777619u;
            }

            return hash;
        }
    }

    /// <summary>
    /// Composes in three passes. A translucent background is painted on a Cairo surface and
    /// uploaded into the card texture. Each icon is then copied from its atlas into that texture on
    /// the GPU. Finally the counts are painted on a second transparent surface, uploaded to a
    /// temporary texture and copied over the card, so the numbers sit on top of the icons.
    /// </summary>
    private void ComposeTexture(LoadedTexture targetTexture, List<GroupedItemCell> cells, int usedColumns, int usedRows)
    {
        var hudWidth = GetCardWidth(usedColumns);
        var hudHeight = GetCardHeight(usedRows);
        using var cardSurface = new ImageSurface(Format.Argb32, (int)hudWidth, (int)hudHeight);
        using var cardContext = new Context(cardSurface);

        // The Source operator replaces pixels instead of blending, so painting transparent black
        // clears the surface.
        cardContext.Operator = Operator.Source;
        cardContext.SetSourceRGBA(0, 0, 0, 0);
        cardContext.Paint();

        // The operator is still Source, so the fill writes this gray at alpha 0.36 exactly instead
        // of blending it with the cleared pixels.
        cardContext.SetSourceRGBA(0.28, 0.28, 0.28, hud_outer_alpha);
        cardContext.Rectangle(0, 0, hudWidth, hudHeight);
        cardContext.Fill();

        cardContext.SelectFontFace("sans", FontSlant.Normal, FontWeight.Bold);
        cardContext.SetFontSize(count_font_size);

        // The background must be in the texture before the icons are rendered into it.
        api.Gui.LoadOrUpdateCairoTexture(cardSurface, true, ref targetTexture);

        for (var index = 0; index < cells.Count; index++)
        {
            var cell = cells[index];
            // A cell that falls outside the card or has no icon available is left as background,
            // but its count is still drawn by the overlay loop below.
            if (!TryGetCellBounds(index, usedColumns, hudWidth, hudHeight, out var cellX, out var cellY)
                || !TryGetIconTexture(cell.Stack, out var atlasTexture, out var textureAtlasPosition))
            {
                continue;
            }

            // Atlas positions are fractions of the atlas size; with x1 = 0.25 and x2 = 0.3125 on a
            // 1024 px atlas, the source rectangle starts at 256 px and is 64 px wide.
            var sourceX = textureAtlasPosition.x1 * atlasTexture.Width;
            var sourceY = textureAtlasPosition.y1 * atlasTexture.Height;
            var sourceWidth = (textureAtlasPosition.x2 - textureAtlasPosition.x1) * atlasTexture.Width;
            var sourceHeight = (textureAtlasPosition.y2 - textureAtlasPosition.y1) * atlasTexture.Height;

            // Centres the 64 px icon in the 72 px cell, 4 px from its left edge, and places it 1
            // px below the cell top.
            var iconX = cellX + (cell_width - icon_size) / 2;
            var iconY = cellY + 1;

            api.Render.RenderTextureIntoTexture(
                atlasTexture,
                sourceX,
                sourceY,
                sourceWidth,
                sourceHeight,
                targetTexture,
                iconX,
                iconY,
                0.01f);
        }

        using var overlaySurface = new ImageSurface(Format.Argb32, (int)hudWidth, (int)hudHeight);
        using var overlayContext = new Context(overlaySurface);
        var overlayTexture = new LoadedTexture(api);
        overlayContext.Operator = Operator.Source;
        overlayContext.SetSourceRGBA(0, 0, 0, 0);
        overlayContext.Paint();
        overlayContext.SelectFontFace("sans", FontSlant.Normal, FontWeight.Bold);
        overlayContext.SetFontSize(count_font_size);

        for (var index = 0; index < cells.Count; index++)
        {
            var cell = cells[index];
            if (!TryGetCellBounds(index, usedColumns, hudWidth, hudHeight, out var cellX, out var cellY))
            {
                continue;
            }

            var iconX = cellX + (cell_width - icon_size) / 2;
            var iconY = cellY + 1;
            // Anchor is the icon's bottom-right corner inset by 2 px; for the first cell at (10,
            // 10) the icon is at (14, 11) and the anchor at (76, 73).
            var anchorX = iconX + icon_size - count_anchor_inset;
            var anchorY = iconY + icon_size - count_anchor_inset;
            var countText = cell.Count.ToString(CultureInfo.InvariantCulture);
            var extents = overlayContext.TextExtents(countText);
            // Subtracting each bearing plus extent from the anchor puts the bottom-right of the
            // drawn glyphs on the anchor, whatever the digit count.
            var countX = anchorX - (extents.Width + extents.XBearing);
            var countY = anchorY - (extents.Height + extents.YBearing);
            // A near-opaque black copy offset by one pixel down and right acts as a shadow under
            // the white text.
            overlayContext.SetSourceRGBA(0, 0, 0, 0.95);
            overlayContext.MoveTo(countX + 1, countY + 1);
            overlayContext.ShowText(countText);
            overlayContext.SetSourceRGBA(1, 1, 1, 1);
            overlayContext.MoveTo(countX, countY);
            overlayContext.ShowText(countText);
        }

        // The temporary overlay texture is disposed even if the upload or the copy throws.
        try
        {
            api.Gui.LoadOrUpdateCairoTexture(overlaySurface, true, ref overlayTexture);
            api.Render.RenderTextureIntoTexture(
                overlayTexture,
                0,
                0,
                overlayTexture.Width,
                overlayTexture.Height,
                targetTexture,
                0,
                0,
                0.01f);
        }
        finally
        {
            overlayTexture.Dispose();
        }

        api.Render.BindTexture2d(targetTexture.TextureId);
    }

    /// <summary>
    /// Prefers the stack rendered into the item atlas; until that is ready it falls back to the
    /// stack's own atlas position. A false result leaves the cell without an icon.
    /// </summary>
    private bool TryGetIconTexture(ItemStack stack, out LoadedTexture atlasTexture, out TextureAtlasPosition textureAtlasPosition)
    {
        if (TryGetRenderedItemIcon(stack, out atlasTexture, out textureAtlasPosition))
        {
            return true;
        }

        var fallbackTextureAtlasPosition = api.Render.GetTextureAtlasPosition(stack);
        if (fallbackTextureAtlasPosition == null
            || !TryGetAtlasTexture(fallbackTextureAtlasPosition, out atlasTexture))
        {
            return false;
        }

        textureAtlasPosition = fallbackTextureAtlasPosition;
        return true;
    }

    /// <summary>
    /// Keeps one entry per stack key and requests its render only once. The callback stores the
    /// atlas sub-id, marks the entry ready and bumps iconRenderVersion, which changes the next
    /// fingerprint and makes the card recompose with the rendered icon.
    /// </summary>
    private bool TryGetRenderedItemIcon(ItemStack stack, out LoadedTexture atlasTexture, out TextureAtlasPosition textureAtlasPosition)
    {
        atlasTexture = null;
        textureAtlasPosition = null;

        var key = BuildStackKey(stack);
        if (!renderedIconByStack.TryGetValue(key, out var entry))
        {
            entry = new RenderedIconEntry(stack.Clone());
            renderedIconByStack[key] = entry;
        }

        if (!entry.Requested)
        {
            // Set before the request, so a callback that has not yet arrived never causes a second
            // request.
            entry.Requested = true;
            api.Render.RenderItemStackToAtlas(
                entry.Stack,
                api.ItemTextureAtlas,
                rendered_icon_size,
                (textureSubId) =>
                {
                    entry.TextureSubId = textureSubId;
                    entry.Ready = true;
                    iconRenderVersion++;
                });
        }

        if (!entry.Ready)
        {
            return false;
        }

        // The sub-id indexes the atlas's position table, and that position's atlasNumber picks
        // which atlas texture holds it.
        if (!TryGetAtlasPosition(api.ItemTextureAtlas, entry.TextureSubId, out var renderedTextureAtlasPosition))
        {
            return false;
        }

        if (!TryGetAtlasTexture(api.ItemTextureAtlas, (int)renderedTextureAtlasPosition.atlasNumber, out var renderedAtlasTexture))
        {
            return false;
        }

        atlasTexture = renderedAtlasTexture;
        textureAtlasPosition = renderedTextureAtlasPosition;
        return true;
    }

    /// <summary>
    /// Wraps a raw atlas texture id in a LoadedTexture so it can be passed to
    /// RenderTextureIntoTexture, and caches the wrapper per id. Ids of zero or less are rejected.
    /// </summary>
    private bool TryGetAtlasTexture(TextureAtlasPosition textureAtlasPosition, out LoadedTexture atlasTexture)
    {
        atlasTexture = null;
        var textureId = textureAtlasPosition.atlasTextureId;
        if (textureId <= 0)
        {
            return false;
        }

        if (atlasTextureById.TryGetValue(textureId, out var cachedAtlasTexture))
        {
            atlasTexture = cachedAtlasTexture;
            return true;
        }

        var atlasSize = ResolveAtlasSize(textureId);
        if (atlasSize <= 0)
        {
            return false;
        }

        // The width found by ResolveAtlasSize is used as both width and height.
        atlasTexture = new LoadedTexture(api, textureId, atlasSize, atlasSize)
        {
            IgnoreUndisposed = true
        };
        atlasTextureById[textureId] = atlasTexture;
        return true;
    }

    /// <summary>
    /// Searches the item, block and entity atlases in that order for a texture with this id; 0
    /// means none matched.
    /// </summary>
    private int ResolveAtlasSize(int textureId)
    {
        if (TryGetAtlasSize(api.ItemTextureAtlas, textureId, out var itemAtlasSize))
        {
            return itemAtlasSize;
        }

        if (TryGetAtlasSize(api.BlockTextureAtlas, textureId, out var blockAtlasSize))
        {
            return blockAtlasSize;
        }

        if (TryGetAtlasSize(api.EntityTextureAtlas, textureId, out var entityAtlasSize))
        {
            return entityAtlasSize;
        }

        return 0;
    }

    private static bool TryGetAtlasPosition(ITextureAtlasAPI atlas, int textureSubId, out TextureAtlasPosition textureAtlasPosition)
    {
        textureAtlasPosition = null;
        // Rejects a missing table and any out-of-range sub-id, including the -1 of an entry whose
        // render has not completed.
        if (atlas.Positions == null || textureSubId < 0 || textureSubId >= atlas.Positions.Length)
        {
            return false;
        }

        textureAtlasPosition = atlas.Positions[textureSubId];
        return textureAtlasPosition != null;
    }

    private static bool TryGetAtlasTexture(ITextureAtlasAPI atlas, int atlasNumber, out LoadedTexture texture)
    {
        texture = null;
        if (atlas == null || atlas.AtlasTextures == null || atlasNumber < 0 || atlasNumber >= atlas.AtlasTextures.Count)
        {
            return false;
        }

        var candidate = atlas.AtlasTextures[atlasNumber];
        if (candidate.TextureId == 0)
        {
            return false;
        }

        texture = candidate;
        return true;
    }

    /// <summary>
    /// Matches atlas textures by id; a match with a width of zero or less is passed over and the
    /// search continues.
    /// </summary>
    private static bool TryGetAtlasSize(ITextureAtlasAPI atlas, int textureId, out int size)
    {
        size = 0;
        if (atlas == null || atlas.AtlasTextures == null)
        {
            return false;
        }

        foreach (var candidate in atlas.AtlasTextures)
        {
            if (candidate.TextureId != textureId)
            {
                continue;
            }

            size = candidate.Width;
            if (size > 0)
            {
                return true;
            }
        }

        return false;
    }

    private static string CreateTargetKey(BlockPos blockPos)
    {
        return $"{blockPos.X}:{blockPos.Y}:{blockPos.Z}";
    }

    /// <summary>
    /// Stacks with the same class and id but different serialized attributes get different keys,
    /// and so separate rendered icons.
    /// </summary>
    private static string BuildStackKey(ItemStack stack)
    {
        return $"{(int)stack.Class}:{stack.Id}:{HashBytes(stack.ToBytes())}";
    }

    /// <summary>
    /// The column count passed in is the card's used column count. For example, index 4 with three
    /// columns is row 1, column 1, at (10 + 78, 10 + 92) = (88, 102). A cell is rejected only when
    /// it would cross the bottom or right padding, which on a card sized by GetCardWidth and
    /// GetCardHeight happens only for an index past columns × rows.
    /// </summary>
    private static bool TryGetCellBounds(int index, int maxColumns, float hudWidth, float hudHeight, out float x, out float y)
    {
        var row = index / maxColumns;
        var column = index % maxColumns;
        x = cell_padding + column * (cell_width + cell_gap);
        y = cell_padding + row * (cell_height + cell_gap);
        if (x + cell_width > hudWidth - cell_padding || y + cell_height > hudHeight - cell_padding)
        {
            return false;
        }

        return true;
    }

    private static float GetCardWidth(int maxColumns)
    {
        // For example, two columns give 20 + 144 + 6 = 170 px.
        return cell_padding * 2 + maxColumns * cell_width + (maxColumns - 1) * cell_gap;
    }

    private static float GetCardHeight(int rows)
    {
        return cell_padding * 2 + rows * cell_height + (rows - 1) * cell_gap;
    }

    private static int GetRowCount(int itemCount, int maxColumns)
    {
        var columns = Math.Max(1, maxColumns);
        // Ceiling division, with at least one row even for no items: seven items in three columns
        // give (7 + 2) / 3 = 3 rows.
        return (Math.Max(1, itemCount) + columns - 1) / columns;
    }

    private static int GetUsedColumnCount(int itemCount, int maxColumns)
    {
        var columns = Math.Max(1, maxColumns);
        if (itemCount <= 0)
        {
            return 1;
        }

        return Math.Min(itemCount, columns);
    }

    /// <summary>
    /// Under-cursor previews use ColumnsUnderCursor and every other mode uses
    /// BillboardColumnsPerBlock; a configured value of zero or less becomes 1.
    /// </summary>
    private int GetDefaultMaxColumns(PreviewTarget target)
    {
        if (target.Mode == PreviewMode.UnderCursor)
        {
            return Math.Max(1, config.ColumnsUnderCursor <= 0 ? 1 : config.ColumnsUnderCursor);
        }

        return Math.Max(1, config.BillboardColumnsPerBlock <= 0 ? 1 : config.BillboardColumnsPerBlock);
    }

    /// <summary>
    /// Pairs a position's texture, which is reused for the entry's lifetime, with the fingerprint
    /// of the layout last composed into it.
    /// </summary>
    private class CachedCardTexture
    {
        public CachedCardTexture(LoadedTexture texture, string fingerprint)
        {
            Texture = texture;
            Fingerprint = fingerprint;
        }

        public LoadedTexture Texture { get; }
        public string Fingerprint { get; set; }
    }

    /// <summary>
    /// Count is the summed size of all merged stacks, while Stack is a size-1 representative used
    /// for drawing and hashing; NaturalOrder breaks ties in the sort.
    /// </summary>
    private class GroupedItemCell
    {
        public GroupedItemCell(ItemStack stack, int count, int naturalOrder)
        {
            Stack = stack;
            Count = count;
            NaturalOrder = naturalOrder;
        }

        public ItemStack Stack { get; }
        public int Count { get; set; }
        public int NaturalOrder { get; }
    }

    /// <summary>
    /// TextureSubId stays -1 and Ready stays false until the render callback runs.
    /// </summary>
    private class RenderedIconEntry
    {
        public RenderedIconEntry(ItemStack stack)
        {
            Stack = stack;
            TextureSubId = -1;
        }

        public ItemStack Stack { get; }
        public bool Requested { get; set; }
        public bool Ready { get; set; }
        public int TextureSubId { get; set; }
    }
}
