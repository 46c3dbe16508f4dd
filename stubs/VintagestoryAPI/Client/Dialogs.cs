// Stand-in for the engine's dialog kinds (HUDs, generic titled dialogs), the common dialog elements
// (text, dynamic text, text area, dropdown, small button, title bar) and the tool-mode skill items.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogType { Dialog, HUD }

    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, CenterFixed, LeftFixed, RightFixed, FixedTop, FixedMiddle, FixedBottom }

    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public abstract partial class GuiDialog
    {
        /// <summary>The dialog's one composer.</summary>
        public GuiComposer SingleComposer
        {
            get => Composers.ContainsKey("single") ? Composers["single"] : null;
            set => Composers["single"] = value;
        }

        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual double DrawOrder => 0.1;
        public virtual double InputOrder => 0.5;
        public virtual bool Focusable => true;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual bool ShouldReceiveKeyboardEvents() => true;
        public virtual bool ShouldReceiveMouseEvents() => true;
        public event Action OnClosed;

        /// <summary>
        /// The withFocus argument is ignored here, while in the engine it also decides whether the
        /// opened dialog takes the focus.
        /// </summary>
        public virtual bool TryOpen(bool withFocus) => TryOpen();

        /// <summary>Raised by the stand-in when the dialog closed.</summary>
        protected void RaiseClosed() => OnClosed?.Invoke();
    }

    /// <summary>A dialog with a title.</summary>
    public abstract class GuiDialogGeneric : GuiDialog
    {
        public GuiDialogGeneric(string DialogTitle, ICoreClientAPI capi) : base(capi)
        {
            this.DialogTitle = DialogTitle;
        }
    }

    public partial class ElementBounds
    {
        public ElementSizing BothSizing;
        public EnumDialogArea Alignment;
        public double fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
    }

    public partial class CairoFont
    {
        public static CairoFont TextInput() => new CairoFont { UnscaledFontsize = 14 };
    }

    public class GuiElementTextArea : GuiElement
    {
        public string Text = "";
        public bool Autoheight = true;
        public int MaxLength = int.MaxValue;
        readonly Action<string> onTextChanged;

        public GuiElementTextArea(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged) : base(capi, bounds) { this.onTextChanged = onTextChanged; }

        public override bool Focusable => true;
        public void SetMaxLength(int maxLength) => MaxLength = maxLength;
        public string GetText() => Text;

        public void SetValue(string text, bool setCaretPosToEnd = true)
        {
            // The setCaretPosToEnd argument is ignored, since this stub keeps no caret; the
            // engine's text area tracks one and can move it to the end of the text.
            Text = (text ?? "").Length > MaxLength ? text.Substring(0, MaxLength) : text ?? "";
            onTextChanged?.Invoke(Text);
        }

        /// <summary>A typed character goes in, backspace takes the last one out.</summary>
        public override void OnKeyPress(ICoreClientAPI api, KeyEvent args)
        {
            // Edits happen only at the end of the text, whereas the engine's text area inserts and
            // deletes at its caret.
            if (args.KeyCode == (int)GlKeys.BackSpace) SetValue(Text.Length > 0 ? Text.Substring(0, Text.Length - 1) : "");
            else if (args.KeyChar != '\0') SetValue(Text + args.KeyChar);
            args.Handled = true;
        }

        /// <summary>`gui &lt;key&gt; &lt;text&gt;`: the text replaces what the area holds.</summary>
        public override void OnPlayerInput(string value) => SetValue(value);

        public override IEnumerable<string> Describe() { yield return "text area \"" + Text + "\" at " + Bounds + (HasFocus ? " (focused)" : ""); }
    }

    public class GuiElementDropDown : GuiElement
    {
        public string[] Values;
        public string[] Names;
        public int SelectedIndex;
        readonly SelectionChangedDelegate onSelectionChanged;

        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds) : base(capi, bounds)
        {
            Values = values; Names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged;
        }

        public void SetSelectedIndex(int index) => SelectedIndex = index;

        public void SetList(string[] values, string[] names) { Values = values; Names = names; SelectedIndex = Math.Min(SelectedIndex, Math.Max(0, values.Length - 1)); }

        /// <summary>Picks the entry with the value, as a click on it would.</summary>
        public void Select(string value)
        {
            int index = Array.IndexOf(Values, value);
            if (index < 0) return;
            SelectedIndex = index;
            onSelectionChanged?.Invoke(value, true);
        }

        public override void OnPlayerInput(string value) => Select(value);

        public override IEnumerable<string> Describe() { yield return "dropdown [" + string.Join(", ", Names ?? new string[0]) + "] selected " + SelectedIndex + " at " + Bounds; }
    }

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public static class GuiComposerDialogHelpers
    {
        public static GuiComposer BeginChildElements(this GuiComposer composer, ElementBounds bounds) => composer.BeginClip(bounds);
        public static GuiComposer BeginChildElements(this GuiComposer composer) => composer;
        public static GuiComposer EndChildElements(this GuiComposer composer) => composer.EndClip();
        /// <summary>
        /// The font argument is ignored here; the engine draws the text area with it.
        /// </summary>
        public static GuiComposer AddTextArea(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddElement(new GuiElementTextArea(composer.Api, bounds, onTextChanged), key);
        public static GuiComposer AddDropDown(this GuiComposer composer, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, string key = null)
            => composer.AddElement(new GuiElementDropDown(composer.Api, values, names, selectedIndex, onSelectionChanged, bounds), key);
        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.AddElement(new GuiElementTextButton(composer.Api, text, CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(), onClick, bounds, style), key ?? "button-" + text);
        public static GuiElementTextArea GetTextArea(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextArea;
        public static GuiElementDropDown GetDropDown(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDropDown;
    }

    public delegate void DrawSkillIconDelegate(Cairo.Context cr, int x, int y, float w, float h, double[] rgba);
}
