namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

/// <summary>
/// The scanner's USB ids and, among several alike, its instance id.
/// </summary>
public class RawInputSettings
{
    public int VendorId { get; set; }
    public int ProductId { get; set; }
    public string? InstanceId { get; set; }
}
