// Stand-in for OpenTK.Windowing.Common and OpenTK.Windowing.Desktop (OpenTK 4, on GLFW): here
// GameWindow owns no window at all, only a hidden offscreen OpenGL core context made through EGL
// on Mesa's surfaceless platform, with a pbuffer of ClientSize as its default framebuffer.
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace OpenTK.Windowing.Common
{
    [Flags]
    public enum ContextFlags
    {
        Default = 0,
        Offscreen = 8,
    }

    public enum ContextProfile
    {
        Any = 0,
        Compatability = 1,
        Core = 2,
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Windowing.Common;

    public sealed class GameWindowSettings
    {
        public static GameWindowSettings Default => new();
    }

    public sealed class NativeWindowSettings
    {
        public Vector2i ClientSize { get; set; } = new(640, 360);
        public bool StartVisible { get; set; } = true;
        public ContextFlags Flags { get; set; }
        public ContextProfile Profile { get; set; } = ContextProfile.Core;
        public Version APIVersion { get; set; } = new(3, 3);
        public string Title { get; set; } = "";
    }

    public class GameWindow : IDisposable
    {
        private const int PlatformSurfacelessMesa = 0x31DD, None = 0x3038, OpenGlApi = 0x30A2;
        private readonly nint _display, _surface, _context;

        /// <summary>
        /// gameSettings and the Title, StartVisible and Flags settings are ignored, and no window
        /// or input exists, whereas OpenTK's GameWindow opens a GLFW window from them.
        /// </summary>
        public GameWindow(GameWindowSettings gameSettings, NativeWindowSettings settings)
        {
            _display = eglGetPlatformDisplay(PlatformSurfacelessMesa, 0, null);
            if (_display == 0 || !eglInitialize(_display, out _, out _))
                throw new InvalidOperationException($"EGL: no surfaceless display (0x{eglGetError():X4}).");
            eglBindAPI(OpenGlApi);
            // Pbuffer-capable, OpenGL-renderable RGBA8 with a 24-bit depth buffer.
            int[] configAttributes = [0x3033, 0x1, 0x3040, 0x8, 0x3024, 8, 0x3023, 8, 0x3022, 8, 0x3021, 8, 0x3025, 24, None];
            var configs = new nint[1];
            if (!eglChooseConfig(_display, configAttributes, configs, 1, out var count) || count == 0)
                throw new InvalidOperationException($"EGL: no pbuffer config (0x{eglGetError():X4}).");
            _surface = eglCreatePbufferSurface(_display, configs[0], [0x3057, settings.ClientSize.X, 0x3056, settings.ClientSize.Y, None]);
            // Any gets the same profile value as Compatability here, whereas OpenTK's Any asks for
            // no particular profile.
            int profile = settings.Profile == ContextProfile.Core ? 0x1 : 0x2;
            _context = eglCreateContext(_display, configs[0], 0,
                [0x3098, settings.APIVersion.Major, 0x30FB, settings.APIVersion.Minor, 0x30FD, profile, None]);
            if (_surface == 0 || _context == 0)
                throw new InvalidOperationException($"EGL: no OpenGL {settings.APIVersion} context (0x{eglGetError():X4}).");
        }

        public void MakeCurrent()
        {
            if (!eglMakeCurrent(_display, _surface, _surface, _context))
                throw new InvalidOperationException($"EGL: eglMakeCurrent failed (0x{eglGetError():X4}).");
            OpenTK.Graphics.OpenGL4.GL.Api = Silk.NET.OpenGL.GL.GetApi(eglGetProcAddress);
        }

        public void Dispose()
        {
            eglMakeCurrent(_display, 0, 0, 0);
            eglDestroyContext(_display, _context);
            eglDestroySurface(_display, _surface);
            eglTerminate(_display);
            GC.SuppressFinalize(this);
        }

        private const string Egl = "libEGL.so.1";
        [DllImport(Egl)] private static extern nint eglGetPlatformDisplay(int platform, nint nativeDisplay, nint[]? attributes);
        [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
        [DllImport(Egl)] private static extern bool eglBindAPI(int api);
        [DllImport(Egl)] private static extern bool eglChooseConfig(nint display, int[] attributes, nint[] configs, int size, out int count);
        [DllImport(Egl)] private static extern nint eglCreatePbufferSurface(nint display, nint config, int[] attributes);
        [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint share, int[] attributes);
        [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
        [DllImport(Egl)] private static extern bool eglDestroyContext(nint display, nint context);
        [DllImport(Egl)] private static extern bool eglDestroySurface(nint display, nint surface);
        [DllImport(Egl)] private static extern bool eglTerminate(nint display);
        [DllImport(Egl)] private static extern int eglGetError();
        [DllImport(Egl, CharSet = CharSet.Ansi)] private static extern nint eglGetProcAddress(string name);
    }
}
