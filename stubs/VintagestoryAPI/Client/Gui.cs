// Stand-in for the engine's dialog framework: dialogs, composers, element bounds and mouse/key events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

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
    }

    public class MouseEvent
    {
        public int X, Y;
        public bool Handled;
        public MouseEvent(int x, int y) { X = x; Y = y; }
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
    }

    public partial class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double[] Color = { 1, 1, 1, 1 };
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 14 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 12 };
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

        public double absX => fill ? ParentBounds?.absX ?? 0 : (ParentBounds?.absX ?? 0) + fixedX;
        public double absY => fill ? ParentBounds?.absY ?? 0 : (ParentBounds?.absY ?? 0) + fixedY;
        public double OuterWidth => fill ? ParentBounds?.OuterWidth ?? 0 : fixedWidth;
        public double OuterHeight => fill ? ParentBounds?.OuterHeight ?? 0 : fixedHeight;

        public ElementBounds WithParent(ElementBounds bounds)
        {
            ParentBounds = bounds;
            bounds.ChildBounds.Add(this);
            return this;
        }

        public ElementBounds FlatCopy() => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight, ParentBounds = ParentBounds, fill = fill };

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
            set => composers[key] = value;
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

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual string DebugName => GetType().Name;
        public virtual bool IsOpened() => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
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

        public GuiComposer AddElement(GuiElement element, string key = null)
        {
            element.Key = key;
            element.ClipBounds = clips.Count > 0 ? clips.Peek() : null;
            if (element.Bounds.ParentBounds == null && element.Bounds != Bounds) element.Bounds.WithParent(Bounds);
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

        public virtual bool IsPositionInside(int posX, int posY)
            => Bounds.PointInside(posX, posY) && (ClipBounds == null || ClipBounds.PointInside(posX, posY));

        public virtual void ComposeElements() { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void OnKeyPress(ICoreClientAPI api, KeyEvent args) { }
        public virtual void OnFocusGained() => HasFocus = true;
        public virtual void OnFocusLost() => HasFocus = false;
        public virtual void Dispose() { }

        /// <summary>What the element shows, one line per drawn part, with its place on screen.</summary>
        public virtual IEnumerable<string> Describe() { yield return GetType().Name + " at " + Bounds; }
    }
}
