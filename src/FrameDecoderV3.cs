/// <summary>
/// Reads the memory bank table of a tag with header version 4.
/// </summary>
internal class FrameDecoderV3 : FrameDecoderBase
{
    protected override void Reset()
    {
        TagData = new PayloadRecord();
    }

    protected override void deserializeOrCreateMbs(byte[] receivedData)
    {
        ((PayloadRecord)TagData).DirtyBytes = new byte[MO_DIRTY_BYTES_LENGTH_SECTOR_1];
    }

    protected override NfcMemoryBankBase CreateResult(NfcAdapter adapter)
    {
        return new DirtyBytesV4Command(adapter, (PayloadRecord)TagData);
    }
}
