/*
 * A non-interactive HUD panel whose effect list is composed once and then replaced as a whole
 * through SetEffects.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace RunicMagic.Client.Gui;

/// <summary>Client-only HUD listing active runic effects.</summary>
public sealed class GuiDialogRunicEffectsHud : GuiDialog
{
    public GuiDialogRunicEffectsHud(ICoreClientAPI capi) : base(capi)
    {
        // Anchored to the right middle of the screen and shifted 18 pixels left and 64 up. The
        // background has the same size as the panel.
        ElementBounds bounds = ElementBounds.Fixed(0, 0, 232, 126).WithAlignment(EnumDialogArea.RightMiddle).WithFixedAlignmentOffset(-18, -64);
        ElementBounds background = ElementBounds.Fixed(0, 0, 232, 126);
        ElementBounds heading = ElementBounds.Fixed(14, 9, 204, 22);
        ElementBounds values = ElementBounds.Fixed(20, 35, 198, 80);
        SingleComposer = capi.Gui.CreateCompo("runicmagic-active-effects-hud", bounds)
            .AddShadedDialogBG(background)
            .AddStaticText(Lang.Get("runicmagic:active-effects-heading"), CairoFont.WhiteSmallText(), heading)
            .AddDynamicText(string.Empty, CairoFont.WhiteDetailText(), values, "effects").Compose();
    }

    public override string ToggleKeyCombinationCode => string.Empty;
    public override EnumDialogType DialogType => EnumDialogType.HUD;
    /// <summary>
    /// These overrides keep the HUD from grabbing the mouse, taking focus or receiving keyboard and
    /// mouse events, so gameplay input passes through it.
    /// </summary>
    public override bool PrefersUngrabbedMouse => false;
    public override bool Focusable => false;
    public override double DrawOrder => 0.95;
    public override double InputOrder => 9999;
    public override bool ShouldReceiveKeyboardEvents() => false;
    public override bool ShouldReceiveMouseEvents() => false;

    public void SetEffects(IReadOnlyList<string> effects)
    {
        // Each effect gets a bullet on its own line, and an empty list clears the text.
        string text = string.Join("\n", effects.Select(effect => "• " + effect));
        SingleComposer?.GetDynamicText("effects")?.SetNewText(text, false, false, false);
    }
}
