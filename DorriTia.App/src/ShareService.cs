/*
 * Opens the Windows share sheet for a saved screenshot, tied to a given window handle. It
 * activates the DataTransferManager factory by class name through RoGetActivationFactory, asks the
 * factory's interop interface for that window's manager, and wraps the raw pointer as a projected
 * object. The manager and its single DataRequested handler are created only on the first call.
 * Later calls just replace the file and title fields, which the handler reads when the share
 * request arrives.
 */
using System.Runtime.InteropServices;
using DataTransferManager =
    Windows.ApplicationModel.DataTransfer.DataTransferManager;
using DataRequestedEventArgs =
    Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs;
using StorageFile = Windows.Storage.StorageFile;
using DorriTia.Core;

namespace DorriTia.App;

sealed class ShareService
{
    DataTransferManager? manager;
    StorageFile? file;
    string title = "";
    /// <summary>
    /// IUnknown-based interop interface. Its methods must stay in this vtable order, and its GUID
    /// is the interface requested from the activation factory.
    /// </summary>
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDataTransferManagerInterop
    {
        void GetForWindow(
            nint hwnd,
            ref Guid iid,
            out nint result);

        void ShowShareUIForWindow(nint hwnd);
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(
        string value,
        int length,
        out nint result);

    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(nint value);

    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(
        nint name,
        ref Guid iid,
        out IDataTransferManagerInterop factory);

    public async Task ShowAsync(nint hwnd, ScreenshotRecord record)
    {
        file = await StorageFile.GetFileFromPathAsync(record.FilePath);
        title = record.Title;
        // Builds an HSTRING of the class name, with length counted in UTF-16 characters. It is
        // deleted in the finally.
        Marshal.ThrowExceptionForHR(WindowsCreateString(
            "Windows.ApplicationModel.DataTransfer.DataTransferManager",
            "Windows.ApplicationModel.DataTransfer.DataTransferManager".Length,
            out var className));
        IDataTransferManagerInterop? factory = null;
        try
        {
            var interopIid = typeof(IDataTransferManagerInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(
                className,
                ref interopIid,
                out factory));
            if (manager is null)
            {
                // Interface ID that the returned manager pointer is requested as.
                var managerIid =
                    new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
                factory.GetForWindow(
                    hwnd,
                    ref managerIid,
                    out var raw);
                try
                {
                    manager = WinRT.MarshalInterface<DataTransferManager>
                        .FromAbi(raw);
                }
                finally
                {
                    // GetForWindow returns an owned reference, which is released once the
                    // projected wrapper has been created from it.
                    Marshal.Release(raw);
                }
                // Reads the fields when the request arrives, so it shares whatever file the latest
                // ShowAsync stored.
                manager.DataRequested += (_, e) =>
                {
                    e.Request.Data.Properties.Title = title;
                    e.Request.Data.SetStorageItems([file]);
                };
            }
            factory.ShowShareUIForWindow(hwnd);
        }
        finally
        {
            WindowsDeleteString(className);
            if (factory is not null)
                Marshal.ReleaseComObject(factory);
        }
    }
}
