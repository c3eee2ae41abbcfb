/*
 * Holds the user32 constants and the sequential struct layouts that the raw input calls marshal.
 * RawInputCodeScanner imports this class statically and uses these names directly.
 */
using System;

namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

public static partial class NativeMethods
{
    public const uint RIM_TYPEKEYBOARD = 1;
    public const uint RIDI_DEVICENAME = 0x20000007;
    public const uint RID_INPUT = 0x10000003;
    public const uint RIDEV_REMOVE = 1;
    public const uint RIDEV_INPUTSINK = 0x100;
    /// <summary>
    /// Set in RAWKEYBOARD.Flags when a key is released; a clear bit means the key went down.
    /// </summary>
    public const ushort RI_KEY_BREAK = 1;
    public const uint WM_QUIT = 0x12;
    public const uint WM_INPUT = 0xFF;
    public const ushort VK_RETURN = 0x0D;
    public const ushort VK_SHIFT = 0x10;
    /// <summary>
    /// Passing -3 as the parent to CreateWindowEx makes a message-only window, which is never shown
    /// and exists only to receive messages.
    /// </summary>
    public static readonly IntPtr HWND_MESSAGE = new(-3);

    public struct RAWINPUTDEVICELIST
    {
        public IntPtr hDevice;
        public uint dwType;
    }

    public struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    /// <summary>
    /// The IntPtr fields make this header 16 bytes on 32-bit and 24 on 64-bit, so its size is
    /// always taken with Marshal.SizeOf rather than written as a number.
    /// </summary>
    public struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    public struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    // Keyboard input only, the one kind registered.
    public struct RAWINPUT
    {
        public RAWINPUTHEADER header;
        public RAWKEYBOARD keyboard;
    }

    /// <summary>
    /// The point of the Windows MSG is laid out as two ints, which keeps the same memory layout.
    /// </summary>
    public struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }
}
