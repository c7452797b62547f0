using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommLayerInterface;
using NetworkLayout;
using NfcCommunication;

/// <summary>
/// Class handling NFC OWP communication. Connects through an NFC adapter to an OWP.
/// </summary>
internal class NfcMemoryBankManager : INfcMemoryManager
{
    #region constants
    /// <summary> Address of the first block on sector 1</summary>
    private const int RF_BLOCK_ADDRESS_SECTOR_1 = 32;
    /// <summary> Number of blocks per sector </summary>
    private const int RF_BLOCK_ADDRESS_PER_SECTOR_AMOUNT = 32;
    /// <summary> Number of bytes per RF block</summary>
    private const int BYTES_PER_RF_BLOCK = 4;
    /// <summary> Number of bytes per RF sector</summary>
    private const int BYTES_PER_RF_SECTOR = RF_BLOCK_ADDRESS_PER_SECTOR_AMOUNT * BYTES_PER_RF_BLOCK;
    /// <summary> Address of the prtocol version </summary>
    private const int HEADER_VERSION_ADDRESS = 1;
    /// <summary> Address of the amount of memorybanks </summary>
    private const int MAX_NUMBER_OF_MEMORYBANKS_ADDRESS = 3;
    /// <summary> Address of the indirection address (v4) </summary>
    private const int INDIRECTION_ADDRESS = 120;
    /// <summary> Address of the indirection bytes-to-read (v4) </summary>
    private const int INDIRECTION_BYTES_TO_READ_ADDRESS = 122;
    /// <summary> Amount of overhead bytes in memorybank header </summary>
    private const int MEMORYBANK_HEADER_OVERHEAD = 3;
    /// <summary> Relativ address of the indirection address (v4) in a memorybank header </summary>
    private const int MEMORYBANK_INDIRECTION_ADDRESS_OFFSET = 2;
    /// <summary> Relativ address of the indirection bytes-to-read (v4) in a memorybank header </summary>
    private const int MEMORYBANK_INDIRECTION_BYTES_TO_READ_OFFSET = 4;
    /// <summary> Amount of bytes per memorybank in header </summary>
    private const int HEADER_MEMORYBANK_LENGTH = 6;
    /// <summary> Maximum header length of sector 1 </summary>
    private const int MAX_HEADER_LENGTH_SECTOR_1 = RF_BLOCK_ADDRESS_PER_SECTOR_AMOUNT * BYTES_PER_RF_BLOCK; // 128
    /// <summary> Maximum header version </summary>
    private const int MAX_HEADER_VERSION = 5;
    /// <summary> MAx amount of memorybanks supported in v4</summary>
    private const int MAX_NUMBER_OF_MEMORYBANKS_SECTOR1 = 19;
    /// <summary> Address of the indirection address (v5) </summary>
    private const int INDIRECTION_ADDRESS_V5 = 117;
    /// <summary> Address of the indirection bytes-to-read (v5) </summary>
    private const int INDIRECTION_BYTES_TO_READ_ADDRESS_V5 = 119;
    /// <summary> Maximum header length of sector 1 (v5) </summary>
    private const int MAX_HEADER_LENGTH_SECTOR_1_V5 = RF_BLOCK_ADDRESS_PER_SECTOR_AMOUNT * BYTES_PER_RF_BLOCK; // 128
    /// <summary> Amount of bytes per memorybank in header (v5) </summary>
    private const int HEADER_MEMORYBANK_LENGTH_V5 = 7;
    /// <summary> MAx amount of memorybanks supported in v5</summary>
    private const int MAX_NUMBER_OF_MEMORYBANKS_SECTOR1_V5 = 16;
    /// <summary> Address of the readable memorybank length (v4, v5) </summary>
    private const int READABLE_MEMORYBANK_LENGTH_ADDRESS_V4_V5 = 8;
    #endregion

    #region private fields
    /// <summary> Hardware adapter object which handles the NFC communication.</summary>
    private readonly NfcAdapter _adapter;
    /// <summary> All memorybanks bytes which should be set as dirty at next write again. Only one byte. </summary>
    private readonly HashSet<ushort> _modifiedMemoryBanksInThisWriteSession;
    /// <summary> All memorybanks bytes which should be set as dirty at next write again. One bit per Memorybanks. </summary>
    private readonly HashSet<ushort> _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession;
    /// <summary>
    /// List of memorybanks, except NFC Info memorybank, which are writable on the selected OWP.
    /// </summary>
    private List<ushort> _writableMemoryBanksOfSelectedDevice;
    /// <summary> Memorybank handler of the selected OWP, used to handle incoming requests and responses. </summary>
    private NfcMemoryBankBase _nfcMemoryBankHandler;
    #endregion

