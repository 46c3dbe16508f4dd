// Stand-in for the game window's OpenGL context, for mods that call OpenGL themselves (through OpenTK):
// an offscreen context of the machine's Mesa, made with EGL on its surfaceless platform, the size of the
// frame. It is made on the first frame that needs it, current only while a frame renders. Where EGL or
// Mesa is missing there is none, and `frame` leaves such renderers out.
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics;

namespace Host
{
    public static class GlContext
    {
        const string Lib = "libEGL.so.1";
        [DllImport(Lib)] static extern IntPtr eglGetProcAddress(string name);
        [DllImport(Lib)] static extern IntPtr eglGetPlatformDisplay(int platform, IntPtr nativeDisplay, IntPtr[] attribs);
        [DllImport(Lib)] static extern bool eglInitialize(IntPtr dpy, out int major, out int minor);
        [DllImport(Lib)] static extern bool eglBindAPI(int api);
        [DllImport(Lib)] static extern bool eglChooseConfig(IntPtr dpy, int[] attribs, IntPtr[] configs, int size, out int num);
        [DllImport(Lib)] static extern IntPtr eglCreatePbufferSurface(IntPtr dpy, IntPtr config, int[] attribs);
        [DllImport(Lib)] static extern IntPtr eglCreateContext(IntPtr dpy, IntPtr config, IntPtr share, int[] attribs);
        [DllImport(Lib)] static extern bool eglMakeCurrent(IntPtr dpy, IntPtr draw, IntPtr read, IntPtr ctx);
        [DllImport(Lib)] static extern IntPtr eglGetCurrentContext();

        const int EGL_PLATFORM_SURFACELESS_MESA = 0x31DD, EGL_OPENGL_API = 0x30A2, EGL_NONE = 0x3038;
        const int EGL_SURFACE_TYPE = 0x3033, EGL_PBUFFER_BIT = 0x0001, EGL_RENDERABLE_TYPE = 0x3040, EGL_OPENGL_BIT = 0x0008;
        const int EGL_RED_SIZE = 0x3024, EGL_GREEN_SIZE = 0x3023, EGL_BLUE_SIZE = 0x3022, EGL_ALPHA_SIZE = 0x3021, EGL_WIDTH = 0x3057, EGL_HEIGHT = 0x3056;

        static bool tried;
        static IntPtr display, surface, context;
        static GraphicsContext openTk;

        public static bool Available { get; private set; }
        public static string Failure { get; private set; }

        /// <summary>Makes the context once (later calls return what the first found).</summary>
        public static bool TryCreate(int width, int height)
        {
            if (tried) return Available;
            tried = true;
            try
            {
                display = eglGetPlatformDisplay(EGL_PLATFORM_SURFACELESS_MESA, IntPtr.Zero, null);
                if (display == IntPtr.Zero || !eglInitialize(display, out _, out _) || !eglBindAPI(EGL_OPENGL_API)) return Fail("no EGL display");
                var configs = new IntPtr[1];
                int[] wanted = { EGL_SURFACE_TYPE, EGL_PBUFFER_BIT, EGL_RENDERABLE_TYPE, EGL_OPENGL_BIT, EGL_RED_SIZE, 8, EGL_GREEN_SIZE, 8, EGL_BLUE_SIZE, 8, EGL_ALPHA_SIZE, 8, EGL_NONE };
                if (!eglChooseConfig(display, wanted, configs, 1, out int found) || found == 0) return Fail("no EGL config");
                surface = eglCreatePbufferSurface(display, configs[0], new[] { EGL_WIDTH, width, EGL_HEIGHT, height, EGL_NONE });
                context = eglCreateContext(display, configs[0], IntPtr.Zero, new[] { EGL_NONE });
                if (surface == IntPtr.Zero || context == IntPtr.Zero || !eglMakeCurrent(display, surface, surface, context)) return Fail("no EGL context");
                openTk = new GraphicsContext(new ContextHandle(context), name => eglGetProcAddress(name), () => new ContextHandle(eglGetCurrentContext()));
                Release();
                return Available = true;
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        static bool Fail(string why)
        {
            Failure = why;
            return false;
        }

        public static void MakeCurrent() { if (Available) eglMakeCurrent(display, surface, surface, context); }
        public static void Release() => eglMakeCurrent(display, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
}
