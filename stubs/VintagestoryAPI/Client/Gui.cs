// Stand-in for the engine's GUI: dialogs, HUD elements and composers. A composer keeps its elements
// (texts, sliders, switches, tabs) with their bounds; nothing is drawn, the host prints them on `frame`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed, FixedTop, FixedMiddle, FixedBottom }

    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public static class GuiStyle
    {
        public static double DialogToScreenPadding = 10;
        public static double ElementToDialogPadding = 20;
        public static double SmallFontSize = 12;
        public static double SubNormalFontSize = 14;
        public static double NormalFontSize = 20;
    }

    public class CairoFont
    {
        public double UnscaledFontsize = GuiStyle.SmallFontSize;
        public string Fontname = "sans";
        public double[] Color = { 1, 1, 1, 1 };

        public static CairoFont WhiteSmallText() => new CairoFont();
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = GuiStyle.SubNormalFontSize };
        public static CairoFont SmallButtonText(EnumButtonStyle style = EnumButtonStyle.Normal) => new CairoFont();
        public static CairoFont ButtonPressedText() => new CairoFont { Color = new double[] { 0.8, 0.7, 0.5, 1 } };
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont Clone() => new CairoFont { UnscaledFontsize = UnscaledFontsize, Fontname = Fontname, Color = (double[])Color.Clone() };
    }

    public class ElementBounds
    {
        public EnumDialogArea Alignment = EnumDialogArea.None;
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public double fixedOffsetX, fixedOffsetY;

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { Alignment = alignment, fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithFixedOffset(double offx, double offy) { fixedOffsetX = offx; fixedOffsetY = offy; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.##}, {1:0.##} ({2:0.##}x{3:0.##}{4})",
            fixedX + fixedOffsetX, fixedY + fixedOffsetY, fixedWidth, fixedHeight, Alignment == EnumDialogArea.None ? "" : ", " + Alignment);
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle };
    }

    public class GuiTab
    {
        public int DataInt;
        public string Name;
        public bool Active;
    }

    /// <summary>One element of a composer, with the key it is found by.</summary>
    public abstract class GuiElement
    {
        public string Key;
        public ElementBounds Bounds;

        /// <summary>What the element shows, as the host prints it.</summary>
        public abstract string Describe();

        /// <summary>A player's input on this element (slide, switch, click), as the host's `gui` verb gives it.</summary>
        public virtual void OnPlayerInput(string value) { }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public override string Describe() => "text '" + Text + "'";
    }

    public class GuiElementDialogBackground : GuiElement
    {
        public override string Describe() => "background";
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        public Action OnClose;
        public override string Describe() => "title '" + Text + "'";
        public override void OnPlayerInput(string value) => OnClose?.Invoke();
    }

    public class GuiElementHoverText : GuiElement
    {
        public string Text;
        public override string Describe() => "hover text '" + Text + "'";
    }

    public class GuiElementDynamicText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public override string Describe() => "text '" + Text + "'";
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    public class GuiElementSlider : GuiElement
    {
        public ActionConsumable<int> onNewSliderValue;
        public int currentValue, minValue, maxValue = 100, step = 1;
        public Func<int, string> OnSliderTooltip;
        public Func<int, string> OnSliderRestingText;

        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            this.currentValue = currentValue; this.minValue = minValue; this.maxValue = maxValue; this.step = step;
        }

        public int GetValue() => currentValue;

        public override string Describe() => "slider " + currentValue + " in " + minValue + ".." + maxValue + (OnSliderRestingText != null ? " '" + OnSliderRestingText(currentValue) + "'" : "");

        /// <summary>The player drags the slider: the value is kept in range and on the step, then handed on.</summary>
        public override void OnPlayerInput(string value)
        {
            int v = Math.Clamp(int.Parse(value, CultureInfo.InvariantCulture), minValue, maxValue);
            currentValue = minValue + (v - minValue) / Math.Max(1, step) * Math.Max(1, step);
            onNewSliderValue?.Invoke(currentValue);
        }
    }

    public class GuiElementSwitch : GuiElement
    {
        public Action<bool> handler;
        public bool On;
        public void SetValue(bool on) => On = on;
        public override string Describe() => "switch " + (On ? "on" : "off");

        public override void OnPlayerInput(string value)
        {
            On = value == null ? !On : value == "on" || value == "true" || value == "1";
            handler?.Invoke(On);
        }
    }

    public class GuiElementHorizontalTabs : GuiElement
    {
        public GuiTab[] tabs;
        public Action<int> handler;
        public int activeElement;

        public void SetValue(int selectedIndex, bool callhandler = true)
        {
            activeElement = selectedIndex;
            for (int i = 0; i < tabs.Length; i++) tabs[i].Active = i == selectedIndex;
            if (callhandler) handler?.Invoke(tabs[selectedIndex].DataInt);
        }

        public override string Describe() => "tabs " + string.Join(" | ", tabs.Select((t, i) => i == activeElement ? "[" + t.Name + "]" : t.Name));
        public override void OnPlayerInput(string value) => SetValue(int.Parse(value, CultureInfo.InvariantCulture));
    }

    public class GuiComposer
    {
        readonly ICoreClientAPI api;
        public readonly string DialogName;
        public readonly ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        public bool Composed;

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName)
        {
            this.api = api; Bounds = bounds; DialogName = dialogName;
        }

        GuiComposer Add(GuiElement element, ElementBounds bounds, string key)
        {
            element.Bounds = bounds; element.Key = key;
            Elements.Add(element);
            return this;
        }

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => Add(new GuiElementDialogBackground(), bounds, null);
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => Add(new GuiElementDialogTitleBar { Text = text, OnClose = onClose }, bounds, "titlebar");
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => Add(new GuiElementStaticText { Text = text }, bounds, key);
        public GuiComposer AddHoverText(GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null)
            => Add(new GuiElementHoverText { Text = text }, bounds, key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => Add(new GuiElementDynamicText { Text = text, Font = font }, bounds, key);
        public GuiComposer AddSlider(ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null)
            => Add(new GuiElementSlider { onNewSliderValue = onNewSliderValue }, bounds, key);
        public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4)
            => Add(new GuiElementSwitch { handler = onToggle }, bounds, key);
        public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
            => Add(new GuiElementHorizontalTabs { tabs = tabs, handler = onTabClicked }, bounds, key);

        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }

        public GuiElement GetElement(string key) => Elements.LastOrDefault(e => e.Key == key);
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementSlider GetSlider(string key) => GetElement(key) as GuiElementSlider;
        public GuiElementSwitch GetSwitch(string key) => GetElement(key) as GuiElementSwitch;
        public GuiElementHorizontalTabs GetHorizontalTabs(string key) => GetElement(key) as GuiElementHorizontalTabs;
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public Dictionary<string, GuiComposer> Composers = new Dictionary<string, GuiComposer>();

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer
        {
            get => Composers.TryGetValue("single", out var c) ? c : null;
            set => Composers["single"] = value;
        }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool DisableMouseGrab => false;

        public virtual bool TryOpen()
        {
            if (!opened && !capi.Gui.OpenedGuis.Contains(this)) capi.Gui.OpenedGuis.Add(this);
            opened = true;
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual bool IsOpened() => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnRenderGUI(float deltaTime) { }
    }

    public abstract class HudElement : GuiDialog
    {
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
    }

    /// <summary>Makes textures showing a text; the texts are kept by texture id.</summary>
    public class TextTextureUtil
    {
        readonly ICoreClientAPI capi;
        public readonly Dictionary<int, string> Texts = new Dictionary<int, string>();
        int nextId = 100000;

        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }

        public LoadedTexture GenUnscaledTextTexture(string text, CairoFont font)
        {
            var texture = new LoadedTexture(capi, nextId++, (int)Math.Ceiling(text.Length * font.UnscaledFontsize * 0.6), (int)Math.Ceiling(font.UnscaledFontsize * 1.2));
            Texts[texture.TextureId] = text;
            return texture;
        }
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        TextTextureUtil TextTexture { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }
}
