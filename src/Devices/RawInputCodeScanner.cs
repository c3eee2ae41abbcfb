/*
 * Finds one keyboard device by vendor, product and optional instance id, then enters it in a
 * process-wide table keyed by its raw input handle. The first Initialize starts a background
 * thread that creates a message-only window, registers every keyboard with input sink so keys
 * arrive without focus, and hands the window back through a TaskCompletionSource. That thread
 * reads each WM_INPUT record and passes it to the scanner owning its device, which builds text key
 * by key. Dispose removes the scanner, and the last one posts WM_QUIT, after which the thread
 * unregisters and destroys the window.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Brabevik.Tags.UsbKeyboardCodeScanners.Devices.NativeMethods;

namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

/// <summary>
/// Reads a keyboard-wedge scanner through raw input and raises each code at Enter. Windows gives a process's
/// keyboard raw input to one window only, so all scanners share one listening thread and window.
/// </summary>
public sealed class RawInputCodeScanner : IDisposable
{
    /// <summary>
    /// Guards starting and stopping the listener and _window; the listener thread reads _scanners
    /// without this lock, which is why that table is concurrent.
    /// </summary>
    private static readonly object _sync = new();
    private static readonly ConcurrentDictionary<IntPtr, RawInputCodeScanner> _scanners = new();
    /// <summary>
    /// Null while no listener runs; it is set only after the window is registered, so a failed
    /// start leaves it null and the next Initialize tries again.
    /// </summary>
    private static Thread? _listener;
    private static IntPtr _window;
    /// <summary>
    /// The key buffer and the shift state are touched only by OnKey, on the listener thread.
    /// </summary>
    private readonly StringBuilder _text = new();
    /// <summary>
    /// Zero until FindDevice matches a device.
    /// </summary>
    private IntPtr _device;
    private bool _shift;

    public event Action<string>? BarcodeScanned;

    /// <summary>
    /// Throws InvalidOperationException when no device matches or registration fails, and
    /// TimeoutException when the listener gives no answer within the timeout. A second scanner on
    /// the same device handle replaces the first in the table, so only the later one receives the
    /// keys.
    /// </summary>
    public RegistrationInfo Initialize(int vendorId, int productId, string? instanceId, TimeSpan timeout)
    {
        var info = FindDevice(vendorId, productId, instanceId);
        if (!info.Success)
        {
            throw new InvalidOperationException(info.ErrorMessage);
        }
        lock (_sync)
        {
            if (_listener is null)
            {
                var registered = new TaskCompletionSource<IntPtr>();
                var listener = new Thread(() => Listen(registered)) { IsBackground = true };
                listener.Start();
                // The wait happens while holding _sync, so a concurrent Initialize waits until the
                // listener has either started or failed.
                if (!registered.Task.Wait(timeout))
                {
                    throw new TimeoutException($"扫码枪({info.DevicePath})注册原始输入超时({timeout})");
                }
                _window = registered.Task.Result;
                if (_window == IntPtr.Zero)
                {
                    info = info with { Success = false, ErrorMessage = $"扫码枪({info.DevicePath})注册原始输入失败" };
                    throw new InvalidOperationException(info.ErrorMessage);
                }
                _listener = listener;
            }
            // Registered under the handle that FindDevice stored in _device.
            _scanners[_device] = this;
        }
        return info;
    }

    private RegistrationInfo FindDevice(int vendorId, int productId, string? instanceId)
    {
        uint count = 0;
        var itemSize = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // With a null array this call only sets count.
        GetRawInputDeviceList(null, ref count, itemSize);
        var devices = new RAWINPUTDEVICELIST[count];
        GetRawInputDeviceList(devices, ref count, itemSize);
        // X4 gives four uppercase hex digits, e.g. vendorId 0x483 and productId 0x5750 give
        // VID_0483&PID_5750, matched anywhere in the path without regard to case.
        var ids = $"VID_{vendorId:X4}&PID_{productId:X4}";
        foreach (var device in devices.Where(d => d.dwType == RIM_TYPEKEYBOARD))
        {
            uint length = 0;
            GetRawInputDeviceInfo(device.hDevice, RIDI_DEVICENAME, null, ref length);
            var name = new StringBuilder((int)length);
            GetRawInputDeviceInfo(device.hDevice, RIDI_DEVICENAME, name, ref length);
            // e.g. \\?\HID#VID_0483&PID_5750#7&2a2f3c4&0&0000#{884b96c3-...}, the instance id third.
            var path = name.ToString();
            // With a null instanceId the first matching keyboard in device-list order wins;
            // otherwise the third segment must equal it ignoring case, so 7&2A2F3C4&0&0000 matches
            // 7&2a2f3c4&0&0000.
            if (path.Contains(ids, StringComparison.OrdinalIgnoreCase)
                && (instanceId is null || instanceId.Equals(path.Split('#').ElementAtOrDefault(2), StringComparison.OrdinalIgnoreCase)))
            {
                _device = device.hDevice;
                return new RegistrationInfo(true, vendorId, productId, instanceId, path, null);
            }
        }
        return new RegistrationInfo(false, vendorId, productId, instanceId, null, $"未找到扫码枪设备({ids}，实例={instanceId})");
    }

    private static bool RegisterKeyboards(uint flags, IntPtr window)
    {
        // Usage page 1 with usage 6 is the HID generic-desktop keyboard, so this registers every
        // keyboard rather than one device; RIDEV_REMOVE calls pass a zero window, as Windows
        // requires.
        var device = new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6, dwFlags = flags, hwndTarget = window };
        return RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf(device));
    }

    // Gives the registered window, or zero on failure, then runs the message loop until the last Dispose.
    private static void Listen(TaskCompletionSource<IntPtr> registered)
    {
        // The window is created on the listener thread because its messages are delivered to the
        // thread that owns it, which is the one running GetMessage below.
        var window = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HWND_MESSAGE, 0, 0, 0);
        if (window == IntPtr.Zero || !RegisterKeyboards(RIDEV_INPUTSINK, window))
        {
            DestroyWindow(window);
            registered.SetResult(IntPtr.Zero);
            return;
        }
        registered.SetResult(window);
        // GetMessage returns 0 for WM_QUIT and -1 on error, so the loop ends on either.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            // Reset on each message because GetRawInputData may write through the ref argument.
            var size = (uint)Marshal.SizeOf<RAWINPUT>();
            // Keys from devices without a registered scanner, such as an ordinary keyboard, are
            // dropped here.
            if (msg.message == WM_INPUT
                && GetRawInputData(msg.lParam, RID_INPUT, out var input, ref size, (uint)Marshal.SizeOf<RAWINPUTHEADER>()) != uint.MaxValue
                && _scanners.TryGetValue(input.header.hDevice, out var scanner))
            {
                scanner.OnKey(input.keyboard);
            }
        }
        RegisterKeyboards(RIDEV_REMOVE, 0);
        DestroyWindow(window);
    }

    private void OnKey(RAWKEYBOARD key)
    {
        // Example: typing A gives Shift down (sets _shift), A down (appends 'A'), A up (ignored),
        // Shift up (clears _shift); Enter down then raises "A".
        var down = (key.Flags & RI_KEY_BREAK) == 0;
        if (key.VKey == VK_SHIFT)
        {
            _shift = down;
        }
        else if (down && key.VKey == VK_RETURN)
        {
            var code = _text.ToString();
            _text.Clear();
            // A lone Enter raises nothing, because the empty buffer yields an empty code.
            if (code.Length > 0)
            {
                BarcodeScanned?.Invoke(code);
            }
        }
        else if (down && ToChar(key.VKey, _shift) is char c)
        {
            // ToChar maps, e.g., VKey 0x31 with shift to '!' (index 1 of the shifted digit row)
            // and 0xBD without shift to '-' (0xBD - 0xBA = 3); keys it does not map give null and
            // are skipped.
            _text.Append(c);
        }
    }

    // The character of a key on a US layout.
    private static char? ToChar(ushort vKey, bool shift) => vKey switch
    {
        >= '0' and <= '9' => shift ? ")!@#$%^&*("[vKey - '0'] : (char)vKey,
        >= 'A' and <= 'Z' => shift ? (char)vKey : (char)(vKey + 32),
        ' ' => ' ',
        >= 0xBA and <= 0xC0 => (shift ? ":+<_>?~" : ";=,-./`")[vKey - 0xBA],
        >= 0xDB and <= 0xDE => (shift ? "{|}\"" : "[\\]'")[vKey - 0xDB],
        _ => null,
    };

    /// <summary>
    /// Removing the pair succeeds only if this very instance is still in the table under its
    /// handle, so a scanner that was replaced or never initialized returns at once; the listener is
    /// stopped only once the table is empty.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (!_scanners.TryRemove(new(_device, this)) || !_scanners.IsEmpty || _listener is null)
            {
                return;
            }
            // WM_QUIT makes GetMessage return 0 on the listener, which then unregisters the
            // keyboards and destroys the window before Join returns.
            PostMessage(_window, WM_QUIT, 0, 0);
            _listener.Join();
            // Cleared so that the next Initialize starts a new thread and window.
            _listener = null;
        }
    }
}
