/*
 * Builds NFC communication objects. One reader adapter is shared by the memory bank manager, the
 * device info reader and device discovery. CreateNfcCommunicationModule returns the handler
 * without connecting it. CreateNfcMemoryModule instead uses a temporary handler to connect and
 * initialise communication for one node, and then returns the memory manager that was wired into
 * that handler.
 */
using System.Collections.Generic;
using CommLayerInterface;
using DatabaseHandler;
using NetworkLayout;
using NfcCommunication.NfcInterop;
using Utility.Types;

namespace NfcCommunication
{
	public static class NfcCommunicationFactory
	{
		public static ICommHandler CreateNfcCommunicationModule(bool useSupportedReadersOnly = true)
		{
			var nfcAdapter = new NfcReaderAdapter();
			var nfcMemoryManager = new NfcMemoryBankManager(nfcAdapter);
			var deviceInfoReader = new DeviceInfoReader(MemoryBanksDatabaseHandler.Instance, nfcMemoryManager);
			var deviceDiscovery = new DeviceDiscovery(nfcAdapter, deviceInfoReader);
			var cancellationToken = new CancellationToken();
			// Passing null means no specific reader is handed to the handler.
			return new NfcCommunicationHandler(MemoryBanksDatabaseHandler.Instance, nfcAdapter, deviceDiscovery, nfcMemoryManager, useSupportedReadersOnly, cancellationToken, null);
		}

		public static INfcMemoryManager CreateNfcMemoryModule(NetworkNode node, bool useSupportedReadersOnly = true, NfcReader reader = null)
		{
			var nfcAdapter = new NfcReaderAdapter();
			var nfcMemoryManager = new NfcMemoryBankManager(nfcAdapter);
			var deviceInfoReader = new DeviceInfoReader(MemoryBanksDatabaseHandler.Instance, nfcMemoryManager);
			var deviceDiscovery = new DeviceDiscovery(nfcAdapter, deviceInfoReader);
			var cancellationToken = new CancellationToken();

			// Connect runs before InitializeCommunication. The handler is disposed when this block
			// ends, and only the memory manager built alongside it is returned.
			using (var module = new NfcCommunicationHandler(MemoryBanksDatabaseHandler.Instance, nfcAdapter, deviceDiscovery, nfcMemoryManager, useSupportedReadersOnly, cancellationToken, reader))
			{
				ICommHandler commHandler = module;
				commHandler.Connect();
				((ICommInitialization)commHandler).InitializeCommunication(node, ReadWriteStatus.Unknown, true);
			}

			return nfcMemoryManager;
		}

		public static List<NfcReader> GetConnectedReaders(bool useSupportedReadersOnly = true)
		{
			return NfcReaderDetection.GetConnectedReaders(useSupportedReadersOnly);
		}
	}
}
