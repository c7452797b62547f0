using System.Linq;
using NfcCommunication;

/// <summary>
/// Reads the memory bank table of a tag with header version 1.
/// </summary>
internal class FrameDecoderBase : TagMemoryReader
{
    /// <summary> Address of the first memory bank entry in sector 1 </summary>
    protected const int MEMORYBANK_TABLE_START = 10;
    /// <summary> Address of the amount of memory banks </summary>
    private const int MEMORYBANK_COUNT_LOC = 3;
    /// <summary> First address of the dirty bytes that the checksum leaves out </summary>
    private const int DIRTY_BYTES_HEADER_START = 4;
    /// <summary> First address after the dirty bytes that the checksum leaves out </summary>
    private const int DIRTY_BYTES_HEADER_END = 8;

    protected override void Reset()
    {
        TagData = new NfcDeviceRecord();
    }

    protected override void ParseHeader(byte[] receivedData)
    {
        TagData.Checksum = receivedData[CRC_START_LOC];
        TagData.HeaderVersion = receivedData[HEADER_START_LOC];
        TagData.TagType = receivedData[TAGTYPE_START_LOC];
        TagData.MemoryBankCount = receivedData[MEMORYBANK_COUNT_LOC];
    }

    protected override void deserializeOrCreateMbs(byte[] receivedData)
    {
        // Version 1 keeps no dirty bytes of its own.
    }

    protected override byte[] crcsToBeChecked(byte[] receivedData)
    {
        return receivedData.Take(DIRTY_BYTES_HEADER_START).Concat(receivedData.Skip(DIRTY_BYTES_HEADER_END)).ToArray();
    }

    /// <summary>
    /// Returns the header and the memory bank entries in order; entries read through indirection
    /// follow the trimmed sector 1, and the pointer entries are left out.
    /// </summary>
    protected override byte[] ReadSectorOneData(byte[] receivedData, int maxNumberOfSector1Mbs)
    {
        int tableLength = MEMORYBANK_TABLE_START + TagData.MemoryBankCount * MemoryBankEntryLength;
        int sectorOneMbs = TagData.MemoryBankCount > maxNumberOfSector1Mbs ? maxNumberOfSector1Mbs - 1 : TagData.MemoryBankCount;
        var data = receivedData.Take(MEMORYBANK_TABLE_START + sectorOneMbs * MemoryBankEntryLength).ToList();

        for (int offset = MO_DIRTY_BYTES_SECTOR_1_START; data.Count < tableLength && offset + MemoryBankEntryLength <= receivedData.Length; offset += MemoryBankEntryLength)
        {
            if (receivedData[offset] != ResourceAccess.GetInt(0))
            {
                data.AddRange(receivedData.Skip(offset).Take(MemoryBankEntryLength));
            }
        }
        return data.ToArray();
    }

    protected override void StoreData(byte[] receivedData)
    {
        for (int i = 0; i < TagData.MemoryBankCount; i++)
        {
            int offset = MEMORYBANK_TABLE_START + i * MemoryBankEntryLength;
            ushort id = (ushort)(receivedData[offset] << 8 | receivedData[offset + 1]);
            TagData.AddMemoryBank(id, CreateMemoryBank(receivedData, offset, i));
        }
    }

    /// <summary>
    /// Creates the memory bank of one table entry.
    /// </summary>
    protected virtual MemoryBank CreateMemoryBank(byte[] receivedData, int offset, int entryNumber)
    {
        return new MemoryBank
        {
            StartAddress = receivedData[offset + 2] << 8 | receivedData[offset + 3],
            LastAddress = receivedData[offset + 4],
            Version = receivedData[offset + 5],
            EntryNumber = entryNumber,
            Index = entryNumber
        };
    }

    protected override NfcMemoryBankBase CreateResult(NfcAdapter adapter)
    {
        return new BankFilterV1Command(adapter, (NfcDeviceRecord)TagData);
    }
}
