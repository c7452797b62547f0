/*
 * Finds at most one NFC tag under a root network node and later reads that tag's device
 * information, reporting each step through a completion event. DiscoverDevices empties the root
 * and the stored device, checks the root's type and, if the adapter finds and selects a tag,
 * builds one DeviceNode, reads one block to settle its memory bank type, and adds the node.
 * Identify works on the device stored by DiscoverDevices, so it only does work after a successful
 * discovery. Each method raises its event whether or not a tag was found, but DiscoverDevices
 * throws without raising it when the root type check fails.
 */
using NetworkLayout;
using NfcCommunication;
using System;

internal class DeviceDiscovery : DiscoverService
{
    private const int RF_BLOCK_ADDRESS_SECTOR_1 = 32;

    private const int HEADER_VERSION_V1 = 1;

    private readonly NfcAdapter _adapter;
    private readonly DeviceIdentifier _identification;

    private DeviceNode _device;

    internal DeviceDiscovery(NfcAdapter adapter, DeviceIdentifier identification)
    {
        _adapter = adapter;
        _identification = identification;
    }

    public event EventHandler DiscoverCompleted;

    public event EventHandler IdentifyCompleted;

    public void DiscoverDevices(NetworkNode rootNode)
    {
        rootNode.ClearNodes();
        // Resetting the stored device here means a failed discovery leaves Identify with nothing
        // to read; the root is emptied even when the type check below then throws.
        _device = null;
        if ((int)rootNode.Type != ResourceAccess.GetInt(11))
        {
            throw new ArgumentException(Strings.ResourceMessage13);
        }
        if (_adapter.DiscoverRfTag() && _adapter.SelectRfTag())
        {
            _device = new DeviceNode((ProtocolType)ResourceAccess.GetInt(11));
            _device.Address = new NullAddress();
            _device.Name = Strings.ResourceMessage22;
            _device.NodeInfo = new NfcNodeInfo();
            _device.MemorybankType = (MemorybankType)ResourceAccess.GetInt(9);
            byte[] sectorData;
            // If this read does not succeed, the memory bank type set just above is kept.
            ResultValue result = _adapter.ReadRfTag(ResourceAccess.GetInt(RF_BLOCK_ADDRESS_SECTOR_1), out sectorData);
            if (result == ResultValue.Success)
            {
                // The memory bank type is replaced only when one byte of the block matches the
                // expected value.
                if (sectorData[ResourceAccess.GetInt(7)] == ResourceAccess.GetInt(7))
                {
                    _device.MemorybankType = (MemorybankType)ResourceAccess.GetInt(7);
                }
            }
            rootNode.AddNode(_device);
        }
        raiseDiscover();
    }

    public void Identify()
    {
        // With no discovered device, listeners are still told that identification finished.
        if (_device == null)
        {
            raiseIdentify();
            return;
        }
        _identification.ReadDeviceInfo(_device);
        raiseIdentify();
    }

    private void raiseDiscover()
    {
        // Copying the handler to a local keeps the null check and the call on the same delegate if
        // a subscriber detaches in between.
        EventHandler discoverCompleted = DiscoverCompleted;
        if (discoverCompleted != null)
        {
            discoverCompleted(this, new EventArgs());
        }
    }

    private void raiseIdentify()
    {
        EventHandler identifyCompleted = IdentifyCompleted;
        if (identifyCompleted != null)
        {
            identifyCompleted(this, new EventArgs());
        }
    }
}
