/*
 * Holds the vendor, product and optional instance id that identify one scanner device.
 */
namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

public class RawInputSettings
{
    public int VendorId { get; set; }
    public int ProductId { get; set; }
    public string? InstanceId { get; set; }
}
