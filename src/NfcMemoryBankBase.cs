using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using NetworkLayout;
using NfcCommunication;

internal abstract partial class NfcMemoryBankBase
{
    /// <summary>
    /// On-board memory bank containing 2 dirty bytes that determine whether a memory bank should be saved/restored.
    /// </summary>
    private const int MO_DIRTY_BYTES_BLOCK_ADDRESS = 63; // "0x3F"

    /// <summary>
    /// On-board memory address containing the length of the memory bank
    /// </summary>
    private const int MEMORYBANK_LENGTH_ADDRESS = 0x00;

    /// <summary>
    /// On-board memory address containing the checksum of the memory bank
    /// </summary>
    private const int CHECKSUM_ADDRESS = 0x01;

    /// <summary>
    /// On-board memory address containing the lockbyte of the memory bank
    /// </summary>
    private const int LOCKBYTE_ADDRESS = 0x02;

    /// <summary>
    /// On-board memory address containing the version of the memory bank
    /// </summary>
    private const int MEMORYBANK_VERSION_ADDRESS = 0x03;

    /// <summary>
    /// On-board memory address containing the DALI memory bank version
    /// </summary>
    private const int DALI_MB_VERSION_ADDRESS = 0x01;

    /// <summary>
    /// Value that when set on the LockByte property of a <see cref="MemoryBank"/> presents this <see cref="MemoryBank"/> from ever getting locked.
    /// </summary>
    private const byte UNLOCKED_VALUE = 0x55;

    private const int SPECIAL_MB = 0x100;

    private readonly NfcAdapter _adapter;
    private readonly MemoryBankRegistry _nfcDataStructure;

    private EventHandler<StatusEventArgs> _readOwpCapabilitiesDone;

    private int _baseAddress;

    internal abstract CommunicationResult WriteDirtyBits(List<ushort> memoryBankIds);

    internal abstract CommunicationResult FindBankIndices(IEnumerable<ushort> memoryBankIds, out List<int> indices);

    protected NfcMemoryBankBase(NfcAdapter adapter, MemoryBankRegistry nfcDataStructure)
    {
        this._adapter = adapter;
        this._nfcDataStructure = nfcDataStructure;

        // The adapter is initialized in the base constructor, so derived constructors run with the
        // adapter already initialized.
        _adapter.Initialize();
    }

