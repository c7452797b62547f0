using System.Collections.Generic;
using System.Linq;
using NfcCommunication;

internal abstract partial class NfcMemoryBankBase
{
    /// <summary>
    /// Updates the dirty bits of the given memory banks in the dirty bytes; the caller then commits the bytes.
    /// </summary>
    /// <param name="allWritableMemoryBanks">All memory banks that may be written; when every one of them was written, all bits are set.</param>
    /// <param name="memoryBankIds">The memory banks whose bits change.</param>
    /// <param name="writeCommit">False clears the bits before the banks are written, true sets them after writing.</param>
    /// <returns>Success, or Failed when a memory bank is unknown.</returns>
    private CommunicationResult CommitMemoryBanks(List<ushort> allWritableMemoryBanks, List<ushort> memoryBankIds, bool writeCommit)
    {
        List<int> indices;
        var result = FindBankIndices(memoryBankIds, out indices);
        if (result.Result != ResultValue.Success)
        {
            return result;
        }
        if (indices.Count < memoryBankIds.Count)
        {
            return new CommunicationResult((ResultValue)ResourceAccess.GetInt(7), null);
        }

        if (writeCommit && allWritableMemoryBanks.All(memoryBankIds.Contains))
        {
            SetAllDirtyBits(true);
        }
        else
        {
            SetDirtyBits(indices, writeCommit);
        }
        UpdateParityBit();

        return new CommunicationResult((ResultValue)ResourceAccess.GetInt(6), null);
    }
}