    #region constructor
    internal NfcMemoryBankManager(NfcAdapter adapter)
    {
        _adapter = adapter;
        _modifiedMemoryBanksInThisWriteSession = new HashSet<ushort>();
        _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession = new HashSet<ushort>();
    }
    #endregion

    #region public properties
    /// <summary> Seconds that the initialization polls for the tag. </summary>
    public int Timeout { get; set; } = 5;
    #endregion

    #region public events
    public event EventHandler<StatusEventArgs> ReadOwpCapabilitiesDone;
    #endregion

    #region public functions

    public void InitializeCommunication()
    {
        _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession.Clear();
    }

    public void ReadOwpCapabilities(NetworkNode node, ReadWriteStatus status)
    {
        // The handler's capabilities event is forwarded to subscribers of this class; the earlier
        // subscription is removed first, so each call adds it only once.
        _nfcMemoryBankHandler.ReadOwpCapabilitiesDone -= ReadOwpCapabilitiesDone;
        _nfcMemoryBankHandler.ReadOwpCapabilitiesDone += ReadOwpCapabilitiesDone;
        _nfcMemoryBankHandler.ReadOwpCapabilities(node, status);
    }

    /// <summary>
    /// Returns the header version on success, or null when any block read, indirection step or
    /// header decode fails.
    /// </summary>
    public int? ReadMemoryBankLayout()
    {
        // Find and Select NFC OWP device
        _adapter.SelectDevice();

        // Read Header Structure
        byte[] bufferedDataStructure = new byte[BYTES_PER_RF_SECTOR];

        // Reads the 32 blocks of sector 1, starting at block address 32, into one 128-byte buffer.
        int currentBlock = 0;
        while (currentBlock < RF_BLOCK_ADDRESS_PER_SECTOR_AMOUNT)
        {
            byte[] receivedData;
            ResultValue resultValue = _adapter.ReadBlock(currentBlock + RF_BLOCK_ADDRESS_SECTOR_1, out receivedData);

            // Break - If communication fails
            if (resultValue != ResultValue.Success)
            {
                return null;
            }

            // A short or long block would misalign every later byte in the buffer, so the read is
            // abandoned.
            if (receivedData.Length != BYTES_PER_RF_BLOCK)
            {
                return null;
            }

            for (int i = 0; i < BYTES_PER_RF_BLOCK; i++)
            {
                bufferedDataStructure[currentBlock * BYTES_PER_RF_BLOCK + i] = receivedData[i];
            }

            currentBlock++;
        }

        int headerVersion = bufferedDataStructure[HEADER_VERSION_ADDRESS];

        // The readable length is set from the raw header before the version is range-checked, so
        // it is applied even for versions that are rejected below.
        SetHeaderLengthFromVersion(headerVersion, bufferedDataStructure);

        if (headerVersion > MAX_HEADER_VERSION)
        {
            return null;
        }

        // Version 4 needs indirection only when more than 19 memorybanks are declared, since that
        // is all sector 1 holds for it.
        if (headerVersion == MAX_HEADER_VERSION - 1 &&
            bufferedDataStructure[MAX_NUMBER_OF_MEMORYBANKS_ADDRESS] > MAX_NUMBER_OF_MEMORYBANKS_SECTOR1)
        {
            if (!ReadMemorybankIndirection(ref bufferedDataStructure, INDIRECTION_ADDRESS,
                INDIRECTION_BYTES_TO_READ_ADDRESS, MAX_HEADER_LENGTH_SECTOR_1, HEADER_MEMORYBANK_LENGTH))
            {
                return null;
            }
        }
        else if (headerVersion > MAX_HEADER_VERSION - 1 &&
                 bufferedDataStructure[MAX_NUMBER_OF_MEMORYBANKS_ADDRESS] > MAX_NUMBER_OF_MEMORYBANKS_SECTOR1_V5)
        {
            if (!ReadMemorybankIndirection(ref bufferedDataStructure, INDIRECTION_ADDRESS_V5,
                INDIRECTION_BYTES_TO_READ_ADDRESS_V5, MAX_HEADER_LENGTH_SECTOR_1_V5, HEADER_MEMORYBANK_LENGTH_V5))
            {
                return null;
            }
        }

        // Unknown versions and unknown memorybank types end the layout read with null instead of
        // an exception.
        try
        {
            SetHeaderConfiguration(bufferedDataStructure);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }

        return headerVersion;
    }

