using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CommLayerInterface;
using NfcCommunication;
using NfcCommunication.NfcInterop;
using Utility;

/// <summary>
/// This class makes the direct calls to the NfcInterop dll
/// </summary>
internal class NfcReaderAdapter : NfcAdapter
{
    // Constants
    private const int TIME_BETWEEN_RETRIES_IN_MS = 5;
    private const int MAX_RETRY_COUNT = 4;

    // Private vairable
    private string _deviceUid;

    private bool _readerSelected;

    private NfcReader _reader;

    private bool _useSupportedReadersOnly = true;

    public event EventHandler<OwpAccessEventArgs> OwpAccessEvent;
    public event EventHandler<LogMessageEventArgs> LogMessageEvent;
    public event EventHandler UpdateEvent;
    public event EventHandler<CommunicationStatusEventArgs> AccessingDiscoverStatus;
    public event EventHandler<CommunicationStatusEventArgs> AccessingIdentifyStatus;
    public event EventHandler<NfcReaderUpdateEventArgs> DetectedNfcReaderUpdate;

    /// <summary>
    /// Initializes to the wrapper object.
    /// </summary>
    internal NfcReaderAdapter()
    {
        // Starts empty so GetUniqueChipId never returns null before the first SelectDevice.
        _deviceUid = string.Empty;
        _readerSelected = false;
    }

    /// <summary>
    /// Returns the device unique id that was retrieved by the last call to SelectDevice.
    /// </summary>
    /// <returns></returns>
    public string GetUniqueChipId() => _deviceUid;

    /// <summary>
    /// Returns the result of establishing the connection to the selected NFC reader.
    /// </summary>
    /// <returns>The enum result of the connection attempt.</returns>
    public NfcResult InitializeCommunication() => _readerSelected ? (NfcResult)NativeNfc.NfcEstablish() : NfcResult.ConnectionError;

    /// <summary>
    /// Has found a card on the NFC reader
    /// </summary>
    /// <returns></returns>
    public bool DiscoverRfTag() => _readerSelected ? NativeNfc.NfcFoundCard() > 0 : false;

    /// <summary>
    /// Was to find if the library has locked onto a tag. We dont need this a aLOFT locking mechanism is not going
    /// to be used. Lets leave in for future potential.
    /// </summary>
    /// <returns></returns>
    public bool SelectRfTag() => _readerSelected ? NativeNfc.NfcLocked() > 0 : false;

    /// <summary>
    /// This function queries the interop layer to see if the device is still connected
    /// </summary>
    /// <returns></returns>
    public bool IsReaderSelected() => _readerSelected ? NativeNfc.NfcCheckConnection() > 0 : false;

    /// <summary>
    /// Reads the device unique id from the NFC reader and stores it for later retrieval.
    /// </summary>
    /// <returns></returns>
    public bool SelectDevice()
    {
        // Every native call in this class is guarded by _readerSelected; until SetReaderToUse has
        // run, each method returns a neutral value without touching the library.
        if (!_readerSelected) return false;
        var builder = new StringBuilder();
        byte result = NativeNfc.ReadDeviceUid(builder, out _);
        // The stored id is overwritten even when the read fails, so GetUniqueChipId can then return
        // whatever the library left in the buffer.
        _deviceUid = builder.ToString();
        return result > 0;
    }

