// Stand-in for user32's raw input with simulated keyboards, built off Windows in place of
// src/Devices/NativeMethods.User32.cs.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

public static partial class NativeMethods
{
    // A US layout: the virtual-key codes of the keys, with their characters unshifted and shifted.
    private const string UsKeys = "\u00C01234567890\u00BD\u00BB\u00DB\u00DD\u00DC\u00BA\u00DE\u00BC\u00BE\u00BF";
    private const string UsUnshifted = "`1234567890-=[]\\;',./";
    private const string UsShifted = "~!@#$%^&*()_+{}|:\"<>?";
    private static readonly ConcurrentDictionary<IntPtr, BlockingCollection<MSG>> _windows = new();
    [ThreadStatic]
    private static BlockingCollection<MSG>? _threadQueue;
    private static string[] _keyboards = [];
    private static long _lastHandle;
    private static IntPtr _target;

    // A keyboard's device handle is its place in the list plus one.
    public static void AttachKeyboard(string devicePath)
    {
        _keyboards = [.. _keyboards, devicePath];
    }

    public static void TypeOnKeyboard(string devicePath, string text)
    {
        IntPtr device = Array.IndexOf(_keyboards, devicePath) + 1;
        foreach (var c in text + "\r")
        {
            var shift = char.IsAsciiLetterUpper(c) || UsShifted.Contains(c);
            var key = c switch
            {
                '\r' or ' ' => c,
                _ when char.IsAsciiLetter(c) => char.ToUpperInvariant(c),
                _ => UsKeys[shift ? UsShifted.IndexOf(c) : UsUnshifted.IndexOf(c)],
            };
            if (shift)
            {
                SendKey(device, VK_SHIFT, 0);
            }
            SendKey(device, key, 0);
            SendKey(device, key, RI_KEY_BREAK);
            if (shift)
            {
                SendKey(device, VK_SHIFT, RI_KEY_BREAK);
            }
        }
    }

    // A raw input handle carries its device, flags and key.
    private static void SendKey(IntPtr device, ushort vKey, ushort flags) => PostMessage(_target, WM_INPUT, 0, device << 32 | (IntPtr)flags << 16 | vKey);

    public static uint GetRawInputDeviceList(RAWINPUTDEVICELIST[]? devices, ref uint count, uint size)
    {
        count = (uint)_keyboards.Length;
        for (var i = 0; i < devices?.Length; i++)
        {
            devices[i] = new RAWINPUTDEVICELIST { hDevice = i + 1, dwType = RIM_TYPEKEYBOARD };
        }
        return (uint)(devices?.Length ?? 0);
    }

    public static uint GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder? data, ref uint size)
    {
        var path = _keyboards[device - 1];
        size = (uint)path.Length + 1;
        data?.Append(path);
        return data is null ? 0 : size;
    }

    // Like Windows, keyboard raw input goes to the last window registered for it until RIDEV_REMOVE.
    public static bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size)
    {
        foreach (var device in devices.Take((int)count).Where(d => d.usUsagePage == 1 && d.usUsage == 6))
        {
            if ((device.dwFlags & RIDEV_REMOVE) == 0 && !_windows.ContainsKey(device.hwndTarget))
            {
                return false;
            }
            _target = device.hwndTarget;
        }
        return true;
    }

    /// <summary>
    /// Ignores command and header size, unpacks the device, flags and key from the message
    /// parameter itself, and returns the size it was given; Windows reads a raw input handle and
    /// returns the bytes copied, or uint.MaxValue on error.
    /// </summary>
    public static uint GetRawInputData(IntPtr rawInput, uint command, out RAWINPUT data, ref uint size, uint headerSize)
    {
        data = new RAWINPUT
        {
            header = new RAWINPUTHEADER { hDevice = rawInput >> 32 },
            keyboard = new RAWKEYBOARD { VKey = (ushort)rawInput, Flags = (ushort)(rawInput >> 16) },
        };
        return size;
    }

    /// <summary>
    /// Ignores class, style and parent and never fails, whereas Windows can return zero.
    /// </summary>
    public static IntPtr CreateWindowEx(uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param)
    {
        var window = (IntPtr)Interlocked.Increment(ref _lastHandle);
        _windows[window] = _threadQueue ??= new();
        return window;
    }

    public static bool DestroyWindow(IntPtr window) => _windows.TryRemove(window, out _);

    /// <summary>
    /// Never returns -1 as Windows does on error; the window and filter arguments are ignored.
    /// </summary>
    public static int GetMessage(out MSG msg, IntPtr window, uint filterMin, uint filterMax)
    {
        msg = (_threadQueue ??= new()).Take();
        return msg.message == WM_QUIT ? 0 : 1;
    }

    public static bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        return _windows.TryGetValue(window, out var queue) && queue.TryAdd(new MSG { hwnd = window, message = message, wParam = wParam, lParam = lParam });
    }
}
