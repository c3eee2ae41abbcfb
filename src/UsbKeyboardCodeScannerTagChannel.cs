/*
 * Bridges a raw-input scanner device to tag reads through a bounded in-memory queue.
 * EnsureConnectedAsync creates and initializes a scanner for the configured vendor, product and
 * instance ids, replaces the queue, and subscribes a handler that writes each scanned code into
 * it. TryDequeueInput then hands codes out one at a time without waiting. Connecting and
 * disconnecting run under a single-slot semaphore, so they never interleave.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Brabevik.Tags.UsbKeyboardCodeScanners.Devices;
using Microsoft.Extensions.Logging;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public class UsbKeyboardCodeScannerTagChannel : ITagChannel, IDisposable
{
    private ILogger<UsbKeyboardCodeScannerTagChannel>? _logger;
    protected Channel<string>? _channel;
    private RawInputCodeScanner? _scanner;
    private SemaphoreSlim _sema = new SemaphoreSlim(1, 1);
    public UsbKeyboardCodeScannerTagChannel(UsbKeyboardScannerTagChannelDescriptor descriptor, ILogger<UsbKeyboardCodeScannerTagChannel>? logger)
    {
        Descriptor = descriptor;
        Settings = descriptor.RawInputSettings;
        ChannelCapacity = descriptor.ChannelCapacity ?? 1;
        Timeout = descriptor.Timeout ?? TimeSpan.FromSeconds(10);
        _logger = logger;
        // A queue exists from construction, so dequeuing before any connect simply reports
        // nothing.
        _channel = Channel.CreateBounded<string>(ChannelCapacity);
    }
    public TagChannelDescriptor Descriptor { get; }
    public RawInputSettings Settings { get; }
    public TimeSpan Timeout { get; }
    public int ChannelCapacity { get; private set; }

    public virtual bool TryDequeueInput(out string input)
    {
        input = default!;
        if (_channel is null)
        {
            return false;
        }
        // TryRead never waits; an empty queue returns false and leaves input as default.
        if (!_channel.Reader.TryRead(out var code))
        {
            return false;
        }
        _logger?.LogInformation("通道({ChannelName})收到扫码枪输入：{input}", this.ChannelName(), code);
        input = code;
        return true;
    }

    public async Task EnsureConnectedAsync(bool force, CancellationToken ct)
    {
        await ExecuteOneByOneAsync(_sema, async (ct) =>
       {
           // Without force an existing scanner is kept, so repeated calls cost only the semaphore.
           if (_scanner is not null && !force)
           {
               return;
           }
           if (force && _scanner is not null)
           {
               try
               {
                   _scanner.Dispose();
               }
               catch { }
               finally
               {
                   _scanner = default;
               }
           }
           // Initialize runs before the queue is swapped, so if it throws, the old queue stays in
           // place and _scanner stays null.
           var scanner = new RawInputCodeScanner();
           scanner.Initialize(Settings.VendorId, Settings.ProductId, Settings.InstanceId, Timeout);
           if (_channel is not null)
           {
               // Completing the old writer makes late writes from an old handler fail; codes still
               // queued there are lost once _channel is replaced.
               _channel.Writer.TryComplete();
           }
           _channel = Channel.CreateBounded<string>(ChannelCapacity);
           var writer = MakeScannedAction(_channel, ct);
           // Cancelling the token passed to this connect later unhooks the handler, so that token
           // also bounds how long codes keep arriving.
           ct.Register(() =>
           {
               scanner.BarcodeScanned -= writer;
           });
           scanner.BarcodeScanned += writer;
           _scanner = scanner;
       }, ct);
    }

    /// <summary>
    /// The async lambda becomes an Action, so the scanner's event returns before the write ends.
    /// With the bounded queue's default wait mode, a full queue holds the write until space frees.
    /// Cancellation or a completed writer is swallowed.
    /// </summary>
    private static Action<string> MakeScannedAction(Channel<string> channel, CancellationToken ct)
    {
        return new Action<string>(async (code) =>
        {
            try { await channel.Writer.WriteAsync(code, ct); }
            catch { }
        });
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        await ExecuteOneByOneAsync(_sema, (ct) =>
        {
            if (_scanner is null)
            {
                return Task.CompletedTask;
            }
            // Dispose errors are ignored and _scanner is cleared either way, so the next connect
            // builds a fresh scanner; the queue stays open.
            try { _scanner.Dispose(); }
            catch { }
            finally { _scanner = null; }
            return Task.CompletedTask;
        }, ct);
    }
    public void Dispose()
    {
        // Disposes only the scanner, without taking the semaphore or completing the queue.
        if (_scanner is not null)
        {
            _scanner.Dispose();
        }
    }
    private async Task ExecuteOneByOneAsync(SemaphoreSlim sema, Func<CancellationToken, Task> action, CancellationToken ct)
    {
        // A cancelled wait throws before the try, so no slot is released that was never taken.
        await sema.WaitAsync(ct);
        try
        {
            await action(ct);
        }
        finally { sema.Release(); }
    }
}
