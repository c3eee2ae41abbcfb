/*
 * Gives scanner channels a typed descriptor that round-trips through XML. ToXElement writes the
 * base element plus vendor and product ids as four-digit uppercase hex, and the instance id,
 * timeout and capacity only when set. The extension converts a generic descriptor. It checks the
 * driver name, returns an already typed descriptor as is, and otherwise parses each value from the
 * Extras elements. Missing vendor or product ids throw, while missing optional values stay null so
 * the channel applies its own defaults.
 */
using System;
using System.Xml.Linq;
using Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public class UsbKeyboardScannerTagChannelDescriptor : TagChannelDescriptor
{
    public RawInputSettings RawInputSettings { get; set; } = new RawInputSettings();
    public TimeSpan? Timeout { get; set; }
    public int? ChannelCapacity { get; set; }

    public override XElement ToXElement()
    {
        var xml = base.ToXElement();
        // X4 pads to four hex digits with no prefix; for example, 1234 becomes "04D2", which
        // TryParseHex reads back because the 0x prefix is optional.
        xml.SetOrAddChild("VendorId", $"{RawInputSettings.VendorId:X4}");
        xml.SetOrAddChild("ProductId", $"{RawInputSettings.ProductId:X4}");
        if (!string.IsNullOrEmpty(RawInputSettings.InstanceId))
        {
            xml.SetOrAddChild("InstanceId", RawInputSettings.InstanceId);
        }

        if (Timeout.HasValue)
        {
            // Uses TimeSpan's default text, such as "00:00:10" for ten seconds, which
            // TimeSpan.TryParse in ParseTimeout accepts.
            xml.SetOrAddChild("Timeout", $"{Timeout.Value}");
        }

        if (ChannelCapacity.HasValue)
        {
            xml.SetOrAddChild("ChannelCapacity", ChannelCapacity.Value);
        }

        return xml;
    }
}

public static class TagChannelDescriptor_UsbKeyboardExtensions
{
    public static UsbKeyboardScannerTagChannelDescriptor ToUsbKeyboardCodeScannerTagChannelDescriptor(this TagChannelDescriptor descriptor)
    {
        if (descriptor.Driver != "UsbKeyboardCodeScanner")
        {
            throw new InvalidOperationException("通道驱动错误：期望 UsbKeyboardCodeScanner，而当前为" + descriptor.Driver);
        }
        // A typed descriptor is returned untouched, so its settings are not re-read from Extras.
        if (descriptor is UsbKeyboardScannerTagChannelDescriptor desc)
        {
            return desc;
        }
        return new UsbKeyboardScannerTagChannelDescriptor
        {
            Name = descriptor.Name,
            Driver = descriptor.Driver,
            Extras = descriptor.Extras,
            RawInputSettings = new RawInputSettings
            {
                VendorId = ParseVendorId(descriptor),
                ProductId = ParseProductId(descriptor),
                InstanceId = ParseInstanceId(descriptor),
            },
            Timeout = ParseTimeout(descriptor),
            ChannelCapacity = ParseChannelCapacity(descriptor),
        };
    }

    private static string? ParseInstanceId(TagChannelDescriptor descriptor)
    {
        // Blank or whitespace-only values become null, so ToXElement later omits the element.
        if (!descriptor.Extras.TryGetValue("InstanceId", out var iidElem)) return default;
        var iid = iidElem.Value;
        if (string.IsNullOrWhiteSpace(iid)) return default;
        return iid;
    }

    /// <summary>
    /// Strips an optional 0x or 0X prefix, then parses hex digits: "0x046D" and "046d" both give
    /// 1133. A sign fails, and "FFFFFFFF" gives -1 because the parse fills a signed int.
    /// </summary>
    private static bool TryParseHex(string hex, out int value)
    {
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hex = hex.Substring(2);
        }

        return int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out value);
    }

    /// <summary>
    /// Required: a missing element, an empty value or text that is not hex each throws
    /// ArgumentException.
    /// </summary>
    private static int ParseVendorId(TagChannelDescriptor descriptor)
    {
        if (!descriptor.Extras.TryGetValue("VendorId", out var vidElem))
        {
            throw new ArgumentException("通道未配置 VendorId");
        }
        var vid = vidElem.Value;
        if (string.IsNullOrEmpty(vid))
        {
            throw new ArgumentException("通道配置的 VendorId 未空");
        }
        if (!TryParseHex(vid, out var vendor))
        {
            throw new ArgumentException("通道配置的 VendorId 无法解析成整数(" + vid + ")");
        }
        return vendor;
    }

    /// <summary>
    /// Same rules as ParseVendorId, applied to the ProductId element.
    /// </summary>
    private static int ParseProductId(TagChannelDescriptor descriptor)
    {
        if (!descriptor.Extras.TryGetValue("ProductId", out var pidElem))
        {
            throw new ArgumentException("通道未配置 ProductId");
        }
        var pid = pidElem.Value;
        if (string.IsNullOrEmpty(pid))
        {
            throw new ArgumentException("通道配置的 ProductId 未空");
        }
        if (!TryParseHex(pid, out var product))
        {
            throw new ArgumentException("通道配置的 ProductId 无法解析成整数(" + pid + ")");
        }
        return product;
    }

    /// <summary>
    /// Optional: a missing or empty value gives null and the channel's 10-second default. A bare
    /// number counts as days, so "10" means ten days. Unparseable text throws.
    /// </summary>
    private static TimeSpan? ParseTimeout(TagChannelDescriptor descriptor)
    {
        if (!descriptor.Extras.TryGetValue("Timeout", out var tsElem))
        {
            return default;
        }
        var ts = tsElem.Value;
        if (string.IsNullOrEmpty(ts))
        {
            return default;
        }
        if (!TimeSpan.TryParse(ts, out var timeout))
        {
            throw new ArgumentException("通道配置的 Timespan 无法解析成TimeSpan(" + ts + ")");
        }
        return timeout;
    }

    /// <summary>
    /// Optional and parsed as decimal, not hex. Zero or a negative value passes here but makes
    /// Channel.CreateBounded throw when the channel is constructed.
    /// </summary>
    private static int? ParseChannelCapacity(TagChannelDescriptor descriptor)
    {
        if (!descriptor.Extras.TryGetValue("ChannelCapacity", out var capElem))
        {
            return default;
        }
        var cap = capElem.Value;
        if (string.IsNullOrEmpty(cap))
        {
            return default;
        }
        if (!int.TryParse(cap, out var capacity))
        {
            throw new ArgumentException("通道配置的 ChannelCapacity 无法解析成整数(" + cap + ")");
        }
        return capacity;
    }
}
