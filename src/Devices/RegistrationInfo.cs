/*
 * Immutable record carrying a success flag, a device's vendor, product and instance ids, its
 * device path and an error message.
 */
namespace Brabevik.Tags.UsbKeyboardCodeScanners.Devices;

public record RegistrationInfo(bool Success, int VendorId, int ProductId, string? InstanceId, string? DevicePath, string? ErrorMessage);
