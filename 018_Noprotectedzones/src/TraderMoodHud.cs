/*
 * Shows a small top-left panel on the client whose text and colour reflect the trader mood the
 * server reports. The panel is composed once in the constructor. UpdateStatus, called for each
 * status packet, opens the dialog on the first in-zone update and closes it on the first
 * out-of-zone update; in between it only recolours and relabels the text. wasInZone holds the last
 * state so opening and closing happen only on transitions.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace Noprotectedzones
{
    /// <summary>
    /// A small, game-themed on-screen badge that only appears near a trader.
    /// Updated entirely from server packets (green neutral / gold annoyed / orange gouging / red hostile).
    /// </summary>
    public class TraderMoodHud : HudElement
    {
        /// <summary>
        /// The dialog is offset by OffsetX - 2 = 8 px on both axes, and the 10 px padding is added
        /// inside that.
        /// </summary>
        private const int OffsetX = 10;     // px from top-left
        private const int LineWidth = 320;
        private const int LineHeight = 17;
        private const int Padding = 10;
        private const int LinePadding = 5;

        private readonly ICoreClientAPI _capi;
        private GuiElementDynamicText statusText;
        /// <summary>
        /// Starts false, so the first in-zone packet opens the panel and out-of-zone packets before
        /// that do nothing.
        /// </summary>
        private bool wasInZone;

        public TraderMoodHud(ICoreClientAPI capi) : base(capi)
        {
            _capi = capi;
            Compose();
        }

        private void Compose()
        {
            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.LeftTop)
                .WithFixedAlignmentOffset(0 + OffsetX - 2, 0 + OffsetX - 2)
                .WithFixedPadding(Padding);

            ElementBounds bgBounds = ElementBounds.Fill;
            // The background sizes itself to its children, so the 320 by 17 text box sets the
            // panel size.
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            // The text box sits 10 px in and 5 px down inside the background.
            ElementBounds textBounds = ElementBounds.Fixed(Padding, LinePadding, LineWidth, LineHeight);
            bgBounds.WithChild(textBounds);

            SingleComposer = _capi.Gui
                .CreateCompo("traderMoodHud", dialogBounds)
                .AddShadedDialogBG(bgBounds, false, 0)
                .AddDynamicText("", CairoFont.WhiteDetailText(), textBounds, "trader-mood")
                .Compose();

            // The lookup key must match the one given to AddDynamicText, or statusText stays null
            // and updates only open and close the panel.
            statusText = SingleComposer.GetDynamicText("trader-mood");
        }

        public void UpdateStatus(TraderMood mood, bool inZone)
        {
            try
            {
                if (!inZone)
                {
                    // Closing happens only on an in-to-out transition, so repeated out-of-zone
                    // packets do not call TryClose each tick.
                    if (wasInZone) { TryClose(); wasInZone = false; }
                    return;
                }

                if (!wasInZone)
                {
                    TryOpen();
                    wasInZone = true;
                }

                if (statusText == null) return;

                // The font is swapped before SetNewText so the new label is drawn in the mood's
                // colour.
                statusText.Font = statusText.Font.WithColor(MoodColor(mood));
                statusText.SetNewText(MoodLabel(mood));
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so a failed update does not propagate out of the
                // packet handler.
                _capi.Logger.Error("[npz] TraderMoodHud update error: {0}", e);
            }
        }

        // Muted, game-themed tints: green neutral / red hostile / gold annoyed / orange gouging
        private static double[] MoodColor(TraderMood mood)
        {
            // Each array is RGBA with components from 0 to 1; any mood without its own case is
            // tinted green.
            switch (mood)
            {
                case TraderMood.Hostile: return new double[] { 1.0, 0.35, 0.35, 1.0 };
                case TraderMood.Gouging: return new double[] { 1.0, 0.55, 0.25, 1.0 };
                case TraderMood.Annoyed: return new double[] { 1.0, 0.78, 0.35, 1.0 };
                default: return new double[] { 0.70, 1.0, 0.70, 1.0 };
            }
        }

        /// <summary>
        /// Labels follow the same mood order as the colours, with the neutral label as the fallback
        /// for any other mood.
        /// </summary>
        private static string MoodLabel(TraderMood mood)
        {
            switch (mood)
            {
                case TraderMood.Hostile: return "Traders: HOSTILE — attack on sight!";
                case TraderMood.Gouging: return "Traders: gouging you — prices ×2";
                case TraderMood.Annoyed: return "Traders: annoyed — prices raised";
                default: return "Traders: neutral — fair prices";
            }
        }
    }
}
