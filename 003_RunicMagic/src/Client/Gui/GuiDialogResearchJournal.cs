/*
 * Client dialog for reading and editing the player's notes on discovered tokens. Incoming entry
 * and observation snapshots are filtered and capped first. A dropdown then picks one entry by its
 * token text, and the text area, tier label and evidence lines all follow selectedIndex. Save and
 * Clear update the local entry and pass the token and its text to the caller's saveEntry callback.
 * UpdateSnapshot swaps in new lists and tries to keep the same token selected. With no entries,
 * the dialog is composed with only a message and no editing controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using RunicMagic.Network.Messages;

namespace RunicMagic.Client.Gui;

public sealed class GuiDialogResearchJournal : GuiDialogGeneric
{
    /// <summary>
    /// Called with the token text and then the interpretation text.
    /// </summary>
    private readonly Action<string, string> saveEntry;
    private List<ResearchJournalEntryPacket> entries;
    private List<ResearchJournalObservationPacket> observations;
    private int selectedIndex;
    public GuiDialogResearchJournal(ICoreClientAPI capi, IEnumerable<ResearchJournalEntryPacket> entries, IEnumerable<ResearchJournalObservationPacket> observations, Action<string, string> saveEntry) : base(Lang.Get("runicmagic:research-journal-title"), capi)
    {
        this.entries = Normalize(entries); this.observations = NormalizeObservations(observations); this.saveEntry = saveEntry; ComposeDialog();
    }
    /// <summary>
    /// An empty combination code means no hotkey toggles this dialog.
    /// </summary>
    public override string ToggleKeyCombinationCode => string.Empty;
    public void UpdateSnapshot(IEnumerable<ResearchJournalEntryPacket> updatedEntries, IEnumerable<ResearchJournalObservationPacket> updatedObservations)
    {
        bool wasEmpty = entries.Count == 0;
        // The selection is remembered by token, not by index, because filtering and sorting can
        // move it. Example: "b" is selected in [a,b,c] and the new list is [a,c]; FindIndex
        // returns -1, which is clamped to 0, so "a" is shown.
        string selectedToken = entries.Count > 0 ? entries[selectedIndex].TokenText : string.Empty;
        entries = Normalize(updatedEntries);
        observations = NormalizeObservations(updatedObservations);
        selectedIndex = Math.Max(0, entries.FindIndex(entry => string.Equals(entry.TokenText, selectedToken, StringComparison.Ordinal)));
        // A dialog composed empty has no dropdown, text area or dynamic texts to update, and an
        // empty new list has no entry to show. In either case only the stored lists change.
        if (wasEmpty || entries.Count == 0 || SingleComposer is null) return;
        string[] values = entries.Select(entry => entry.TokenText).ToArray();
        GuiElementDropDown dropDown = SingleComposer.GetDropDown("token");
        dropDown.SetList(values, values);
        dropDown.SetSelectedIndex(selectedIndex);
        // Overwrites any unsaved edits in the text area with the snapshot's text.
        SingleComposer.GetTextArea("interpretation").SetValue(entries[selectedIndex].Interpretation, true);
        SingleComposer.GetDynamicText("tier").SetNewText(TierLabel(entries[selectedIndex]), false, false, false);
        SingleComposer.GetDynamicText("evidence").SetNewText(EvidenceText(entries[selectedIndex].TokenText), false, false, false);
    }
    private void ComposeDialog()
    {
        ElementBounds scroll = ElementBounds.Fixed(0, 50, 620, 505);
        ElementBounds title = ElementBounds.Fixed(0, 0, 620, 46);
        ElementBounds empty = ElementBounds.Fixed(0, 62, 375, 34);
        ElementBounds tier = ElementBounds.Fixed(395, 66, 225, 30);
        ElementBounds note = ElementBounds.Fixed(0, 112, 620, 170);
        ElementBounds evidenceTitle = ElementBounds.Fixed(0, 300, 620, 28);
        ElementBounds evidence = ElementBounds.Fixed(0, 332, 620, 88);
        ElementBounds clear = ElementBounds.Fixed(0, 463, 140, 30).WithFixedPadding(8, 3);
        ElementBounds save = ElementBounds.Fixed(480, 463, 140, 30).WithFixedPadding(8, 3);
        ElementBounds background = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        background.BothSizing = ElementSizing.FitToChildren;
        background.WithChildren(scroll);
        ElementBounds bounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        GuiComposer composer = capi.Gui.CreateCompo("runicmagic-research-journal", bounds).AddShadedDialogBG(background).AddDialogTitleBar(Lang.Get("runicmagic:research-journal-title"), () => TryClose())
            .BeginChildElements(scroll)
            .AddStaticText(Lang.Get("runicmagic:research-journal-warning"), CairoFont.WhiteSmallText(), title);
        // The empty layout reuses the dropdown's bounds, widened to the full 620 pixels, for its
        // message.
        if (entries.Count == 0)
        {
            SingleComposer = composer.AddStaticText(Lang.Get("runicmagic:research-journal-empty"), CairoFont.WhiteDetailText(), empty.WithFixedWidth(620)).EndChildElements().Compose();
            return;
        }
        string[] tokens = entries.Select(entry => entry.TokenText).ToArray();
        string[] keys = entries.Select(entry => entry.TokenText).ToArray();
        // The token text serves as both the dropdown label and its key, and OnTokenSelected
        // resolves it back to an index.
        SingleComposer = composer
            .AddDropDown(tokens, keys, selectedIndex, OnTokenSelected, empty, "token")
            .AddDynamicText(TierLabel(entries[selectedIndex]), CairoFont.WhiteDetailText(), tier, "tier")
            .AddTextArea(note, null, CairoFont.TextInput(), "interpretation")
            .AddStaticText(Lang.Get("runicmagic:research-journal-evidence-title"), CairoFont.WhiteSmallText(), evidenceTitle)
            .AddDynamicText(EvidenceText(entries[selectedIndex].TokenText), CairoFont.WhiteDetailText(), evidence, "evidence")
            .AddSmallButton(Lang.Get("runicmagic:research-journal-clear"), OnClear, clear, EnumButtonStyle.Normal)
            .AddSmallButton(Lang.Get("runicmagic:research-journal-save"), OnSave, save, EnumButtonStyle.Normal)
            .EndChildElements().Compose();
        GuiElementTextArea area = SingleComposer.GetTextArea("interpretation");
        // The text area keeps a fixed height and accepts at most 512 characters.
        area.Autoheight = false;
        area.SetMaxLength(512);
        area.SetValue(entries[selectedIndex].Interpretation, true);
    }
    private void OnTokenSelected(string token, bool selected)
    {
        // Ignores deselect events and tokens that are not in the current list.
        if (!selected) return;
        int selectedIndex = entries.FindIndex(entry => string.Equals(entry.TokenText, token, StringComparison.Ordinal));
        if (selectedIndex < 0) return;
        this.selectedIndex = selectedIndex;
        SingleComposer.GetTextArea("interpretation").SetValue(entries[selectedIndex].Interpretation, true);
        SingleComposer.GetDynamicText("tier").SetNewText(TierLabel(entries[selectedIndex]), false, false, false);
        SingleComposer.GetDynamicText("evidence").SetNewText(EvidenceText(entries[selectedIndex].TokenText), false, false, false);
    }
    private bool OnSave()
    {
        // Returns true so the button counts as handled. Updating the local entry means switching
        // tokens and back shows the saved text without waiting for a new snapshot.
        if (entries.Count == 0) return true;
        string value = SingleComposer.GetTextArea("interpretation").GetText();
        entries[selectedIndex].Interpretation = value.Trim();
        saveEntry(entries[selectedIndex].TokenText, value);
        return true;
    }
    private bool OnClear()
    {
        if (entries.Count == 0) return true;
        // Clears the text area, the local copy and the stored value, which is sent as an empty
        // string.
        SingleComposer.GetTextArea("interpretation").SetValue(string.Empty, true);
        entries[selectedIndex].Interpretation = string.Empty;
        saveEntry(entries[selectedIndex].TokenText, string.Empty);
        return true;
    }
    private static string TierLabel(ResearchJournalEntryPacket entry) => Lang.Get("runicmagic:research-journal-tier", entry.DiscoveryTier);
    /// <summary>
    /// Drops blank tokens, tokens over 4096 characters, interpretations over 2048 characters (null
    /// counts as 0) and tiers outside 1–4. Sorting happens before Take, so the 512 entries kept are
    /// the ordinally first ones.
    /// </summary>
    private static List<ResearchJournalEntryPacket> Normalize(IEnumerable<ResearchJournalEntryPacket> entries) =>
        entries.Where(entry => !string.IsNullOrWhiteSpace(entry.TokenText) && entry.TokenText.Length <= 4096 && (entry.Interpretation?.Length ?? 0) <= 2048 && entry.DiscoveryTier is >= 1 and <= 4)
            .OrderBy(entry => entry.TokenText, StringComparer.Ordinal).Take(512).ToList();
    /// <summary>
    /// Applies the same token and tier limits but keeps the given order and only the first 128
    /// observations.
    /// </summary>
    private static List<ResearchJournalObservationPacket> NormalizeObservations(IEnumerable<ResearchJournalObservationPacket> observations) =>
        observations.Where(observation => !string.IsNullOrWhiteSpace(observation.TokenText) && observation.TokenText.Length <= 4096 && observation.DiscoveryTier is >= 1 and <= 4).Take(128).ToList();
    private string EvidenceText(string token)
    {
        // An observation matches only if the token is one of its whitespace-separated words; a
        // null separator splits on whitespace. Example: "fire bolt" matches "bolt" but not "bol".
        // Texts over 100 characters become their first 97 plus "...", duplicates are removed after
        // that truncation, and at most 3 lines are shown.
        string[] displayed = observations.Where(observation => observation.TokenText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Contains(token, StringComparer.Ordinal))
            .Select(observation => observation.TokenText.Length <= 100 ? observation.TokenText : observation.TokenText[..97] + "...")
            .Distinct(StringComparer.Ordinal).Take(3).ToArray();
        return displayed.Length == 0 ? Lang.Get("runicmagic:research-journal-evidence-empty") : string.Join("\n", displayed);
    }
}