    /// <summary>
    /// Get data of a memorybank
    /// Returned status values in CommunicationResult object:
    /// Success, Failure
    /// </summary>
    /// <param name="node">Which OWP the memorybank should be read from.</param>
    /// <param name="mbId">Which memorybank should be read from.</param>
    /// <param name="addr">Contains the address which should be read in memory bank.</param>
    /// <param name="numberOfBytes">Number of bytes which should be read.</param>
    /// <returns>Returns values in CommunicationResult object: Success and Data, Failure. Data is an uint8_t array with the size of memoryLength of memory bank.</returns>
    public CommunicationResult ReadMemoryBank(NetworkNode node, ushort mbId, byte addr, byte numberOfBytes)
    {
        if (_nfcMemoryBankHandler == null)
        {
            return new CommunicationResult(ResultValue.NoOwpSelected, null);
        }

        ushort memoryBankId = GetMemorybankId(node, mbId);
        return _nfcMemoryBankHandler.ReadBytes(memoryBankId, addr, numberOfBytes);
    }

    /// <summary>
    /// Write data in a memory bank
    /// </summary>
    /// <param name="node">the node to write to.</param>
    /// <param name="mbId">contains which memory bank to write to.</param>
    /// <param name="addr">contains the address to where to write in memory bank.</param>
    /// <param name="data">uint8_t array with length numberBytes.</param>
    /// <returns>Returns values in CommunicationResult object: SUCCESS, FAILED_TO_WRITE.</returns>
    public CommunicationResult WriteMemoryBank(NetworkNode node, ushort mbId, byte addr, byte[] data)
    {
        CommunicationResult result;
        if (_nfcMemoryBankHandler == null)
        {
            return new CommunicationResult(ResultValue.NoOwpSelected, null);
        }

        ushort memoryBankId = GetMemorybankId(node, mbId);

        //now set this memory bank id as modified in the current write session
        _modifiedMemoryBanksInThisWriteSession.Add(memoryBankId);

        result = _nfcMemoryBankHandler.WriteBytes(memoryBankId, addr, data);

        // Only banks written successfully are recorded for the later clearing of the dirty
        // markers.
        if (result.Result.Equals(ResultValue.Success))
        {
            _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession.Add(memoryBankId);
        }
        return result;
    }

    public CommunicationResult WriteDirtyBits()
    {
        CommunicationResult communicationResult = new CommunicationResult(ResultValue.Success, null);
        if (_nfcMemoryBankHandler != null)
        {
            // Only the dirty markers for banks touched in this session are handled, and the
            // session set is cleared whether or not that succeeds.
            communicationResult =
                _nfcMemoryBankHandler.WriteDirtyBits(_modifiedMemoryBanksInThisWriteSession.ToList());
        }
        _modifiedMemoryBanksInThisWriteSession.Clear();
        return communicationResult;
    }

    public CommunicationResult SetMultiOneDirtyBits(NetworkNode node, List<ushort> memorybankIds)
    {
        // Check that NFC OWP is selected
        if (_nfcMemoryBankHandler == null)
        {
            return new CommunicationResult(ResultValue.NoOwpSelected, null);
        }
        return _nfcMemoryBankHandler.MarkMemoryBanksToWrite(GetMemoryBankIds(node, memorybankIds));
    }

    public CommunicationResult UnsetMultiOneDirtyBits(NetworkNode node)
    {
        CommunicationResult writeCommunicationResult;

        // Check that NFC OWP is selected
        if (_nfcMemoryBankHandler == null)
        {
            return new CommunicationResult(ResultValue.NoOwpSelected, null);
        }

        // if there were no modified memorybanks, then there's probably no dirty bits set
        if (!_multioneDirtyBytesModifiedMemoryBanksInThisWriteSession.Any())
        {
            return new CommunicationResult(ResultValue.Success, null);
        }

        // The ids are converted to device numbering before they reach the handler.
        List<ushort> allWritableMemoryBankIds = GetMemoryBankIds(node, _writableMemoryBanksOfSelectedDevice);

        writeCommunicationResult = _nfcMemoryBankHandler.MarkMemoryBanksWritten(allWritableMemoryBankIds,
            _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession.ToList());

        // The session set is cleared even if the write failed, so a failed clear is not retried
        // later.
        _multioneDirtyBytesModifiedMemoryBanksInThisWriteSession.Clear();

        return writeCommunicationResult;
    }

