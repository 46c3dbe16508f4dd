/*
 * Adds a bounty "rewards" tab to the trader dialog. ComposePrefix is a Harmony-style prefix on the
 * dialog's Compose. When the current tab is the rewards tab, it builds its own composer and skips
 * the original. Otherwise it raises a flag so HorizontalTabsConstructorPrefix appends the rewards
 * tab to the strip the original builds, and ComposeFinalizer lowers the flag afterwards. Static
 * fields share the open dialog, trader, selected bounty and list element among composing,
 * RefreshOpenDialog, row selection and scrolling. BountyCellEntry draws each bounty row and
 * reports clicks back by row index.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace auctionsplus;

/// <summary>
/// All state is static, so only one rewards dialog is tracked at a time; composing for another
/// trader overwrites the previous trader's id, name and list.
/// </summary>
internal static class TraderRewardsTabPatch
{
    /// <summary>
    /// Follows the trader's own tab ids 0 to 2, which EnsureRewardsTab checks for before appending
    /// this one.
    /// </summary>
    private const int RewardsTabId = 3;
    private const double TraderTabsWidth = 620;
    /// <summary>
    /// These three non-public fields are read and written through reflection because
    /// GuiDialogTrader does not expose them.
    /// </summary>
    private static readonly FieldInfo CapiField = AccessTools.Field(typeof(GuiDialog), "capi");
    private static readonly FieldInfo CurTabField = AccessTools.Field(typeof(GuiDialogTrader), "curTab");
    private static readonly FieldInfo OwningEntityField = AccessTools.Field(typeof(GuiDialogTrader), "owningEntity");
    /// <summary>
    /// True only while the original Compose runs for a non-rewards tab, so the tab constructor
    /// prefix leaves tab strips built at other times untouched.
    /// </summary>
    private static bool composingTraderDialog;
    /// <summary>
    /// Remembers whether the last original tab strip had the auction tabs 1 and 2, so the rewards
    /// composer rebuilds the same set.
    /// </summary>
    private static bool traderHasAuctionTabs = true;
    /// <summary>
    /// Non-null only while the rewards tab is shown; tab switches and closing clear it, which stops
    /// RefreshOpenDialog and row clicks from acting on it.
    /// </summary>
    private static GuiDialogTrader? openRewardsDialog;
    private static long openTraderEntityId;
    private static string openTraderName = "";
    /// <summary>
    /// Zero means nothing selected; the claim button is enabled only for a positive id.
    /// </summary>
    private static long selectedBountyId;
    private static GuiElementCellList<BountyDto>? rewardsListElem;
    private static ElementBounds? rewardsClipBounds;
    private static BountyCellEntry? selectedBountyCell;

    /// <summary>
    /// Returning false skips the original Compose because ComposeRewardsTab already set
    /// SingleComposer. On an exception the tab is reset to 0 and true lets the original build the
    /// Local goods tab, so the dialog still opens.
    /// </summary>
    public static bool ComposePrefix(GuiDialogTrader __instance)
    {
        try
        {
            if ((int)CurTabField.GetValue(__instance)! != RewardsTabId)
            {
                composingTraderDialog = true;
                return true;
            }

            auctionsplusModSystem.ClientApi?.Logger.Notification("[bounties] Composing rewards tab.");
            ComposeRewardsTab(__instance);
            return false;
        }
        catch (Exception e)
        {
            auctionsplusModSystem.ClientApi?.Logger.Error("[bounties] Rewards tab prefix failed: {0}", e);
            CurTabField.SetValue(__instance, 0);
            return true;
        }
    }

    /// <summary>
    /// Runs after Compose to close the window opened in ComposePrefix.
    /// </summary>
    public static void ComposeFinalizer() => composingTraderDialog = false;

    /// <summary>
    /// The ref parameter lets the prefix hand the constructor a different tab array.
    /// </summary>
    public static void HorizontalTabsConstructorPrefix(ref GuiTab[] tabs)
    {
        if (composingTraderDialog)
        {
            tabs = EnsureRewardsTab(tabs);
        }
    }

    /// <summary>
    /// Appends only for tab ids exactly {0} or {0,1,2}, in any order. For example, ids [2,0,1] sort
    /// to [0,1,2], set traderHasAuctionTabs and give four tabs. Ids [0] clear it and give two. Any
    /// other layout is returned unchanged.
    /// </summary>
    private static GuiTab[] EnsureRewardsTab(GuiTab[] tabs)
    {
        // Guards against adding a second rewards tab when the strip already has one.
        if (tabs.Any(tab => tab.DataInt == RewardsTabId))
        {
            return tabs;
        }

        var existingTabIds = tabs.Select(tab => tab.DataInt).OrderBy(id => id).ToArray();
        if (!existingTabIds.SequenceEqual([0]) && !existingTabIds.SequenceEqual([0, 1, 2]))
        {
            return tabs;
        }

        traderHasAuctionTabs = existingTabIds.Length > 1;
        auctionsplusModSystem.ClientApi?.Logger.Notification("[bounties] Rewards tab inserted into trader tabs.");
        return tabs.Concat([new GuiTab { Name = Lang.Get("bounties:rewards-tab"), DataInt = RewardsTabId }]).ToArray();
    }

    /// <summary>
    /// Builds the whole rewards view, since the original Compose does not run for this tab. It
    /// shows the cached LatestBounties snapshot and sends a new list request to the server every
    /// time it runs, including from RefreshOpenDialog.
    /// </summary>
    private static void ComposeRewardsTab(GuiDialogTrader dialog)
    {
        var capi = (ICoreClientAPI)CapiField.GetValue(dialog)!;
        var owner = (EntityAgent)OwningEntityField.GetValue(dialog)!;
        var bounties = AuctionsPlusClientBounties.LatestBounties;
        openRewardsDialog = dialog;
        openTraderEntityId = owner.EntityId;
        openTraderName = owner.GetName();
        AuctionsPlusClientBounties.RequestList(openTraderEntityId, openTraderName);

        // The tab strip must be rebuilt here. With traderHasAuctionTabs false, the filter leaves
        // only Local goods and the rewards tab, so the rewards tab is always last.
        var tabs = new[]
        {
            new GuiTab { Name = Lang.Get("Local goods"), DataInt = 0 },
            new GuiTab { Name = Lang.Get("Auction house"), DataInt = 1 },
            new GuiTab { Name = Lang.Get("Your Auctions"), DataInt = 2 },
            new GuiTab { Name = Lang.Get("bounties:rewards-tab"), DataInt = RewardsTabId }
        }.Where(tab => traderHasAuctionTabs || tab.DataInt == 0 || tab.DataInt == RewardsTabId).ToArray();
        // The negative y places the tab strip just above the dialog background.
        var tabBounds = ElementBounds.Fixed(0, -24, TraderTabsWidth, 25);
        var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bgBounds.BothSizing = ElementSizing.FitToChildren;
        var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle).WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);

        const double headerY = 25;
        const double listY = 50;
        const double clipWidth = 700;
        const double clipHeight = 352;
        // Header x positions follow the row layout in BountyCellEntry: 74 tier width plus a 10 gap
        // puts the reward column at 84.
        var tierHeaderBounds = ElementBounds.Fixed(0, headerY, 75, 20);
        var rewardHeaderBounds = ElementBounds.Fixed(84, headerY, 190, 20);
        var requestHeaderBounds = ElementBounds.Fixed(284, headerY, 180, 20);
        var expireHeaderBounds = ElementBounds.Fixed(454, headerY, 80, 20);
        var requesterHeaderBounds = ElementBounds.Fixed(544, headerY, 145, 20);
        var listClipBounds = ElementBounds.Fixed(0, listY, clipWidth, clipHeight);
        // The forked parent acts as the fixed clip window, and the list inside it moves when
        // scrolled.
        var clipBounds = listClipBounds.ForkBoundingParent();
        var scrollbarBounds = listClipBounds.FlatCopy().FixedGrow(3).WithFixedOffset(0, 0);
        // The scrollbar sits 3 + 700 + 7 = 710 units right of the clip's left edge and is 20 wide.
        var scrollbarBoundsElem = scrollbarBounds.CopyOffsetedSibling(3 + listClipBounds.fixedWidth + 7).WithFixedWidth(20);
        var closeBounds = ElementBounds.Fixed(0, 0, 0, 0).WithFixedPadding(8, 5);
        var claimBounds = ElementBounds.Fixed(EnumDialogArea.RightFixed, 0, 0, 0, 0).WithFixedPadding(8, 5);
        // Leaving the rewards tab clears openRewardsDialog. Calling Compose again goes back
        // through ComposePrefix, which picks the view for the new tab.
        Action<int> onTabClicked = tab =>
        {
            if (tab != RewardsTabId) openRewardsDialog = null;
            CurTabField.SetValue(dialog, tab);
            dialog.Compose();
        };

        var composer = capi.Gui
            .CreateCompo("traderdialog-" + owner.EntityId, dialogBounds)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(Lang.Get("bounties:rewards-tab"), () => { openRewardsDialog = null; dialog.TryClose(); })
            .AddHorizontalTabs(tabs, tabBounds, onTabClicked, CairoFont.WhiteDetailText(),
                CairoFont.WhiteDetailText().Clone().WithColor(GuiStyle.ActiveButtonTextColor), "tabs")
            .BeginChildElements(bgBounds);

        rewardsClipBounds = clipBounds;
        // Any earlier cell belonged to the previous list, so the selection reference is dropped.
        selectedBountyCell = null;
        // With no bounties, only a status line is shown. HasReceivedList tells "loading" apart
        // from "no active rewards". No list or scrollbar is added.
        if (bounties.Count == 0)
        {
            var emptyText = AuctionsPlusClientBounties.HasReceivedList
                ? Lang.Get("bounties:no-active-rewards")
                : Lang.Get("bounties:loading-rewards");
            composer.AddStaticText(emptyText, CairoFont.WhiteSmallText(), ElementBounds.Fixed(20, listY, 500, 30));
        }
        else
        {
            composer
                .AddStaticText(Lang.Get("bounties:tier-header"), CairoFont.WhiteSmallText(), tierHeaderBounds)
                .AddStaticText(Lang.Get("bounties:rewards-header"), CairoFont.WhiteSmallText(), rewardHeaderBounds)
                .AddStaticText(Lang.Get("bounties:needs-header"), CairoFont.WhiteSmallText(), requestHeaderBounds)
                .AddStaticText(Lang.Get("bounties:time-left-header"), CairoFont.WhiteSmallText(), expireHeaderBounds)
                .AddStaticText(Lang.Get("bounties:trader-header"),
                    CairoFont.WhiteSmallText().Clone().WithOrientation(EnumTextOrientation.Right), requesterHeaderBounds)
                .BeginClip(clipBounds)
                .AddInset(scrollbarBounds, 3, 0.85f)
                .AddCellList(listClipBounds, CreateBountyCell, bounties, "rewardslist")
                .EndClip()
                .AddVerticalScrollbar(OnRewardsScrollbar, scrollbarBoundsElem, "rewardsScrollbar");
        }

        dialog.SingleComposer = composer
            .AddSmallButton(Lang.Get("Goodbye!"), () =>
            {
                openRewardsDialog = null;
                dialog.TryClose();
                return true;
            }, closeBounds.FixedUnder(clipBounds, 20), EnumButtonStyle.Normal)
            .AddSmallButton(Lang.Get("bounties:claim"), () =>
            {
                // Returning false with no selection leaves the click unhandled and sends no claim.
                if (selectedBountyId <= 0)
                {
                    return false;
                }

                AuctionsPlusClientBounties.Claim(selectedBountyId, openTraderEntityId);
                return true;
            }, claimBounds.FixedUnder(clipBounds, 20), EnumButtonStyle.Small, "claimReward")
            .EndChildElements()
            .Compose();

        // The last tab is always the rewards tab after the filter above, so it is marked active.
        dialog.SingleComposer.GetHorizontalTabs("tabs").activeElement = tabs.Length - 1;
        rewardsListElem = dialog.SingleComposer.GetCellList<BountyDto>("rewardslist");
        // In the empty case no list was added, so the lookup finds nothing and the claim button is
        // simply disabled.
        if (rewardsListElem is not null)
        {
            // Cell heights must be laid out before UpdateRewardsScrollbar reads the list's total
            // height.
            rewardsListElem.BeforeCalcBounds();
            rewardsListElem.UnscaledCellVerPadding = 0;
            rewardsListElem.unscaledCellSpacing = 5;
            UpdateRewardsScrollbar(dialog);
            // An index of -1 clears the selection and disables claiming until a row is clicked.
            SelectBountyCell(-1, dialog);
        }
        else
        {
            dialog.SingleComposer.GetButton("claimReward").Enabled = false;
        }
    }

    /// <summary>
    /// Recomposes only when the tracked dialog is still open and on the rewards tab. Recomposing
    /// also resets the selection. Errors are logged, not thrown, so the caller keeps running.
    /// </summary>
    internal static void RefreshOpenDialog()
    {
        if (openRewardsDialog is null || !openRewardsDialog.IsOpened())
        {
            return;
        }

        try
        {
            if ((int)CurTabField.GetValue(openRewardsDialog)! == RewardsTabId)
            {
                ComposeRewardsTab(openRewardsDialog);
            }
        }
        catch (Exception e)
        {
            auctionsplusModSystem.ClientApi?.Logger.Error("[bounties] Could not refresh rewards tab: {0}", e);
        }
    }

    internal static long OpenTraderEntityId => openTraderEntityId;

    /// <summary>
    /// Cells get the single-argument SelectBountyCell, so a click reports only its row index and
    /// the dialog comes from openRewardsDialog.
    /// </summary>
    private static IGuiElementCell CreateBountyCell(BountyDto bounty, ElementBounds bounds)
    {
        bounds.fixedPaddingY = 0;
        return new BountyCellEntry(auctionsplusModSystem.ClientApi!, bounds, bounty, SelectBountyCell);
    }

    private static void SelectBountyCell(int index)
    {
        if (openRewardsDialog is not null)
        {
            SelectBountyCell(index, openRewardsDialog);
        }
    }

    /// <summary>
    /// Always clears the previous highlight and id first, so -1 or a non-bounty cell leaves nothing
    /// selected. The claim button state is recomputed at the end.
    /// </summary>
    private static void SelectBountyCell(int index, GuiDialogTrader dialog)
    {
        if (selectedBountyCell is not null)
        {
            selectedBountyCell.Selected = false;
        }

        selectedBountyCell = null;
        selectedBountyId = 0;
        if (index >= 0 && rewardsListElem?.elementCells[index] is BountyCellEntry cell)
        {
            selectedBountyCell = cell;
            selectedBountyCell.Selected = true;
            selectedBountyId = cell.Bounty.Id;
        }

        dialog.SingleComposer.GetButton("claimReward").Enabled = selectedBountyId > 0;
    }

    /// <summary>
    /// Moves the list up by the scroll value inside the fixed clip. A value of 40 sets fixedY to
    /// -40, and the world bounds are recalculated so rows render and hit-test at the new place.
    /// </summary>
    private static void OnRewardsScrollbar(float value)
    {
        if (rewardsListElem is null)
        {
            return;
        }

        rewardsListElem.Bounds.fixedY = -value;
        rewardsListElem.Bounds.CalcWorldBounds();
    }

    /// <summary>
    /// SetHeights gets the visible height (352) and the full list height, from which the scrollbar
    /// sizes its thumb and range.
    /// </summary>
    private static void UpdateRewardsScrollbar(GuiDialogTrader dialog)
    {
        if (rewardsListElem is null || rewardsClipBounds is null)
        {
            return;
        }

        var scrollbar = dialog.SingleComposer.GetScrollbar("rewardsScrollbar");
        if (scrollbar is null)
        {
            return;
        }

        scrollbar.Bounds.CalcWorldBounds();
        scrollbar.SetHeights((float)rewardsClipBounds.fixedHeight, (float)rewardsListElem.Bounds.fixedHeight);
    }
}

/// <summary>
/// One 35-unit row: reward and request item icons, fitted text columns, and hover or selection
/// shading. Texts and the shading texture are composed lazily on the first render.
/// </summary>
internal class BountyCellEntry : GuiElement, IGuiElementCell
{
    private readonly DummySlot rewardSlot;
    private readonly DummySlot requestSlot;
    private readonly GuiElementRichtext tierNameText;
    private readonly ElementBounds rewardIconBounds;
    private readonly ElementBounds requestIconBounds;
    private readonly GuiElementRichtext rewardNameText;
    private readonly GuiElementRichtext requestNameText;
    private readonly GuiElementRichtext expireText;
    private readonly GuiElementRichtext requesterText;
    private readonly Action<int> onClick;
    private LoadedTexture hoverTexture;
    private bool composed;
    private readonly double unscaledCellHeight = 35;

    public BountyDto Bounty { get; }
    public bool Selected { get; set; }
    public bool Visible => true;
    ElementBounds IGuiElementCell.Bounds => Bounds;

    public BountyCellEntry(ICoreClientAPI capi, ElementBounds bounds, BountyDto bounty, Action<int> onClick) : base(capi, bounds)
    {
        Bounty = bounty;
        this.onClick = onClick;

        // An unknown or missing item gives an empty slot, and the row then shows the raw code as
        // the name.
        var reward = ResolveStack(capi, bounty.RewardType, bounty.RewardCode, bounty.RewardQuantity);
        var request = ResolveStack(capi, bounty.RequestType, bounty.RequestCode, bounty.RequestQuantity);
        rewardSlot = reward is null ? new DummySlot() : new DummySlot(reward);
        requestSlot = request is null ? new DummySlot() : new DummySlot(request);
        var font = CairoFont.WhiteDetailText();
        // Centres one line of text in the row: a 15-unit font would give (35 - 15) / 2 = 10.
        var textTop = (unscaledCellHeight - font.UnscaledFontsize) / 2;
        var tierNameBounds = ElementBounds.Fixed(0, textTop, 74, 25).WithParent(Bounds);
        // Each column is placed right of the previous one with a 10-unit gap; the icons are 35
        // square, matching the row height.
        rewardIconBounds = ElementBounds.FixedSize(35, 35).WithParent(Bounds).FixedRightOf(tierNameBounds, 10);
        var rewardNameBounds = ElementBounds.Fixed(0, textTop, 140, 25).WithParent(Bounds).FixedRightOf(rewardIconBounds, 10);
        requestIconBounds = ElementBounds.FixedSize(35, 35).WithParent(Bounds).FixedRightOf(rewardNameBounds, 10);
        var requestNameBounds = ElementBounds.Fixed(0, textTop, 130, 25).WithParent(Bounds).FixedRightOf(requestIconBounds, 10);
        var expireBounds = ElementBounds.Fixed(0, 0, 80, 25).WithParent(Bounds).FixedRightOf(requestNameBounds, 10);
        var requesterBounds = ElementBounds.Fixed(0, textTop, 145, 25).WithParent(Bounds).FixedRightOf(expireBounds, 10);

        var tierName = FitText(font, bounty.Tier, tierNameBounds.fixedWidth);
        var rewardName = FitText(font, reward?.GetName() ?? bounty.RewardCode, rewardNameBounds.fixedWidth);
        var requestName = FitText(font, request?.GetName() ?? bounty.RequestCode, requestNameBounds.fixedWidth);
        // The "0.#" format drops a trailing zero: 12.0 shows as "12h", 2.46 as "2.5h".
        var expire = FitText(font.Clone().WithFontSize(14), $"{bounty.HoursLeft:0.#}h", expireBounds.fixedWidth);
        var requesterText = string.IsNullOrWhiteSpace(bounty.RequesterName)
            ? Lang.Get("bounties:system-requester") : bounty.RequesterName;
        requesterText = FitText(font, requesterText, requesterBounds.fixedWidth);

        // The tier name is the only text wrapped in VTML markup, so its colour is restricted to
        // #rrggbb and its text is escaped before markup parsing.
        tierNameText = new GuiElementRichtext(capi,
            VtmlUtil.Richtextify(capi, $"<font color=\"{CleanColor(bounty.TierColor)}\">{EscapeVtml(tierName)}</font>", font.Clone().WithFontSize(14)),
            tierNameBounds);
        rewardNameText = new GuiElementRichtext(capi, VtmlUtil.Richtextify(capi, rewardName, font), rewardNameBounds);
        requestNameText = new GuiElementRichtext(capi, VtmlUtil.Richtextify(capi, requestName, font), requestNameBounds);
        expireText = new GuiElementRichtext(capi, VtmlUtil.Richtextify(capi, expire, font.Clone().WithFontSize(14)), expireBounds);
        expireText.BeforeCalcBounds();
        // Vertically centres the measured expire text in a 25-unit box offset by 5. TotalHeight is
        // scaled, so it is divided by GUIScale; an unscaled height of 16 gives 5 + 4.5 = 9.5.
        expireBounds.fixedY = 5 + (25 - expireText.TotalHeight / RuntimeEnv.GUIScale) / 2;
        this.requesterText = new GuiElementRichtext(capi,
            VtmlUtil.Richtextify(capi, requesterText, font.Clone().WithOrientation(EnumTextOrientation.Right)),
            requesterBounds);
        hoverTexture = new LoadedTexture(capi);
    }

    /// <summary>
    /// Drawing happens in Recompose and OnRenderInteractiveElements instead.
    /// </summary>
    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
    }

    /// <summary>
    /// After composing the texts, it fills a 2x2 surface with black at 0.15 alpha. That texture is
    /// stretched over the row for hover and selection shading.
    /// </summary>
    public void Recompose()
    {
        composed = true;
        tierNameText.Compose(false);
        rewardNameText.Compose(false);
        requestNameText.Compose(false);
        expireText.Compose(false);
        requesterText.Compose(false);
        using var pixel = new ImageSurface(Format.Argb32, 2, 2);
        using var context = genContext(pixel);
        context.NewPath();
        context.LineTo(0, 0);
        context.LineTo(2, 0);
        context.LineTo(2, 2);
        context.LineTo(0, 2);
        context.ClosePath();
        context.SetSourceRGBA(0, 0, 0, 0.15);
        context.Fill();
        generateTexture(pixel, ref hoverTexture);
    }

    public void OnRenderInteractiveElements(ICoreClientAPI api, float deltaTime)
    {
        // The list never calls Recompose itself here, so the first render does it.
        if (!composed)
        {
            Recompose();
        }

        RenderSlot(api, rewardSlot, rewardIconBounds);
        RenderSlot(api, requestSlot, requestIconBounds);
        tierNameText.RenderInteractiveElements(deltaTime);
        rewardNameText.RenderInteractiveElements(deltaTime);
        requestNameText.RenderInteractiveElements(deltaTime);
        expireText.RenderInteractiveElements(deltaTime);
        requesterText.RenderInteractiveElements(deltaTime);
        // Selected rows draw the shading twice, so they look darker than rows that are merely
        // hovered.
        if (Selected || (Bounds.PositionInside(api.Input.MouseX, api.Input.MouseY) is not null && IsPositionInside(api.Input.MouseX, api.Input.MouseY)))
        {
            api.Render.Render2DTexturePremultipliedAlpha(hoverTexture.TextureId, Bounds.absX, Bounds.absY, Bounds.OuterWidth, Bounds.OuterHeight, 50);
            if (Selected)
            {
                api.Render.Render2DTexturePremultipliedAlpha(hoverTexture.TextureId, Bounds.absX, Bounds.absY, Bounds.OuterWidth, Bounds.OuterHeight, 50);
            }
        }
    }

    /// <summary>
    /// Entering an icon raises the slot-enter event for that item stack. Moving anywhere else in
    /// the row raises the leave event for both slots. The event is always marked handled.
    /// </summary>
    public void OnMouseMoveOnElement(MouseEvent args, int elementIndex)
    {
        var x = api.Input.MouseX;
        var y = api.Input.MouseY;
        if (rewardIconBounds.PositionInside(x, y) is not null)
        {
            api.Input.TriggerOnMouseEnterSlot(rewardSlot);
        }
        else if (requestIconBounds.PositionInside(x, y) is not null)
        {
            api.Input.TriggerOnMouseEnterSlot(requestSlot);
        }
        else
        {
            api.Input.TriggerOnMouseLeaveSlot(rewardSlot);
            api.Input.TriggerOnMouseLeaveSlot(requestSlot);
        }
        args.Handled = true;
    }

    public void OnMouseDownOnElement(MouseEvent args, int elementIndex)
    {
    }

    /// <summary>
    /// Fires the row click only if no other element already handled this mouse-up; the row index is
    /// what SelectBountyCell receives.
    /// </summary>
    public void OnMouseUpOnElement(MouseEvent args, int elementIndex)
    {
        if (!args.Handled)
        {
            onClick(elementIndex);
        }
    }

    /// <summary>
    /// Text layouts and icon bounds are refreshed, but the row height stays fixed at 35 whatever
    /// the text measures.
    /// </summary>
    public void UpdateCellHeight()
    {
        Bounds.CalcWorldBounds();
        rewardIconBounds.CalcWorldBounds();
        requestIconBounds.CalcWorldBounds();
        tierNameText.BeforeCalcBounds();
        rewardNameText.BeforeCalcBounds();
        requestNameText.BeforeCalcBounds();
        expireText.BeforeCalcBounds();
        requesterText.BeforeCalcBounds();
        Bounds.fixedHeight = unscaledCellHeight;
    }

    public override void Dispose()
    {
        tierNameText.Dispose();
        rewardNameText.Dispose();
        requestNameText.Dispose();
        expireText.Dispose();
        requesterText.Dispose();
        hoverTexture.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// A type of "block", in any case, is looked up as a block; any other type as an item. Missing
    /// entries give null.
    /// </summary>
    private static ItemStack? ResolveStack(ICoreClientAPI capi, string type, string code, int quantity)
    {
        var location = new AssetLocation(code);
        if (type.Equals("block", StringComparison.OrdinalIgnoreCase))
        {
            var block = capi.World.GetBlock(location);
            return block is not null && !block.IsMissing ? new ItemStack(block, quantity) : null;
        }

        var item = capi.World.GetItem(location);
        return item is not null && !item.IsMissing ? new ItemStack(item, quantity) : null;
    }

    /// <summary>
    /// Skips empty slots and zero-sized bounds. The scissor keeps the stack inside its icon box,
    /// and 17.5 is half of the 35-unit box, so the stack is centred.
    /// </summary>
    private static void RenderSlot(ICoreClientAPI capi, ItemSlot slot, ElementBounds bounds)
    {
        if (slot.Empty || bounds.InnerWidth <= 0 || bounds.InnerHeight <= 0)
        {
            return;
        }

        capi.Render.PushScissor(bounds, true);
        capi.Render.RenderItemstackToGui(slot,
            bounds.renderX + 17.5, bounds.renderY + 17.5, 100, 19.25f, -1, true, false, true);
        capi.Render.PopScissor();
    }

    /// <summary>
    /// Returns the text unchanged if it fits. Otherwise it drops one character at a time until the
    /// prefix plus "..." fits. Widths are unscaled via GUIScale. If even one character is too wide,
    /// only "..." is returned.
    /// </summary>
    private static string FitText(CairoFont font, string text, double width)
    {
        if (TextWidth(font, text) <= width)
        {
            return text;
        }

        var characters = text.Length;
        while (characters > 0 && TextWidth(font, text[..characters] + "...") > width)
        {
            characters--;
        }

        return characters > 0 ? text[..characters].TrimEnd() + "..." : "...";
    }

    private static double TextWidth(CairoFont font, string text) => font.GetTextExtents(text).Width / RuntimeEnv.GUIScale;

    /// <summary>
    /// Accepts only '#' plus six hex digits, after trimming. "#FFAA00" is kept, while "red", "#fff"
    /// and blank input all become white.
    /// </summary>
    private static string CleanColor(string color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return "#ffffff";
        }

        color = color.Trim();
        return color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit) ? color : "#ffffff";
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added for &lt; and &gt; are not escaped a
    /// second time.
    /// </summary>
    private static string EscapeVtml(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);
}
