/*
 * Marks memory banks as changed on a V2 device record by setting one bit per bank in its
 * DirtyBytes array and sending that array through the inherited WriteDirtyBytes. WriteDirtyBits
 * first turns bank IDs into entry numbers with FindBankIndices, and it refuses the whole request
 * if any ID is unknown. The record's DirtyBytes is shared state: bits build up across the loop and
 * are cleared by replacing the array only after a successful write.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class DirtyBytesV2Command : CapabilitiesCommunicator
{
    #region Private Static Members
    
    private const int NUMBER_OF_DIRTY_BYTES = 4;
    #endregion
    #region Private Members
    
    private readonly DataDeviceRecord _nfcDataStructureV2;
    #endregion
    #region Constructor

    internal DirtyBytesV2Command(NfcAdapter adapter, DataDeviceRecord nfcDataStructureV2) : base(adapter, nfcDataStructureV2) {
        this._nfcDataStructureV2 = nfcDataStructureV2;
    }
    #endregion
    #region Internal Members

    /// <summary>
    /// Sets one bit per requested bank in DirtyBytes, writes the whole array, then replaces it with a
    /// fresh array.
    /// </summary>
    internal override NfcCommunication.CommunicationResult WriteDirtyBits(List<ushort> memoryBankIds) {
        // A null list throws before any lookup, and an empty list returns below without writing
        // anything.
        if (memoryBankIds == null) {
            throw new ArgumentNullException(ErrorMessages.GetMessage(8131));
        }

        if (!memoryBankIds.Any()) {
            return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
        }
        List<int> indices;

        var result = this.FindBankIndices(memoryBankIds, out indices);
        if (result.Result != NfcCommunication.ResultValue.Success) {
            return result;
        }
        // Fewer positions than IDs means a lookup failed, so nothing is marked. Duplicate IDs pass
        // and set the same bit twice.
        if (indices.Count < memoryBankIds.Count) {
            return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(7), null);
        }
        foreach (var memoryBankIndex in indices) {
            // Positions count down from the top byte: with top byte t and divisor d, position p
            // goes to byte t - p/d.
            var byteIndex = ResourceAccess.GetInt(1) - memoryBankIndex / ResourceAccess.GetInt(2);

            // When this throws, bits set for earlier positions in this loop stay in DirtyBytes.
            if (byteIndex < ResourceAccess.GetInt(6)) {
                throw new InvalidOperationException(string.Format(NfcCommunication.Strings.ResourceMessage02, memoryBankIndex));
            }

            var shiftIndex = memoryBankIndex % ResourceAccess.GetInt(2);

            this._nfcDataStructureV2.DirtyBytes[byteIndex] |= (byte)(ResourceAccess.GetInt(7) << (shiftIndex & ResourceAccess.GetInt(37)));
        }

        result = WriteDirtyBytes(this._nfcDataStructureV2.DirtyBytes);
        if (result.Result != NfcCommunication.ResultValue.Success) {
            return result;
        }
        // The reset happens only after success, so a failed write leaves the set bits in place for
        // the next call.
        this._nfcDataStructureV2.DirtyBytes = new byte[ResourceAccess.GetInt(5)];
        return result;
    }

    /// <summary>
    /// Uses EntryNumber as the position and skips unknown IDs; the caller detects skips by comparing
    /// counts.
    /// </summary>
    internal override NfcCommunication.CommunicationResult FindBankIndices(IEnumerable<ushort> memoryBankIds, out List<int> indices) {
        indices = new List<int>();
        foreach (var memoryBankId in memoryBankIds) {
            MemoryBank memoryBank;
            if (this._nfcDataStructureV2.TryGetMemoryBank(memoryBankId, out memoryBank)) {
                indices.Add(memoryBank.EntryNumber);
            }
        }
        return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
    }
    #endregion
}
