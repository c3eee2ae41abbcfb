/*
 * Read-only string tag fed by a scanner channel. Each read makes sure the scanner is connected,
 * then takes at most one queued code; when none is waiting, the previous value and timestamp stay
 * as they were. Writing always throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;


public class UsbKeyboardCodeScannerTag(TagDescriptor descriptor, UsbKeyboardCodeScannerTagChannel thisChannel, TagContainer container) : Tag<string, UsbKeyboardCodeScannerTagChannel>(descriptor, thisChannel, container)
{
    public override async Task ReadAsync(CancellationToken ct)
    {
        // Passing false keeps an existing scanner, so only a read with no scanner opens the
        // device.
        await _bubbleChannel.EnsureConnectedAsync(false, ct);
        if (!_bubbleChannel.TryDequeueInput(out var code))
        {
            return;
        }
        _value = code;
        this.Timestamp = DateTime.Now;
        NotifyTagRead(code);
    }
    public override Task WriteAsync(CancellationToken ct)
    {
        throw new NotImplementedException("扫码枪不支持写入(" + this.TagName() + ")");
    }
}
