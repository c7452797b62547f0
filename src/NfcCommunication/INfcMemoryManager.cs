using System;
using System.Collections.Generic;
using CommLayerInterface;
using NetworkLayout;

namespace NfcCommunication
{
    /// <summary>
    /// Reads and writes the memory banks of the tag and keeps its dirty bits.
    /// </summary>
    public interface INfcMemoryManager
    {
        event EventHandler<StatusEventArgs> ReadOwpCapabilitiesDone;

        /// <summary>
        /// Seconds that the initialization polls for the tag.
        /// </summary>
        int Timeout { get; set; }

        void InitializeCommunication();

        void ReadOwpCapabilities(NetworkNode node, ReadWriteStatus status);

        int? ReadMemoryBankLayout();

        CommunicationResult ReadMemoryBank(NetworkNode node, ushort mbId, byte addr, byte numberOfBytes);

        CommunicationResult WriteMemoryBank(NetworkNode node, ushort mbId, byte addr, byte[] data);

        CommunicationResult WriteDirtyBits();

        CommunicationResult SetMultiOneDirtyBits(NetworkNode node, List<ushort> memorybankIds);

        CommunicationResult UnsetMultiOneDirtyBits(NetworkNode node);

        bool ValidateMultiOneDirtyBytes(NetworkNode node, out List<ushort> invalidMemorybankIds);

        void SaveWritableMemoryBanks(List<ushort> writableMemoryBanks);

        CommunicationResult GetMemoryBankVersions(NetworkNode node, ushort mbId, out byte majorVersion, out byte minorVersion);
    }
}
