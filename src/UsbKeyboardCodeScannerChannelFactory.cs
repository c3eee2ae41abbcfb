/*
 * Turns generic channel descriptors into scanner tag channels. Create converts the descriptor,
 * which throws when its driver is not the scanner driver, and gives each new channel its own
 * logger from the shared factory.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public class UsbKeyboardCodeScannerChannelFactory : ITagChannelFactory
{
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// The single driver name served here; it is the same string used as the service key and
    /// checked by the descriptor conversion.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _drivers = new System.Collections.Generic.List<string> { "UsbKeyboardCodeScanner" };
    public UsbKeyboardCodeScannerChannelFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public System.Collections.Generic.IReadOnlyList<string> GetAvailableDrivers()
    {
        return _drivers;
    }

    public ITagChannel Create(TagChannelDescriptor descriptor)
    {
        var scannerDescriptor = descriptor.ToUsbKeyboardCodeScannerTagChannelDescriptor();
        var logger = _loggerFactory.CreateLogger<UsbKeyboardCodeScannerTagChannel>();
        return new UsbKeyboardCodeScannerTagChannel(scannerDescriptor, logger);
    }
}
