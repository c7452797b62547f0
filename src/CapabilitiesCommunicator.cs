/*
 * Reads device capabilities through a facade and reports to the base handler whether OEM write
 * protection is supported; it also merges flag bits into one fixed NFC block by reading, writing
 * and reading back to verify. ReadOwpCapabilities must run first, because the completion handler
 * reads the facade and device properties it creates.
 */
using CapabilitiesModule;
using CommLayerInterface;
using DeviceLayerInterface;
using NetworkLayout;
using NfcCommunication;
using System;
using System.Collections.Generic;
using System.Linq;
using Utility;

internal abstract class CapabilitiesCommunicator : NfcMemoryBankBase
{
    private const int DIRTY_BYTES_BLOCK_ADDRESS = 0x21;
    private readonly NfcAdapter _adapter;
    private DeviceProperties _deviceProperties;
    private CapabilitiesFacade _capabilitiesFacade;


    public CapabilitiesCommunicator(NfcAdapter adapter, MemoryBankRegistry nfcDataStructure)
        : base(adapter, nfcDataStructure)
    {
        _adapter = adapter;
        BaseAddress = 5;
    }

    public override void ReadOwpCapabilities(NetworkNode node, ReadWriteStatus status)
    {
        // Each call creates new properties and a new facade, so the completion handler sees the
        // state of the latest request.
        _deviceProperties = new DeviceProperties();

        _capabilitiesFacade = new CapabilitiesFacade(node, _deviceProperties);
        _capabilitiesFacade.InitializationDone += OnCapabilitiesInitializationDone;
        _capabilitiesFacade.Initialize(status, CapabilitiesMode.AllSupportedFeatures);
    }

    protected override void OnCapabilitiesInitializationDone(object sender, StatusEventArgs eventArgs)
    {
        // A null argument goes straight to the base handler with no feature filtering.
        if (eventArgs != null)
        {
            HandleFeatureResults(_capabilitiesFacade.Features, eventArgs.Result, eventArgs.Cancelled);
        }
        else
        {
            base.OnCapabilitiesInitializationDone(sender, null);
        }
    }


    /// <summary>
    /// Flags can only be added: stored bits are ORed with the input, so stored 0x01 with input 0x04
    /// writes 0x05 and no bit is ever cleared. The input must hold at least one block's worth of
    /// bytes. A failed first read returns the input, while later failures return the merged bytes.
    /// </summary>
    protected CommunicationResult WriteDirtyBytes(byte[] dirtyBytes)
    {
        byte[] dirtyRead;
        bool readSucceeded = NfcExtensions.ReadBlocks(DIRTY_BYTES_BLOCK_ADDRESS, 1, out dirtyRead, _adapter);

        if (readSucceeded == false)
        {
            return new CommunicationResult(ResultValue.Failed, dirtyBytes);
        }


        byte[] newDirtyBytes = new byte[ReadWriteConstants.BlockSizesInBytes];

        for (int i = 0; i < ReadWriteConstants.BlockSizesInBytes; ++i)
        {
            newDirtyBytes[i] = (byte)(dirtyRead[i] | dirtyBytes[i]);
        }

        bool writeSucceeded = NfcExtensions.WriteBlocks(DIRTY_BYTES_BLOCK_ADDRESS, 1, newDirtyBytes, _adapter);

        if (writeSucceeded == false)
        {
            return new CommunicationResult(ResultValue.Failed, newDirtyBytes);
        }




        byte[] dirtyVerifyRead;
        bool verifyReadSucceeded = NfcExtensions.ReadBlocks(DIRTY_BYTES_BLOCK_ADDRESS, 1, out dirtyVerifyRead, _adapter);

        if (verifyReadSucceeded == false)
        {
            return new CommunicationResult(ResultValue.Failed, newDirtyBytes);
        }

        // Reading the block back confirms the write, and any byte that differs counts as failure.
        bool writeSuccess = dirtyVerifyRead.SequenceEqual(newDirtyBytes);

        if (writeSuccess == false)
        {
            return new CommunicationResult(ResultValue.Failed, newDirtyBytes);
        }

        return new CommunicationResult(ResultValue.Success, newDirtyBytes);
    }


    private void HandleFeatureResults(IEnumerable<FeatureResult> features, bool result = true, bool cancelled = false)
    {
        OwpInitializeEventArgs e = new OwpInitializeEventArgs(result, null, cancelled);

        var owpFeature = features.FirstOrDefault(fr => fr.FeatureSettings.FeatureId == FeatureSet.Owp.FeatureId);
        if (owpFeature != null)
        {
            // FeatureResult stays null unless the Owp feature was reported and the support flag is
            // true; a null or false flag leaves it unset.
            if (_deviceProperties.SupportsOemWriteProtection != null)
            {
                if (_deviceProperties.SupportsOemWriteProtection.Value)
                    e.FeatureResult = owpFeature;
            }
        }

        base.OnCapabilitiesInitializationDone(this, e);
    }
}
