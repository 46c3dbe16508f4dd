// Stand-in for the engine's dialog elements (tab columns, text inputs, lists, scrollbars) and the
// composer helpers that add and fetch them; texts, sliders, switches and horizontal tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiTab
    {
        public int DataInt;
        public string Name;
        public double PaddingTop;
        public bool Active;
    }

    /// <summary>A column of tabs, one below the other; a click selects a tab and calls the handler.</summary>
    public class GuiElementVerticalTabs : GuiElement
    {
        public const double TabHeight = 30;
        protected GuiTab[] tabs;
        protected Action<int, GuiTab> handler;
        public int ActiveElement = -1;

        public GuiElementVerticalTabs(ICoreClientAPI capi, GuiTab[] tabs, CairoFont font, CairoFont selectedFont, ElementBounds bounds, Action<int, GuiTab> onTabClicked) : base(capi, bounds)
        {
            this.tabs = tabs;
            handler = onTabClicked;
            for (int i = 0; i < tabs.Length; i++) if (tabs[i].Active) ActiveElement = i;
        }

        public GuiTab[] Tabs => tabs;

        double TabY(int index) => Bounds.absY + index * TabHeight + tabs.Take(index + 1).Sum(t => t.PaddingTop);

        int TabAt(int posY)
        {
            for (int i = 0; i < tabs.Length; i++) if (posY >= TabY(i) && posY < TabY(i) + TabHeight) return i;
            return -1;
        }

        public override bool IsPositionInside(int posX, int posY) => posX >= Bounds.absX && posX < Bounds.absX + Bounds.OuterWidth && TabAt(posY) >= 0;

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            int index = TabAt(args.Y);
            if (index >= 0) SetValue(index);
        }

        /// <summary>Selects the tab and calls the handler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(int index)
        {
            Select(index);
            if (index >= 0 && index < tabs.Length) handler?.Invoke(index, tabs[index]);
        }

        /// <summary>Selects the tab; the handler is called only when asked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(int index, bool triggerHandler)
        {
            Select(index);
            if (triggerHandler && index >= 0 && index < tabs.Length) handler?.Invoke(index, tabs[index]);
        }

        void Select(int index)
        {
            ActiveElement = index >= 0 && index < tabs.Length ? index : -1;
            for (int i = 0; i < tabs.Length; i++) tabs[i].Active = i == ActiveElement;
        }

        public override IEnumerable<string> Describe()
        {
            for (int i = 0; i < tabs.Length; i++)
                yield return "tab " + i + " \"" + tabs[i].Name + "\" at " + (int)Bounds.absX + "," + (int)TabY(i) + " " + (int)Bounds.OuterWidth + "x" + (int)TabHeight + (tabs[i].Active ? " (active)" : "");
        }
    }

    /// <summary>A one-line text box; typed characters go in while it has focus.</summary>
    public class GuiElementTextInput : GuiElement
    {
        protected Action<string> OnTextChanged;
        public string Text = "";
        public string PlaceHolderText;

        /// <summary>
        /// The font argument is dropped in this stub, so the text carries no styling, while the
        /// game's text input keeps its font to draw the text.
        /// </summary>
        public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> OnTextChanged, CairoFont font) : base(capi, bounds)
        {
            this.OnTextChanged = OnTextChanged;
        }

        public override bool Focusable => true;
        public void SetPlaceHolderText(string text) => PlaceHolderText = text;
        public string GetText() => Text;

        public void SetValue(string text)
        {
            Text = text ?? "";
            OnTextChanged?.Invoke(Text);
        }

        /// <summary>
        /// Keys here only append at the end of the text or trim its last character, with no caret,
        /// whereas the game's text input tracks a caret position that the arrow keys move.
        /// </summary>
        public override void OnKeyPress(ICoreClientAPI api, KeyEvent args)
        {
            if (args.KeyCode == (int)GlKeys.BackSpace) SetValue(Text.Length > 0 ? Text.Substring(0, Text.Length - 1) : "");
            else if (args.KeyChar != '\0') SetValue(Text + args.KeyChar);
            args.Handled = true;
        }

        public override IEnumerable<string> Describe()
        {
            yield return "text input \"" + (Text.Length > 0 ? Text : PlaceHolderText) + "\" at " + Bounds + (HasFocus ? " (focused)" : "");
        }
    }

    public enum EnumItemType { Title, Button }

    public class ConfigItem
    {
        public EnumItemType Type;
        public string Key;
        public string Value;
        public object Data;
        public bool error;
    }

    public delegate void ConfigItemClickDelegate(int index, int indexNoTitle);

    /// <summary>A list of rows; innerBounds holds the rows and moves when the list is scrolled.</summary>
    public class GuiElementConfigList : GuiElement
    {
        public const double RowHeight = 26;
        public List<ConfigItem> items;
        public ElementBounds innerBounds;
        public double leftWidthRel = 0.3;
        public double rightWidthRel = 0.7;
        readonly ConfigItemClickDelegate OnItemClick;

        public GuiElementConfigList(ICoreClientAPI capi, List<ConfigItem> items, ConfigItemClickDelegate OnItemClick, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            this.items = items;
            this.OnItemClick = OnItemClick;
            innerBounds = ElementBounds.Fixed(0, 0, bounds.fixedWidth, 0).WithParent(bounds);
            Refresh();
        }

        public void Refresh() => innerBounds.fixedHeight = items.Count * RowHeight;

        int RowAt(int posY)
        {
            int row = (int)Math.Floor((posY - innerBounds.absY) / RowHeight);
            return row >= 0 && row < items.Count ? row : -1;
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            int row = RowAt(args.Y);
            if (row < 0) return;
            OnItemClick?.Invoke(row, items.Take(row).Count(i => i.Type != EnumItemType.Title));
        }

        public override IEnumerable<string> Describe()
        {
            for (int i = 0; i < items.Count; i++)
            {
                double y = innerBounds.absY + i * RowHeight;
                bool visible = ClipBounds == null || (y >= ClipBounds.absY && y + RowHeight <= ClipBounds.absY + ClipBounds.OuterHeight);
                if (visible) yield return "row " + i + " \"" + items[i].Key + "\" at " + (int)innerBounds.absX + "," + (int)y + " " + (int)innerBounds.OuterWidth + "x" + (int)RowHeight;
            }
        }
    }

    /// <summary>A scrollbar over content taller than its view; the value is how far the content is scrolled.</summary>
    public class GuiElementScrollbar : GuiElement
    {
        public const float WheelStep = 26;
        protected Action<float> onNewScrollbarValue;
        public float visibleHeight, totalHeight, currentValue;

        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds)
        {
            this.onNewScrollbarValue = onNewScrollbarValue;
        }

        public float ScrollRange => Math.Max(0, totalHeight - visibleHeight);

        public void SetHeights(float visibleHeight, float totalHeight)
        {
            this.visibleHeight = visibleHeight;
            this.totalHeight = totalHeight;
            currentValue = Math.Min(currentValue, ScrollRange);
        }

        public void SetScrollbarPosition(int pos)
        {
            currentValue = Math.Clamp(pos, 0, ScrollRange);
            onNewScrollbarValue?.Invoke(currentValue);
        }

        /// <summary>A wheel notch up (positive delta) scrolls back, a notch down scrolls on.</summary>
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            if (ScrollRange <= 0) return;
            currentValue = Math.Clamp(currentValue - args.deltaPrecise * WheelStep, 0, ScrollRange);
            onNewScrollbarValue?.Invoke(currentValue);
            args.SetHandled(true);
        }

        public override IEnumerable<string> Describe() { yield return "scrollbar " + currentValue + "/" + ScrollRange + " at " + Bounds; }
        public override string DescribeFrame() => "scrollbar " + visibleHeight + "/" + totalHeight;
    }

    /// <summary>Backgrounds, insets and other parts that only draw.</summary>
    public class GuiElementStatic : GuiElement
    {
        readonly Func<string> what;
        public GuiElementStatic(ICoreClientAPI capi, ElementBounds bounds, string what) : base(capi, bounds) { this.what = () => what; }
        public GuiElementStatic(ICoreClientAPI capi, ElementBounds bounds, Func<string> what) : base(capi, bounds) { this.what = what; }
        public override IEnumerable<string> Describe() { yield return what() + " at " + Bounds; }
    }

    public class GuiElementHoverText : GuiElement
    {
        public string Text;
        public override IEnumerable<string> Describe() { yield return "hover text '" + Text + "'"; }
    }

    public class GuiElementSlider : GuiElement
    {
        public ActionConsumable<int> onNewSliderValue;
        public int currentValue, minValue, maxValue = 100, step = 1;
        public Func<int, string> OnSliderTooltip;
        public Func<int, string> OnSliderRestingText;

        /// <summary>
        /// The unit argument is ignored here, while the game's slider shows it alongside the value.
        /// </summary>
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            this.currentValue = currentValue; this.minValue = minValue; this.maxValue = maxValue; this.step = step;
        }

        public int GetValue() => currentValue;

        public override IEnumerable<string> Describe() { yield return "slider " + currentValue + " in " + minValue + ".." + maxValue + (OnSliderRestingText != null ? " '" + OnSliderRestingText(currentValue) + "'" : ""); }

        /// <summary>The player drags the slider: the value is kept in range and on the step, then handed on.</summary>
        public override void OnPlayerInput(string value)
        {
            int v = Math.Clamp(int.Parse(value, System.Globalization.CultureInfo.InvariantCulture), minValue, maxValue);
            currentValue = minValue + (v - minValue) / Math.Max(1, step) * Math.Max(1, step);
            onNewSliderValue?.Invoke(currentValue);
        }
    }

    public class GuiElementSwitch : GuiElement
    {
        public Action<bool> handler;
        public bool On;
        public void SetValue(bool on) => On = on;
        public override IEnumerable<string> Describe() { yield return "switch " + (On ? "on" : "off"); }

        public override void OnPlayerInput(string value)
        {
            On = value == null ? !On : value == "on" || value == "true" || value == "1";
            handler?.Invoke(On);
        }
    }

    public static class GuiComposerHelpers
    {
        /// <summary>
        /// The title bar flag, stroke width and alpha are ignored in this stub, while in the game
        /// they shape how the dialog background is drawn.
        /// </summary>
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => composer.AddStaticElement(new GuiElementDialogBackground(composer.Api, bounds));

        /// <summary>
        /// Depth and brightness are ignored here, while the game's inset uses them to draw its
        /// sunken look.
        /// </summary>
        public static GuiComposer AddInset(this GuiComposer composer, ElementBounds bounds, int depth = 4, float brightness = 0.85f)
            => composer.AddStaticElement(new GuiElementInset(composer.Api, bounds));

        public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextInput(composer.Api, bounds, onTextChanged, font), key);

        public static GuiComposer AddConfigList(this GuiComposer composer, List<ConfigItem> items, ConfigItemClickDelegate onItemClick, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementConfigList(composer.Api, items, onItemClick, font, bounds), key);

        public static GuiComposer AddVerticalScrollbar(this GuiComposer composer, Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementScrollbar(composer.Api, onNewScrollbarValue, bounds), key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GuiComposer AddVerticalTabs(this GuiComposer composer, GuiTab[] tabs, ElementBounds bounds, Action<int, GuiTab> onTabClicked, string key = null)
            => composer.AddInteractiveElement(new GuiElementVerticalTabs(composer.Api, tabs, CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(), bounds, onTabClicked), key);

        public static GuiElementVerticalTabs GetVerticalTab(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementVerticalTabs;
        public static GuiElementTextInput GetTextInput(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextInput;
        public static GuiElementConfigList GetConfigList(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementConfigList;
        public static GuiElementScrollbar GetScrollbar(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementScrollbar;

        /// <summary>
        /// The sendPacket handler never reaches the grid in this stub, while the game's slot grid
        /// uses it to send slot changes on.
        /// </summary>
        public static GuiComposer AddItemSlotGrid(this GuiComposer composer, Vintagestory.API.Common.IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementItemSlotGrid(composer.Api, inventory, columns, selectiveSlots, bounds), key);
    }
}
