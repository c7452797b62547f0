/// <summary>
/// Reads the memory bank table of a tag with header version 5, whose entries carry their dirty-bit position.
/// </summary>
internal class FrameDecoderV4 : FrameDecoderV3
{
    /// <summary> Amount of bytes per memorybank in header (v5) </summary>
    private const int BYTES_PER_MEMORYBANK_V5 = 7;
    /// <summary> Dirty-bit position of a memory bank that has none </summary>
    private const byte NO_DIRTY_BIT = 0xFF;

    internal FrameDecoderV4()
    {
        MemoryBankEntryLength = BYTES_PER_MEMORYBANK_V5;
    }

    protected override void Reset()
    {
        TagData = new ExtendedPayloadRecord();
    }

    protected override MemoryBank CreateMemoryBank(byte[] receivedData, int offset, int entryNumber)
    {
        var memoryBank = base.CreateMemoryBank(receivedData, offset, entryNumber);
        byte dirtyBit = receivedData[offset + BYTES_PER_MEMORYBANK];
        memoryBank.Index = dirtyBit == NO_DIRTY_BIT ? (int?)null : dirtyBit;
        return memoryBank;
    }

    protected override NfcMemoryBankBase CreateResult(NfcAdapter adapter)
    {
        return new DirtyBytesV5Command(adapter, (ExtendedPayloadRecord)TagData);
    }
}
