/*
 * Seals the dirty-bytes command for the extended record, passing both arguments to the base and
 * adding nothing.
 */
using DatabaseHandler;
using DeviceLayerInterface;
using Utility;

internal sealed class CapabilitiesCommunicatorV3 : DirtyBytesV2Command
{
    internal CapabilitiesCommunicatorV3(NfcAdapter adapter, ExtendedDataDeviceRecord nfcDataStructureV3)
        : base(adapter, nfcDataStructureV3)
    {
    }
}
