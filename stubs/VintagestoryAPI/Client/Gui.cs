// Stand-in for the engine's GUI: dialogs and HUDs whose composers keep their texts (printed by the host on `frame`); nothing is drawn.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, LeftFixed, CenterFixed, RightFixed }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedOffsetX, fixedOffsetY;
        public EnumDialogArea Alignment;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithChildren(params ElementBounds[] bounds) { ChildBounds.AddRange(bounds); return this; }
        public void MarkDirtyRecursive() { }
        public void CalcWorldBounds() { }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle };
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double DialogToScreenPadding = 10;
        public static double TitleBarHeight = 31;
        public static double SmallFontSize = 14;
        public static double NormalFontSize = 18;
    }

    public class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double LineHeightMultiplier = 1;

        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = GuiStyle.SmallFontSize };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 12 };
        public CairoFont WithLineHeightMultiplier(double lineHeightMul) { LineHeightMultiplier = lineHeightMul; return this; }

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

    public abstract class GuiElement
    {
        public ElementBounds Bounds;
        /// <summary>What the element shows, as text.</summary>
        public virtual string Text => "";
    }

    public class GuiElementTitleBar : GuiElement
    {
        public string Title;
        public override string Text => Title;
    }

    public class GuiElementDynamicText : GuiElement
    {
        public string text;
        public CairoFont Font;
        public override string Text => text;
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => this.text = text;
    }

    public class GuiComposer : IDisposable
    {
        public readonly string DialogName;
        public ElementBounds Bounds;
        public bool Composed;
        public bool Disposed;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        readonly Dictionary<string, GuiElement> byKey = new Dictionary<string, GuiElement>();

        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }

        public GuiComposer AddElement(GuiElement element, string key = null)
        {
            Elements.Add(element);
            if (key != null) byKey[key] = element;
            return this;
        }

        public GuiElement GetElement(string key) => byKey.TryGetValue(key, out var element) ? element : null;

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => AddElement(new GuiElementTitleBar { Title = text, Bounds = bounds });
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        public void ReCompose() => Composed = true;
        public void Dispose() => Disposed = true;
    }

    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddElement(new GuiElementDynamicText { text = text, Font = font, Bounds = bounds }, key);

        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDynamicText;
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        /// <summary>The dialogs open now.</summary>
        List<GuiDialog> OpenedGuis { get; }
    }

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public GuiComposer SingleComposer { get; set; }

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool Focusable => true;
        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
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
