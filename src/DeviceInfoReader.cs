/*
 * Reads an NFC device's identification memory bank and fills in the device node's name, version
 * and device type. ReadDeviceInfo first gets the bank's major and minor version from the memory
 * manager and asks the database handler whether that pair is supported. If it is not, it falls
 * back to a fixed initial pair. The chosen pair is kept in fields that all three gather methods
 * use, so it must be set before they run. Each gather method looks up a parameter's offset and
 * length for that version, reads that slice from the device, and writes to the node only when the
 * read succeeds.
 */
using System;
using System.Text;
using DatabaseHandler;
using NetworkLayout;
using NfcCommunication;
using Utility.Strings;
using Utility.Types;

internal class DeviceInfoReader : DeviceIdentifier
{
	private const ushort NFC_IDENTIFICATION = 0x6437;

	private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MAJOR_VERSION = 0x01;
	private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MINOR_VERSION = 0x38;

	private readonly IMemoryBanksDatabaseHandler _memoryBanksDatabaseHandler;
	private readonly INfcMemoryManager _memoryManager;

	private byte _nfcIdentificationMajorVersion;
	private byte _nfcIdentificationMinorVersion;

	internal DeviceInfoReader(IMemoryBanksDatabaseHandler memoryBanksDatabaseHandler, INfcMemoryManager memoryManager)
	{
		_memoryBanksDatabaseHandler = memoryBanksDatabaseHandler;
		_memoryManager = memoryManager;
	}

	public void ReadDeviceInfo(DeviceNode device)
	{
		if (device.Type != ProtocolType.NFC)
			throw new ArgumentException(NfcCommunication.Strings.ResourceMessage13);

		// The out arguments overwrite the version fields on every call, so nothing carries over
		// from a previously read device.
		_memoryManager.GetMemoryBankVersions(device, NFC_IDENTIFICATION, out _nfcIdentificationMajorVersion, out _nfcIdentificationMinorVersion);

		var isSupported = _memoryBanksDatabaseHandler.CheckIfMemoryBankIsSupported(NFC_IDENTIFICATION, _nfcIdentificationMajorVersion, _nfcIdentificationMinorVersion);

		if (!isSupported)
		{
			// Later parameter lookups then use this fixed pair instead of the version the device
			// reported.
			_nfcIdentificationMajorVersion = MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MAJOR_VERSION;
			_nfcIdentificationMinorVersion = MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MINOR_VERSION;
		}

		GatherNameInformation(device);
		GatherVersionInformation(device);
		GatherDeviceType(device);
	}

	private static DeviceType ConvertToDeviceType(byte typeData)
	{
		switch (typeData)
		{
			case (byte)DeviceTypeVersion.EIH4:
				return DeviceType.EIH4;
			case (byte)DeviceTypeVersion.EIH5:
				return DeviceType.EIH5;
			case (byte)DeviceTypeVersion.EIM7:
				return DeviceType.EIM7;
			case (byte)DeviceTypeVersion.UMI:
				return DeviceType.UMI;
			case (byte)DeviceTypeVersion.USI:
				return DeviceType.USI;
			// Any unrecognised byte maps to the enum's zero value rather than throwing, so the
			// caller cannot tell an unknown type from that value.
			default:
				return default(DeviceType);
		}
	}

	private void GatherNameInformation(DeviceNode device)
	{
		var parameters = _memoryBanksDatabaseHandler.GetParameterValues(NFC_IDENTIFICATION, _nfcIdentificationMajorVersion, _nfcIdentificationMinorVersion, Names.Name);

		if (parameters != null)
		{
			// Convert.ToByte throws if the database offset or length does not fit in a byte.
			var communicationResult = _memoryManager.ReadMemoryBank(device, NFC_IDENTIFICATION, Convert.ToByte(parameters.Offset), Convert.ToByte(parameters.BytesToRead));

			if (communicationResult.Result == ResultValue.Success)
			{
				// The bytes are decoded with the platform default encoding and trailing NUL
				// padding is stripped, so "ABC\0\0" becomes "ABC".
				device.Name = Encoding.Default.GetString(communicationResult.Data).TrimEnd('\0');
				device.NameRead = true;
			}
		}
	}

	/// <summary>
	/// ExtendedVersion supplies the minor number and SwVersion the major one. A byte of 5 and a
	/// byte of 2 give "2.5".
	/// </summary>
	private void GatherVersionInformation(DeviceNode device)
	{
		byte minorVersion = 0x00;
		byte majorVersion = 0x00;
		var versionMissing = false;
		var parameters = _memoryBanksDatabaseHandler.GetParameterValues(NFC_IDENTIFICATION, _nfcIdentificationMajorVersion, _nfcIdentificationMinorVersion, Names.ExtendedVersion);

		if (parameters != null)
		{
			var communicationResult = _memoryManager.ReadMemoryBank(device, NFC_IDENTIFICATION, Convert.ToByte(parameters.Offset), Convert.ToByte(parameters.BytesToRead));

			if (communicationResult.Result != ResultValue.Success)
			{
				// A failed read returns before VersionRead is set, so the node's Version is left
				// as it was.
				return;
			}

			// Only the first byte is used, whatever BytesToRead says.
			minorVersion = communicationResult.Data[0x00];
		}
		else
		{
			versionMissing = true;
		}

		parameters = _memoryBanksDatabaseHandler.GetParameterValues(NFC_IDENTIFICATION, _nfcIdentificationMajorVersion, _nfcIdentificationMinorVersion, Names.SwVersion);

		if (parameters != null)
		{
			var communicationResult = _memoryManager.ReadMemoryBank(device, NFC_IDENTIFICATION, Convert.ToByte(parameters.Offset), Convert.ToByte(parameters.BytesToRead));

			if (communicationResult.Result != ResultValue.Success)
			{
				return;
			}

			majorVersion = communicationResult.Data[0x00];
		}
		else
		{
			versionMissing = true;
		}

		// A parameter missing from the database gives the NeedsUpdate text instead of a number,
		// yet the version still counts as read.
		device.Version = versionMissing ? NfcCommunication.Strings.NeedsUpdate : $"{majorVersion}.{minorVersion}";
		device.VersionRead = true;
	}

	private void GatherDeviceType(DeviceNode device)
	{
		var parameters = _memoryBanksDatabaseHandler.GetParameterValues(NFC_IDENTIFICATION, _nfcIdentificationMajorVersion, _nfcIdentificationMinorVersion, Names.DeviceType);

		if (parameters != null)
		{
			var communicationResult = _memoryManager.ReadMemoryBank(device, NFC_IDENTIFICATION, Convert.ToByte(parameters.Offset), Convert.ToByte(parameters.BytesToRead));

			if (communicationResult.Result == ResultValue.Success)
			{
				var deviceType = ConvertToDeviceType(communicationResult.Data[0]);
				device.DeviceType.Add(deviceType);
				((NfcNodeInfo)device.NodeInfo).DeviceType = deviceType;
			}
		}
	}
}
