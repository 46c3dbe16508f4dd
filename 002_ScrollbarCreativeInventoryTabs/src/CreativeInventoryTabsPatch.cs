/*
 * Replaces the creative inventory's vertical tab columns with a side panel that holds a search box
 * and a scrollable list of the same tabs. Apply looks up the inventory dialog's private members by
 * reflection. It then hooks the dialog's compose, key-toggle and input-capture methods, plus the
 * base mouse wheel handler. After the creative layout is composed, the tabs from both vanilla
 * columns are merged into one list, and a PanelState builds a composer registered under PanelKey.
 * The vanilla columns are then disabled and moved off screen. Clicking a list entry calls the
 * dialog's own tab click method, so tab switching stays in vanilla code, and composing the
 * survival layout removes the panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ScrollbarCreativeInventoryTabs;

internal static class CreativeInventoryTabsPatch
{
    /// <summary>
    /// This key is used both to register the panel composer in dialog.Composers and to find it
    /// again from the static hooks, so it is the only link between the patches and the live panel.
    /// </summary>
    private const string PanelKey = ScrollbarCreativeInventoryTabsModSystem.ModId + "-panel";
    private const string SearchKey = "tabsearch";
    private const string ListKey = "tablist";
    private const string ScrollbarKey = "tabscrollbar";

    /// <summary>
    /// These are layout sizes in GUI units, and Compose derives every inner bound from them.
    /// </summary>
    private const double PanelWidth = 210.0;
    private const double PanelGap = 8.0;
    private const double Padding = 10.0;
    private const double InsetPadding = 4.0;
    private const double SearchHeight = 30.0;
    private const double SearchGap = 8.0;
    private const double ScrollbarWidth = 20.0;

    /// <summary>
    /// Apply fills these once, and the hooks dereference them with `!`. That holds because no hook
    /// is installed unless all of them resolved.
    /// </summary>
    private static ICoreClientAPI? capi;
    private static Type? dialogType;
    private static FieldInfo? creativeInvDialogField;
    private static FieldInfo? currentTabIndexField;
    private static FieldInfo? verticalTabsArrayField;
    private static MethodInfo? onTabClickedMethod;

    internal static void Apply(Harmony harmony, ICoreClientAPI api)
    {
        capi = api;
        dialogType = AccessTools.TypeByName("Vintagestory.Client.NoObf.GuiDialogInventory");
        if (dialogType == null)
        {
            api.Logger.Warning("[{0}] Could not find GuiDialogInventory. Aborting.", ScrollbarCreativeInventoryTabsModSystem.ModId);
            return;
        }

        creativeInvDialogField = AccessTools.Field(dialogType, "creativeInvDialog");
        currentTabIndexField = AccessTools.Field(dialogType, "currentTabIndex");
        verticalTabsArrayField = AccessTools.Field(typeof(GuiElementVerticalTabs), "tabs");
        onTabClickedMethod = AccessTools.Method(dialogType, "OnTabClicked");

        // All four members must resolve, and returning before any Patch call means no hook can run
        // with a null reflection handle.
        if (creativeInvDialogField == null || currentTabIndexField == null || verticalTabsArrayField == null || onTabClickedMethod == null)
        {
            api.Logger.Warning("[{0}] Creative inventory not as expected. Aborting.", ScrollbarCreativeInventoryTabsModSystem.ModId);
            return;
        }

        Patch(harmony, "ComposeCreativeInvDialog", nameof(ComposeCreativeInvDialogPostfix), prefix: false);
        Patch(harmony, "ComposeSurvivalInvDialog", nameof(ComposeSurvivalInvDialogPostfix), prefix: false);
        Patch(harmony, "OnKeyCombinationToggle", nameof(OnKeyCombinationTogglePrefix), prefix: true);
        Patch(harmony, "CaptureAllInputs", nameof(CaptureAllInputsPostfix), prefix: false);

        // OnMouseWheel is declared on the base GuiDialog, so this prefix runs for every dialog and
        // filters by dialogType itself.
        MethodInfo? mouseWheel = AccessTools.Method(typeof(GuiDialog), nameof(GuiDialog.OnMouseWheel), new[] { typeof(MouseWheelEventArgs) });
        if (mouseWheel != null)
        {
            harmony.Patch(
                mouseWheel,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CreativeInventoryTabsPatch), nameof(OnMouseWheelPrefix)))
            );
        }
    }

    /// <summary>
    /// The hook is installed as either a prefix or a postfix. A missing target or patch method only
    /// skips that one hook, with a warning.
    /// </summary>
    private static void Patch(Harmony harmony, string targetName, string patchName, bool prefix)
    {
        MethodInfo? target = AccessTools.Method(dialogType!, targetName);
        MethodInfo? patch = AccessTools.Method(typeof(CreativeInventoryTabsPatch), patchName);
        if (target == null || patch == null)
        {
            capi!.Logger.Warning("[{0}] Could not patch {1}.", ScrollbarCreativeInventoryTabsModSystem.ModId, targetName);
            return;
        }

        harmony.Patch(
            target,
            prefix: prefix ? new HarmonyMethod(patch) : null,
            postfix: prefix ? null : new HarmonyMethod(patch)
        );
    }

    /// <summary>
    /// Exceptions are logged and swallowed. Because hiding happens last, a failure leaves the
    /// vanilla tab columns visible and usable.
    /// </summary>
    private static void ComposeCreativeInvDialogPostfix(object __instance)
    {
        try
        {
            var dialog = __instance as GuiDialog;
            if (dialog == null) return;

            var creativeComposer = creativeInvDialogField!.GetValue(__instance) as GuiComposer;
            if (creativeComposer == null) return;

            var tabs = ReadVanillaTabs(creativeComposer);
            if (tabs.Count == 0) return;

            // Composing can run more than once, so any earlier panel is disposed before a new one
            // takes the same key.
            RemovePanel(dialog);

            var panel = new PanelState(__instance, dialog, creativeComposer, tabs, GetCurrentTabIndex(__instance));
            panel.Compose();
            HideVanillaTabs(creativeComposer);
        }
        catch (Exception ex)
        {
            capi!.Logger.Error("[{0}] Failed to build the creative tab panel!", ScrollbarCreativeInventoryTabsModSystem.ModId);
            capi.Logger.Error(ex);
        }
    }

    /// <summary>
    /// When the survival layout is composed, the creative panel is dropped so it does not linger
    /// beside the survival inventory.
    /// </summary>
    private static void ComposeSurvivalInvDialogPostfix(object __instance)
    {
        if (__instance is GuiDialog dialog) RemovePanel(dialog);
    }

    /// <summary>
    /// While the search box has focus, the vanilla toggle is skipped and reports false, so typing
    /// the inventory hotkey into the search box does not toggle the dialog.
    /// </summary>
    private static bool OnKeyCombinationTogglePrefix(object __instance, ref bool __result)
    {
        if (!HasFocusedTabSearch(__instance)) return true;

        __result = false;
        return false;
    }

    /// <summary>
    /// While the search box has focus, the dialog reports that it captures all inputs.
    /// </summary>
    private static void CaptureAllInputsPostfix(object __instance, ref bool __result)
    {
        if (!__result && HasFocusedTabSearch(__instance)) __result = true;
    }

    /// <summary>
    /// The prefix acts only on the exact inventory dialog type and only when the cursor is inside
    /// the panel. Returning false skips the base handler, so the dialog's other composers do not
    /// receive this wheel event.
    /// </summary>
    private static bool OnMouseWheelPrefix(GuiDialog __instance, MouseWheelEventArgs args)
    {
        if (__instance.GetType() != dialogType) return true;

        var composer = __instance.Composers[PanelKey];
        if (composer == null || !composer.Bounds.PointInside(capi!.Input.MouseX, capi.Input.MouseY)) return true;

        composer.GetScrollbar(ScrollbarKey)?.OnMouseWheel(capi, args);
        if (!args.IsHandled) args.SetHandled(true);
        return false;
    }

    /// <summary>
    /// Any exception counts as "not focused", so both keyboard hooks fall back to vanilla
    /// behaviour.
    /// </summary>
    private static bool HasFocusedTabSearch(object dialogObject)
    {
        try
        {
            var dialog = dialogObject as GuiDialog;
            return dialog?.IsOpened() == true &&
                dialog.Composers[PanelKey]?.GetTextInput(SearchKey)?.HasFocus == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The left column "verticalTabs" comes first, then the right column "verticalTabsR". A tab's
    /// position in this merged list is what OnItemClicked later passes to the dialog's
    /// OnTabClicked.
    /// </summary>
    private static List<GuiTab> ReadVanillaTabs(GuiComposer creativeComposer)
    {
        var tabs = new List<GuiTab>();
        AddTabs(creativeComposer.GetElement("verticalTabs") as GuiElementVerticalTabs, tabs);
        AddTabs(creativeComposer.GetElement("verticalTabsR") as GuiElementVerticalTabs, tabs);
        return tabs;
    }

    private static void AddTabs(GuiElementVerticalTabs? group, List<GuiTab> target)
    {
        // A missing column or a tabs field that is not a GuiTab[] adds nothing, and null array
        // entries are skipped.
        if (group == null || verticalTabsArrayField!.GetValue(group) is not GuiTab[] tabs) return;

        foreach (GuiTab tab in tabs)
        {
            if (tab != null) target.Add(tab);
        }
    }

    private static void HideVanillaTabs(GuiComposer creativeComposer)
    {
        Hide(creativeComposer.GetElement("verticalTabs") as GuiElementVerticalTabs);
        Hide(creativeComposer.GetElement("verticalTabsR") as GuiElementVerticalTabs);
    }

    /// <summary>
    /// The columns stay in the composer but are disabled and moved far off screen. Recalculating
    /// world bounds makes the move take effect immediately.
    /// </summary>
    private static void Hide(GuiElementVerticalTabs? tabs)
    {
        if (tabs == null) return;

        tabs.Enabled = false;
        tabs.Bounds.fixedX = -100_000.0;
        tabs.Bounds.fixedY = -100_000.0;
        tabs.Bounds.CalcWorldBounds();
    }

    /// <summary>
    /// If the field does not hold an int, the index falls back to 0.
    /// </summary>
    private static int GetCurrentTabIndex(object dialog) =>
        currentTabIndexField!.GetValue(dialog) is int value ? value : 0;

    /// <summary>
    /// The composer is unregistered before it is disposed, so no lookup by PanelKey can return a
    /// disposed composer.
    /// </summary>
    private static void RemovePanel(GuiDialog dialog)
    {
        var composer = dialog.Composers[PanelKey];
        if (composer == null) return;

        dialog.Composers.Remove(PanelKey);
        composer.Dispose();
    }

    /// <summary>
    /// Each instance is reachable only through the callbacks of the composer it builds. allTabs
    /// stays fixed, while visibleTabs is the filtered view that the list rows map onto one-to-one.
    /// </summary>
    private sealed class PanelState
    {
        private readonly object vanillaDialog;
        private readonly GuiDialog dialog;
        private readonly GuiComposer creativeComposer;
        private readonly List<GuiTab> allTabs;

        private List<GuiTab> visibleTabs;
        private GuiComposer? composer;
        private ElementBounds? clipBounds;
        private int selectedTabIndex;
        private float scrollY;

        public PanelState(object vanillaDialog, GuiDialog dialog, GuiComposer creativeComposer, List<GuiTab> allTabs, int selectedTabIndex)
        {
            this.vanillaDialog = vanillaDialog;
            this.dialog = dialog;
            this.creativeComposer = creativeComposer;
            this.allTabs = allTabs;
            this.selectedTabIndex = selectedTabIndex;
            visibleTabs = new List<GuiTab>(allTabs);
        }

        public void Compose()
        {
            double titleBarHeight = GuiStyle.TitleBarHeight;
            // The panel sits PanelGap to the right of the creative layout. Its height and its
            // negative Y offset include the title bar, so its top lines up with the dialog's title
            // bar.
            double creativeHeight = creativeComposer.Bounds.fixedHeight + titleBarHeight;
            ElementBounds panelBounds = ElementBounds.Fixed(
                creativeComposer.Bounds.fixedWidth + PanelGap,
                -titleBarHeight,
                PanelWidth,
                creativeHeight
            ).WithParent(creativeComposer.Bounds);

            // The search inset is SearchHeight plus inset padding on both sides: 30 + 2*4 = 38.
            double inputY = SearchHeight + (InsetPadding * 2.0);
            ElementBounds searchPadBounds = ElementBounds.Fixed(
                Padding,
                Padding,
                PanelWidth - (Padding * 2.0),
                inputY
            ).WithParent(panelBounds);

            ElementBounds inputBounds = ElementBounds
                .Fixed(Padding + InsetPadding, Padding + InsetPadding, searchPadBounds.fixedWidth - (InsetPadding * 2.0), SearchHeight)
                .WithParent(panelBounds);

            // The list starts at 10 + 38 + 8 = 56 and leaves Padding at the bottom, so its height
            // is creativeHeight - 66.
            double listY = Padding + inputY + SearchGap;
            double listHeight = creativeHeight - listY - Padding;
            ElementBounds listPadBounds = ElementBounds.Fixed(
                Padding,
                listY,
                PanelWidth - (Padding * 2.0),
                listHeight
            ).WithParent(panelBounds);

            double clipY = listHeight - (InsetPadding * 2.0);
            // The clip width is (210 - 20) - 20 - 3*4 = 158, which leaves room for the scrollbar
            // and the gaps around it.
            double clipWidth = listPadBounds.fixedWidth - ScrollbarWidth - (InsetPadding * 3.0);
            clipBounds = ElementBounds
                .Fixed(Padding + InsetPadding, listY + InsetPadding, clipWidth, clipY)
                .WithParent(panelBounds);

            ElementBounds listBounds = ElementBounds.Fixed(0, 0, clipWidth, clipY).WithParent(clipBounds);
            // The scrollbar's X is 210 - 10 - 4 - 20 = 176. The clip spans 14..172, so a 4-unit
            // gap separates the list from the scrollbar.
            ElementBounds scrollbarBounds = ElementBounds.Fixed(
                panelBounds.fixedWidth - Padding - InsetPadding - ScrollbarWidth,
                listY + InsetPadding,
                ScrollbarWidth,
                clipY
            ).WithParent(panelBounds);

            composer = capi!.Gui.CreateCompo(PanelKey, panelBounds)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddInset(searchPadBounds, 3, 0.85f)
                .AddTextInput(inputBounds, OnSearchChanged, null, SearchKey)
                .AddInset(listPadBounds, 3, 0.85f)
                .BeginClip(clipBounds)
                .AddConfigList(
                    BuildItems(),
                    OnItemClicked,
                    CairoFont.WhiteSmallText(),
                    listBounds,
                    ListKey
                )
                .EndClip()
                .AddVerticalScrollbar(OnScrollbarChanged, scrollbarBounds, ScrollbarKey);

            // These ratios give almost the whole row to the button text, because each item's Value
            // is empty.
            composer.GetConfigList(ListKey).leftWidthRel = 0.98;
            composer.GetConfigList(ListKey).rightWidthRel = 0.01;
            composer.Compose();
            // Unfocusing keeps the search box from grabbing keystrokes when the panel opens, so
            // the keyboard hooks stay inactive until the user clicks into it.
            composer.UnfocusOwnElements();
            composer.GetTextInput(SearchKey).SetPlaceHolderText("Search Categories...");

            // The composer is registered only after Compose succeeds, which is when the static
            // hooks start to find it.
            dialog.Composers[PanelKey] = composer;
            UpdateScrollbar(resetToTop: true);
        }

        private List<ConfigItem> BuildItems()
        {
            var items = new List<ConfigItem>(visibleTabs.Count);
            foreach (GuiTab tab in visibleTabs)
            {
                items.Add(new ConfigItem
                {
                    Type = EnumItemType.Button,
                    Key = (tab.DataInt == selectedTabIndex ? "> " : "") + tab.Name,
                    Value = "",
                    Data = tab
                });
            }

            return items;
        }

        private void OnSearchChanged(string text)
        {
            string query = (text ?? "").Trim();
            visibleTabs = new List<GuiTab>();

            foreach (GuiTab tab in allTabs)
            {
                // An empty or whitespace query keeps every tab. Otherwise the match is a
                // case-insensitive substring test, and tabs with a null Name are dropped.
                if (query.Length != 0 && (tab.Name?.IndexOf(query, StringComparison.OrdinalIgnoreCase) ?? -1) < 0) continue;
                visibleTabs.Add(tab);
            }

            RefreshList(resetToTop: true);
        }

        private void OnItemClicked(int itemIndex, int itemNoTitleIndex)
        {
            // The clicked row index equals the position in visibleTabs because BuildItems keeps
            // its order.
            if (itemIndex < 0 || itemIndex >= visibleTabs.Count) return;

            GuiTab tab = visibleTabs[itemIndex];
            try
            {
                // The vanilla index is the tab's position in the full merged list, not in the
                // filtered one. For example, with a filter showing three tabs, row 1 may map to
                // allTabs index 17.
                int vanillaIndex = allTabs.IndexOf(tab);
                onTabClickedMethod!.Invoke(vanillaDialog, new object[] { vanillaIndex, tab });
                // The selection is read back from the dialog rather than assumed, so the "> "
                // marker follows whatever the vanilla click handler actually set.
                selectedTabIndex = GetCurrentTabIndex(vanillaDialog);
                capi!.Gui.PlaySound("menubutton_press");
                RefreshList(resetToTop: false);
            }
            catch (Exception ex)
            {
                capi!.Logger.Error("[{0}] Failed to switch creative inventory tab.", ScrollbarCreativeInventoryTabsModSystem.ModId);
                capi.Logger.Error(ex);
            }
        }

        private void RefreshList(bool resetToTop)
        {
            var list = composer?.GetConfigList(ListKey);
            if (list == null) return;

            // A new search starts at the top, while a tab click keeps the current offset.
            if (resetToTop) scrollY = 0f;
            list.items = BuildItems();
            list.Refresh();
            UpdateScrollbar(resetToTop);
        }

        private void OnScrollbarChanged(float value)
        {
            var list = composer?.GetConfigList(ListKey);
            if (list?.innerBounds == null) return;

            scrollY = value;
            // A negative Y shifts the list's inner content upward inside the fixed clip; for
            // example, a value of 120 hides the first 120 units.
            list.innerBounds.fixedY = -value;
            list.innerBounds.CalcWorldBounds();
        }

        private void UpdateScrollbar(bool resetToTop)
        {
            var list = composer?.GetConfigList(ListKey);
            var scrollbar = composer?.GetScrollbar(ScrollbarKey);
            if (list?.innerBounds == null || scrollbar == null || clipBounds == null) return;

            float viewport = (float)clipBounds.fixedHeight;
            // Content is never smaller than the viewport, so the scroll range is never negative.
            float content = (float)Math.Max(clipBounds.fixedHeight, list.innerBounds.fixedHeight);
            scrollbar.SetHeights(viewport, content);

            if (resetToTop)
            {
                scrollbar.SetScrollbarPosition(0);
                return;
            }

            // For example, with a viewport of 300 and content of 500, max is 200, so a stored
            // scrollY of 250 is clamped to 200 after the list shrinks.
            float max = Math.Max(0f, content - viewport);
            scrollY = Math.Min(scrollY, max);
            list.innerBounds.fixedY = -scrollY;
            list.innerBounds.CalcWorldBounds();
        }
    }
}
