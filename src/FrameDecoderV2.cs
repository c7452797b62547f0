/// <summary>
/// Reads the memory bank table of a tag with header version 3.
/// </summary>
internal class FrameDecoderV2 : FrameDecoderV1
{
    protected override void Reset()
    {
        TagData = new ExtendedDataDeviceRecord();
    }

    protected override NfcMemoryBankBase CreateResult(NfcAdapter adapter)
    {
        return new CapabilitiesCommunicatorV3(adapter, (ExtendedDataDeviceRecord)TagData);
    }
}
