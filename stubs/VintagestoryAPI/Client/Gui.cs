// Stand-in for the engine's dialog framework: dialogs, HUDs, composers, element bounds, fonts, mouse/key events and the
// common elements; nothing is drawn, the host prints what each would show on `frame`.
using System;
using System.Collections;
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
    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        List<GuiDialog> LoadedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RegisterDialog(params GuiDialog[] dialogs);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f);
        void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture);
        int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag);
        TextTextureUtil TextTexture { get; }
    }

    public class MouseEvent
    {
        public int X, Y;
        public int DeltaX, DeltaY;
        public bool Handled;
        public EnumMouseButton Button;
        public MouseEvent() { }
        public MouseEvent(int x, int y) { X = x; Y = y; }
        public MouseEvent(int x, int y, EnumMouseButton button) { X = x; Y = y; Button = button; }
        public MouseEvent(int x, int y, int deltaX, int deltaY) { X = x; Y = y; DeltaX = deltaX; DeltaY = deltaY; }
    }

    public class MouseWheelEventArgs
    {
        public int delta;
        public float deltaPrecise;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public partial class KeyEvent
    {
        public int KeyCode;
        public char KeyChar;
        public bool CtrlPressed, ShiftPressed, AltPressed;
        public bool Handled;
    }

    public static class GuiStyle
    {
        public static double TitleBarHeight = 31;
        public static double ElementToDialogPadding = 20;
        public static double DialogToScreenPadding = 10;
        public static double SmallFontSize = 12;
        public static double SubNormalFontSize = 14;
        public static double NormalFontSize = 20;
        public static double[] ActiveButtonTextColor = { 197 / 255.0, 137 / 255.0, 72 / 255.0, 1 };
    }

    public enum EnumTextOrientation { Left, Right, Center, Justify }

    public delegate IGuiElementCell OnRequireCell<T>(T cell, ElementBounds bounds);

    public partial class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double[] Color = { 1, 1, 1, 1 };
        public string Fontname = "sans";
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 14 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 12 };
        /// <summary>
        /// The style argument is ignored and a default font is returned, while the engine picks the
        /// font by the button style.
        /// </summary>
        public static CairoFont SmallButtonText(EnumButtonStyle style = EnumButtonStyle.Normal) => new CairoFont();
        public static CairoFont ButtonPressedText() => new CairoFont { Color = new double[] { 0.8, 0.7, 0.5, 1 } };
        public double LineHeightMultiplier = 1;
        public EnumTextOrientation Orientation;

        public CairoFont Clone() => new CairoFont { UnscaledFontsize = UnscaledFontsize, Fontname = Fontname, Color = (double[])Color.Clone(), LineHeightMultiplier = LineHeightMultiplier, Orientation = Orientation };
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

    /// <summary>A box placed relative to its parent: fixed offsets and size, or filling the parent.</summary>
    public partial class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();
        bool fill;

        public static ElementBounds Fill => new ElementBounds { fill = true };
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { Alignment = alignment, fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        /// <summary>
        /// The place is read live from the parents and adds only the fixed position and offset:
        /// Alignment, padding and the GUI scale are ignored, whereas the engine's bounds align the
        /// box within its parent, add padding and scale the result.
        /// </summary>
        public double absX => fill ? ParentBounds?.absX ?? 0 : (ParentBounds?.absX ?? 0) + fixedX + fixedOffsetX;
        public double absY => fill ? ParentBounds?.absY ?? 0 : (ParentBounds?.absY ?? 0) + fixedY + fixedOffsetY;
        /// <summary>
        /// The width is the fixed width alone, so padding and a FitToChildren value in BothSizing
        /// never change it; in the engine the outer size also takes in the padding on both sides
        /// and can fit to the children.
        /// </summary>
        public double OuterWidth => fill ? ParentBounds?.OuterWidth ?? 0 : fixedWidth;
        public double OuterHeight => fill ? ParentBounds?.OuterHeight ?? 0 : fixedHeight;

        public ElementBounds WithParent(ElementBounds bounds)
        {
            ParentBounds = bounds;
            bounds.ChildBounds.Add(this);
            return this;
        }

        public ElementBounds FlatCopy() { var copy = (ElementBounds)MemberwiseClone(); copy.ChildBounds = new List<ElementBounds>(); return copy; }

        public static ElementBounds FixedSize(double fixedWidth, double fixedHeight) => Fixed(0, 0, fixedWidth, fixedHeight);

        public double renderX => absX;
        public double renderY => absY;
        public double InnerWidth => fill ? ParentBounds?.InnerWidth ?? 0 : fixedWidth;
        public double InnerHeight => fill ? ParentBounds?.InnerHeight ?? 0 : fixedHeight;

        public ElementBounds WithChildren(params ElementBounds[] bounds) { foreach (var b in bounds) WithChild(b); return this; }
        public ElementBounds WithChild(ElementBounds bounds) { ChildBounds.Add(bounds); bounds.ParentBounds = this; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithFixedOffset(double offx, double offy) { fixedOffsetX = offx; fixedOffsetY = offy; return this; }
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
        public ElementBounds FixedGrow(double amount) { fixedWidth += amount; fixedHeight += amount; return this; }
        public ElementBounds FixedUnder(ElementBounds refBounds, double spacing = 0) { fixedY = refBounds.fixedY + refBounds.OuterHeight + spacing; return this; }
        public ElementBounds FixedRightOf(ElementBounds leftBounds, double leftSpacing = 0) { fixedX = leftBounds.fixedX + leftBounds.OuterWidth + leftSpacing; return this; }

        public ElementBounds CopyOffsetedSibling(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
        {
            var copy = FlatCopy();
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

        public Vec2d PositionInside(int posX, int posY) => PointInside(posX, posY) ? new Vec2d(posX - absX, posY - absY) : null;

        /// <summary>The fixed place, size and alignment, as `frame` prints them beside each dialog element.</summary>
        public string FixedToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}, {1:0.##} ({2:0.##}x{3:0.##}{4})",
            fixedX + fixedOffsetX, fixedY + fixedOffsetY, fixedWidth, fixedHeight, Alignment == EnumDialogArea.None ? "" : ", " + Alignment);

        /// <summary>The absolute place is computed from the parents when read, so there is nothing to cache.</summary>
        public void CalcWorldBounds() { }

        public bool PointInside(double x, double y) => x >= absX && x < absX + OuterWidth && y >= absY && y < absY + OuterHeight;

        public override string ToString() => (int)absX + "," + (int)absY + " " + (int)OuterWidth + "x" + (int)OuterHeight;
    }

    /// <summary>The composers of one dialog by key; a missing key reads as null.</summary>
    public class DialogComposers : IEnumerable<KeyValuePair<string, GuiComposer>>
    {
        readonly Dictionary<string, GuiComposer> composers = new Dictionary<string, GuiComposer>();

        public GuiComposer this[string key]
        {
            get => composers.TryGetValue(key, out var c) ? c : null;
            set { if (value == null) composers.Remove(key); else composers[key] = value; }
        }

        public IEnumerable<GuiComposer> Values => composers.Values;
        public void Remove(string key) => composers.Remove(key);
        public bool ContainsKey(string key) => composers.ContainsKey(key);
        public void ClearComposers() { foreach (var c in composers.Values) c.Dispose(); composers.Clear(); }
        public IEnumerator<KeyValuePair<string, GuiComposer>> GetEnumerator() => composers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public DialogComposers Composers = new DialogComposers();

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool DisableMouseGrab => false;
        public virtual string DebugName => GetType().Name;
        public virtual bool IsOpened() => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            if (!capi.Gui.LoadedGuis.Contains(this)) capi.Gui.RegisterDialog(this);
            if (!capi.Gui.OpenedGuis.Contains(this)) capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        /// <summary>The dialog's toggle hotkey: opens a closed dialog, closes an open one.</summary>
        public virtual bool OnKeyCombinationToggle(KeyCombination viaKeyComb)
        {
            if (IsOpened()) TryClose(); else TryOpen();
            return true;
        }

        /// <summary>True while the dialog takes every key for itself (hotkeys stay unfired).</summary>
        public virtual bool CaptureAllInputs() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMouseWheel(MouseWheelEventArgs args)
        {
            foreach (var composer in Composers.Values.ToList())
            {
                composer.OnMouseWheel(args);
                if (args.IsHandled) return;
            }
        }

        /// <summary>Every composer sees the click, so a text box elsewhere loses its focus.</summary>
        public virtual void OnMouseDown(MouseEvent args)
        {
            foreach (var composer in Composers.Values.ToList()) composer.OnMouseDown(args);
        }

        public virtual void OnKeyPress(KeyEvent args)
        {
            foreach (var composer in Composers.Values.ToList())
            {
                composer.OnKeyPress(args);
                if (args.Handled) return;
            }
        }

        public virtual void OnRenderGUI(float deltaTime)
        {
            foreach (var composer in Composers.Values.ToList()) composer.Render(deltaTime);
        }

        public virtual string DialogTitle { get; protected set; }

        /// <summary>What a frame shows of the dialog.</summary>
        public virtual string Describe() => "dialog \"" + DialogTitle + "\"";

        public virtual void Dispose() => TryClose();
    }

    /// <summary>Builds a dialog's elements; keyed elements can be fetched back.</summary>
    public class GuiComposer : IDisposable
    {
        public readonly ICoreClientAPI Api;
        public readonly string DialogName;
        public ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        public readonly Dictionary<string, GuiElement> KeyedElements = new Dictionary<string, GuiElement>();
        public bool Composed, Disposed;
        readonly Stack<ElementBounds> clips = new Stack<ElementBounds>();

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName)
        {
            Api = api; Bounds = bounds; DialogName = dialogName;
        }

        public GuiComposer(ICoreClientAPI capi, string dialogName, ElementBounds bounds) : this(capi, bounds, dialogName) { }

        public GuiComposer AddElement(GuiElement element, string key = null)
        {
            element.Key = key;
            element.ClipBounds = clips.Count > 0 ? clips.Peek() : null;
            if (element.Bounds != null && element.Bounds.ParentBounds == null && element.Bounds != Bounds && Bounds != null) element.Bounds.WithParent(Bounds);
            Elements.Add(element);
            if (key != null) KeyedElements[key] = element;
            return this;
        }

        public GuiComposer AddStaticElement(GuiElement element, string key = null) => AddElement(element, key);
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => AddElement(element, key);

        public GuiComposer BeginClip(ElementBounds bounds)
        {
            if (bounds.ParentBounds == null) bounds.WithParent(Bounds);
            clips.Push(bounds);
            return this;
        }

        public GuiComposer EndClip()
        {
            clips.Pop();
            return this;
        }

        public GuiElement GetElement(string key) => KeyedElements.TryGetValue(key, out var e) ? e : null;

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Composed = true;
            // Only the parameterless ComposeElements runs here; the overload taking a Cairo
            // context and surface, which the engine's composer uses to draw each element, is never
            // called by this stub, so drawing code placed there does not run.
            foreach (var element in Elements) element.ComposeElements();
            if (focusFirstElement) Elements.FirstOrDefault(e => e.Focusable)?.OnFocusGained();
            return this;
        }

        public void UnfocusOwnElements()
        {
            foreach (var element in Elements) if (element.HasFocus) element.OnFocusLost();
        }

        public void FocusElement(GuiElement element)
        {
            UnfocusOwnElements();
            element.OnFocusGained();
        }

        public void OnMouseDown(MouseEvent args)
        {
            foreach (var element in Elements.ToList())
            {
                bool inside = element.Enabled && element.IsPositionInside(args.X, args.Y);
                if (!inside || !element.Focusable) { if (element.HasFocus) element.OnFocusLost(); }
                else if (!element.HasFocus) element.OnFocusGained();
                if (!inside) continue;
                element.OnMouseDownOnElement(Api, args);
                args.Handled = true;
            }
        }

        public void OnMouseWheel(MouseWheelEventArgs args)
        {
            foreach (var element in Elements.Where(e => e.Enabled && e.IsPositionInside(Api.Input.MouseX, Api.Input.MouseY)).ToList())
            {
                element.OnMouseWheel(Api, args);
                if (args.IsHandled) return;
            }
        }

        public void OnKeyPress(KeyEvent args)
        {
            foreach (var element in Elements.Where(e => e.HasFocus).ToList())
            {
                element.OnKeyPress(Api, args);
                if (args.Handled) return;
            }
        }

        public void Render(float deltaTime)
        {
            foreach (var element in Elements) if (element.Enabled) element.RenderInteractiveElements(deltaTime);
        }

        public void Dispose()
        {
            Disposed = true;
            foreach (var element in Elements) element.Dispose();
        }

        public double Width => Bounds?.fixedWidth ?? 0;

        GuiComposer Add(GuiElement element, ElementBounds bounds, string key)
        {
            element.Bounds = bounds;
            return AddElement(element, key);
        }

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => Add(new GuiElementDialogTitleBar { Text = text, OnClose = onClose }, bounds ?? ElementBounds.Fixed(0, 0, Width, 30), "titlebar");
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => Add(new GuiElementStaticText { Text = text, Font = font }, bounds, key);
        /// <summary>
        /// The font and width arguments are ignored.
        /// </summary>
        public GuiComposer AddHoverText(GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null)
            => Add(new GuiElementHoverText { Text = text }, bounds, key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => Add(new GuiElementDynamicText { Text = text, Font = font }, bounds, key);
        public GuiComposer AddSlider(ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null)
            => Add(new GuiElementSlider { onNewSliderValue = onNewSliderValue }, bounds, key);
        public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4)
            => Add(new GuiElementSwitch { handler = onToggle }, bounds, key);

        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementSlider GetSlider(string key) => GetElement(key) as GuiElementSlider;
        public GuiElementSwitch GetSwitch(string key) => GetElement(key) as GuiElementSwitch;

        public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
            => AddElement(new GuiElementHorizontalTabs(Api, tabs, font, selectedFont, bounds, onTabClicked), key);
        public GuiComposer AddCellList<T>(ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells = null, string key = null)
            => AddElement(new GuiElementCellList<T>(Api, bounds, cellCreator, cells), key);
        public GuiElementHorizontalTabs GetHorizontalTabs(string key) => GetElement(key) as GuiElementHorizontalTabs;
        public GuiElementCellList<T> GetCellList<T>(string key) => GetElement(key) as GuiElementCellList<T>;
        public GuiElementTextButton GetButton(string key) => GetElement(key) as GuiElementTextButton;
        public void ReCompose() => Compose(false);

        /// <summary>What each element would draw, one line each, as a frame prints it.</summary>
        public IEnumerable<string> DescribeFrame() => Elements.Select(e => e.DescribeFrame());

        /// <summary>The texts it shows: the title and the texts.</summary>
        public IEnumerable<string> Texts() => Elements.Select(e => e switch
        {
            GuiElementDialogTitleBar title => title.Text,
            GuiElementDynamicText text => text.Text,
            GuiElementStaticText text => text.Text,
            _ => null
        }).Where(t => !string.IsNullOrEmpty(t));
    }

    /// <summary>One part of a composed dialog. Drawing describes the element in lines the host prints on a frame.</summary>
    public abstract class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        public ElementBounds ClipBounds;
        public string Key;
        public bool Enabled = true;
        public bool HasFocus;
        public virtual bool Focusable => false;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
        protected GuiElement() { }

        public virtual bool IsPositionInside(int posX, int posY)
            => Bounds.PointInside(posX, posY) && (ClipBounds == null || ClipBounds.PointInside(posX, posY));

        public virtual void ComposeElements() { }
        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void OnKeyPress(ICoreClientAPI api, KeyEvent args) { }
        public virtual void OnFocusGained() => HasFocus = true;
        public virtual void OnFocusLost() => HasFocus = false;
        public virtual void Dispose() { }

        /// <summary>What the element shows, one line per drawn part, with its place on screen.</summary>
        public virtual IEnumerable<string> Describe() { yield return GetType().Name + " at " + Bounds; }

        /// <summary>A player's input on this element (slide, switch, click), as the host's `gui` verb gives it.</summary>
        public virtual void OnPlayerInput(string value) { }

        protected Context genContext(ImageSurface surface) => new Context(surface);
        protected void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(api);
            intoTexture.Assign(surface);
        }

        /// <summary>What the element would draw, as the host prints it in a dialog's frame lines: by default its child elements and the stacks in its slots.</summary>
        public virtual string DescribeFrame()
        {
            var parts = new List<string>();
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetValue(this);
                if (value is GuiElement element && element != this) parts.Add(element.DescribeFrame());
                else if (value is ItemSlot slot && !slot.Empty) parts.Add("item " + slot.StackSize + "x " + slot.Itemstack.GetName());
            }
            return GetType().Name + (parts.Count > 0 ? ": " + string.Join(" | ", parts) : "");
        }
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
            // No text is drawn or uploaded: the id comes from a counter starting at 100000, and
            // the size is estimated at 0.6 of the font size per character wide and 1.2 font sizes
            // high, where the engine measures the drawn text; for example "Hello" at size 14 gives
            // 42 by 17 (16.8 rounded up).
            var texture = new LoadedTexture(capi, nextId++, (int)Math.Ceiling(text.Length * font.UnscaledFontsize * 0.6), (int)Math.Ceiling(font.UnscaledFontsize * 1.2));
            Texts[texture.TextureId] = text;
            return texture;
        }
    }

    public class GuiElementDialogBackground : GuiElement
    {
        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string DescribeFrame() => "background " + Bounds;
        public override IEnumerable<string> Describe() { yield return "dialog background at " + Bounds; }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        public Action OnClose;

        public GuiElementDialogTitleBar() { }
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, ElementBounds bounds) : base(capi, bounds) { Text = text; OnClose = onClose; }
        public override string DescribeFrame() => "title '" + Text + "'";
        public override IEnumerable<string> Describe() { yield return "title '" + Text + "'"; }
        public override void OnPlayerInput(string value) => OnClose?.Invoke();
    }

    public class GuiElementInset : GuiElement
    {
        public GuiElementInset(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override string DescribeFrame() => "inset " + Bounds;
        public override IEnumerable<string> Describe() { yield return "inset at " + Bounds; }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;

        public GuiElementStaticText() { }
        /// <summary>
        /// The orientation argument is not kept, and the font is stored but draws nothing, unlike
        /// the engine, which renders the text with both.
        /// </summary>
        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font) : base(capi, bounds) { Text = text; Font = font; }
        public override string DescribeFrame() => "text '" + Text + "'";
        public override IEnumerable<string> Describe() { yield return "text '" + Text + "'"; }
    }

    public class GuiElementDynamicText : GuiElement
    {
        public CairoFont Font;
        public string Text;

        public GuiElementDynamicText() { }
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; Font = font ?? new CairoFont(); }
        public GuiElementDynamicText(ICoreClientAPI capi, string text, ElementBounds bounds) : this(capi, text, null, bounds) { }

        /// <summary>
        /// Only the text is stored: autoHeight, forceRedraw and async are ignored and nothing is
        /// redrawn, while the engine redraws the text texture and can resize the bounds to fit the
        /// new text.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
        public override string DescribeFrame() => "text '" + Text + "' color (" + string.Join(", ", (Font ?? new CairoFont()).Color) + ") at " + Bounds;
        public override IEnumerable<string> Describe() { yield return "text '" + Text + "'"; }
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
        /// <summary>
        /// Only a link written as an a tag with a single double-quoted href matches; any other
        /// form, such as single quotes or extra attributes, falls to the tag stripper, which keeps
        /// the text and drops the link.
        /// </summary>
        static readonly Regex Link = new Regex("<a href=\"([^\"]*)\">(.*?)</a>");
        static readonly Regex Tag = new Regex("<[^>]+>");

        /// <summary>Splits the markup into text and link components; other tags are dropped and entities decoded.</summary>
        public static RichTextComponentBase[] Richtextify(ICoreClientAPI capi, string vtmlCode, CairoFont baseFont, Action<LinkTextComponent> didClickLink = null)
        {
            // didClickLink is ignored, so no component built here ever calls it; in the engine it
            // is the callback a click on a link runs.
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

        /// <summary>
        /// A br tag is removed like every other tag, so the text does not break there as the
        /// engine's VTML parser would make it.
        /// </summary>
        static string Plain(string vtml) => System.Net.WebUtility.HtmlDecode(Tag.Replace(vtml, ""));
    }

    public class GuiElementRichtext : GuiElement
    {
        public RichTextComponentBase[] Components;
        public double TotalHeight;

        public GuiElementRichtext(ICoreClientAPI capi, RichTextComponentBase[] textComponents, ElementBounds bounds) : base(capi, bounds) { Components = textComponents; }

        /// <summary>
        /// TotalHeight is set to the fixed height, not to the height of the laid-out text as in the
        /// engine, and Compose below lays out and draws nothing.
        /// </summary>
        public void BeforeCalcBounds() => TotalHeight = Bounds.fixedHeight;
        public void Compose(bool genTextureLater = false) { }
        public override string DescribeFrame() => "richtext '" + string.Concat(Components.Select(c => c.DisplayText)) + "'";
    }

    public class GuiElementHorizontalTabs : GuiElement
    {
        public GuiTab[] tabs;
        public int activeElement;
        public Action<int> handler;

        public GuiElementHorizontalTabs() { }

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
            for (int i = 0; i < tabs.Length; i++) tabs[i].Active = i == selectedIndex;
            if (callhandler) handler?.Invoke(tabs[selectedIndex].DataInt);
        }

        public override string DescribeFrame() => "tabs " + string.Join(", ", tabs.Select((t, i) => (i == activeElement ? "[" + t.Name + "]" : t.Name)));
        public override IEnumerable<string> Describe() { yield return "tabs " + string.Join(" | ", tabs.Select((t, i) => i == activeElement ? "[" + t.Name + "]" : t.Name)); }
        public override void OnPlayerInput(string value) => SetValue(int.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        readonly ActionConsumable onClick;

        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            // The two fonts and the style are dropped; the engine draws the label and its hover
            // state with them.
            Text = text; this.onClick = onClick;
        }

        public GuiElementTextButton(ICoreClientAPI capi, string text, ActionConsumable onClick, ElementBounds bounds) : this(capi, text, null, null, onClick, bounds) { }

        public bool Click() => Enabled && (onClick?.Invoke() ?? false);
        /// <summary>
        /// The click fires on mouse down, whereas the engine's button fires when the mouse is
        /// released over it.
        /// </summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) => Click();
        public override IEnumerable<string> Describe() { yield return "button \"" + Text + "\" at " + Bounds; }
        public override string DescribeFrame() => "button '" + Text + "'" + (Enabled ? "" : " (disabled)");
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

        public override string DescribeFrame() => "list of " + elementCells.Count + (elementCells.Count == 0 ? "" : ": " + string.Join(" / ", elementCells.Select(c => (c as GuiElement)?.DescribeFrame() ?? c.ToString())));
    }

    public class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }
        public override bool Focusable => false;
        public override EnumDialogType DialogType => EnumDialogType.HUD;
    }

    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddElement(new GuiElementDynamicText(composer.Api, text, font, bounds), key);

        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDynamicText;
    }

    public enum EnumItemRenderTarget { Gui, HandFp, HandTp, HandTpOff, Ground }

    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }

    /// <summary>How a held or shown stack is drawn.</summary>
    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public float Transform;
        public bool CullFaces = true;
    }
}
