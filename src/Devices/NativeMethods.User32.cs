/*
 * Declares the user32 functions the scanner calls: listing raw input devices and reading their
 * names, registering keyboards for raw input, reading each WM_INPUT record, and creating a
 * message-only window whose message loop is run and then ended by a posted message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

public static partial class NativeMethods
{
    /// <summary>
    /// Called once with a null array to learn the count, then again with an array of that size to
    /// fill it.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[]? devices, ref uint count, uint size);

    /// <summary>
    /// CharSet.Unicode marshals the StringBuilder as UTF-16, so the size passed and returned counts
    /// characters, not bytes.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder? data, ref uint size);

    [DllImport("user32.dll")]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    /// <summary>
    /// Returns uint.MaxValue, which is (UINT)-1, on error, and the listener checks for exactly that
    /// value.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(IntPtr rawInput, uint command, out RAWINPUT data, ref uint size, uint headerSize);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateWindowEx(uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    public static extern int GetMessage(out MSG msg, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}