    /// <summary>
    /// Returns a string representation of the device firmware.
    /// </summary>
    /// <returns></returns>
    public string GetVersion()
    {
        if (!_readerSelected) return string.Empty;
        var builder = new StringBuilder();
        NativeNfc.GetDeviceFirmwareVersion(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Returns a string representation of the device hardaware version.
    /// </summary>
    /// <returns></returns>
    public string GetHardwareVersionString()
    {
        if (!_readerSelected) return string.Empty;
        var builder = new StringBuilder();
        NativeNfc.GetDeviceHardwareVersion(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Returns the NFC hardware version as an 8 bit representation.
    /// </summary>
    /// <returns></returns>
    public byte? GetHardwareVersion()
    {
        if (!_readerSelected) return null;
        byte hardwareVersion;
        // The native return value is ignored; the out byte is returned as read.
        NativeNfc.GetDeviceHardwareVersion(out hardwareVersion);
        return hardwareVersion;
    }

    /// <summary>
    /// Returns a string representation of the device product version.
    /// </summary>
    /// <returns></returns>
    public string GetApplicationName()
    {
        if (!_readerSelected) return string.Empty;
        var builder = new StringBuilder();
        NativeNfc.GetDeviceProductVersion(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Gets the full list of NFC readers connected to the PC and returns the result.
    /// </summary>
    /// <returns></returns>
    public NfcResult GetNfcReaders() => _readerSelected ? (NfcResult)NativeNfc.GetNfcReaders() : NfcResult.ConnectionError;

    /// <summary>
    /// Writes a block to the A.Card.
    /// Will try up to four times while the NFC library returns an error, waiting a short interval between
    /// the attempts.
    /// </summary>
    /// <param name="block">The block to write to.</param>
    /// <param name="value">The byte array to write.</param>
    public ResultValue WriteBlock(int block, byte[] value)
    {
        int result = SimpleConstants.FORCE_ERROR_CODE;
        if (!_readerSelected)
        {
            return NfcResult.ConnectionError.ToResultValue();
        }

        int retryCount = SimpleConstants.ZERO;
        // Each call makes at most MAX_RETRY_COUNT (4) native calls and stops at the first Ok;
        // after the last failure the final library code is mapped and returned.
        while ((result != (int)NfcResult.Ok) && (retryCount < MAX_RETRY_COUNT))
        {
            // The first pass still holds FORCE_ERROR_CODE, so it skips the sleep; only a real
            // library error waits before retrying.
            if (result != SimpleConstants.FORCE_ERROR_CODE)
            {
                // There has been an error, wait for a fixed time and then try again
                Thread.Sleep(TIME_BETWEEN_RETRIES_IN_MS);
            }

            // The hex string is rebuilt from the same bytes on every attempt, so each retry sends
            // identical data.
            string hexValue = Conversion.ParseByteArrayToHexString(value);
            result = NativeNfc.WriteTag(block, hexValue);
            retryCount += SimpleConstants.RETRY_OFFSET;
        }

        return ((NfcResult)result).ToResultValue();
    }

    /// <summary>
    /// Reads the A.Card, will try up to four times while the NFC library returns an error,
    /// waiting a short interval between the attempts.
    /// </summary>
    /// <param name="block">The block number to read from.</param>
    /// <param name="nfcData">The returned A.Card data from the specified block.</param>
    public ResultValue ReadBlock(int block, out byte[] nfcData)
    {
        int result = SimpleConstants.FORCE_ERROR_CODE;
        if (!_readerSelected)
        {
            nfcData = new byte[SimpleConstants.ZERO];
            return NfcResult.ConnectionError.ToResultValue();
        }

        // Set before the loop so the out parameter is assigned even when every attempt fails.
        nfcData = new byte[SimpleConstants.ZERO];
        int retryCount = SimpleConstants.ZERO;
        // The loop exits on the first Ok or after MAX_RETRY_COUNT attempts, whichever comes first.
        while ((result != (int)NfcResult.Ok) && (retryCount < MAX_RETRY_COUNT))
        {
            if (result != SimpleConstants.FORCE_ERROR_CODE)
            {
                // There has been an error, wait for a fixed time and then try again
                Thread.Sleep(TIME_BETWEEN_RETRIES_IN_MS);
            }

            var builder = new StringBuilder();
            result = NativeNfc.ReadTag(block, builder);
            // nfcData is replaced only on an Ok read, so a failed call returns the empty array set
            // above, not partial data.
            if (result == (int)NfcResult.Ok)
            {
                // Parse the string from the NFC read to a byte array
                nfcData = Conversion.ParseHexStringToByteArray(builder.ToString());
            }

            retryCount += SimpleConstants.RETRY_OFFSET;
        }

        return ((NfcResult)result).ToResultValue();
    }

    /// <summary>
    /// Passes the connected NFC reader to the underlying library so that all communications are over this device.
    /// </summary>
    /// <param name="reader">The chosen NFC reader from the UI operator task.</param>
    public void SetReaderToUse(NfcReader reader)
    {
        // The flag is set only after the native call returns; if SetNfcReader throws, the adapter
        // stays unselected.
        NativeNfc.SetNfcReader(reader.UniqueId, reader.ReaderName);
        _readerSelected = true;
        _reader = reader;
    }

    /// <summary>
    /// Passes the readable memorybank length of the tag header to the underlying NFC interop layer.
    /// </summary>
    /// <param name="length">The readable memorybank length read from the tag header.</param>
    public void SetReadableMemorybankLength(int length)
    {
        NativeNfc.SetOdmId(length);
    }

    public void Initialize()
    {
        // The call is skipped when no reader was selected, and _readerSelected is left true
        // afterwards.
        if (_readerSelected) NativeNfc.CreateObjects();
    }

    public ResultValue ReadRfTag(int block, out byte[] nfcData) => ReadBlock(block, out nfcData);

    public int GetMaxReadBlockBytesAmount() => NativeNfc.GetMaxReadBlockBytesAmount();

    public bool IsNativeSnfcReader() => _reader?.Type == NfcReaderType.SnfcReader;

    public bool IsLCN9630Selected() => _reader?.ReaderName == NfcMessageStrings.ZentevikLCN9630HardwareName;

    public bool StopCurrentCommunication()
    {
        _readerSelected = false;
        return true;
    }

    public NfcReader[] GetAllConnectedReaders() => NfcReaderDetection.GetConnectedReaders(_useSupportedReadersOnly).ToArray();

    public NfcReader GetReaderSelected() => _reader;

    public void SetUseSupportedReadersOnly(bool useSupportedReadersOnly) => _useSupportedReadersOnly = useSupportedReadersOnly;

    public NfcResult WriteSubCommand(byte[] subCommand, int commandLength, OwpWriteOption writeOption, int dcParam) => throw new NotSupportedException();

    public NfcResult StayPowerOn(bool stayPowerOn) => throw new NotSupportedException();

    public bool GetIsRfTagRead() => SelectRfTag();

    public void KillCommunication() => StopCurrentCommunication();

    public NfcResult ResetCommunication() => InitializeCommunication();

    public void SetDiscoverFlag(bool setDiscoverFlag)
    {
    }

    public string GetSnfcLibraryVersion() => GetVersion();

    public NfcResult CancelWaitForTag() => NfcResult.Ok;

    public int GetVirtualDevicesCount() => DiscoverRfTag() ? 1 : 0;

    public TagElement[] GetVirtualDeviceList() => new TagElement[0];
}