    public event EventHandler<StatusEventArgs> ReadOwpCapabilitiesDone
    {
        add
        {
            // The add and remove accessors update the delegate lock-free. They retry
            // CompareExchange until no other thread has replaced the field in between.
            EventHandler<StatusEventArgs> current;
            EventHandler<StatusEventArgs> previous;
            current = _readOwpCapabilitiesDone;
            do
            {
                previous = current;
                EventHandler<StatusEventArgs> combined = (EventHandler<StatusEventArgs>) System.Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref _readOwpCapabilitiesDone, combined, previous);
            }
            while ((object) current != (object) previous);
        }
        remove
        {
            EventHandler<StatusEventArgs> current;
            EventHandler<StatusEventArgs> previous;
            current = _readOwpCapabilitiesDone;
            do
            {
                previous = current;
                EventHandler<StatusEventArgs> reduced = (EventHandler<StatusEventArgs>) System.Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref _readOwpCapabilitiesDone, reduced, previous);
            }
            while ((object) current != (object) previous);
        }
    }

    protected int BaseAddress
    {
        get { return _baseAddress; }
        set { _baseAddress = value; }
    }

    public virtual void ReadOwpCapabilities(NetworkNode node, ReadWriteStatus status)
    {
        OnCapabilitiesInitializationDone(this, new OwpInitializeEventArgs(true, null, false));
    }

    /// <summary>
    /// Reads data from a specified memory bank on the tag.
    /// </summary>
    /// <param name="memoryBankId">The two byte memory bank ID.</param>
    /// <param name="addr">The address to read from.</param>
    /// <param name="numberOfBytes">The number of bytes to read.</param>
    /// <returns>Status of the read attempt and the data read.</returns>
    internal CommunicationResult ReadBytes(ushort memoryBankId, byte addr, byte numberOfBytes)
    {
        if (numberOfBytes == 0)
        {
            // A zero-length request returns a result code with an empty buffer and never touches
            // the tag.
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), new byte[numberOfBytes]);
        }
        MemoryBank memoryBank;
        if (!_nfcDataStructure.TryGetMemoryBank(memoryBankId, out memoryBank))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(8), new byte[numberOfBytes]);
        }

        // Bank 34 from ResourceAccess is the DALI bank. It reserves fewer header addresses than
        // the other banks, so the size check on the header uses a shorter list of addresses.
        if (memoryBankId == ResourceAccess.GetInt(34))
        {
            if (addr == 0 || addr == ResourceAccess.GetInt(7) || addr == ResourceAccess.GetInt(9))
            {
                // Header addresses can only be read one byte at a time. A longer request is
                // refused.
                if (numberOfBytes > ResourceAccess.GetInt(7))
                {
                    return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), new byte[numberOfBytes]);
                }
            }
        }
        else
        {
            if (addr == 0 || addr == ResourceAccess.GetInt(7) || addr == ResourceAccess.GetInt(9) || addr == ResourceAccess.GetInt(1))
            {
                if (numberOfBytes > ResourceAccess.GetInt(7))
                {
                    return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), new byte[numberOfBytes]);
                }
            }
        }

        if (memoryBankId != ResourceAccess.GetInt(34))
        {
            // Non-DALI header addresses are answered from cached MemoryBank fields and are not
            // read from the tag.
            if (IsSpecialAddress(addr, ResourceAccess.GetInt(6) != 0))
            {
                return ReadSpecialMemoryBank(addr, memoryBank);
            }
        }

        if (memoryBankId == ResourceAccess.GetInt(34))
        {
            if (IsSpecialAddress(addr, ResourceAccess.GetInt(7) != 0))
            {
                // A DALI special address is answered from the cache; longer reads were refused
                // above.
                if (numberOfBytes == ResourceAccess.GetInt(7))
                {
                    return ReadDaliSpecialMemoryBank(addr, memoryBank);
                }
            }
        }
        // Addresses past LastAddress are refused, so a read starts at or before LastAddress. The
        // byte count is not checked against it.
        if (memoryBank.LastAddress < addr)
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(8), new byte[numberOfBytes]);
        }

        // The tag offset is the bank's StartAddress plus the address taken relative to the header.
        // For example, StartAddress 16 and address 5 with BaseAddress 3 give byte 18 on the tag.
        byte increment = GetBankOffset(addr, memoryBankId == ResourceAccess.GetInt(34));

        int datastart = memoryBank.StartAddress;
        datastart += increment;

        int blockOffset;
        // GetBlockNumber splits the byte offset into a block index and an offset inside that
        // block. GetBlockCount then covers every block the range touches.
        int blockNumber = NfcExtensions.GetBlockNumber(datastart, out blockOffset);
        int blockCount = NfcExtensions.GetBlockCount(blockOffset, numberOfBytes);

        byte[] blockData;
        if (!NfcExtensions.ReadBlocks(blockNumber, blockCount, out blockData, _adapter))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), new byte[numberOfBytes]);
        }

        var data = new byte[numberOfBytes];
        // This copies from the start of the requested range inside the blocks that were read, not
        // from the first block's start.
        Array.Copy(blockData, blockOffset, data, ResourceAccess.GetInt(6), numberOfBytes);

        return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
    }

    /// <summary>
    /// Writes data to a specified memory bank on the tag.
    /// </summary>
    /// <param name="memoryBankId">The two byte memory bank ID.</param>
    /// <param name="addr">The address to write to.</param>
    /// <param name="data">The data to write to the memory bank at the specified address.</param>
    /// <returns>Status of the write attempt.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When the passed in <paramref name="addr"/> is out of range.</exception>
    internal CommunicationResult WriteBytes(ushort memoryBankId, byte addr, byte[] data)
    {
        if (memoryBankId == ResourceAccess.GetInt(34))
        {
            // Writes to the protected DALI header addresses are refused and the data is returned
            // unchanged.
            if (addr == 0 || addr == ResourceAccess.GetInt(7))
            {
                return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), data);
            }
        }
        else
        {
            if (addr == ResourceAccess.GetInt(1) || addr == 0 || addr == ResourceAccess.GetInt(7))
            {
                return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), data);
            }
        }

        // This address is reported as written without touching the tag.
        if (addr == ResourceAccess.GetInt(9))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }

        MemoryBank memoryBank;
        if (!_nfcDataStructure.TryGetMemoryBank(memoryBankId, out memoryBank))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), data);
        }

        byte increment = GetBankOffset(addr, memoryBankId == ResourceAccess.GetInt(34));

        int datastart = memoryBank.StartAddress;
        datastart += increment;

        int blockOffset;
        int blockNumber = NfcExtensions.GetBlockNumber(datastart, out blockOffset);
        int blockCount = NfcExtensions.GetBlockCount(blockOffset, data.Length);

        byte[] blockData;
        // Whole blocks are read first and only the target bytes are patched, so the neighbouring
        // bytes in those blocks keep their values when the blocks are written back.
        bool written = NfcExtensions.ReadBlocks(blockNumber, blockCount, out blockData, _adapter);
        if (written)
        {
            System.Array.Copy(data, ResourceAccess.GetInt(6), blockData, blockOffset, data.Length);
            written = NfcExtensions.WriteBlocks(blockNumber, blockCount, blockData, _adapter);
        }

        // The result carries the full block buffer, not just the bytes that were written. On a
        // failed read that buffer may not have been filled.
        return new CommunicationResult((ResultValue)(written ? ResourceAccess.GetInt(6) : ResourceAccess.GetInt(7)), blockData);
    }

    /// <summary>
    /// Commits the specified memory banks and afterwards the dirty bytes to the tag.
    /// </summary>
    /// <param name="memoryBankIds">Memory bank IDs to commit (ushorts).</param>
    /// <returns>Returns the status of the attempted write to the tag.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="memoryBankIds"/>> is <c>null</c>.</exception>
    internal CommunicationResult MarkMemoryBanksToWrite(List<ushort> memoryBankIds)
    {
        if (memoryBankIds == null)
        {
            throw new ArgumentNullException(ErrorMessages.GetMessage(8131));
        }
        // An empty list returns the success code with no data and touches nothing on the tag.
        if (!memoryBankIds.Any())
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), null);
        }

        // The bool flag tells CommitMemoryBanks whether the banks are about to be written or were
        // written. MarkMemoryBanksWritten passes the other ResourceAccess value.
        var writeResult = CommitMemoryBanks(null, memoryBankIds, ResourceAccess.GetInt(6) != 0);
        // The dirty bytes are committed only after every bank has succeeded, so a failed bank
        // commit never updates the dirty markers.
        if (writeResult.Result == ResultValue.Success)
        {
            writeResult = CommitDirtyBytes();
        }

        return writeResult;
    }

    internal CommunicationResult MarkMemoryBanksWritten(List<ushort> allWritableMemoryBanks, List<ushort> memoryBankIds)
    {
        if (memoryBankIds == null)
            throw new ArgumentNullException(ErrorMessages.GetMessage(8131));

        // An empty list returns the success code without writing the dirty bytes.
        if (!memoryBankIds.Any())
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), null);

        var writeResult = CommitMemoryBanks(allWritableMemoryBanks, memoryBankIds, ResourceAccess.GetInt(7) != 0);

        if (writeResult.Result == ResultValue.Success)
            writeResult = CommitDirtyBytes();

        return writeResult;
    }

    /// <summary>
    /// Reads the dirty bytes from the tag to determine if a given
    /// memory bank on the tag is dirty.
    /// </summary>
    /// <param name="invalidMemorybankIds">The set of invalid memory bank ids. The set is empty if no dirty memorybanks exist.</param>
    /// <returns>Returns true when all memory banks are valid, otherwise false.</returns>
    internal bool TryGetInvalidBanks(out List<ushort> invalidMemorybankIds)
    {
        invalidMemorybankIds = new List<ushort>();

        var validDirtyBytes = ValidateDirtyBytes();
        // A parity mismatch means the dirty bytes cannot be relied on, so every registered bank is
        // reported instead of only the flagged ones.
        if (!validDirtyBytes.Item2)
        {
            invalidMemorybankIds = createListOfMemoryBankIdsIfInvalidChecksum();
        }
        else if (!validDirtyBytes.Item1)
        {
            invalidMemorybankIds = GetDirtyMemoryBankIds(_nfcDataStructure.MultiOneDirtyBytes);
        }

        // When every dirty bit is set, the result is the parity check. Otherwise the result is the
        // fixed value from ResourceAccess, even when the parity check passed.
        return validDirtyBytes.Item1 ? validDirtyBytes.Item2 : ResourceAccess.GetInt(6) != 0;
    }

    /// <summary>
    /// Retrieves the DALI or OWP version of the <see cref="MemoryBank"/> with the given ID.
    /// </summary>
    /// <param name="memoryBankId">The memory bank ID.</param>
    /// <param name="majorVersion">MajorVersion output variable.</param>
    /// <param name="minorVersion">MinorVersion output variable.</param>
    /// <returns>Status of the version request.</returns>
    internal CommunicationResult GetVersion(ushort memoryBankId, out byte majorVersion, out byte minorVersion)
    {
        majorVersion = (byte)ResourceAccess.GetInt(6);
        minorVersion = (byte)ResourceAccess.GetInt(6);
        MemoryBank memoryBank;
        if (!_nfcDataStructure.TryGetMemoryBank(memoryBankId, out memoryBank))
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), null);

        // The version is taken from the cached offsets, not read from the tag, so it reflects the
        // registry's current state.
        majorVersion = memoryBank.Version;
        minorVersion = memoryBank.LastAddress;
        return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), null);
    }

    #region Protected Methods

    protected virtual void OnCapabilitiesInitializationDone(object sender, StatusEventArgs eventArgs)
    {
        // The handler is copied to a local first, so an unsubscribe on another thread after the
        // null check cannot cause a null call.
        var eventHandler = _readOwpCapabilitiesDone;
        if (eventHandler == null) return;
        eventHandler(sender, eventArgs);
    }

    /// <summary>
    /// Modify the address if the MemoryBank to be read is DALI.
    /// </summary>
    /// <param name="address">The address of the data to read</param>
    /// <param name="isDaliSpecMb">Is the memory bank DALI or OWP</param>
    /// <returns></returns>
    protected byte GetBankOffset(byte address, bool isDaliSpecMb)
    {
        // A non-DALI address below BaseAddress would give a negative offset, so it throws instead.
        if (!isDaliSpecMb && address < BaseAddress)
        {
            throw new ArgumentOutOfRangeException(
                ErrorMessages.GetMessage(8141),
                string.Format(NfcCommunication.Strings.ResourceMessage01, string.Format(ErrorMessages.GetMessage(8149), BaseAddress)));
        }

        //Calculate address
        return (byte)(address - (isDaliSpecMb ? ResourceAccess.GetInt(1) : BaseAddress));
    }

    #endregion

    #region Private Methods

    private CommunicationResult CommitDirtyBytes()
    {
        var dirtyBytes = _nfcDataStructure.MultiOneDirtyBytes;
        // The dirty bytes are written only after the banks have been committed, so an interrupted
        // commit leaves the old dirty state on the tag.
        if (!NfcExtensions.WriteBlocks(ResourceAccess.GetInt(35), ResourceAccess.GetInt(7), dirtyBytes, _adapter))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), null);
        }

        byte[] dirtyBytesRead;
        // Reading the block back confirms that the tag holds exactly the bytes that were sent.
        if (!NfcExtensions.ReadBlocks(ResourceAccess.GetInt(35), ResourceAccess.GetInt(7), out dirtyBytesRead, _adapter))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), null);
        }

        // The comparison is element by element. An array of a different length never counts as
        // equal.
        var dirtyCheckResults = Enumerable.SequenceEqual(dirtyBytesRead, dirtyBytes);
        if (dirtyCheckResults)
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), dirtyBytes);
        }

        //the tag holds other dirty bytes than were written, so take over what the tag holds
        _nfcDataStructure.MultiOneDirtyBytes = dirtyBytesRead;
        return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), dirtyBytesRead);
    }

    private Tuple<bool, bool> ValidateDirtyBytes()
    {
        var setBitCount = ResourceAccess.GetInt(6);
        // The payload is reversed before it becomes a BitArray, so bit 0 is the lowest bit of the
        // last payload byte and the last bit is the highest bit of the first byte, which holds the
        // parity.
        var bank = new BitArray(_nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray());

        // The last bit is the parity bit and is left out of the count, so only the dirty bits are
        // counted.
        for (var index = ResourceAccess.GetInt(6); index < bank.Length - ResourceAccess.GetInt(7); index += ResourceAccess.GetInt(7))
        {
            if (!bank.Get(index))
            {
                continue;
            }
            setBitCount = setBitCount + ResourceAccess.GetInt(7);
        }

        // The parity flag is true when the count of set bits is odd, under the values that
        // ResourceAccess returns for the divisor and the remainder.
        var parity = setBitCount % ResourceAccess.GetInt(9) == ResourceAccess.GetInt(7);
        var parityBit = bank.Get(bank.Length - ResourceAccess.GetInt(7));

        // Item1 is true only when every bit below the parity bit is set; Item2 is true when the
        // stored parity bit matches the parity computed over those bits.
        return new Tuple<bool, bool>(setBitCount.Equals(bank.Length - ResourceAccess.GetInt(7)), parity.Equals(parityBit));
    }

    private List<ushort> GetDirtyMemoryBankIds(byte[] dirtyBytes)
    {
        //Convert dirty bytes to a list of MemoryBank IDs
        var dirtyBitIndices = new List<int>();
        var dirtyBank = new BitArray(dirtyBytes.Reverse().ToArray());
        // This walks every dirty bit except the parity bit. The bit index is used directly as the
        // bank's index in the registry.
        for (var i = ResourceAccess.GetInt(6); i < dirtyBank.Length - ResourceAccess.GetInt(7); i += ResourceAccess.GetInt(7))
        {
            // A set bit is skipped and a cleared bit is collected, so a cleared bit marks a bank
            // that this method reports.
            if (dirtyBank.Get(i))
            {
                continue;
            }
            dirtyBitIndices.Add(i);
        }

        return GetMemoryBankIds(dirtyBitIndices);
    }

    private List<ushort> createListOfMemoryBankIdsIfInvalidChecksum()
    {
        return _nfcDataStructure.GetMemoryBankIds();
    }

    /// <summary>
    /// Sets or clears a given number of bits in the dirty bytes
    /// </summary>
    /// <param name="dirtyBitIndices">Indices of the bits to set or clear</param>
    /// <param name="valueToSet">Boolean value to set the bits to</param>
    private void SetDirtyBits(IEnumerable<int> dirtyBitIndices, bool valueToSet)
    {
        // Bit indices follow the reversed layout used in ValidateDirtyBytes, so callers must pass
        // indices from that layout.
        var dirtyBank = new BitArray(_nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray());
        foreach (var index in dirtyBitIndices)
        {
            dirtyBank.Set(index, valueToSet);
        }

        // CopyTo writes the bits back in reversed byte order, and the next line reverses the
        // payload again to restore the tag's order. Both steps are needed, or the bytes end up
        // swapped.
        dirtyBank.CopyTo(_nfcDataStructure.MultiOneDirtyBytes, ResourceAccess.GetInt(6));
        // This reassigns MultiOneDirtyBytes instead of reversing it in place, so the registry
        // receives a new array.
        _nfcDataStructure.MultiOneDirtyBytes = _nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray();
    }

    /// <summary>
    /// Sets or clears all of the dirty bits in the dirty bytes
    /// </summary>
    /// <param name="valueToSet">Boolean value to set the bits to</param>
    private void SetAllDirtyBits(bool valueToSet)
    {
        var dirtyBank = new BitArray(_nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray());
        // SetAll also changes the parity bit, so UpdateParityBit has to run afterwards to make the
        // bytes valid again.
        dirtyBank.SetAll(valueToSet);
        dirtyBank.CopyTo(_nfcDataStructure.MultiOneDirtyBytes, ResourceAccess.GetInt(6));
        _nfcDataStructure.MultiOneDirtyBytes = _nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray();
    }

    /// <summary>
    /// Updates the parity bit of the dirty bytes
    /// </summary>
    private void UpdateParityBit()
    {
        var setBitCount = ResourceAccess.GetInt(6);
        var dirtyBank = new BitArray(_nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray());
        for (var i = ResourceAccess.GetInt(6); i < dirtyBank.Length - ResourceAccess.GetInt(7); i = i + ResourceAccess.GetInt(7))
        {
            if (!dirtyBank.Get(i))
            {
                continue;
            }
            setBitCount = setBitCount + ResourceAccess.GetInt(7);
        }

        var parity = setBitCount % ResourceAccess.GetInt(9) == ResourceAccess.GetInt(7);
        // The parity bit is the last bit of the reversed array. It is stored as true when the
        // dirty-bit count is odd, which matches what ValidateDirtyBytes expects.
        dirtyBank.Set(dirtyBank.Length - ResourceAccess.GetInt(7), parity);
        dirtyBank.CopyTo(_nfcDataStructure.MultiOneDirtyBytes, ResourceAccess.GetInt(6));
        _nfcDataStructure.MultiOneDirtyBytes = _nfcDataStructure.MultiOneDirtyBytes.Reverse().ToArray();
    }

    /// <summary>
    /// Creates a list of memory banks as specified in the indices passed. The bit index maps directly to
    /// the index of the memory bank in the DataStructureManager's memory bank table.
    /// </summary>
    /// <param name="indices">Indices of the memory banks in the underlying structure</param>
    /// <returns>List of memory banks as specified by the indices</returns>
    private List<ushort> GetMemoryBankIds(IEnumerable<int> indices)
    {
        var ret = new List<ushort>();
        foreach (var index in indices)
        {
            ushort id;
            if (!_nfcDataStructure.FindMemoryBankId(index, out id))
            {
                continue;
            }
            ret.Add(id);
        }

        return ret;
    }

    /// <summary>
    /// Determines whether the address supplied is within the Controllers special memory banks.
    /// </summary>
    /// <param name="address">The address of the MemoryBank</param>
    /// <param name="isDaliEditionTwoSpecificMb">Check if the memory bank is only a DALI 2 memory bank</param>
    /// <returns>True if the address is a Controller memory bank</returns>
    private bool IsSpecialAddress(byte address, bool isDaliEditionTwoSpecificMb = false)
    {
        // This is true only when the address is at or below the limit, meaning it lies inside the
        // header range.
        return isDaliEditionTwoSpecificMb
            ? (address > ResourceAccess.GetInt(9) ? 1 : 0) == ResourceAccess.GetInt(6)
            : (address > ResourceAccess.GetInt(1) ? 1 : 0) == ResourceAccess.GetInt(6);
    }

    /// <summary>
    /// Reads data from the Controller memory banks
    /// </summary>
    /// <param name="address">Address of the data to read</param>
    /// <param name="memoryBankToRead">The <see cref="MemoryBank"/> being read from, used for DALI memory banks</param>
    /// <returns>CommunicationResult containing status and data</returns>
    private CommunicationResult ReadSpecialMemoryBank(byte address, MemoryBank memoryBankToRead)
    {
        if (address == 0)
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            // Address 0 reports LastAddress, the same value GetVersion returns as minorVersion.
            data[ResourceAccess.GetInt(6)] = memoryBankToRead.LastAddress;
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        if (address == ResourceAccess.GetInt(7))
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(8), new byte[ResourceAccess.GetInt(7)]);
        }
        if (address == ResourceAccess.GetInt(9))
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            data[ResourceAccess.GetInt(6)] = (byte)ResourceAccess.GetInt(36);
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        if (address == ResourceAccess.GetInt(1))
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            // This address reports Version, the same value GetVersion returns as majorVersion.
            data[ResourceAccess.GetInt(6)] = memoryBankToRead.Version;
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        // This is reached only for a header address with no cached answer. ReadBytes sends only
        // addresses at or below the limit here.
        throw new ArgumentOutOfRangeException(
            ErrorMessages.GetMessage(8141),
            string.Format(NfcCommunication.Strings.ResourceMessage01, ErrorMessages.GetMessage(8163)));
    }

    /// <summary>
    /// Reads data from the Controller Special memory banks
    /// </summary>
    /// <param name="address">Address of the data to read</param>
    /// <param name="memoryBankToRead">The <see cref="MemoryBank"/> being read from, used for DALI memory banks</param>
    /// <returns>CommunicationResult containing status and data</returns>
    private CommunicationResult ReadDaliSpecialMemoryBank(byte address, MemoryBank memoryBankToRead)
    {
        if (address == 0)
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            data[ResourceAccess.GetInt(6)] = memoryBankToRead.LastAddress;
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        if (address == ResourceAccess.GetInt(7))
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            data[ResourceAccess.GetInt(6)] = memoryBankToRead.Version;
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        if (address == ResourceAccess.GetInt(9))
        {
            var data = new byte[ResourceAccess.GetInt(7)];
            data[ResourceAccess.GetInt(6)] = (byte)ResourceAccess.GetInt(36);
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), data);
        }
        throw new ArgumentOutOfRangeException(
            ErrorMessages.GetMessage(8141),
            string.Format(NfcCommunication.Strings.ResourceMessage01, ErrorMessages.GetMessage(8165)));
    }
    #endregion
}
