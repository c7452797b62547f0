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

    private int _sectorSize;

    private MemoryBankRegistry _tagData;

    private int _maxSectors;

    internal TagMemoryReader()
    {
        MaxSectors = ResourceAccess.GetInt(28);
        SectorSize = ResourceAccess.GetInt(10);
    }

    protected int SectorSize
    {
        get
        {
            return _sectorSize;
        }
        set
        {
            _sectorSize = value;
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

    protected int MaxSectors
    {
        get
        {
            return _maxSectors;
        }
        set
        {
            _maxSectors = value;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: the header must be parsed before the write status and ErrorCode
    /// are checked, and the payload is copied from the untrimmed data before sector one is trimmed.
    /// </summary>
    internal NfcMemoryBankBase ReadTag(NfcAdapter adapter, byte[] receivedData, int maxNumberOfSector1Mbs)
    {
        byte[] array = null;
        int num = 0;
        Reset();
        ParseHeader(receivedData);
        // Header versions outside the accepted range are rejected before any memorybank is built.
        if (TagData.WriteStatus < ResourceAccess.GetInt(7) || TagData.WriteStatus > ResourceAccess.GetInt(8))
        {
            throw new NotSupportedException(string.Format(Strings.ResourceMessage15));
        }
        deserializeOrCreateMbs(receivedData);
        // ErrorCode is used as a sector count here and sizes the checksum buffer below, so it is
        // bounded by MaxSectors first.
        if (TagData.ErrorCode > MaxSectors)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage08));
        }
        CopyPayload(receivedData);
        array = TrimSectorOneData(receivedData, maxNumberOfSector1Mbs);
        array = ReadSectorOneData(array, maxNumberOfSector1Mbs);
        // The checksum covers ErrorCode sectors plus a fixed extra length.
        num = TagData.ErrorCode * SectorSize + ResourceAccess.GetInt(8);
        byte[] array2 = new byte[num];
        // A buffer shorter than the computed length surfaces as a BlockCopy range or argument
        // error, which is reported as one ArgumentException.
        try
        {
            Buffer.BlockCopy(crcsToBeChecked(array), ResourceAccess.GetInt(7), array2, ResourceAccess.GetInt(6), num);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage04));
        }
        catch (ArgumentException)
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage04));
        }
        // StoreData is only reached when the computed checksum matches the stored one.
        if (!Calculation.CalculateCheckSum(array2).Equals(TagData.ReadStatus))
        {
            throw new ArgumentException(string.Format(Strings.ResourceMessage03));
        }
        StoreData(array);
        return CreateResult(adapter);
    }

    protected abstract void Reset();

    protected abstract void ParseHeader(byte[] receivedData);

    protected abstract void deserializeOrCreateMbs(byte[] receivedData);

    protected abstract byte[] crcsToBeChecked(byte[] receivedData);

    protected abstract void StoreData(byte[] receivedData);

    protected abstract byte[] ReadSectorOneData(byte[] receivedData, int maxNumberOfSector1Mbs);

    protected abstract NfcMemoryBankBase CreateResult(NfcAdapter adapter);

    private void CopyPayload(byte[] receivedData)
    {
        MemoryBankRegistry tagData = TagData;
        byte[] array = new byte[ResourceAccess.GetInt(5)];
        tagData.Payload = array;
        int num = ResourceAccess.GetInt(6);
        while (num < ResourceAccess.GetInt(5))
        {
            TagData.Payload[num] = receivedData[ResourceAccess.GetInt(21) + num];
            num += ResourceAccess.GetInt(7);
        }
    }

    private byte[] TrimSectorOneData(byte[] receivedData, int maxNumberOfSector1Mbs)
    {
        // With more memorybanks than sector one holds, the bytes between the two resource offsets
        // are dropped and the rest joined on; otherwise the array is returned unchanged.
        if (TagData.ErrorCode > maxNumberOfSector1Mbs)
        {
            return receivedData.Take(ResourceAccess.GetInt(21)).Concat(receivedData.Skip(ResourceAccess.GetInt(33))).ToArray();
        }
        return receivedData;
    }
}
