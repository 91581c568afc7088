/*
 * Bridges Win32 and COM handles to the WinRT capture API: it wraps a DXGI device pointer as a
 * WinRT Direct3D device, creates a capture item for a monitor through the interop activation
 * factory, and pulls the D3D11 texture out of a captured surface. The methods share no state. Each
 * one keeps its raw COM pointers and HSTRINGs local and releases them in finally blocks once the
 * projected wrapper holds its own reference.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace TorvoTec.Capture;

internal static class WgcInterop
{
    /// <summary>
    /// Interface id requested from CreateForMonitor, so the returned pointer has the layout that
    /// GraphicsCaptureItem.FromAbi expects.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    /// <summary>
    /// MONITOR_DEFAULTTONEAREST makes MonitorFromRect return the closest monitor instead of null
    /// when the rectangle intersects none.
    /// </summary>
    private const uint MonitorDefaultToNearest = 0x00000002;

    /// <summary>
    /// Wraps an existing <c>ID3D11Device</c> in the WinRT
    /// <c>Direct3D11.IDirect3DDevice</c> that <c>Direct3D11CaptureFramePool.Create</c> requires.
    /// </summary>
    public static IDirect3DDevice CreateWinRtDevice(IntPtr dxgiDevicePtr)
    {
        // A failing HRESULT throws here, before the try, when there is no pointer to release yet.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevicePtr, out var graphicsDevicePtr));
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevicePtr);
        }
        finally
        {
            // This release balances the reference handed out through the out parameter, and it
            // runs even when FromAbi throws.
            if (graphicsDevicePtr != IntPtr.Zero)
            {
                Marshal.Release(graphicsDevicePtr);
            }
        }
    }

    /// <summary>
    /// Resolves the monitor behind <paramref name="screen"/> through its current bounds
    /// and creates a capture item for it.
    /// </summary>
    public static GraphicsCaptureItem CreateItemForMonitor(Screen screen)
    {
        // Converts to RECT layout (right and bottom edges, not width and height); the lookup uses
        // the current bounds, so if displays moved, the nearest monitor is chosen.
        var nativeRect = new NativeRect(screen.Bounds);
        var monitorHandle = MonitorFromRect(ref nativeRect, MonitorDefaultToNearest);
        if (monitorHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException($"Could not resolve HMONITOR for {screen.DeviceName}.");
        }

        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        var classNamePtr = IntPtr.Zero;
        var activationFactoryPtr = IntPtr.Zero;
        var itemPtr = IntPtr.Zero;
        try
        {
            // The HSTRING length is in UTF-16 code units, which is what string.Length gives.
            Marshal.ThrowExceptionForHR(WindowsCreateString(className, className.Length, out classNamePtr));
            var itemIid = typeof(IGraphicsCaptureItemInterop).GUID;
            // The factory is asked directly for the interop interface, because CreateForMonitor
            // lives on that COM interface and not on the projected factory.
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classNamePtr, ref itemIid, out activationFactoryPtr));
            var interopFactory = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(activationFactoryPtr);
            var resultIid = GraphicsCaptureItemIid;
            Marshal.ThrowExceptionForHR(interopFactory.CreateForMonitor(monitorHandle, ref resultIid, out itemPtr));
            // Guards a success HRESULT that still yields a null pointer.
            if (itemPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException($"WGC CreateForMonitor returned null for {screen.DeviceName}.");
            }
            return ABI.Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(itemPtr);
        }
        finally
        {
            // FromAbi takes its own reference; the raw pointer must always be released here.
            if (itemPtr != IntPtr.Zero)
            {
                Marshal.Release(itemPtr);
            }
            if (activationFactoryPtr != IntPtr.Zero)
            {
                Marshal.Release(activationFactoryPtr);
            }
            // An HSTRING is freed with WindowsDeleteString, not with Marshal.Release.
            if (classNamePtr != IntPtr.Zero)
            {
                WindowsDeleteString(classNamePtr);
            }
        }
    }

    /// <summary>The D3D11 texture behind a captured WinRT surface (an owned reference).</summary>
    public static Vortice.Direct3D11.ID3D11Texture2D GetTextureFromSurface(IDirect3DSurface surface)
    {
        // As performs a QueryInterface on the WinRT surface for the DXGI access interface.
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(Vortice.Direct3D11.ID3D11Texture2D).GUID;
        // GetInterface is declared without PreserveSig, so a failing HRESULT surfaces here as an
        // exception and not as a zero pointer.
        access.GetInterface(ref iid, out var texture);
        return new Vortice.Direct3D11.ID3D11Texture2D(texture);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect([In] ref NativeRect rect, uint flags);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        int length,
        out IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(
        IntPtr activatableClassId,
        [In] ref Guid iid,
        out IntPtr factory);

    /// <summary>
    /// Field order matches the Win32 RECT that MonitorFromRect reads through the ref parameter.
    /// </summary>
    private readonly struct NativeRect
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;

        public NativeRect(Rectangle rectangle)
        {
            Left = rectangle.Left;
            Top = rectangle.Top;
            Right = rectangle.Right;
            Bottom = rectangle.Bottom;
        }
    }

    /// <summary>
    /// Both interfaces derive from IUnknown only, so the order of their methods fixes their vtable
    /// slots.
    /// </summary>
    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        void GetInterface([In] ref Guid iid, out IntPtr p);
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// CreateForWindow is declared before CreateForMonitor so that the latter sits in the
        /// second slot; PreserveSig returns the raw HRESULT, which callers pass to
        /// ThrowExceptionForHR.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateForWindow(IntPtr window, [In] ref Guid iid, out IntPtr result);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateForMonitor(IntPtr monitor, [In] ref Guid iid, out IntPtr result);
    }
}
