/*
 * Shows a titled, closable dialog with a block of text and sizes it to fit: the width follows the
 * widest text line, and the height follows the wrapped text. The constructor and SetText both
 * store the text and rebuild the whole composer through ComposeDialog, so repeated calls replace
 * the content rather than stacking it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
namespace EternalStew;
public class GuiDialogEternalStewInfo : GuiDialogGeneric
{
    private const int MinDialogWidth = 360;
    private const int MinDialogHeight = 80;
    private const int ExtraBottomPad = 6;
    private const string TextElementKey = "infoText";
    private readonly CairoFont bodyFont;
    private string bodyText;
    public GuiDialogEternalStewInfo(ICoreClientAPI capi, string? title, string? text)
        : base(title ?? "", capi)
    {
        bodyFont = CairoFont.WhiteSmallText().WithLineHeightMultiplier(1.15);
        bodyText = text ?? string.Empty;
        ComposeDialog();
    }
    public void SetText(string? title, string? text)
    {
        DialogTitle = title ?? "";
        bodyText = text ?? string.Empty;
        ComposeDialog();
    }
    private void ComposeDialog()
    {
        // Releases the previous composer before building its replacement, since every SetText call
        // rebuilds it.
        SingleComposer?.Dispose();
        double pad = GuiStyle.ElementToDialogPadding;
        double innerPad = GuiStyle.ElementToDialogPadding;
        double minWidth = GetMaxLineWidth(bodyText, bodyFont);
        // Width is the widest measured line plus padding on both sides, never under
        // MinDialogWidth; with padding 8, a 420-wide line gives 436 and a 200-wide line gives 360.
        double dialogWidth = Math.Max(MinDialogWidth, minWidth + pad * 2);
        // This height is only a starting size; it is replaced after composing, once the text has
        // measured its real height.
        double dialogHeight = Math.Max(MinDialogHeight, GuiStyle.TitleBarHeight + innerPad * 2 + 20);
        double textWidth = dialogWidth - pad * 2;
        ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, dialogWidth, dialogHeight);
        ElementBounds bgBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle)
            .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);
        ElementBounds textBounds = ElementBounds.Fixed(
            pad,
            GuiStyle.TitleBarHeight + innerPad,
            textWidth,
            dialogHeight - GuiStyle.TitleBarHeight - innerPad * 2
        );
        GuiComposer compo = capi.Gui
            .CreateCompo("eternalstewinfo", bgBounds)
            .AddShadedDialogBG(dialogBounds)
            .AddDialogTitleBar(DialogTitle, () => TryClose())
            .BeginChildElements(dialogBounds);
        GuiElementDynamicTextHelper.AddDynamicText(compo, bodyText, bodyFont, textBounds, TextElementKey);
        compo.EndChildElements();
        SingleComposer = compo.Compose();
        // Composes first, then lets the text element size itself with auto height, and derives the
        // dialog height from the text's bottom edge plus inner and extra padding. The bounds are
        // recalculated and the composer recomposed so the background matches the text.
        GuiElementDynamicText? dynamicText = GuiElementDynamicTextHelper.GetDynamicText(SingleComposer, TextElementKey);
        if (dynamicText != null)
        {
            dynamicText.SetNewText(bodyText, true, true);
            dialogBounds.fixedHeight = textBounds.fixedY + textBounds.fixedHeight + innerPad + ExtraBottomPad;
            dialogBounds.MarkDirtyRecursive();
            dialogBounds.CalcWorldBounds();
            SingleComposer.ReCompose();
        }
    }

    /// <summary>
    /// Returns the width of the widest line as measured by the font, removing carriage returns
    /// before splitting on newlines; empty text and very short lines never go below 1.
    /// </summary>
    private static double GetMaxLineWidth(string text, CairoFont font)
    {
        if (string.IsNullOrEmpty(text)) return 1;
        double maxWidth = 1;
        string[] lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            ElementBounds bounds = ElementBounds.Fixed(0, 0, 1, 1);
            font.AutoBoxSize(lines[i] ?? string.Empty, bounds, false);
            maxWidth = Math.Max(maxWidth, bounds.fixedWidth);
        }
        return maxWidth;
    }
}
