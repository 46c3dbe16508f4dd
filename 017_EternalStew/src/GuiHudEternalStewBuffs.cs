/*
 * Draws a small non-focusable HUD panel listing the player's active stew bonuses: a warmth bonus
 * and a hunger-rate change, read from the player's watched attributes along with expiry times in
 * Unix milliseconds. HasActiveEffects decides whether the panel should be shown, and UpdateHud
 * rebuilds its text and grows or shrinks its height by one HudExtraLineHeight per extra line. The
 * composer is built once in the constructor; later updates only change bounds and text and
 * recompose, skipping the work when nothing changed.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace EternalStew;

public class GuiHudEternalStewBuffs : HudElement
{
    /// <summary>
    /// Watched-attribute keys; each bonus counts only while its value is nonzero and its expiry
    /// time lies after the current UTC time.
    /// </summary>
    private const string WarmHudBonusAttrKey = "esStewWarmBonusC";
    private const string WarmHudExpiryAttrKey = "esStewWarmExpiryMs";
    private const string HungerHudBonusAttrKey = "esStewHungerRateBonus";
    private const string HungerHudExpiryAttrKey = "esStewHungerRateExpiryMs";
    private const string TextElementKey = "stewbuffs";
    private const int HudWidth = 240;
    private const int HudHeightSingleLine = 80;
    private const int HudExtraLineHeight = 18;

    private readonly ICoreClientAPI capi;
    private ElementBounds? hudBounds;
    private ElementBounds? bgBounds;
    private ElementBounds? textBounds;
    private double padX;
    private double padY;
    private double textTop;
    /// <summary>
    /// Text last written to the element, compared in UpdateHud to skip redundant recomposes.
    /// </summary>
    private string? lastText;

    public GuiHudEternalStewBuffs(ICoreClientAPI capi) : base(capi)
    {
        this.capi = capi;
        SetupDialog();
    }

    public override bool Focusable => false;

    /// <summary>
    /// Uses the same tests as BuildHudText: the warmth bonus must be positive, while the
    /// hunger-rate bonus may be negative and counts when its magnitude exceeds 0.0001. Returns
    /// false when there is no player entity.
    /// </summary>
    public bool HasActiveEffects()
    {
        EntityPlayer? player = capi?.World?.Player?.Entity;
        if (player == null)
        {
            return false;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        float warmBonus = player.WatchedAttributes.GetFloat(WarmHudBonusAttrKey, 0f);
        long warmExpiryMs = player.WatchedAttributes.GetLong(WarmHudExpiryAttrKey, 0);
        bool warmActive = warmBonus > 0f && warmExpiryMs > now;

        float hungerRateBonus = player.WatchedAttributes.GetFloat(HungerHudBonusAttrKey, 0f);
        long hungerExpiryMs = player.WatchedAttributes.GetLong(HungerHudExpiryAttrKey, 0);
        bool hungerActive = Math.Abs(hungerRateBonus) > 0.0001f && hungerExpiryMs > now;

        return warmActive || hungerActive;
    }

    /// <summary>
    /// Does nothing until the composer exists and is composed. Bounds are resized before the
    /// comparison, so a height change alone also forces a recompose.
    /// </summary>
    public void UpdateHud()
    {
        if (SingleComposer == null || !SingleComposer.Composed)
        {
            return;
        }

        string text = BuildHudText(out int lineCount);
        bool layoutChanged = UpdateBoundsForLineCount(lineCount);
        if (text == lastText && !layoutChanged)
        {
            return;
        }
        lastText = text;
        GuiElementDynamicText? dynText = GuiElementDynamicTextHelper.GetDynamicText(SingleComposer, TextElementKey);
        dynText?.SetNewText(text, true, false);
        SingleComposer.ReCompose();
    }

    private void SetupDialog()
    {
        hudBounds = ElementBounds.Fixed(10, 80, HudWidth, HudHeightSingleLine);
        bgBounds = ElementBounds.Fixed(0, 0, HudWidth, HudHeightSingleLine);
        padX = GuiStyle.ElementToDialogPadding;
        padY = GuiStyle.ElementToDialogPadding;
        // Text starts below the title bar plus padding and two pixels; textTop and padY are kept
        // so later height changes can recompute the text area.
        textTop = GuiStyle.TitleBarHeight + padY + 2;
        textBounds = ElementBounds.Fixed(
            padX,
            textTop,
            HudWidth - padX * 2,
            HudHeightSingleLine - textTop - padY
        );

        CairoFont titleFont = CairoFont.WhiteSmallText();
        CairoFont bodyFont = CairoFont.WhiteSmallText().WithLineHeightMultiplier(1.15);

        SingleComposer = capi.Gui
            .CreateCompo("eternalstewhud", hudBounds)
            .AddShadedDialogBG(bgBounds, true, 3, 0.85f)
            .AddDialogTitleBar(EsLang.Get("eternalstew:hud-bonuses-title"), null, titleFont)
            .AddDynamicText("", bodyFont, textBounds, TextElementKey)
            .Compose();
    }

    /// <summary>
    /// Builds one line per active bonus, joins them with newlines, trims trailing whitespace, and
    /// reports the line count (0 when there is no player or no bonus). The hunger countdown rounds
    /// up: 1500 ms left gives 2 seconds and 1000 ms gives 1.
    /// </summary>
    private string BuildHudText(out int lineCount)
    {
        EntityPlayer? player = capi?.World?.Player?.Entity;
        if (player == null)
        {
            lineCount = 0;
            return string.Empty;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<string> lines = [];

        float warmBonus = player.WatchedAttributes.GetFloat(WarmHudBonusAttrKey, 0f);
        long warmExpiryMs = player.WatchedAttributes.GetLong(WarmHudExpiryAttrKey, 0);
        bool warmActive = warmExpiryMs > now && warmBonus > 0f;
        if (warmActive)
        {
            lines.Add(EsLang.FormatWarmth(warmBonus));
        }

        float hungerRateBonus = player.WatchedAttributes.GetFloat(HungerHudBonusAttrKey, 0f);
        long hungerExpiryMs = player.WatchedAttributes.GetLong(HungerHudExpiryAttrKey, 0);
        bool hungerActive = hungerExpiryMs > now && Math.Abs(hungerRateBonus) > 0.0001f;
        if (hungerActive)
        {
            int hungerSecondsRemaining = (int)Math.Ceiling((hungerExpiryMs - now) / 1000.0);
            lines.Add(EsLang.FormatHungerRate(hungerRateBonus, hungerSecondsRemaining));
        }

        lineCount = lines.Count;
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder text = new();
        for (int i = 0; i < lines.Count; i++)
        {
            text.AppendLine(lines[i]);
        }

        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Height is HudHeightSingleLine plus HudExtraLineHeight for each line beyond the first, with
    /// zero lines treated as one: 2 lines give 98 and 3 give 116. Returns false without changes
    /// when the bounds are missing or the height already matches within 0.1; otherwise it updates
    /// and recalculates all three bounds and returns true.
    /// </summary>
    private bool UpdateBoundsForLineCount(int lineCount)
    {
        if (hudBounds == null || bgBounds == null || textBounds == null)
        {
            return false;
        }

        int lines = Math.Max(1, lineCount);
        int targetHeight = HudHeightSingleLine + (lines - 1) * HudExtraLineHeight;
        if (Math.Abs(hudBounds.fixedHeight - targetHeight) < 0.1)
        {
            return false;
        }

        hudBounds.fixedHeight = targetHeight;
        bgBounds.fixedHeight = targetHeight;
        textBounds.fixedHeight = targetHeight - textTop - padY;

        hudBounds.MarkDirtyRecursive();
        hudBounds.CalcWorldBounds();
        bgBounds.MarkDirtyRecursive();
        bgBounds.CalcWorldBounds();
        textBounds.MarkDirtyRecursive();
        textBounds.CalcWorldBounds();
        return true;
    }
}
