using NetworkLayout;

/// <summary>
/// Reads the name, version and type of a discovered device.
/// </summary>
internal interface DeviceIdentifier
{
    void ReadDeviceInfo(DeviceNode device);
}
