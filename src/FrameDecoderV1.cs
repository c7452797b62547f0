/// <summary>
/// Reads the memory bank table of a tag with header version 2.
/// </summary>
internal class FrameDecoderV1 : FrameDecoderBase
{
    protected override void Reset()
    {
        TagData = new DataDeviceRecord();
    }

    protected override void deserializeOrCreateMbs(byte[] receivedData)
    {
        ((DataDeviceRecord)TagData).DirtyBytes = new byte[MO_DIRTY_BYTES_LENGTH_SECTOR_1];
    }

    protected override NfcMemoryBankBase CreateResult(NfcAdapter adapter)
    {
        return new DirtyBytesV2Command(adapter, (DataDeviceRecord)TagData);
    }
}
