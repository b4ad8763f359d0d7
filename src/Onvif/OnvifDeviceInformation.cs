/*
 * Immutable record carrying a device's manufacturer, model, firmware version and serial number as
 * strings.
 */
namespace RalteVex.Recordings.Onvif;

internal sealed record OnvifDeviceInformation(string Manufacturer, string Model, string FirmwareVersion, string SerialNumber);
