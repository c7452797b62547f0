/*
 * Handles dirty-bit and bank-index requests for a V1 device record without talking to the adapter.
 * WriteDirtyBits only returns a fixed result, and FindBankIndices maps IDs to entry numbers
 * through the record kept at construction.
 */
using System.Collections.Generic;

sealed class BankFilterV1Command : NfcMemoryBankBase {
    #region Private Members

    private readonly NfcDeviceRecord _nfcDataStructureV1;

    #endregion

    #region Constructor

    public BankFilterV1Command(NfcAdapter adapter, NfcDeviceRecord nfcDataStructureV1) : base(adapter, nfcDataStructureV1) {
        this._nfcDataStructureV1 = nfcDataStructureV1;
        // The base address is a fixed resource value, not taken from the record.
        BaseAddress = ResourceAccess.GetInt(1);
    }
    #endregion

    /// <summary>
    /// The ID list is ignored, even when null or empty, and nothing is marked or sent.
    /// </summary>
    internal override NfcCommunication.CommunicationResult WriteDirtyBits(List<ushort> memoryBankIds) {
        return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
    }

    /// <summary>
    /// Collects each known bank's EntryNumber as its position; unknown IDs are skipped silently.
    /// </summary>
    internal override NfcCommunication.CommunicationResult FindBankIndices(IEnumerable<ushort> memoryBankIds, out List<int> indices) {
        indices = new List<int>();
        foreach (var memoryBankId in memoryBankIds) {
            MemoryBank memoryBank;
            if (this._nfcDataStructureV1.TryGetMemoryBank(memoryBankId, out memoryBank)) {
                indices.Add(memoryBank.EntryNumber);
            }
        }
        return new NfcCommunication.CommunicationResult((NfcCommunication.ResultValue)ResourceAccess.GetInt(6), null);
    }
}
