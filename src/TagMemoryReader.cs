/*
 * Turns raw tag data into a memory bank result through a fixed sequence of steps. ReadTag drives
 * the sequence and keeps the checks: a supported header version, a bounded memory bank count and a
 * matching checksum. Subclasses supply the header parsing, memory bank deserialization, sector one
 * reading, checksum input, storage and result creation. State passes between the steps through
 * TagData, which the base class reads and also fills with the dirty bytes.
 */
using NfcCommunication;
using System;
using System.Linq;
using Utility;

internal abstract class TagMemoryReader
{
    protected const int MAX_ALLOWED_MBS_DEFAULT = 20;

    protected const int BYTES_PER_MEMORYBANK = 6;

    protected const int CRC_START_LOC = 0;

    protected const int HEADER_START_LOC = 1;

    protected const int TAGTYPE_START_LOC = 2;

    protected const int HEADER_LENGTH_CRC_CALCULATION = 5;

    protected const int MIN_SUPPORTED_HEADER_VERSION = 1;

    protected const int MAX_SUPPORTED_HEADER_VERSION = 5;

    protected const int MO_DIRTY_BYTES_SECTOR_1_START = 124;

    protected const int MO_DIRTY_BYTES_LENGTH_SECTOR_1 = 4;

    private int _memoryBankEntryLength;

    private MemoryBankRegistry _tagData;

    private int _maxMemoryBanks;

    /// <summary>
    /// Limits come from resources and can be changed by subclasses through the protected setters.
    /// </summary>
    internal TagMemoryReader()
    {
        MaxMemoryBanks = ResourceAccess.GetInt(28);
        MemoryBankEntryLength = ResourceAccess.GetInt(10);
    }

    protected int MemoryBankEntryLength
    {
        get
        {
            return _memoryBankEntryLength;
        }
        set
        {
            _memoryBankEntryLength = value;
        }
    }

    protected MemoryBankRegistry TagData
    {
        get
        {
            return _tagData;
        }
        set
        {
            _tagData = value;
        }
    }

    protected int MaxMemoryBanks
    {
        get
        {
            return _maxMemoryBanks;
        }
        set
        {
            _maxMemoryBanks = value;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: the header must be parsed before the header version and MemoryBankCount
    /// are checked, and the dirty bytes are copied from the untrimmed data before sector one is trimmed.
    /// </summary>
    internal NfcMemoryBankBase ReadTag(NfcAdapter adapter, byte[] receivedData, int maxNumberOfSector1Mbs)
    {
        Reset();
        ParseHeader(receivedData);
        // A header version outside the supported range stops the read before any memory banks are
        // deserialized.
        if (TagData.HeaderVersion < ResourceAccess.GetInt(7) || TagData.HeaderVersion > ResourceAccess.GetInt(8))
        {
            throw new NotSupportedException(string.Format(Strings.ResourceMessage15));
        }
        deserializeOrCreateMbs(receivedData);
        // MemoryBankCount sizes the checksum buffer below, so it is bounded by MaxMemoryBanks first.
        if (TagData.MemoryBankCount > MaxMemoryBanks)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage08));
        }
        CopyMultiOneDirtyBytes(receivedData);
        byte[] sectorOneData = TrimSectorOneData(receivedData, maxNumberOfSector1Mbs);
        sectorOneData = ReadSectorOneData(sectorOneData, maxNumberOfSector1Mbs);
        // The checksum covers MemoryBankCount memory bank entries plus a fixed extra length.
        int checksumLength = TagData.MemoryBankCount * MemoryBankEntryLength + ResourceAccess.GetInt(8);
        byte[] checksumData = new byte[checksumLength];
        // Buffer.BlockCopy throws ArgumentOutOfRangeException for negative offsets or counts and
        // ArgumentException (including ArgumentNullException) when the checksum data is too short
        // or null, and both are turned into the same ArgumentException.
        try
        {
            Buffer.BlockCopy(crcsToBeChecked(sectorOneData), ResourceAccess.GetInt(7), checksumData, ResourceAccess.GetInt(6), checksumLength);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage04));
        }
        catch (ArgumentException)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage04));
        }
        // The computed checksum must equal the one taken from the header, otherwise the read is
        // rejected before StoreData runs.
        if (!Calculation.CalculateCheckSum(checksumData).Equals(TagData.Checksum))
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage03));
        }
        StoreData(sectorOneData);
        return CreateResult(adapter);
    }

    protected abstract void Reset();

    protected abstract void ParseHeader(byte[] receivedData);

    protected abstract void deserializeOrCreateMbs(byte[] receivedData);

    protected abstract byte[] crcsToBeChecked(byte[] receivedData);

    protected abstract void StoreData(byte[] receivedData);

    protected abstract byte[] ReadSectorOneData(byte[] receivedData, int maxNumberOfSector1Mbs);

    protected abstract NfcMemoryBankBase CreateResult(NfcAdapter adapter);

    private void CopyMultiOneDirtyBytes(byte[] receivedData)
    {
        // Bytes are copied from a fixed offset in the untrimmed data; data that is too short makes
        // the indexer throw IndexOutOfRangeException.
        TagData.MultiOneDirtyBytes = new byte[ResourceAccess.GetInt(5)];
        int index = ResourceAccess.GetInt(6);
        while (index < ResourceAccess.GetInt(5))
        {
            TagData.MultiOneDirtyBytes[index] = receivedData[ResourceAccess.GetInt(21) + index];
            index += ResourceAccess.GetInt(7);
        }
    }

    private byte[] TrimSectorOneData(byte[] receivedData, int maxNumberOfSector1Mbs)
    {
        // When there are more memory banks than sector one can hold, the leading part is kept and
        // a span starting at the dirty bytes offset is skipped, joining the rest onto it.
        if (TagData.MemoryBankCount > maxNumberOfSector1Mbs)
        {
            return receivedData.Take(ResourceAccess.GetInt(21)).Concat(receivedData.Skip(ResourceAccess.GetInt(33))).ToArray();
        }
        // Without trimming, the same array is returned rather than a copy.
        return receivedData;
    }
}
