/*
 * Exercises the scanner driver end to end through the keyboards attached with NativeMethods. One
 * shared service provider attaches a plain keyboard and two scanners, then registers the driver
 * with the host. Scanner A (product 5750) types the codes under test. Scanner B (5751) serves as a
 * marker: all keys pass through one queue to one listener in order, so once B's code arrives,
 * every key typed before it has been handled. The tests cover registration, schema validation,
 * parsing of channel settings, factory and builder rules, routing of keys by device, channel
 * buffering and reconnects, and tag reads.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Brabevik.Tags.UsbKeyboardCodeScanners.Devices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Brabevik.Tags.UsbKeyboardCodeScanners.Devices.NativeMethods;

namespace Brabevik.Tags.UsbKeyboardCodeScanners.Tests;

public class DriverTests
{
    private const string Driver = "UsbKeyboardCodeScanner";
    private const string Ids = "<VendorId>0483</VendorId><ProductId>5750</ProductId>";
    private const string Guid = "#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}";
    private const string ScannerA = @"\\?\HID#VID_0483&PID_5750#7&2a2f3c4&0&0000" + Guid;
    private const string ScannerB = @"\\?\HID#VID_0483&PID_5751#7&4c5d6e7&0&0000" + Guid;
    private const string Keyboard = @"\\?\HID#VID_046D&PID_C31C#7&1b3d5f7&0&0000" + Guid;
    /// <summary>
    /// Static, so every test shares one provider, device list and listener; the attach order gives
    /// device handles 1, 2 and 3 to Keyboard, ScannerA and ScannerB.
    /// </summary>
    private static readonly ServiceProvider Provider = Start();

    private static ServiceProvider Start()
    {
        new[] { Keyboard, ScannerA, ScannerB }.ToList().ForEach(AttachKeyboard);
        var services = new ServiceCollection().AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        new TagsProjectServiceBuilder(services).AddUsbKeyboardCodeScannerSupport();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The settings are in a namespace, and From keys Extras by local name, so they are found under
    /// their bare names.
    /// </summary>
    private static TagChannelDescriptor Descriptor(string settings, string driver = Driver)
        => TagChannelDescriptor.From(XElement.Parse($"<s:Channel xmlns:s='UsbKeyboardCodeScanners' Name='S' Driver='{driver}'>{settings}</s:Channel>"));

    private static UsbKeyboardCodeScannerTagChannel Channel(string settings = Ids)
        => (UsbKeyboardCodeScannerTagChannel)Provider.GetRequiredService<CompositeTagChannelFactory>().Create(Descriptor(settings));

    /// <summary>
    /// The tag's direct group has no mode, so SearchAccessMode falls through to inherited on the
    /// grandparent and then to RW; e.g. own null with inherited WO gives WO.
    /// </summary>
    private static ITag Tag(ITagChannel? channel, string? kind = "STR", TagAccessMode? mode = TagAccessMode.RO, TagAccessMode? inherited = null)
        => Provider.GetRequiredService<TagsLoader>().Load(Driver, new() { TagKind = kind, AccessMode = mode }, new() { Parent = new() { AccessMode = inherited } }, channel);

    /// <summary>
    /// The handler is attached before Initialize so that no code is missed; Initialize throws if
    /// the device is not found.
    /// </summary>
    private static ConcurrentQueue<string> Listen(RawInputCodeScanner scanner, int productId, string? instanceId = null)
    {
        var codes = new ConcurrentQueue<string>();
        scanner.BarcodeScanned += codes.Enqueue;
        scanner.Initialize(0x0483, productId, instanceId, TimeSpan.FromSeconds(5));
        return codes;
    }

    // Waits, five seconds at most, for a code typed on scanner B and so for all keys typed before.
    private static void Flush(ConcurrentQueue<string>? codesB = null)
    {
        using var marker = new RawInputCodeScanner();
        codesB ??= Listen(marker, 0x5751);
        // The count is taken before typing; SpinUntil returns false on timeout without failing, so
        // a lost code shows up in the later assertions.
        var count = codesB.Count;
        TypeOnKeyboard(ScannerB, "flush");
        SpinWait.SpinUntil(() => codesB.Count > count, 5000);
    }

    private static void Scan(string code)
    {
        TypeOnKeyboard(ScannerA, code);
        Flush();
    }

    [Fact]
    public void RegistersDriverWithTheHost()
    {
        Assert.IsType<UsbKeyboardCodeScannerSchemaProvider>(Provider.GetRequiredService<ITagsProjectSchemaProvider>());
        Assert.IsType<UsbKeyboardCodeScannerTag>(Tag(Channel()));
    }

    [Fact]
    public void SchemaValidatesScannerChannels()
    {
        // Assert.Single requires exactly one schema from the provider.
        var (namespaceUri, content) = Assert.Single(Provider.GetRequiredService<ITagsProjectSchemaProvider>().GetSchemaContents());
        var schemas = new XmlSchemaSet();
        schemas.Add(namespaceUri, XmlReader.Create(new StringReader(content)));
        var channel = XDocument.Parse($"<s:Channel xmlns:s='{namespaceUri}' Name='S' Driver='D'>{Ids}</s:Channel>");
        channel.Validate(schemas, null);
        // Removing VendorId must make validation fail, so the schema requires it.
        channel.Root!.Element("VendorId")!.Remove();
        Assert.Throws<XmlSchemaValidationException>(() => channel.Validate(schemas, null));
    }

    [Theory]
    [InlineData("<VendorId>0x0483</VendorId><ProductId>5750</ProductId><InstanceId>7&amp;2a</InstanceId><Timeout>00:00:03</Timeout><ChannelCapacity>4</ChannelCapacity>", "483 5750 7&2a 00:00:03 4")]
    [InlineData("<VendorId>0X0483</VendorId><ProductId>5750</ProductId><InstanceId> </InstanceId><Timeout/><ChannelCapacity/>", "483 5750   ")]
    [InlineData("<ProductId>5750</ProductId>", "通道未配置 VendorId")]
    [InlineData("<VendorId/><ProductId>5750</ProductId>", "VendorId 未空")]
    [InlineData("<VendorId>x1</VendorId><ProductId>5750</ProductId>", "VendorId 无法解析成整数(x1)")]
    [InlineData("<VendorId>0483</VendorId><ProductId>g</ProductId>", "ProductId 无法解析成整数(g)")]
    [InlineData(Ids + "<Timeout>soon</Timeout>", "无法解析成TimeSpan(soon)")]
    [InlineData(Ids + "<ChannelCapacity>1.5</ChannelCapacity>", "ChannelCapacity 无法解析成整数(1.5)")]
    public void DescriptorReadsSettingsAndWritesThemBackOrRefusesBadOnes(string settings, string expected)
    {
        try
        {
            var typed = Descriptor(settings).ToUsbKeyboardCodeScannerTagChannelDescriptor();
            // Each descriptor is also written to XML and read again, and both must format to the
            // same string.
            foreach (var d in new[] { typed, TagChannelDescriptor.From(typed.ToXElement()).ToUsbKeyboardCodeScannerTagChannelDescriptor() })
            {
                var ids = d.RawInputSettings;
                Assert.Equal(expected, $"{ids.VendorId:X} {ids.ProductId:X} {ids.InstanceId} {d.Timeout} {d.ChannelCapacity}");
            }
        }
        catch (ArgumentException e)
        {
            Assert.EndsWith(expected, e.Message);
        }
    }

    [Fact]
    public void FactoryCreatesScannerChannelsOnly()
    {
        // The factory is registered as a keyed service under the driver name.
        var factory = Provider.GetRequiredKeyedService<ITagChannelFactory>(Driver);
        Assert.Equal([Driver], factory.GetAvailableDrivers());
        Assert.IsType<UsbKeyboardCodeScannerTagChannel>(factory.Create(Descriptor(Ids)));
        // The factory checks the driver itself, even when called directly.
        var other = Assert.Throws<InvalidOperationException>(() => factory.Create(Descriptor(Ids, "Other")));
        Assert.Equal("通道驱动错误：期望 UsbKeyboardCodeScanner，而当前为Other", other.Message);
    }

    [Theory]
    [InlineData(null, TagAccessMode.RO, TagAccessMode.WO, null)]
    [InlineData("unknown", null, TagAccessMode.RO, null)]
    [InlineData("INT", TagAccessMode.RO, null, typeof(NotImplementedException))]
    [InlineData("STR", null, TagAccessMode.WO, typeof(InvalidOperationException))]
    public void BuilderTakesStringKindsWithReadOnlyAccess(string? kind, TagAccessMode? own, TagAccessMode? inherited, Type? error)
    {
        // A null error means the builder returned a UsbKeyboardCodeScannerTag.
        var exception = Record.Exception(() => Assert.IsType<UsbKeyboardCodeScannerTag>(Tag(Channel(), kind, own, inherited)));
        Assert.Equal(error, exception?.GetType());
    }

    [Fact]
    public void BuilderRefusesOtherOrMissingChannel()
    {
        // Assert.Throws needs the exact type, so a null channel must raise plain Exception.
        Assert.Throws<InvalidCastException>(() => Tag(new OtherChannel()));
        Assert.Throws<Exception>(() => Tag(null));
    }

    [Fact]
    public void ScannerRaisesOnlyTheCodesOfItsOwnKeyboardUntilDisposed()
    {
        // The instance segment differs from ScannerA's, so no device matches and Initialize
        // throws.
        Assert.Throws<InvalidOperationException>(() => Listen(new RawInputCodeScanner(), 0x5750, "7&0&0&0000"));
        using var b = new RawInputCodeScanner();
        var codesB = Listen(b, 0x5751);
        var a = new RawInputCodeScanner();
        var codesA = Listen(a, 0x5750, "7&2A2F3C4&0&0000");
        // No scanner is registered for the plain keyboard, so its keys are dropped.
        TypeOnKeyboard(Keyboard, "typed");
        TypeOnKeyboard(ScannerA, "Abc-12 {x}");
        // Types only Enter, which raises nothing.
        TypeOnKeyboard(ScannerA, "");
        TypeOnKeyboard(ScannerB, "B:\"q\"?");
        // The marker's code lands in codesB, which is why "flush" appears twice in the expected
        // list.
        Flush(codesB);
        a.Dispose();
        // After a is disposed its handle is gone from the table, so "late" is dropped, while b
        // keeps the listener running.
        TypeOnKeyboard(ScannerA, "late");
        Flush(codesB);
        Assert.Equal(["Abc-12 {x}"], codesA);
        Assert.Equal(["B:\"q\"?", "flush", "flush"], codesB);
    }

    [Fact]
    public async Task ChannelConnectsOnceBuffersAndReconnectsWhenForced()
    {
        // With a capacity of 2 and four scans, the test asserts only that the oldest code comes
        // out first and that a forced reconnect leaves nothing waiting.
        using var channel = Channel(Ids + "<ChannelCapacity>2</ChannelCapacity>");
        await channel.EnsureConnectedAsync(false, default);
        Scan("one");
        Scan("two");
        Scan("waits");
        Scan("waits");
        // A non-forced call on an already connected channel keeps the buffered codes.
        await channel.EnsureConnectedAsync(false, default);
        Assert.True(channel.TryDequeueInput(out var one) && one == "one");
        await channel.EnsureConnectedAsync(true, default);
        Assert.False(channel.TryDequeueInput(out _));
        Scan("three");
        Assert.True(channel.TryDequeueInput(out var three) && three == "three");
        // Once disconnected, later scans are not buffered.
        await channel.DisconnectAsync(default);
        Scan("four");
        Assert.False(channel.TryDequeueInput(out _));
    }

    [Fact]
    public async Task TagReadsOneWaitingCodeAtATime()
    {
        using var channel = Channel();
        var tag = Tag(channel);
        var reads = new List<object?>();
        tag.TagRead += (_, value) => reads.Add(value);
        // A read with nothing waiting raises no TagRead, so reads ends up with exactly one entry.
        await tag.ReadAsync(default);
        Scan("4006381333931");
        await tag.ReadAsync(default);
        var read = (tag.Value, tag.Timestamp);
        // With the buffer empty again, this read leaves Value and Timestamp as they were.
        await tag.ReadAsync(default);
        Assert.Equal(read, (tag.Value, tag.Timestamp));
        Assert.Equal("4006381333931", read.Value);
        Assert.NotEqual(default, read.Timestamp);
        Assert.Equal(["4006381333931"], reads);
        await Assert.ThrowsAsync<NotImplementedException>(() => tag.WriteAsync(default));
    }

    /// <summary>
    /// A channel of a foreign type, which the builder must refuse with InvalidCastException.
    /// </summary>
    private sealed class OtherChannel : ITagChannel
    {
        public TagChannelDescriptor Descriptor { get; } = new();
    }
}