    public bool ValidateMultiOneDirtyBytes(NetworkNode node, out List<ushort> invalidMemorybankIds)
    {
        invalidMemorybankIds = new List<ushort>();

        // Check that NFC OWP is selected
        if (_nfcMemoryBankHandler == null)
        {
            return false;
        }

        //get the memorybank Ids which are set dirty in multione
        List<ushort> multioneDirtyMemorybankIds;
        // The result of the read is returned in every case, even when banks were found invalid.
        bool allRead = _nfcMemoryBankHandler.TryGetInvalidBanks(out multioneDirtyMemorybankIds);

        if (!multioneDirtyMemorybankIds.Any())
        {
            return allRead;
        }

        if (node.MemorybankType == MemorybankType.Multi1)
        {
            foreach (ushort id in multioneDirtyMemorybankIds)
            {
                // For Multione nodes the device ids are converted back to caller numbering, the
                // reverse of GetMemorybankId.
                invalidMemorybankIds.Add(MemoryBankConverter.ConvertMemorybankNumber(id, false,
                    node.SupportsSubMemoryBanks));
            }
        }
        else
        {
            invalidMemorybankIds.AddRange(multioneDirtyMemorybankIds);
        }

        return allRead;
    }

    public void SaveWritableMemoryBanks(List<ushort> writableMemoryBanks)
    {
        _writableMemoryBanksOfSelectedDevice = writableMemoryBanks;
    }

    /// <summary>
    /// Get software version of a memorybank
    /// Returned status values in CommunicationResult object:
    /// Success, Failed, TimeOut, Invalid Input
    /// </summary>
    /// <param name="node">Which node, which memorybank should be read from.</param>
    /// <param name="mbId">which memorybank to read from.</param>
    /// <param name="majorVersion">Major version of the memorybank.</param>
    /// <param name="minorVersion">Minor version of the memorybank.</param>
    /// <returns>Returns values in CommunicationResult object: Success, Failure.</returns>
    public CommunicationResult GetMemoryBankVersions(NetworkNode node, ushort mbId, out byte majorVersion, out byte minorVersion)
    {
        majorVersion = 0;
        minorVersion = 0;
        if (_nfcMemoryBankHandler == null)
        {
            return new CommunicationResult(ResultValue.NoOwpSelected, null);
        }

        ushort memoryBankId = GetMemorybankId(node, mbId);
        return _nfcMemoryBankHandler.GetVersion(memoryBankId,
            out majorVersion, out minorVersion);
    }
    #endregion

    #region private methods

    /// <summary>
    /// Determines and initializes the sutable memorybank handler.
    /// </summary>
    /// <param name="receivedData">Data receceived via NFC from selected OWP.</param>
    /// <exception cref="NotSupportedException">Protocol version is not supported</exception>
    /// <exception cref="ArgumentException">Unknown memorybank type</exception>
    private void SetHeaderConfiguration(byte[] receivedData)
    {
        TagMemoryReader memoryReader;
        // All versions except 5 use the sector 1 limit of 19 memorybanks.
        int numberOfMemoryBanksSec1 = MAX_NUMBER_OF_MEMORYBANKS_SECTOR1;
        switch (receivedData[HEADER_VERSION_ADDRESS])
        {
            case 1:
                memoryReader = new FrameDecoderBase();
                break;
            case 2:
                memoryReader = new FrameDecoderV1();
                break;
            case 3:
                memoryReader = new FrameDecoderV2();
                break;
            case MAX_HEADER_VERSION - 1:
                memoryReader = new FrameDecoderV3();
                break;
            case MAX_HEADER_VERSION:
                numberOfMemoryBanksSec1 = MAX_NUMBER_OF_MEMORYBANKS_SECTOR1_V5;
                memoryReader = new FrameDecoderV4();
                break;
            default:
                throw new NotSupportedException();
        }
        // The handler chosen here is the one every later read and write uses until the next layout
        // read replaces it.
        _nfcMemoryBankHandler = memoryReader.ReadTag(_adapter, receivedData, numberOfMemoryBanksSec1);
    }

