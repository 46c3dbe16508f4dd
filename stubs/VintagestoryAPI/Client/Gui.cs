// Stand-in for the engine's GUI: dialogs and HUD elements, their composers, bounds, fonts and elements.
// Nothing is drawn: a composer keeps its elements, and the host prints them when it renders a frame.
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed, FixedTop, FixedMiddle, FixedBottom }

    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();

        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        public ElementBounds WithChild(ElementBounds bounds) { ChildBounds.Add(bounds); return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public override string ToString() => $"{fixedX + fixedOffsetX},{fixedY + fixedOffsetY} {fixedWidth}x{fixedHeight}";
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle, BothSizing = ElementSizing.FitToChildren };
    }

    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        public double UnscaledFontsize = 14;

        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 14 };
        public CairoFont WithColor(double[] color) => new CairoFont { Color = (double[])color.Clone(), UnscaledFontsize = UnscaledFontsize };
    }

    public abstract class GuiElement
    {
        public ElementBounds Bounds;

        protected GuiElement(ElementBounds bounds) { Bounds = bounds; }

        /// <summary>What the element would draw, as the host prints it on a frame.</summary>
        public abstract string Describe();
    }

    public class GuiElementDialogBackground : GuiElement
    {
        public GuiElementDialogBackground(ElementBounds bounds) : base(bounds) { }
        public override string Describe() => "background " + Bounds;
    }

    public class GuiElementDynamicText : GuiElement
    {
        public CairoFont Font;
        public string Text;

        public GuiElementDynamicText(string text, CairoFont font, ElementBounds bounds) : base(bounds) { Text = text; Font = font; }

        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
        public override string Describe() => "text '" + Text + "' color (" + string.Join(", ", Font.Color) + ") at " + Bounds;
    }

    public class GuiComposer
    {
        public readonly string DialogName;
        public readonly ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        readonly Dictionary<string, GuiElement> byKey = new Dictionary<string, GuiElement>();
        public bool Composed;

        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }

        public GuiComposer AddElement(GuiElement element, string key = null)
        {
            Elements.Add(element);
            if (key != null) byKey[key] = element;
            return this;
        }

        public GuiElement GetElement(string key) => byKey.TryGetValue(key, out var element) ? element : null;

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => AddElement(new GuiElementDialogBackground(bounds));
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementDynamicText(text, font, bounds), key);
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;

        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }

        public IEnumerable<string> Describe() => Elements.Select(e => e.Describe());
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        bool opened;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer { get; set; }
        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
    }

    public abstract class HudElement : GuiDialog
    {
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
    }

    public interface IGuiAPI
    {
        List<GuiDialog> LoadedGuis { get; }
        List<GuiDialog> OpenedGuis { get; }
        void RegisterDialog(params GuiDialog[] dialogs);
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }
}
