// Stand-in for the engine's GUI: dialogs and HUD elements, their composers, bounds, fonts and elements; nothing is drawn, the host prints what each would show on `frame`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed, FixedTop, FixedMiddle, FixedBottom }

    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public enum EnumTextOrientation { Left, Right, Center, Justify }

    public delegate bool ActionConsumable();

    public delegate IGuiElementCell OnRequireCell<T>(T cell, ElementBounds bounds);

    /// <summary>A box laid out from fixed values, an alignment and a parent; world positions are computed plainly.</summary>
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
        public double renderX, renderY, absX, absY;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing;
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();

        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => Fixed(fixedX, fixedY, fixedWidth, fixedHeight).WithAlignment(alignment);
        public static ElementBounds FixedSize(double fixedWidth, double fixedHeight) => Fixed(0, 0, fixedWidth, fixedHeight);

        public double InnerWidth => fixedWidth;
        public double InnerHeight => fixedHeight;
        public double OuterWidth => fixedWidth + 2 * fixedPaddingX;
        public double OuterHeight => fixedHeight + 2 * fixedPaddingY;

        public ElementBounds WithChildren(params ElementBounds[] bounds) { foreach (var b in bounds) WithChild(b); return this; }
        public ElementBounds WithChild(ElementBounds bounds) { ChildBounds.Add(bounds); bounds.ParentBounds = this; return this; }
        public ElementBounds WithParent(ElementBounds bounds) { ParentBounds = bounds; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithFixedOffset(double x, double y) { fixedX += x; fixedY += y; return this; }
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds FixedGrow(double amount) { fixedWidth += amount; fixedHeight += amount; return this; }
        public ElementBounds FixedUnder(ElementBounds refBounds, double spacing = 0) { fixedY = refBounds.fixedY + refBounds.OuterHeight + spacing; return this; }
        public ElementBounds FixedRightOf(ElementBounds leftBounds, double leftSpacing = 0) { fixedX = leftBounds.fixedX + leftBounds.OuterWidth + leftSpacing; return this; }

        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();

        public ElementBounds CopyOffsetedSibling(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
        {
            var copy = FlatCopy();
            copy.ChildBounds = new List<ElementBounds>();
            copy.fixedX += fixedDeltaX; copy.fixedY += fixedDeltaY; copy.fixedWidth += fixedDeltaWidth; copy.fixedHeight += fixedDeltaHeight;
            return copy;
        }

        /// <summary>A new parent of this box's size and place, holding this box at its origin.</summary>
        public ElementBounds ForkBoundingParent(double leftSpacing = 0, double topSpacing = 0, double rightSpacing = 0, double bottomSpacing = 0)
        {
            var parent = Fixed(fixedX, fixedY, fixedWidth + leftSpacing + rightSpacing, fixedHeight + topSpacing + bottomSpacing);
            fixedX = leftSpacing; fixedY = topSpacing;
            parent.WithChild(this);
            return parent;
        }

        public void MarkDirtyRecursive() { }

        public void CalcWorldBounds()
        {
            ParentBounds?.CalcWorldBounds();
            absX = renderX = (ParentBounds?.absX ?? 0) + fixedX + fixedOffsetX;
            absY = renderY = (ParentBounds?.absY ?? 0) + fixedY + fixedOffsetY;
        }

        public Vec2d PositionInside(int posX, int posY)
            => posX >= absX && posX < absX + OuterWidth && posY >= absY && posY < absY + OuterHeight ? new Vec2d(posX - absX, posY - absY) : null;

        public override string ToString() => $"{fixedX + fixedOffsetX},{fixedY + fixedOffsetY} {fixedWidth}x{fixedHeight}";
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle, BothSizing = ElementSizing.FitToChildren };
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double DialogToScreenPadding = 10;
        public static double TitleBarHeight = 31;
        public static double SmallFontSize = 14;
        public static double NormalFontSize = 18;
        public static double[] ActiveButtonTextColor = { 197 / 255.0, 137 / 255.0, 72 / 255.0, 1 };
    }

    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        public double UnscaledFontsize = 14;
        public double LineHeightMultiplier = 1;
        public EnumTextOrientation Orientation;

        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 14 };
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 16 };
        public CairoFont Clone() => new CairoFont { Color = (double[])Color.Clone(), UnscaledFontsize = UnscaledFontsize, LineHeightMultiplier = LineHeightMultiplier, Orientation = Orientation };
        public CairoFont WithColor(double[] color) { var copy = Clone(); copy.Color = (double[])color.Clone(); return copy; }
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }
        public CairoFont WithLineHeightMultiplier(double lineHeightMul) { LineHeightMultiplier = lineHeightMul; return this; }

        /// <summary>Half the font size per character: plain, but it grows with the text.</summary>
        public TextExtents GetTextExtents(string text) => new TextExtents { Width = (text?.Length ?? 0) * UnscaledFontsize * 0.5, Height = UnscaledFontsize };

        /// <summary>Sizes the bounds to the text: about half the font size a character, one line a line.</summary>
        public void AutoBoxSize(string text, ElementBounds bounds, bool onlyGrow = false)
        {
            var lines = (text ?? "").Split('\n');
            double width = 0;
            foreach (var line in lines) width = Math.Max(width, line.Length * UnscaledFontsize * 0.5);
            double height = lines.Length * UnscaledFontsize * LineHeightMultiplier;
            bounds.fixedWidth = onlyGrow ? Math.Max(bounds.fixedWidth, width) : width;
            bounds.fixedHeight = onlyGrow ? Math.Max(bounds.fixedHeight, height) : height;
        }
    }

    public class LoadedTexture : IDisposable
    {
        static int nextId = 1;
        public int TextureId;
        public int Width, Height;

        public LoadedTexture(ICoreClientAPI capi) { }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { TextureId = textureId; Width = width; Height = height; }
        public void Assign(ImageSurface surface) { TextureId = nextId++; Width = surface.Width; Height = surface.Height; }
        public void Dispose() => TextureId = 0;
    }

    public class MouseEvent
    {
        public int X, Y;
        public bool Handled;
    }

    public abstract class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }

        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual bool IsPositionInside(int posX, int posY) => Bounds.PositionInside(posX, posY) != null;
        public virtual void Dispose() { }

        protected Context genContext(ImageSurface surface) => new Context(surface);
        protected void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(api);
            intoTexture.Assign(surface);
        }

        /// <summary>What the element would draw, as the host prints it on a frame: by default its child elements and the stacks in its slots.</summary>
        public virtual string Describe()
        {
            var parts = new List<string>();
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetValue(this);
                if (value is GuiElement element && element != this) parts.Add(element.Describe());
                else if (value is ItemSlot slot && !slot.Empty) parts.Add("item " + slot.StackSize + "x " + slot.Itemstack.GetName());
            }
            return GetType().Name + (parts.Count > 0 ? ": " + string.Join(" | ", parts) : "");
        }
    }

    public class GuiElementDialogBackground : GuiElement
    {
        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string Describe() => "background " + Bounds;
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public readonly string Text;
        readonly Action onClose;

        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, ElementBounds bounds) : base(capi, bounds) { Text = text; this.onClose = onClose; }
        public override string Describe() => "title '" + Text + "'";
    }

    public class GuiElementInset : GuiElement
    {
        public GuiElementInset(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string Describe() => "inset " + Bounds;
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;

        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font) : base(capi, bounds) { Text = text; Font = font; }
        public override string Describe() => "text '" + Text + "'";
    }

    public class GuiElementDynamicText : GuiElement
    {
        public CairoFont Font;
        public string Text;

        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; Font = font; }

        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
        public override string Describe() => "text '" + Text + "' color (" + string.Join(", ", Font.Color) + ") at " + Bounds;
    }

    public abstract class RichTextComponentBase
    {
        public string DisplayText;
    }

    public class RichTextComponent : RichTextComponentBase
    {
        public CairoFont Font;

        public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font) { DisplayText = displayText; Font = font; }
    }

    public class LinkTextComponent : RichTextComponent
    {
        public string Href;

        public LinkTextComponent(ICoreClientAPI api, string displayText, CairoFont font, string href) : base(api, displayText, font) { Href = href; }
    }

    public static class VtmlUtil
    {
        static readonly Regex Link = new Regex("<a href=\"([^\"]*)\">(.*?)</a>");
        static readonly Regex Tag = new Regex("<[^>]+>");

        /// <summary>Splits the markup into text and link components; other tags are dropped and entities decoded.</summary>
        public static RichTextComponentBase[] Richtextify(ICoreClientAPI capi, string vtmlCode, CairoFont baseFont, Action<LinkTextComponent> didClickLink = null)
        {
            var parts = new List<RichTextComponentBase>();
            int at = 0;
            foreach (Match m in Link.Matches(vtmlCode ?? ""))
            {
                if (m.Index > at) parts.Add(new RichTextComponent(capi, Plain(vtmlCode.Substring(at, m.Index - at)), baseFont));
                parts.Add(new LinkTextComponent(capi, Plain(m.Groups[2].Value), baseFont, m.Groups[1].Value));
                at = m.Index + m.Length;
            }
            if (at < (vtmlCode?.Length ?? 0)) parts.Add(new RichTextComponent(capi, Plain(vtmlCode.Substring(at)), baseFont));
            return parts.ToArray();
        }

        static string Plain(string vtml) => System.Net.WebUtility.HtmlDecode(Tag.Replace(vtml, ""));
    }

    public class GuiElementRichtext : GuiElement
    {
        public RichTextComponentBase[] Components;
        public double TotalHeight;

        public GuiElementRichtext(ICoreClientAPI capi, RichTextComponentBase[] textComponents, ElementBounds bounds) : base(capi, bounds) { Components = textComponents; }

        public void BeforeCalcBounds() => TotalHeight = Bounds.fixedHeight;
        public void Compose(bool genTextureLater = false) { }
        public override string Describe() => "richtext '" + string.Concat(Components.Select(c => c.DisplayText)) + "'";
    }

    public class GuiTab
    {
        public string Name;
        public int DataInt;
        public bool Active;
    }

    public class GuiElementHorizontalTabs : GuiElement
    {
        public GuiTab[] tabs;
        public int activeElement;
        readonly Action<int> handler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, CairoFont font, CairoFont selectedFont, ElementBounds bounds, Action<int> onTabClicked) : base(capi, bounds)
        {
            this.tabs = tabs;
            handler = onTabClicked;
        }

        /// <summary>Activates the tab at this index and tells the handler its DataInt.</summary>
        public void SetValue(int selectedIndex, bool callhandler = true)
        {
            activeElement = selectedIndex;
            if (callhandler) handler?.Invoke(tabs[selectedIndex].DataInt);
        }

        public override string Describe() => "tabs " + string.Join(", ", tabs.Select((t, i) => (i == activeElement ? "[" + t.Name + "]" : t.Name)));
    }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public bool Enabled = true;
        readonly ActionConsumable onClick;

        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            Text = text; this.onClick = onClick;
        }

        public bool Click() => Enabled && onClick();
        public override string Describe() => "button '" + Text + "'" + (Enabled ? "" : " (disabled)");
    }

    public class GuiElementScrollbar : GuiElement
    {
        public float VisibleHeight, TotalHeight;
        readonly Action<float> onNewScrollbarValue;

        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds) { this.onNewScrollbarValue = onNewScrollbarValue; }

        public void SetHeights(float visibleHeight, float totalHeight) { VisibleHeight = visibleHeight; TotalHeight = totalHeight; }
        public override string Describe() => "scrollbar " + VisibleHeight + "/" + TotalHeight;
    }

    public interface IGuiElementCell : IDisposable
    {
        ElementBounds Bounds { get; }
        void OnRenderInteractiveElements(ICoreClientAPI api, float deltaTime);
        void UpdateCellHeight();
        void OnMouseUpOnElement(MouseEvent args, int elementIndex);
        void OnMouseDownOnElement(MouseEvent args, int elementIndex);
        void OnMouseMoveOnElement(MouseEvent args, int elementIndex);
    }

    /// <summary>A list of cells, one made by the creator for each entry, stacked with spacing.</summary>
    public class GuiElementCellList<T> : GuiElement
    {
        public List<IGuiElementCell> elementCells = new List<IGuiElementCell>();
        public double UnscaledCellVerPadding = 4;
        public double unscaledCellSpacing = 10;

        public GuiElementCellList(ICoreClientAPI capi, ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells = null) : base(capi, bounds)
        {
            foreach (var cell in cells ?? Enumerable.Empty<T>())
                elementCells.Add(cellCreator(cell, ElementBounds.Fixed(0, 0, bounds.fixedWidth, 0).WithParent(bounds)));
        }

        public void BeforeCalcBounds()
        {
            double y = 0;
            foreach (var cell in elementCells)
            {
                cell.UpdateCellHeight();
                cell.Bounds.fixedY = y;
                y += cell.Bounds.fixedHeight + unscaledCellSpacing;
            }
            Bounds.fixedHeight = y;
        }

        /// <summary>A click on the cell: mouse down and up on it.</summary>
        public void Click(int index)
        {
            elementCells[index].OnMouseDownOnElement(new MouseEvent(), index);
            elementCells[index].OnMouseUpOnElement(new MouseEvent(), index);
        }

        public override string Describe() => "list of " + elementCells.Count + (elementCells.Count == 0 ? "" : ": " + string.Join(" / ", elementCells.Select(c => (c as GuiElement)?.Describe() ?? c.ToString())));
    }

    public class GuiComposer : IDisposable
    {
        readonly ICoreClientAPI capi;
        public readonly string DialogName;
        public readonly ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        readonly Dictionary<string, GuiElement> byKey = new Dictionary<string, GuiElement>();
        public bool Composed;
        public bool Disposed;

        public GuiComposer(ICoreClientAPI capi, string dialogName, ElementBounds bounds) { this.capi = capi; DialogName = dialogName; Bounds = bounds; }

        public GuiComposer AddElement(GuiElement element, string key = null)
        {
            Elements.Add(element);
            if (key != null) byKey[key] = element;
            return this;
        }

        public GuiElement GetElement(string key) => byKey.TryGetValue(key, out var element) ? element : null;

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => AddElement(new GuiElementDialogBackground(capi, bounds));
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => AddElement(new GuiElementDialogTitleBar(capi, text, onClose, bounds ?? ElementBounds.Fill));
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementDynamicText(capi, text, font, bounds), key);
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementStaticText(capi, text, font.Orientation, bounds, font), key);
        public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
            => AddElement(new GuiElementHorizontalTabs(capi, tabs, font, selectedFont, bounds, onTabClicked), key);
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) => AddElement(new GuiElementInset(capi, bounds));
        public GuiComposer AddCellList<T>(ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells = null, string key = null)
            => AddElement(new GuiElementCellList<T>(capi, bounds, cellCreator, cells), key);
        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementScrollbar(capi, onNewScrollbarValue, bounds), key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => AddElement(new GuiElementTextButton(capi, text, CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(), onClick, bounds, style), key);
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer BeginClip(ElementBounds clipBounds) => this;
        public GuiComposer EndClip() => this;

        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementHorizontalTabs GetHorizontalTabs(string key) => GetElement(key) as GuiElementHorizontalTabs;
        public GuiElementCellList<T> GetCellList<T>(string key) => GetElement(key) as GuiElementCellList<T>;
        public GuiElementTextButton GetButton(string key) => GetElement(key) as GuiElementTextButton;
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;

        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        public void ReCompose() => Composed = true;
        public void Dispose() => Disposed = true;

        public IEnumerable<string> Describe() => Elements.Select(e => e.Describe());

        /// <summary>The texts it shows: the title and the texts.</summary>
        public IEnumerable<string> Texts() => Elements.Select(e => e switch
        {
            GuiElementDialogTitleBar title => title.Text,
            GuiElementDynamicText text => text.Text,
            GuiElementStaticText text => text.Text,
            _ => null
        }).Where(t => !string.IsNullOrEmpty(t));
    }

    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddDynamicText(text, font, bounds, key);

        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetDynamicText(key);
    }

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer { get; set; }
        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool Focusable => true;
        public virtual bool IsOpened() => opened;

        /// <summary>Opens the dialog; an open dialog counts among the loaded ones.</summary>
        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            capi.Gui.RegisterDialog(this);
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
        public virtual void Dispose() => SingleComposer?.Dispose();
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }
    }

    public class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }
        public override bool Focusable => false;
    }

    public interface IGuiAPI
    {
        List<GuiDialog> LoadedGuis { get; }
        List<GuiDialog> OpenedGuis { get; }
        void RegisterDialog(params GuiDialog[] dialogs);
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public string HotKeyCode;
        public EnumMouseButton MouseButton;
        public ItemStack[] Itemstacks;
    }

    public enum EnumMouseButton { Left, Middle, Right, None }

    public enum EnumItemRenderTarget { Gui, HandFp, HandTp, HandTpOff, Ground }

    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }

    /// <summary>How a held or shown stack is drawn.</summary>
    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public float Transform;
        public bool CullFaces = true;
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public MeshRef[] meshrefs;
        public bool Disposed;
        public MultiTextureMeshRef(params MeshRef[] meshrefs) { this.meshrefs = meshrefs; }
        public void Dispose() { Disposed = true; foreach (var m in meshrefs) m?.Dispose(); }
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public float Range = 32;
        public float ReferenceDistance = 3;
        public float Volume = 1;
        public float Pitch = 1;
        public Vintagestory.API.MathTools.Vec3f Position;
    }

    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying { get; }
        SoundParams Params { get; }
        void Start();
        void Stop();
        void SetPosition(Vintagestory.API.MathTools.Vec3f position);
    }
}