    /// <summary>
    /// Reads data from the memorybank header.
    /// </summary>
    /// <param name="addressToRead">Address with offset to read from.</param>
    /// <param name="numberOfBytesToRead">Amount of bytes to read.</param>
    /// <exception cref="InvalidDataException">Read access fails.</exception>
    private byte[] ReadDataFromMemorybankHeader(int addressToRead, int numberOfBytesToRead)
    {
        int mbBlockNumber = NfcExtensions.GetBlockNumber(addressToRead, out int offset);
        int numberOfBlocksToRead = NfcExtensions.GetBlockCount(offset, numberOfBytesToRead);
        byte[] receiveData;
        if (NfcExtensions.ReadBlocks(mbBlockNumber, numberOfBlocksToRead, out receiveData, _adapter))
        {
            // Whole blocks are read, so the leading offset bytes and any tail past the requested
            // count are dropped.
            return receiveData.Skip(offset).Take(numberOfBytesToRead).ToArray();
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Extracts the memorybank protocol indirection and bytes between from header.
    /// </summary>
    /// <param name="receivedData">Header of the memorybank.</param>
    /// <param name="bytePerMemorybank">Amount of bytes per memorybank in header to strip out.</param>
    /// <param name="indirectionAddress">Indirection address extracted.</param>
    /// <param name="bytesToRead">Indirection bytes to read extracted.</param>
    private bool GetIndirectionFromMemorybankHeader(byte[] receivedData, int bytePerMemorybank, out int indirectionAddress, out int bytesToRead)
    {
        // Integer division ignores trailing bytes that do not fill a whole memorybank entry; for
        // example 20 bytes at 6 per entry gives 3 entries.
        int numberOfMemoryBanks = receivedData.Length / bytePerMemorybank;
        if (numberOfMemoryBanks <= 0)
        {
            indirectionAddress = -1;
            bytesToRead = -1;
            return false;
        }

        // Only the last complete entry of a chunk is checked for the indirection marker.
        int memoryBankId = receivedData[(numberOfMemoryBanks - 1) * bytePerMemorybank];
        if (memoryBankId == ResourceAccess.GetInt(0))
        {
            int memoryBankOffset = (numberOfMemoryBanks - 1) * bytePerMemorybank;
            indirectionAddress = receivedData[memoryBankOffset + MEMORYBANK_INDIRECTION_ADDRESS_OFFSET] << 8 |
                                 receivedData[memoryBankOffset + MEMORYBANK_INDIRECTION_ADDRESS_OFFSET + 1];
            bytesToRead = receivedData[memoryBankOffset + MEMORYBANK_INDIRECTION_BYTES_TO_READ_OFFSET];
            return true;
        }
        indirectionAddress = -1;
        bytesToRead = -1;
        return false;
    }

    /// <summary>
    /// Convertes the given memorybankId depending on the memorybankType
    /// </summary>
    /// <param name="node">The node to get the memorybank id from</param>
    /// <param name="mbId">The memorybank id to convert</param>
    /// <returns>For upcounting memorybanks the converted id (starting with index 0), else the given id</returns>
    private ushort GetMemorybankId(NetworkNode node, ushort mbId)
    {
        //convert for upcounting memorybanks
        ushort memoryBankId = mbId;
        // Only Multione nodes have their ids converted; all others pass through unchanged.
        if (node.MemorybankType == MemorybankType.Multi1)
        {
            memoryBankId = MemoryBankConverter.ConvertMemorybankNumber(mbId, true, node.SupportsSubMemoryBanks);
        }
        return memoryBankId;
    }
    /// <summary>
    /// Convertes the given list of memorybankIds depending on the memorybankType
    /// </summary>
    /// <param name="node">The node to get the memorybank id from</param>
    /// <param name="memorybankIds">List of memorybank ids to convert</param>
    /// <returns>For upcounting memorybanks a list of converted ids (starting with index 0), else the given list</returns>
    private List<ushort> GetMemoryBankIds(NetworkNode node, List<ushort> memorybankIds)
    {
        var memoryBankIds = new List<ushort>();

        //convert upcounting memorybanks
        if (memorybankIds == null || !memorybankIds.Any())
        {
            return memoryBankIds;
        }
        if (node.MemorybankType == MemorybankType.Multi1)
        {
            foreach (ushort mbId in memorybankIds)
            {
                memoryBankIds.Add(MemoryBankConverter.ConvertMemorybankNumber(mbId, true, node.SupportsSubMemoryBanks));
            }
        }
        else
        {
            memoryBankIds.AddRange(memorybankIds);
        }

        return memoryBankIds;
    }


    /// <summary>
    /// Parses the memorybank header for protocol indirection if version greater 4 is selected.
    /// </summary>
    /// <param name="buffer">Header of the selected memorybank.</param>
    /// <param name="indirectionAddr">Address to get the memorybank's indirection address from.</param>
    /// <param name="indirectionBytesToReadAddr">Address to get the memorybank's indirection bytes to read from.</param>
    /// <param name="maxHeaderLengthSector1">Max header length of sector 1.</param>
    /// <param name="headerMemorybankLength">Amount of bytes per memorybank in header.</param>
    private bool ReadMemorybankIndirection(ref byte[] buffer, int indirectionAddr,
        int indirectionBytesToReadAddr, int maxHeaderLengthSector1, int headerMemorybankLength)
    {
        // The indirection address is stored big-endian over two bytes; for example 0x01 then 0x40
        // gives address 320.
        int memorybankProtocolIndirectionMemoryAddr = buffer[indirectionAddr] << 8 |
                                                      buffer[indirectionAddr + 1];

        int memorybankIndirectionBytesToRead = buffer[indirectionBytesToReadAddr];

        // Indirection is only followed when the adapter reports a maximum read block amount
        // above zero; zero abandons the layout read.
        if (_adapter.GetMaxReadBlockBytesAmount() == 0)
        {
            return false;
        }

        // The bytes-to-read count includes the header overhead, so it must be at least that
        // overhead or the subtraction below would go negative.
        if (memorybankIndirectionBytesToRead < MEMORYBANK_HEADER_OVERHEAD)
        {
            return false;
        }

        // Every indirection address already followed is remembered so a chain that points back to
        // an earlier address ends with false instead of looping forever.
        var visitedIndirectionAddresses = new HashSet<int> { memorybankProtocolIndirectionMemoryAddr };

        byte[] receiveData;

        try
        {
            // Only the payload after the overhead is read; for example a count of 45 reads 42
            // bytes.
            receiveData = ReadDataFromMemorybankHeader(memorybankProtocolIndirectionMemoryAddr,
                memorybankIndirectionBytesToRead - MEMORYBANK_HEADER_OVERHEAD);
            // The buffer is cut back to the sector 1 header length before the indirected data is
            // appended, so the extension bytes directly follow the first sector.
            buffer =
                buffer.Take(maxHeaderLengthSector1)
                    .ToArray();
            buffer = buffer.Concat(receiveData).ToArray();

            // Each read chunk may itself end with an indirection entry, and the chain is followed
            // until a chunk's last entry is not one.
            while (GetIndirectionFromMemorybankHeader(receiveData, headerMemorybankLength,
                out memorybankProtocolIndirectionMemoryAddr, out memorybankIndirectionBytesToRead))
            {
                // A short count or a repeated address makes the whole indirection fail, leaving
                // the caller to return null.
                if (memorybankIndirectionBytesToRead < MEMORYBANK_HEADER_OVERHEAD ||
                    !visitedIndirectionAddresses.Add(memorybankProtocolIndirectionMemoryAddr))
                {
                    return false;
                }

                receiveData = ReadDataFromMemorybankHeader(memorybankProtocolIndirectionMemoryAddr,
                    memorybankIndirectionBytesToRead - MEMORYBANK_HEADER_OVERHEAD);
                // Chunks are appended in the order the chain is followed, which is the order the
                // decoder receives them in.
                buffer = buffer.Concat(receiveData).ToArray();
            }
        }
        catch (InvalidDataException)
        {
            // A failed block read anywhere in the chain makes the whole indirection fail.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the size of the header from the version of the created header.
    /// </summary>
    /// <param name="headerVersion">The header version of the created header.</param>
    /// <param name="bufferedDataStructure">Array containing the header.</param>
    private void SetHeaderLengthFromVersion(int headerVersion, byte[] bufferedDataStructure)
    {
        int headerLength = 0;
        // Only versions above 3 carry the length byte; for older versions, and for buffers too
        // short to reach the length address, a length of 0 is passed on.
        if (headerVersion > MEMORYBANK_HEADER_OVERHEAD && bufferedDataStructure.Length >= READABLE_MEMORYBANK_LENGTH_ADDRESS_V4_V5)
        {
            // Masking with 0xFF keeps the byte value in 0 to 255.
            headerLength = bufferedDataStructure[READABLE_MEMORYBANK_LENGTH_ADDRESS_V4_V5] & 0xFF;
        }
        _adapter.SetReadableMemorybankLength(headerLength);
    }

    #endregion
}
