/*
 * Captures one frame of a window with Windows.Graphics.Capture and writes it as a PNG to an
 * existing file, returning the frame's pixel size. Item obtains a GraphicsCaptureItem for the
 * window handle through the COM interop activation factory. Device creates a Direct3D 11 device
 * wrapped as a WinRT IDirect3DDevice. SaveAsync combines the two into a frame pool and session,
 * takes the first frame that copies successfully, and encodes it.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;
namespace DorriTia.App;

/// <summary>Inactive-window capture through Windows.Graphics.Capture.</summary>
static class WindowCapture
{
    /// <summary>
    /// Method order must match the native interface's vtable layout, since calls are dispatched by
    /// slot.
    /// </summary>
    [ComImport, Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        void CreateForWindow(nint window, ref Guid iid, out nint result);
        void CreateForMonitor(nint monitor, ref Guid iid, out nint result);
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string value, int length, out nint result);

    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(nint value);

    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(nint name, ref Guid iid, out IGraphicsCaptureItemInterop factory);

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(nint adapter, int driver, nint software, uint flags, nint levels, uint count, uint sdk, out nint device, out int level, out nint context);

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgi, out nint device);
    static GraphicsCaptureItem Item(nint hwnd)
    {
        // 44 is the character count of the class name literal and must change with it. The HSTRING
        // is freed in the finally block.
        Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", 44, out var name));
        IGraphicsCaptureItemInterop? factory = null;
        try
        {
            var af = typeof(IGraphicsCaptureItemInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(name, ref af, out factory));
            var iid = new Guid("79c3f95b-31f7-4ec2-a464-632ef5d30760");
            // The raw item pointer is released after wrapping, so this method gives up its own
            // reference.
            factory.CreateForWindow(hwnd, ref iid, out var item);
            try { return GraphicsCaptureItem.FromAbi(item); }
            finally { Marshal.Release(item); }
        }
        finally
        {
            WindowsDeleteString(name);
            if (factory is not null) Marshal.ReleaseComObject(factory);
        }
    }

    static IDirect3DDevice Device()
    {
        // Tries the hardware driver first and retries with the driver type in the existing comment
        // if creation fails.
        var hr = D3D11CreateDevice(0, 1, 0, 0x20, 0, 0, 7, out var hardware, out _, out var context);
        if (hr < 0) hr = D3D11CreateDevice(0, 5, 0, 0x20, 0, 0, 7, out hardware, out _, out context); // Falls back to WARP without a GPU.
        Marshal.ThrowExceptionForHR(hr);
        nint dxgi = 0, device = 0;
        try
        {
            var id = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            // Queries the DXGI device interface, which CreateDirect3D11DeviceFromDXGIDevice
            // requires.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(hardware, in id, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out device));
            return MarshalInterface<IDirect3DDevice>.FromAbi(device);
        }
        finally
        {
            // Every raw pointer is released on both the success and the error path; the returned
            // wrapper holds its own reference.
            if (device != 0) Marshal.Release(device);
            if (dxgi != 0) Marshal.Release(dxgi);
            Marshal.Release(context);
            Marshal.Release(hardware);
        }
    }

    public static async Task<(int Width, int Height)> SaveAsync(nint hwnd, string path, bool cursor)
    {
        // Minimized windows are rejected up front.
        if (Native.IsIconic(hwnd)) throw new InvalidOperationException("Restore the window before capturing it.");
        if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Windows Graphics Capture is unavailable.");
        var item = Item(hwnd);
        using var device = Device();
        // A free-threaded pool raises FrameArrived on a worker thread without needing a
        // dispatcher.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using var session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = cursor;
        var result = new TaskCompletionSource<SoftwareBitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ensures only one handler copies a frame. It is reset only when no frame was available,
        // so a later event can try again.
        int busy = 0;
        pool.FrameArrived += async (sender, _) =>
        {
            if (Interlocked.Exchange(ref busy, 1) != 0) return;
            try
            {
                using var frame = sender.TryGetNextFrame();
                if (frame is null) { Interlocked.Exchange(ref busy, 0); return; }
                var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface);
                // If the result was already set, the extra bitmap is disposed.
                if (!result.TrySetResult(bitmap)) bitmap.Dispose();
            }
            catch (Exception e) { result.TrySetException(e); }
        };
        session.StartCapture();
        // This waits up to 12 seconds for a frame and throws TimeoutException otherwise. The
        // session and pool are disposed when the method returns, which ends the capture.
        using var bitmap = await result.Task.WaitAsync(TimeSpan.FromSeconds(12));
        // The file must already exist at the path.
        var file = await StorageFile.GetFileFromPathAsync(path);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        return (bitmap.PixelWidth, bitmap.PixelHeight);
    }
}
