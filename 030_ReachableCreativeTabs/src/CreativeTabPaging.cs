/*
 * Pages the right-hand vertical tab strip of the inventory dialog when it holds more than 16 tabs.
 * A Harmony prefix on AddVerticalTabs replaces the full tab array with one page plus "<<" and ">>"
 * navigation tabs. It also widens the bounds to fit the longest name and wraps the click handler
 * so that page indices are shifted back to full-list indices. The postfix binds the built element
 * to that page. Prefixes on both SetValue overloads catch clicks on navigation tabs, move the page
 * start kept for each dialog and recompose the dialog, while silent selections are mapped onto the
 * current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;

namespace ReachableCreativeTabs;

internal static class CreativeTabPaging
{
    /// <summary>
    /// The number of tabs shown on a page before navigation tabs are appended, so a page holds at
    /// most 18 entries.
    /// </summary>
    private const int RightPageSize = 16;
    /// <summary>
    /// DataInt markers for the navigation tabs; being negative, they are excluded wherever the code
    /// accepts only tabs with DataInt &gt;= 0.
    /// </summary>
    private const int PreviousPageDataInt = -620001;
    private const int NextPageDataInt = -620002;
    /// <summary>
    /// The range that the width estimate in WidenRightTabBounds is clamped to.
    /// </summary>
    private const double MinEstimatedTabWidth = 126;
    private const double MaxEstimatedTabWidth = 260;

    /// <summary>
    /// Reads the dialog from the target object of the click handler given to AddVerticalTabs; if
    /// the type or field is not found, this is null and paging stays off.
    /// </summary>
    private static readonly FieldInfo? DisplayClassDialogField =
        FindField("Vintagestory.Client.NoObf.GuiDialogInventory+<>c__DisplayClass16_0", "<>4__this");

    /// <summary>
    /// Holds the DataInt of the selected tab, used to open on the page that shows it.
    /// </summary>
    private static readonly FieldInfo? CurrentTabIndexField =
        FindField("Vintagestory.Client.NoObf.GuiDialogInventory", "currentTabIndex");

    private static readonly MethodInfo? ComposeGuiMethod =
        FindMethod("Vintagestory.Client.NoObf.GuiDialogInventory", "ComposeGui", typeof(bool));

    /// <summary>
    /// Weak tables, so that paging state is dropped once its dialog or tab element is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, DialogPagingState> DialogStates = new();
    private static readonly ConditionalWeakTable<GuiElementVerticalTabs, TabElementState> TabElementStates = new();

    /// <summary>
    /// The paging position of one dialog, kept across recompositions; once UserSelectedPage is set,
    /// later compositions keep RightPageStart instead of returning to the current tab's page.
    /// </summary>
    private sealed class DialogPagingState
    {
        public int RightPageStart;
        public int RightTabCount;
        public bool UserSelectedPage;
    }

    internal sealed record PageSetupState(object Dialog, int RightTabCount, GuiTab[] PageTabs);

    /// <summary>
    /// Only the strip keyed verticalTabsR with more than 16 tabs is paged; null leaves the call
    /// untouched. Example: with 40 tabs and the current tab at position 21, the start is 16, so
    /// tabs 16 to 31 are shown plus &lt;&lt; and &gt;&gt;.
    /// </summary>
    public static PageSetupState? PrepareRightTabs(ref GuiTab[] tabs, ElementBounds bounds, ref Action<int, GuiTab>? onTabClicked, string key)
    {
        if (key != "verticalTabsR" || tabs.Length <= RightPageSize)
        {
            return null;
        }

        object? dialog = DisplayClassDialogField?.GetValue(onTabClicked.Target);
        if (dialog == null)
        {
            return null;
        }

        DialogPagingState state = DialogStates.GetValue(dialog, _ => new DialogPagingState());
        state.RightTabCount = tabs.Length;
        if (!state.UserSelectedPage)
        {
            state.RightPageStart = GetPageStartForCurrentTab(dialog, tabs);
        }

        // Clamped again because the tab count may have shrunk since the stored start was chosen.
        state.RightPageStart = ClampPageStart(state.RightPageStart, tabs.Length);
        GuiTab[] pageTabs = BuildRightPage(tabs, state.RightPageStart);
        WidenRightTabBounds(bounds, pageTabs);
        tabs = pageTabs;

        Action<int, GuiTab>? originalHandler = onTabClicked;
        // Copied to a local because a lambda cannot capture a ref parameter.
        onTabClicked = (index, tab) => HandlePagedTabClick(dialog, originalHandler, index, tab);

        return new PageSetupState(dialog, state.RightTabCount, pageTabs);
    }

    public static void RegisterRightTabs(GuiComposer composer, string key, PageSetupState? setup)
    {
        if (setup is null)
        {
            return;
        }

        GuiElementVerticalTabs? element = composer.GetVerticalTab(key);
        if (element is null)
        {
            return;
        }

        // Removed first because ConditionalWeakTable.Add throws if the element already has an
        // entry.
        TabElementStates.Remove(element);
        TabElementStates.Add(element, new TabElementState(setup.Dialog, setup.RightTabCount, setup.PageTabs));
    }

    /// <summary>
    /// Returning false skips the original SetValue. Real tabs on the page pass through, and a
    /// triggered click on a navigation tab changes page and recomposes the dialog instead of
    /// selecting the tab. Other calls go to TryMapSilentSelection, which skips every triggered
    /// out-of-range call.
    /// </summary>
    public static bool BeforeSetValue(GuiElementVerticalTabs __instance, ref int index, bool triggerHandler)
    {
        if (!TabElementStates.TryGetValue(__instance, out TabElementState? tabState))
        {
            return true;
        }

        GuiTab[] pageTabs = tabState.PageTabs;
        if (index < 0 || index >= pageTabs.Length)
        {
            return TryMapSilentSelection(tabState, ref index, triggerHandler);
        }

        int action = pageTabs[index].DataInt;
        if (action != PreviousPageDataInt && action != NextPageDataInt)
        {
            return true;
        }

        if (!triggerHandler)
        {
            return TryMapSilentSelection(tabState, ref index, triggerHandler);
        }

        DialogPagingState state = DialogStates.GetValue(tabState.Dialog, _ => new DialogPagingState());
        state.RightTabCount = tabState.RightTabCount;
        state.UserSelectedPage = true;
        // With a start of 16 and 40 tabs, >> gives 32 and << gives 0.
        int pageStep = action == PreviousPageDataInt ? -RightPageSize : RightPageSize;
        state.RightPageStart = ClampPageStart(state.RightPageStart + pageStep, tabState.RightTabCount);
        ComposeGuiMethod?.Invoke(tabState.Dialog, [false]);
        return false;
    }

    /// <summary>
    /// Without dialog state the index passes unchanged; otherwise page index 3 at start 16 reaches
    /// the handler as 19.
    /// </summary>
    private static void HandlePagedTabClick(object dialog, Action<int, GuiTab>? originalHandler, int pageIndex, GuiTab tab)
    {
        if (!DialogStates.TryGetValue(dialog, out DialogPagingState? state))
        {
            originalHandler.Invoke(pageIndex, tab);
            return;
        }

        originalHandler.Invoke(state.RightPageStart + pageIndex, tab);
    }

    /// <summary>
    /// Page tabs come first, then &lt;&lt; unless this is the first page and &gt;&gt; if tabs
    /// remain; with 40 tabs and start 32, 8 tabs plus &lt;&lt; are returned.
    /// </summary>
    private static GuiTab[] BuildRightPage(GuiTab[] rightTabs, int pageStart)
    {
        List<GuiTab> pageTabs = new(RightPageSize + 2);
        int visibleTabs = Math.Min(RightPageSize, rightTabs.Length - pageStart);
        for (int i = 0; i < visibleTabs; i++)
        {
            pageTabs.Add(rightTabs[pageStart + i]);
        }

        if (pageStart > 0)
        {
            pageTabs.Add(CreateNavigationTab("<<", PreviousPageDataInt));
        }

        if (pageStart + visibleTabs < rightTabs.Length)
        {
            pageTabs.Add(CreateNavigationTab(">>", NextPageDataInt));
        }

        return pageTabs.ToArray();
    }

    /// <summary>
    /// Handles calls that do not trigger the handler by rewriting a full-list index to its page
    /// position. It returns false, skipping the original, for triggered calls, indices off this
    /// page and navigation tabs.
    /// </summary>
    private static bool TryMapSilentSelection(TabElementState tabState, ref int index, bool triggerHandler)
    {
        if (triggerHandler)
        {
            return false;
        }

        DialogPagingState state = DialogStates.GetValue(tabState.Dialog, _ => new DialogPagingState());
        // The position within the current page, e.g. index 20 at start 16 gives 4.
        int pageIndex = index - state.RightPageStart;
        if (pageIndex < 0 || pageIndex >= RightPageSize)
        {
            return false;
        }

        GuiTab[] pageTabs = tabState.PageTabs;
        if (pageIndex >= pageTabs.Length || pageTabs[pageIndex].DataInt < 0)
        {
            return false;
        }

        index = pageIndex;
        return true;
    }

    /// <summary>
    /// Only widens, never narrows: 20 plus 8.5 per character of the longest real tab name, clamped
    /// to 126–260; for example, a 14-character name gives 139.
    /// </summary>
    private static void WidenRightTabBounds(ElementBounds bounds, GuiTab[] tabs)
    {
        int longestName = tabs
            .Where(tab => tab.DataInt >= 0 && !string.IsNullOrEmpty(tab.Name))
            .Select(tab => tab.Name.Length)
            .DefaultIfEmpty(0)
            .Max();

        if (longestName <= 0)
        {
            return;
        }

        double estimatedWidth = Math.Clamp(20 + longestName * 8.5, MinEstimatedTabWidth, MaxEstimatedTabWidth);
        if (estimatedWidth <= bounds.fixedWidth)
        {
            return;
        }

        bounds.fixedWidth = estimatedWidth;
    }

    private static GuiTab CreateNavigationTab(string name, int dataInt)
    {
        return new GuiTab
        {
            Name = name,
            DataInt = dataInt,
            PaddingTop = 5,
            Active = false
        };
    }

    /// <summary>
    /// Rounds the current tab's position down to a page boundary, e.g. 21 to 16; returns 0 if the
    /// field is missing or the tab is not in this strip.
    /// </summary>
    private static int GetPageStartForCurrentTab(object dialog, GuiTab[] rightTabs)
    {
        if (CurrentTabIndexField?.GetValue(dialog) is not int currentTabIndex)
        {
            return 0;
        }

        int currentRightTabIndex = Array.FindIndex(rightTabs, tab => tab.DataInt == currentTabIndex);
        if (currentRightTabIndex < 0)
        {
            return 0;
        }

        return ClampPageStart(currentRightTabIndex / RightPageSize * RightPageSize, rightTabs.Length);
    }

    /// <summary>
    /// The last valid start is the page holding the final tab: 33 tabs give (32 / 16) * 16 = 32,
    /// and 32 tabs give 16.
    /// </summary>
    private static int ClampPageStart(int pageStart, int rightTabCount)
    {
        if (rightTabCount <= RightPageSize)
        {
            return 0;
        }

        int maxPageStart = (rightTabCount - 1) / RightPageSize * RightPageSize;
        return Math.Clamp(pageStart, 0, maxPageStart);
    }

    /// <summary>
    /// Tries the name as given, then with nested-type separators swapped between + and /, so either
    /// spelling resolves.
    /// </summary>
    internal static Type? FindType(string fullName)
    {
        Type? direct = AccessTools.TypeByName(fullName);
        if (direct is not null)
        {
            return direct;
        }

        return AccessTools.TypeByName(fullName.Contains('+')
            ? fullName.Replace('+', '/')
            : fullName.Replace('/', '+'));
    }

    private static FieldInfo? FindField(string typeName, string fieldName)
    {
        Type? type = FindType(typeName);
        return type == null ? null : AccessTools.Field(type, fieldName);
    }

    private static MethodInfo? FindMethod(string typeName, string methodName, params Type[] parameters)
    {
        Type? type = FindType(typeName);
        return type == null ? null : AccessTools.Method(type, methodName, parameters);
    }

    private sealed record TabElementState(object Dialog, int RightTabCount, GuiTab[] PageTabs);
}

/// <summary>
/// The prefix pages the tabs before the element is built; the postfix registers the built element
/// and receives the setup through __state.
/// </summary>
[HarmonyPatch(typeof(GuiComposerHelpers), nameof(GuiComposerHelpers.AddVerticalTabs))]
internal static class AddVerticalTabsPatch
{
    private static void Prefix(ref GuiTab[] tabs, ElementBounds bounds, ref Action<int, GuiTab> onTabClicked, string key, out CreativeTabPaging.PageSetupState? __state)
    {
        __state = CreativeTabPaging.PrepareRightTabs(ref tabs, bounds, ref onTabClicked, key);
    }

    private static void Postfix(GuiComposer composer, string key, CreativeTabPaging.PageSetupState? __state)
    {
        CreativeTabPaging.RegisterRightTabs(composer, key, __state);
    }
}

/// <summary>
/// The single-argument SetValue is treated as a triggering call.
/// </summary>
[HarmonyPatch(typeof(GuiElementVerticalTabs), nameof(GuiElementVerticalTabs.SetValue), [typeof(int)])]
internal static class VerticalTabsSetValuePatch
{
    private static bool Prefix(GuiElementVerticalTabs __instance, int index)
    {
        return CreativeTabPaging.BeforeSetValue(__instance, ref index, true);
    }
}

/// <summary>
/// index is passed by ref so that a silent selection can be rewritten to its page position before
/// the original runs.
/// </summary>
[HarmonyPatch(typeof(GuiElementVerticalTabs), nameof(GuiElementVerticalTabs.SetValue), [typeof(int), typeof(bool)])]
internal static class VerticalTabsSetValueWithTriggerPatch
{
    private static bool Prefix(GuiElementVerticalTabs __instance, ref int index, bool triggerHandler)
    {
        return CreativeTabPaging.BeforeSetValue(__instance, ref index, triggerHandler);
    }
}
