/*
 * Marks memory banks as changed on a V4 payload record in the same way as the V2 command. Bank IDs
 * become positions, each position sets one bit in the record's DirtyBytes, and the array is
 * written with WriteDirtyBytes and then replaced. Positions come from each bank's nullable Index,
 * so FindBankIndices can fail on a known bank as well as skip unknown ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class DirtyBytesV4Command : CapabilitiesCommunicator
{
    #region Private Static Members

    private const int NUMBER_OF_DIRTY_BYTES = 4;
    #endregion
    #region Private Members

    private readonly PayloadRecord _nfcDataStructureV4;
    #endregion
    #region Constructor

    internal DirtyBytesV4Command(NfcAdapter adapter, PayloadRecord nfcDataStructureV4) : base(adapter, nfcDataStructureV4) {
        this._nfcDataStructureV4 = nfcDataStructureV4;
    }
    #endregion
    #region Internal Members

    /// <summary>
    /// Same flow as the V2 command, but acts on DirtyBytes and takes positions from each bank's
    /// Index.
    /// </summary>
    internal override NfcCommunication.CommunicationResult WriteDirtyBits(List<ushort> memoryBankIds) {
        if (memoryBankIds == null) {
            throw new ArgumentNullException(ErrorMessages.GetMessage(8131));
        }

        if (!memoryBankIds.Any()) {
            return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
        }
        List<int> indices;

        // If the lookup stopped on a bank without an Index, its result ends the request here
        // unless that result equals Success.
        var result = this.FindBankIndices(memoryBankIds, out indices);
        if (result.Result != NfcCommunication.ResultValue.Success) {
            return result;
        }
        // The lookup skips unknown IDs, so a shorter list means at least one ID was not found.
        if (indices.Count < memoryBankIds.Count) {
            return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(7), null);
        }
        foreach (var memoryBankIndex in indices) {
            var byteIndex = ResourceAccess.GetInt(1) - memoryBankIndex / ResourceAccess.GetInt(2);

            if (byteIndex < ResourceAccess.GetInt(6)) {
                throw new InvalidOperationException(String.Format(NfcCommunication.Strings.ResourceMessage02, memoryBankIndex));
            }

            var shiftIndex = memoryBankIndex % ResourceAccess.GetInt(2);

            // OR keeps bits set for other banks and bits left by earlier calls whose write failed.
            this._nfcDataStructureV4.DirtyBytes[byteIndex] |= (byte)(ResourceAccess.GetInt(7) << (shiftIndex & ResourceAccess.GetInt(37)));
        }

        result = this.WriteDirtyBytes(this._nfcDataStructureV4.DirtyBytes);
        if (result.Result != NfcCommunication.ResultValue.Success) {
            return result;
        }
        // DirtyBytes is cleared only after a successful write.
        this._nfcDataStructureV4.DirtyBytes = new byte[ResourceAccess.GetInt(5)];
        return result;
    }

    /// <summary>
    /// Unknown IDs are skipped, but a known bank with a null Index stops the scan, and indices
    /// keeps whatever was added before it.
    /// </summary>
    internal override NfcCommunication.CommunicationResult FindBankIndices(IEnumerable<ushort> memoryBankIds, out List<int> indices) {
        indices = new List<int>();
        foreach (var memoryBankId in memoryBankIds) {
            MemoryBank memoryBank;
            if (!this._nfcDataStructureV4.TryGetMemoryBank(memoryBankId, out memoryBank)) {
                continue;
            }
            var index = memoryBank.Index;

            if (index == null) {
                return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(7), null);
            }

            indices.Add(index.Value);
        }
        return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
    }
    #endregion
}
