namespace SwitchKeep.Core.Devices;

/// <summary>
/// A device could not be reached, refused the login or answered in a way the driver cannot use. The message
/// is written for the person reading the device list, so it says what happened and what to do.
/// </summary>
public sealed class DeviceException(string message, Exception? inner = null) : Exception(message, inner);
