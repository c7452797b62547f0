using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using CommLayerInterface;
using NfcCommunication.NfcInterop;

namespace NfcCommunication
{
    /// <summary>
    /// Bridges the communication layer interfaces to one NFC adapter. Calls are synchronous, and
    /// the message queue and selected reader are not guarded against use from several threads.
    /// </summary>
    internal class NfcCommunicationHandler : ICommHandler, IDisposable, ICommInitialization, IDirtyBytes, IDiscover, INodeProperties
    {
        #region Constants

        /// <summary>
        /// Discover timeout in seconds; it is not read anywhere in this class.
        /// </summary>
        private const int DISCOVER_TIMEOUT_IN_SEC = 20;
        /// <summary>
        /// Upper bound for retrying one read or write in Send while the chip reports it is not
        /// available; after 200 ms the last result is returned as it is.
        /// </summary>
        private const int MAX_RETRY_TIMEOUT_IN_MS = 200;

        /// <summary>
        /// Memory bank identifiers and version bytes kept together with the MAC address location
        /// below.
        /// </summary>
        private const ushort MB_CONTROLS_PRODUCT_IDENTIFICATION = 25655;
        private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MAJOR_VERSION = 1;
        private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MINOR_VERSION = 56;
        /// <summary>
        /// Memory bank read by ReadNodeProperties for the device identifier; together with the next
        /// two constants it selects 8 bytes starting at offset 4.
        /// </summary>
        private const ushort MB_PRODUCT_IDENTIFICATION_MAC_ADDRESS = 13824;
        private const byte MAC_ADDRESS_ADDRESS = 4;
        private const byte MAC_ADDRESS_LENGTH = 8;

        #endregion

        #region Variables
        /// <summary>
        /// Supplies parameter offsets and lengths per memory bank version and is used only when
        /// reading node properties.
        /// </summary>
        private readonly DatabaseHandler.IMemoryBanksDatabaseHandler _memoryBanksDatabaseHandler;

        /// <summary>
        /// The interface library
        /// </summary>
        private readonly NfcAdapter _adapter;

        /// <summary>
        /// Runs discover and identify; its completion events are forwarded as DiscoveryDone and
        /// IdentifyDone.
        /// </summary>
        private readonly DiscoverService _discover;

        /// <summary>
        /// Performs every memory bank read and write and handles the dirty bits; the adapter is
        /// used only for reader selection, connection and chip identity.
        /// </summary>
        private readonly INfcMemoryManager _memoryManager;

        /// <summary>
        /// Boolean to ignore readers which are not supported by this application (unknown readers will also be ignored).
        /// </summary>
        private readonly bool _useSupportedReadersOnly;

        /// <summary>
        /// Queue for messages
        /// </summary>
        private readonly Queue<CommunicationMessage> _messageQueue;

        /// <summary>
        /// Global variable for the cancellation token
        /// </summary>
        private readonly Utility.Types.CancellationToken _cancellationToken;

        /// <summary>
        /// List of all connected readers
        /// </summary>
        private List<NfcReader> _readers;

        /// <summary>
        /// The reader that was last selected to build the connection
        /// </summary>
        private NfcReader _selectedReader;

        /// <summary>
        /// Event handler for connection status changed
        /// </summary>	    
        public event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;

		#endregion
		
		#region Events

		/// <summary>
		/// The event that fires if a new message is logged by the log message struct.
		/// </summary>
		public event EventHandler<LogEventArgs> LogMessageEvent;

		/// <summary>
		/// The event that fires, when a new communication is arriving or ending in the DLL.
		/// </summary>
		public event EventHandler MessageReceivedEvent;

		/// <summary>
		/// The event that fires if a communication action have processed a certain percentage
		/// </summary>
		public event EventHandler<StringEventArgs> UpdateProgress;

		#region Initialize / Finalize

		/// <summary>
		/// This event is fired as soon as the InitializeCommunication method is finished.
		/// </summary>
		public event EventHandler<StatusEventArgs> CommInitializationDone;

		/// <summary>
		/// This event is fired as soon as the FinalizeCommunication method is finished.
		/// </summary>
		public event EventHandler<StatusEventArgs> CommFinalizationDone;

		#endregion

		#endregion


		#region Constructor, Destructor

		/// <summary>
		/// This is the constructor which creates needed instances and subscribes to events
		/// </summary>
		/// <param name="memoryBanksDatabaseHandler">The database handler that knows the memory bank layouts</param>
		/// <param name="adapter">The adapter that is to be used for a specific library </param>
		/// <param name="discover">The discover instance to be used.</param>
		/// <param name="memoryManager">The SNFC memory manager that handles all memory banks</param>
		/// <param name="useSupportedReadersOnly">Set this value to wether all readers (=false) or only the supported readers (=true) should be used.</param>
		/// <param name="cancellationToken">The global cancellation token</param>
		/// <param name="selectedReader">Let's the DLL know which reader has been selected by the user </param>
		internal NfcCommunicationHandler(DatabaseHandler.IMemoryBanksDatabaseHandler memoryBanksDatabaseHandler, NfcAdapter adapter, DiscoverService discover, INfcMemoryManager memoryManager, bool useSupportedReadersOnly, Utility.Types.CancellationToken cancellationToken, NfcReader selectedReader = null)
		{
		    // Filled by Send and emptied by GetLastMessage, so each Send should be matched by
		    // exactly one GetLastMessage.
		    _messageQueue = new Queue<CommunicationMessage>();
		    // Empty handlers mean these events always have a subscriber and can be raised without
		    // a null check.
		    LogMessageEvent += (sender, args) => { };
		    UpdateProgress += (sender, args) => { };
		    DiscoverStatusEvent += (sender, args) => { };
		    IdentifyStatusEvent += (sender, args) => { };

			_memoryBanksDatabaseHandler = memoryBanksDatabaseHandler;

			// A reader passed in here is used by Connect before any settings have been applied.
			if (selectedReader != null)
				_selectedReader = selectedReader;

			_adapter = adapter;
			_useSupportedReadersOnly = useSupportedReadersOnly;

			_discover = discover;
			_memoryManager = memoryManager;
			// Subscribing only after _discover and _memoryManager are assigned avoids a null
			// reference; Dispose removes the same handlers.
			SubscribeToEvents();

			// The property has only a getter, so it can be set only in the constructor.
			SniffingAvailable = false;

			_cancellationToken = cancellationToken;
		}

		/// <summary>
		/// Subscribes to the events of the discover service and the memory manager.
		/// </summary>
		private void SubscribeToEvents()
		{
			// Completion of the discover service is forwarded to the public events.
			_discover.DiscoverCompleted += OnDiscoverAfterDiscoveryDone;
			_discover.IdentifyCompleted += OnDiscoverAfterIdentifyDone;
			_memoryManager.ReadOwpCapabilitiesDone += OnCommInitializationDone;
		}

		/// <summary>
		/// Unsubscribes all events
		/// </summary>
		private void UnsubscribeToEvents()
		{
			_discover.DiscoverCompleted -= OnDiscoverAfterDiscoveryDone;
			_discover.IdentifyCompleted -= OnDiscoverAfterIdentifyDone;
			_memoryManager.ReadOwpCapabilitiesDone -= OnCommInitializationDone;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Expose the currently selected communication setting
		/// </summary>
		public CommunicationSetting Settings
		{
			// Every read rebuilds the settings and scans the connected readers again, refreshing
			// _readers as a side effect.
			get => GetSettings();
			// Assigning the settings changes _selectedReader but does not connect; Connect has to
			// be called afterwards.
			set => UpdateSettingsWithPropertyDictionaryEntries(value);
		}

		/// <summary>
		/// Inform the caller whether sniffing is available for this implementation.
		/// </summary>
		public bool SniffingAvailable { get; }

		/// <summary>
		/// Inform the calling application if it is possible and if it supports canceling
		/// the initialization and finalization.
		/// </summary>
		public bool AbortInitializationSupported { get { return true; } }

		#endregion

		#region Public methods

		/// <summary>
		/// Check the operating system for usb interface
		/// </summary>
		/// <returns>True if system detected attached usb device</returns>
		public bool IsUsbInterfaceDetected()
		{
			// Each entry is a pair of vendor and product id; any one of them being present counts
			// as detected.
			var listOfVidPid = new List<ushort[]>
			{
				new ushort[]
				{
					(ushort) UsbDeviceIds.ElevenIecVid,
					(ushort) UsbDeviceIds.ElevenIecPid
				},
				new ushort[]
				{
					(ushort) UsbDeviceIds.T5UsbNfcVid,
					(ushort) UsbDeviceIds.T5UsbNfcPid
				},
				new ushort[]
				{
					(ushort) UsbDeviceIds.WarpArmVid,
					(ushort)UsbDeviceIds.WarpArmPid
				}
			};

			// A new detector is created for each pair, and the search stops at the first connected
			// device.
			return listOfVidPid.Any(vidPid => new Utility.IO.UsbDetector(vidPid[0], vidPid[1]).IsConnected());
		}

		/// <summary>
		/// Return all connected ports
		/// </summary>
		/// <returns>List of all connected ports for each usb interface</returns>
		public ItemValue[] GetConnectedPorts()
		{
			// An empty array means that with no interfaces the method returns no ports rather than
			// null.
			var ports = new ItemValue[0];

			// Depends on the layout from GetSettings: one group whose first value lists the
			// interfaces. This reads Settings again and therefore rescans the readers.
			foreach (var item in Settings.Groups[0].Values[0].Items)
			{
				// An interface without sub-items counts as a port itself; otherwise the children
				// of its first sub-item are the ports.
				ports = ports.Concat(item.Items == null ? new[] { item } : item.Items[0].Items).ToArray();
			}

			return ports;
		}

		/// <summary>
		/// Checks whether the values of the given settings exist 
		/// </summary>
		/// <param name="selectedPort">Contains the selected port</param>
		/// <param name="selectedInterface">Contains the selected interface</param>
		/// <returns>True if the settings exist, false otherwise</returns>
		public bool FindSelectedPort(string selectedPort, string selectedInterface)
		{
			// The interface name must match exactly, including case.
			if (!Settings.Groups[0].Values[0].Items.Any(itemValue => itemValue.Name.Equals(selectedInterface)))
				return false;
			// With no port given, finding the interface is enough.
			if (string.IsNullOrEmpty(selectedPort))
				return true;

			return GetConnectedPorts().Any(itemValue => itemValue.Name.Equals(selectedPort));
		}
		
		/// <summary>
		/// Get first interface that has at least one port connected
		/// </summary>
		/// <returns>The first interface with at least one port connected</returns>
		public ItemValue GetFirstConnectedInterface()
		{
			// Returns the first interface in the list without checking whether it has a port; it
			// is null when no reader is detected.
			return Settings.Groups[0].Values[0].Items.FirstOrDefault();
		}

		/// <summary>
		/// Get the first connected port.
		/// </summary>
		/// <returns>The first connected port</returns>
		public ItemValue GetPortOfFirstConnectedInterface()
		{
			var ports = GetConnectedPorts();

			if (ports.Any())
				return ports[0];
			else
				return null;
		}

		/// <summary>
		/// Given a network node determine if it can be communicated with via the currently selected interface.
		/// </summary>
		/// <param name="node">The node to be checked for communicatable.</param>
		/// <returns>True f the interface to use can communicate with the given device.</returns>
		public bool CanCommunicateWithNetworkNode(NetworkNode node)
		{
			return node != null;
		}

		/// <summary>
		/// Gets the supported virtual device properites.
		/// </summary>
		/// <returns>The current virtual device properties.</returns>
		public VirtualDeviceProperties GetVirtualDeviceProperties()
		{
			return new VirtualDeviceProperties(true, true, false, true, false, false);
		}

		/// <summary>
		/// Send an individual command to the nfc tag and process the result.
		/// </summary>
		/// <param name="message">The message to send. This also contains the response data to receive.</param>
		public void Send(CommunicationMessage message)
		{
			// Remembers whether DC was converted, so the original numbering can be restored before
			// the message is returned.
			var memorybankNumberConverted = false;
			var sw = new Stopwatch();
			sw.Start();

			// Starting from not-available makes the loop run at least once, unless the timeout has
			// already passed.
			message.Result = CommLayerInterface.Result.NfcChipNotAvailable;

			if (message.Node.MemorybankType == MemorybankType.Multi1)
			{
				// Only a DC with a nonzero second big-endian byte is converted back afterwards.
				// The conversion below runs for every Multi1 message regardless.
				if (Utility.Conversion.ToBigEndianByteArray(message.DC)[1] != 0)
					memorybankNumberConverted = true;

				message.DC = MemoryBankConverter.ConvertMemorybankNumber(message.DC, true, message.Node.SupportsSubMemoryBanks);
			}

			// Only the not-available result is retried; any other result, success or failure, ends
			// the loop at once.
			while (message.Result == CommLayerInterface.Result.NfcChipNotAvailable && sw.ElapsedMilliseconds < MAX_RETRY_TIMEOUT_IN_MS)
			{
				switch (message.Type)
				{
					case CommunicationMessageType.Read:
						var readResult =
							_memoryManager.ReadMemoryBank(message.Node, message.DC, message.Addr, message.NrOfBytes);

						message.Data = readResult.Data;
						message.Result = NfcExtensions.ToCommResult(readResult.Result);
					break;
					case CommunicationMessageType.Write:
						var writeResult = _memoryManager.WriteMemoryBank(message.Node, message.DC,
							message.Addr, message.Data);
						message.Result = NfcExtensions.ToCommResult(writeResult.Result);
					break;
					default:
						// The exception is thrown before the message is queued, so nothing is
						// enqueued for unsupported types.
						throw new NotImplementedException("The communication message type " + message.Type + " is currently not implemented.");
				}
			}

			// Converts back with the same sub-memory-bank flag so the caller gets its own DC
			// numbering.
			if (memorybankNumberConverted)
				message.DC = MemoryBankConverter.ConvertMemorybankNumber(message.DC, false, message.Node.SupportsSubMemoryBanks);

			message.TimeStamp = DateTime.Now;
			// Queue first, then raise the event, so a handler calling GetLastMessage finds this
			// message.
			_messageQueue.Enqueue(message);

			OnMessageReceivedEvent();
		}

		/// <summary>
		/// Gets the last message.
		/// </summary>
		/// <returns>The last communication message</returns>
		public CommunicationMessage GetLastMessage()
		{
			// Dequeue returns the oldest queued message and throws when the queue is empty.
			return _messageQueue.Dequeue();
		}

		/// <summary>
		/// Used to transfer a command to an object, containing ids for all possible commands.
		/// </summary>
		/// <returns> Returns the Commands object</returns>
		public Commands GetCommands()
		{
			return new Commands();
		}

		/// <summary>
		/// Gets the device addresses.
		/// </summary>
		/// <returns>The device addresses.</returns>
		public List<string> GetDeviceAddresses()
		{
			return new List<string>();
		}

		/// <summary>
		/// Returns the application name and the version number.
		/// </summary>
		/// <returns>The application name and the version number</returns>
		public string GetApplication()
		{
			if (!_adapter.IsReaderSelected())
				return null;

			var applicationName = _adapter.GetApplicationName();

			// Replaces one application name with another before appending the suffix below.
			if (applicationName == Strings.ResourceMessage18)
				applicationName = Strings.ResourceMessage17;

			// A suffix is appended only to these three names; any other name is returned
			// unchanged.
			if (applicationName == Strings.ResourceMessage05 || applicationName == Strings.ResourceMessage06 || applicationName == Strings.ResourceMessage17)
				applicationName += Strings.ResourceMessage12;

			return applicationName;
		}

		/// <summary>
		/// Returns the selected reader's unique identifier.
		/// </summary>
		/// <returns>The readers unique identifier.</returns>
		public string GetApplicationUniqueId()
		{
			if (!_adapter.IsReaderSelected())
				return null;

			return _selectedReader?.UniqueId;
		}

		/// <summary>
		/// Returns the version of the controller dll.
		/// </summary>
		/// <returns>The controller dll's version</returns>
		public string GetVersion()
		{
			return _adapter.GetVersion();
		}

		/// <summary>
		/// Gets the hardware version of the device
		/// </summary>
		/// <returns>The hardware version, if available</returns>
		public Byte? GetHardwareVersion()
		{
			return _adapter.GetHardwareVersion();
		}

		/// <summary>
		///     Shows the implementations own settings window, if not null.
		/// </summary>
		public void ShowSettingsWindow()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Connect the communication layer with NFC readers
		/// </summary>
		/// <returns>The connection status of the interface</returns>
		public InterfaceConnectionStatus Connect()
		{
			// With no reader selected the result stays DllNotInitialized, so the status returned
			// is Unavailable.
			var result = NfcResult.DllNotInitialized;

			if (_selectedReader != null)
			{
				// The reader is set again on every connect, so a reader chosen in the settings
				// takes effect here.
				_adapter.SetReaderToUse(_selectedReader);
				result = _adapter.InitializeCommunication();
			}

			// The event reports the adapter state, which may differ from the status this method
			// returns.
			OnConnectionStatusChanged();

			// Success means Detected, a missing chip means NotDetected, and any other result means
			// Unavailable.
			return result == NfcResult.Ok
				? InterfaceConnectionStatus.Detected
				: (result == NfcResult.NfcChipNotAvailable
					? InterfaceConnectionStatus.NotDetected
					: InterfaceConnectionStatus.Unavailable);

		}

		/// <summary>
		/// Disconnect the communication layer from NFC readers
		/// </summary>
		/// <returns>True if successfuly disconnected</returns>
		public bool Disconnect()
		{
			// Disconnect leaves _selectedReader in place, so a later Connect uses the same reader
			// again.
			var result = _adapter.StopCurrentCommunication();

			OnConnectionStatusChanged();

			return result;
		}

		/// <summary>
		/// Informs the communication layer to possibly abort the current communication
		/// </summary>
		/// <param name="abort">Possible values: true =&gt; abort, false =&gt; don't abort</param>
		public void AbortCommunication(bool abort)
		{
			//nothing to do here, because this implementation is synchronous 
		}

		/// <summary>
		/// Returns the connection status.
		/// </summary>
		/// <returns>Whether communication layer and the nfc reader are connected or not.</returns>
		public ConnectionStatus GetConnectionStatus()
		{
			// With a reader selected, the status carries the application name and reader id;
			// without one both are empty strings.
			return _selectedReader != null
				? new ConnectionStatus(
					_adapter.IsReaderSelected()
						? InterfaceConnectionStatus.Detected
						: InterfaceConnectionStatus.Unavailable, GetApplication(), _selectedReader.UniqueId)
				: new ConnectionStatus(
					_adapter.IsReaderSelected()
						? InterfaceConnectionStatus.Detected
						: InterfaceConnectionStatus.Unavailable, string.Empty, string.Empty);
		}

		/// <summary>
		/// Disposes the dll.
		/// </summary>
		public void Dispose()
		{
			// Only the event subscriptions are released; the adapter and the memory manager are
			// not disposed here.
			UnsubscribeToEvents();
		}

		/// <summary>
		/// Checks if the current node requires some user action before communication is possible and returns the connect page title and description if true
		/// </summary>
		/// <param name="node">The current network node</param>
		/// <param name="header">The message header string</param>
		/// <param name="text">The message to ask for user type</param>
		/// <returns>True if user action is required, false otherwise</returns>
		public bool InitializationRequiresUserAction(NetworkNode node, out string header, out string text)
		{
			header = Strings.ResourceMessage23;
			text = Strings.ResourceMessage24;


			// Only a selected LCN9630 lets communication go ahead without a user action.
			return !_adapter.IsLCN9630Selected();
		}

		/// <summary>
		/// Determines whether the given node needs to be initialized before any communication.
		/// </summary>
		/// <param name="node">Node</param>
		/// <returns>True if the node needs initialization, false if not.</returns>
		public bool InitializationRequired(NetworkNode node)
		{
			return true;
		}

		/// <summary>
		/// Initializes the communication for the given node
		/// </summary>
		/// <param name="node">The chip to initialize communication with</param>
		/// <param name="status">The read/write status to initialize with</param>
		/// <param name="setFactoryMode">This parameter is not used in SNFC</param>
		public void InitializeCommunication(NetworkNode node, ReadWriteStatus status, bool setFactoryMode = true)
		{
			// Native SNFC readers skip the polling and dirty-byte checks and go straight to
			// reading the OWP capabilities, starting from an unsuccessful status.
			if (_adapter.IsNativeSnfcReader())
			{
				InitializeCommunication(node, new StatusEventArgs(false, false), status);
				return;
			}

			var sw = Stopwatch.StartNew();
			// The flag is cleared on entry, so an abort requested before this call has no effect.
			_cancellationToken.IsCancellationRequested = false;

			var success = false;

			// Elapsed.Seconds is only the seconds part of the elapsed time and wraps after 59. A
			// Timeout of 0 still allows the whole first second, which is compared as 0 <= 0.
			while (sw.Elapsed.Seconds <= _memoryManager.Timeout)
			{
				if (_cancellationToken.IsCancellationRequested)
					break;

				// Polls until the LCN9630 reader opens and the layout can be read. Other readers
				// never succeed here and simply run until the timeout.
				if (_adapter.InitializeCommunication() == NfcResult.Ok && _adapter.IsLCN9630Selected())
				{
					var result = _memoryManager.ReadMemoryBankLayout();
					success = result.HasValue;

					if (success)
					{
						// Example: layout 3 or higher supports sub memory banks; layout 1 is OWP
						// and every other value is Multi1.
						node.SupportsSubMemoryBanks = result.Value >= 3;
						node.MemorybankType = result.Value == 1 ? MemorybankType.Owp : MemorybankType.Multi1;
						break;
					}
				}
				// A short sleep so the polling loop does not use a whole core.
				Thread.Sleep(1);
			}
			sw.Stop();

			// Runs after the loop whether polling succeeded, timed out or was cancelled.
			_memoryManager.InitializeCommunication();

			StatusEventArgs eventArgs = new StatusEventArgs(success, _cancellationToken.IsCancellationRequested);

			// Dirty bytes are checked only for a successful write session; a failed check replaces
			// the result with a Failed status.
			if (success && status.Equals(ReadWriteStatus.Write) && !_memoryManager.ValidateMultiOneDirtyBytes(node, out var dirtyBytesFound))
			{
				eventArgs = new InitializeFinalizeStatusEventArgs(StatusResultValue.Failed, dirtyBytesFound, false);
			}
			InitializeCommunication(node, eventArgs, status);
		}
		

		/// <summary>
		/// Finalizes the communication with the given node
		/// </summary>
		/// <param name="node">The chip to finalize communication with</param>
		public void FinalizeCommunication(NetworkNode node)
		{
			// Dirty bits are cleared only when this write succeeds; otherwise the status reports
			// plain failure without dirty byte data.
			var writeResult = _memoryManager.WriteDirtyBits();
			var result = writeResult.Result;

			StatusEventArgs eventArgs = new StatusEventArgs(result.Equals(ResultValue.Success), false);

			if (writeResult.Result == ResultValue.Success)
			{
				var unsetDirtyBitsResult = _memoryManager.UnsetMultiOneDirtyBits(node);
				var dirtyBytesValid = _memoryManager.ValidateMultiOneDirtyBytes(node, out var dirtyBytesFound);
				result = unsetDirtyBitsResult.Result;

				// The non-short-circuit & makes sure both the unset and the validation results
				// count, since both calls already ran.
				var success = result.Equals(ResultValue.Success) & dirtyBytesValid;

				eventArgs = new InitializeFinalizeStatusEventArgs(success ? StatusResultValue.Success : StatusResultValue.Failed, dirtyBytesFound, false);
			}

			OnCommFinalizationDone(eventArgs);
		}

		/// <summary>
		/// Handle the request to abort any pending communication between the MB and the communication layer
		/// </summary>
		public void AbortInitialization()
		{
			// Checked by the polling loop in InitializeCommunication on each pass; it has no
			// effect on a Send that is already running.
			_cancellationToken.IsCancellationRequested = true;
		}

		/// <summary>
		/// Whenever the user changes the interface or the port this function has to be called in order to
		/// update the settings table in the dll.
		/// </summary>
		/// <param name="interfaceStr">Interface to be used.</param>
		/// <param name="port">Port, which interface is going to use.</param>
		/// <returns>CommunicationSetting with the desired port and interface connected, otherwise empty CommunicationSetting.</returns>
		public CommunicationSetting ChangeInterfaceAndPortInSettings(string interfaceStr, string port)
		{
			var setting = new CommunicationSetting();

			#region Find interface by name that was selected by the user

			ItemValue selectedInterface = null;
			// The break leaves only the inner loop, so a match in a later value replaces an
			// earlier one.
			foreach (var value in Settings.Groups[0].Values)
			{
				foreach (var item in value.Items)
				{
					if (item.Name != interfaceStr)
						continue;

					selectedInterface = item;
					break;
				}
			}
			#endregion

			// An unknown interface yields a setting with no groups, which makes the settings
			// setter return without changes.
			if (selectedInterface == null)
				return setting;

			#region Create new setting for first group

			var settingsGroup = new ItemValue
			{
				ItemType = SettingsType.Multi,
				Name = "Interface",
				Value = "CR95HF Emulator",
				ChosenValue = selectedInterface,
				Items = new[] { selectedInterface }
			};

			#region Update values and chosen commValues
			// Change first sub item which have only one more sub item(a faked CR95HF interface).
			if (selectedInterface.Items?.Length == 1)
			{
				// Only an interface with exactly one sub-item gets a chosen value; with a single
				// port that port is chosen, otherwise the port matching the name given.
				selectedInterface.ChosenValue = selectedInterface.Items[0];

				if (selectedInterface.ChosenValue.Items != null)
				{
					if (selectedInterface.ChosenValue.Items.Length == 1)
						selectedInterface.ChosenValue.ChosenValue =
							selectedInterface.ChosenValue.Items[0];
					else if (selectedInterface.ChosenValue.Items.Length > 1)
						foreach (var item in selectedInterface.ChosenValue.Items)
							if (item.Name == port)
							{
								selectedInterface.ChosenValue.ChosenValue = item;
								break;
							}
				}
			}
			#endregion

			#endregion

			#region Create a new setting with one group and add the new ItemValue from above

			// Mirrors the one-group, one-value layout of GetSettings, because the settings setter
			// reads Groups[0].Values[0].
			var generalGroup = new SettingsGroup
			{
				Name = "Settings",
				Values = new[] { settingsGroup }
			};
			setting.Groups = new[] { generalGroup };

			#endregion

			return setting;
		}

		/// <summary>
		/// Sets the memorybanks in the dirty bits register to be read or written
		/// </summary>
		/// <param name="node">Node the memorybanks are on</param>
		/// <param name="memorybankIds">List of the memorybanks to set</param>
		/// <param name="writableMemoryBanks">List of the memorybanks that may be written</param>
		/// <returns>Returns an instance of the result enum which informs whether the operation has succeeded</returns>
		public Result SetMemorybanksToWrite(NetworkNode node, List<ushort> memorybankIds, List<ushort> writableMemoryBanks)
		{
			// The writable banks are saved before the dirty bits are set, so the memory manager
			// already has them when it sets the bits.
			_memoryManager.SaveWritableMemoryBanks(writableMemoryBanks);

			var result = _memoryManager.SetMultiOneDirtyBits(node, memorybankIds);

			return NfcExtensions.ToCommResult(result.Result);
		}

		/// <summary>
		/// Whether multi1 devices are supported
		/// </summary>
		/// <returns>TRUE if multi1 devices are supported, FALSE otherwise</returns>
		public bool DirtyBytesSupported()
		{
			return true;
		}

		/// <summary>
		/// Makes sure the virtual device can be opened and initializes read/write communciation
		/// </summary>
		/// <param name="node">Node to initialize</param>
		/// <param name="eventArgs">Result of Initialize operation</param>
		/// <param name="status">Status to initialize with</param>
		private void InitializeCommunication(NetworkNode node, StatusEventArgs eventArgs, ReadWriteStatus status)
		{
			// A failed pre-check reports completion at once without reading the capabilities.
			if (!eventArgs.Result)
            {
                OnCommInitializationDone(this, eventArgs);
                return;
            }
            
			_memoryManager.ReadOwpCapabilities(node, status);
		}

		/// <summary>
		/// This function handles the even of reading owp capabilities
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="eventArgs">The result of the initialization</param>
		private void OnCommInitializationDone(object sender, StatusEventArgs eventArgs)
		{
			CommInitializationDone?.Invoke(this, eventArgs);
		}

		/// <summary>
		/// Sends the event if the finalization is done.
		/// </summary>
		/// <param name="eventArgs">The parameters needed by the event.</param>
		private void OnCommFinalizationDone(StatusEventArgs eventArgs)
		{
			CommFinalizationDone?.Invoke(this, eventArgs);
		}


		#region Events

		/// <summary>
		/// Raise the NewMessagesReceived event.
		/// </summary>
		private void OnMessageReceivedEvent()
		{
			MessageReceivedEvent?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Connection status was changed
		/// </summary>
		private void OnConnectionStatusChanged()
		{
			ConnectionStatusChanged?.Invoke(this, new ConnectionEventArgs(GetConnectionStatus().InterfaceConnectionStatus));
		}
		#endregion

		#region Settings
		/// <summary>
		/// Method to construct the settings used to select the reader
		/// </summary>
		/// <param name="settings">Setting obtained after user modification</param>
		private void UpdateSettingsWithPropertyDictionaryEntries(CommunicationSetting settings)
		{
			// Emptying _selectedReader only after this check keeps the current reader when the
			// groups are empty.
			if (!settings.Groups.Any())
				return;

			_selectedReader = null;

			// With no chosen value the selection stays empty, so the next Connect returns
			// Unavailable.
			if (settings.Groups[0].Values[0].ChosenValue == null)
				return;

			// Value "1" is the marker GetSettings gives the SNFC entry. _readers must have been
			// filled by reading Settings first, or this throws.
			if (settings.Groups[0].Values[0].ChosenValue.Value == 1.ToString(CultureInfo.InvariantCulture))
				_selectedReader = _readers.FirstOrDefault(x => x.Type == NfcReaderType.SnfcReader);

			else if (settings.Groups[0].Values[0].ChosenValue.Value == NfcMessageStrings.ZentevikLCN9610HardwareName || 
				  settings.Groups[0].Values[0].ChosenValue.Value == NfcMessageStrings.ZentevikLCN9620HardwareName || 
				  settings.Groups[0].Values[0].ChosenValue.Value == NfcMessageStrings.ZentevikLCN9630HardwareName)
				_selectedReader = settings.Groups[0].Values[0].ChosenValue.Items[0].ChosenValue != null
					? _readers.FirstOrDefault(
						x => x.UniqueId.ToString(CultureInfo.InvariantCulture) ==
							settings.Groups[0].Values[0].ChosenValue.Items[0].ChosenValue.Value)
					: _readers.FirstOrDefault(x => x.ReaderName == settings.Groups[0].Values[0].ChosenValue.Value);

			else if (!string.IsNullOrEmpty(settings.Groups[0].Values[0].ChosenValue.Value))
				_selectedReader = settings.Groups[0].Values[0].ChosenValue.Items[0].ChosenValue != null
					? _readers.FirstOrDefault(x => x.UniqueId.ToString(CultureInfo.InvariantCulture) ==
						settings.Groups[0].Values[0].ChosenValue.Items[0].ChosenValue.Value)
					: _readers.FirstOrDefault(x => x.ReaderName == settings.Groups[0].Values[0].ChosenValue.Value);
		}



		/// <summary>
		/// This function returns the generated CommunicationSetting for the DLL. It has the following structure.
		/// - CommunicationSetting
		///		- Group 1
		///			- CR95HF or LCN9630 with ChosenValue default CR95HF or Unique Id of the reader or empty on failure
		///				- Reader 1 with Unique ID as value
		///					- Port with ChosenValue default '' i.e. empty string
		/// </summary>
		/// <returns>A generated CommunicationSetting with all the properties.</returns>
		private CommunicationSetting GetSettings()
		{
			var settings = new CommunicationSetting();
			var ports = new List<ItemValue>();

			// Rescans the hardware on every call and replaces the list that the settings setter
			// searches.
			_readers = NfcReaderDetection.GetConnectedReaders(_useSupportedReadersOnly);

			// The SNFC Reader is the fake CR95HF Element
			if (_readers.Any(x => x.Type == NfcReaderType.SnfcReader))
				ports.Add(new ItemValue
				{
					ItemType = SettingsType.Multi,
					Name = NfcMessageStrings.CR95HF,
					Value = 1.ToString(CultureInfo.InvariantCulture),
					ChosenValue = null
				});

			// At least one CRReader connected
			// The CRReader is the LCN9630 Element
			if (_readers.Any(x => x.Type == NfcReaderType.PcscReaderCR95HFBased))
			{
				foreach (var reader in _readers.Where(x => x.Type == NfcReaderType.PcscReaderCR95HFBased))
				{
					ItemValue readerElement = new ItemValue { Name = reader.UniqueId, Value = reader.UniqueId };

					// One entry per reader name; several readers with the same name are grouped
					// under that entry.
					if (ports.All(x => x.Name != reader.ReaderName))
					{
						// Add the Reader
						var lcN9630ReaderElement = new ItemValue { ItemType = SettingsType.Multi, Name = reader.ReaderName, Value = reader.ReaderName, ChosenValue = null };

						var placeholder = new ItemValue
						{
							ItemType = SettingsType.Multi,
							Name = "No ports available",
							Value = string.Empty
						};

						// The placeholder is the entry that receives the unique ids below, so its
						// text appears as a parent item, not as a port.
						lcN9630ReaderElement.Items = new[] { placeholder };

						ports.Add(lcN9630ReaderElement);
					}

					// Since that struct must have been created above, the first is fine
					ItemValue readerEntry = ports.First(i => i.Name == reader.ReaderName).Items.First();

					// Must be possible to access subentries, because that element was just created
					var currentSubentries = readerEntry.Items == null ? new List<ItemValue>() : readerEntry.Items.ToList();


					// Example: two readers with the same name give one entry whose placeholder
					// holds both unique ids.
					currentSubentries.Add(readerElement);

					readerEntry.Items = currentSubentries.ToArray();
				}
			}

			ItemValue portsGroup = new ItemValue
			{
				Name = "Interface",
				ItemType = SettingsType.Multi,
				Value = "CR95HF Emulator",
				Items = ports.ToArray()
					
			};

			// Callers rely on this layout of one group and one value holding the interfaces.
			settings.Groups = new[] { new SettingsGroup { Name = "Settings", Values = new[] { portsGroup } } };
			return settings;
		}
		#endregion

		#endregion

		#region PlatformFunctions Wrappers / Event Handling

		/// <summary>
		/// DiscoveryDone Event to be fired
		/// </summary>
		public event EventHandler<DiscoverResultEventArgs> DiscoveryDone;

		/// <summary>
		/// Event for DiscoverStatusEvent
		/// </summary>
		public event EventHandler<DiscoverStatusEventArgs> DiscoverStatusEvent;

		/// <summary>
		/// Event for IdentifyDone
		/// </summary>
		public event EventHandler<IdentifyResultEventArgs> IdentifyDone;

        /// <summary>
 		/// Event for IdentifyStatusEvent
 		/// </summary>
        public event EventHandler<IdentifyStatusEventArgs> IdentifyStatusEvent;

		/// <summary>
		/// Returns whether the abort is supported or not (always false for NFC)
		/// </summary>
		/// <returns>False since this method is not supported for NFC</returns>
		public bool AbortDiscover()
		{
			// Returns false even though AbortSupported below returns true.
			return false;
		}

		/// <summary>
		/// Returns whether abort is supported or not (always false for NFC)
		/// </summary>
		/// <returns>False since this method is not supported for NFC</returns>
		public bool AbortIdentify()
		{
			return false;
		}

		/// <summary>
		/// Always returns true since aborting is supported.
		/// </summary>
		/// <returns>True since it is supported</returns>
		public bool AbortSupported()
		{
			return true;
		}

		/// <summary>
		/// Discover method to discover the NFC tags in RF range of the NFC reader
		/// </summary>
		/// <param name="rootNode">The root node is the start node to base the discover of the NFC chips</param>
		public void Discover(NetworkNode rootNode)
		{
			_discover.DiscoverDevices(rootNode);
		}


		/// <summary>
		/// Identify method to identify the discovered the NFC tags
		/// </summary>
		/// <param name="rootNode">the root node is the start node to base the identify of the NFC chips</param>
		public void Identify(NetworkNode rootNode)
		{
			// The root node is not used; identify acts on what the last discover found.
			_discover.Identify();
		}

		/// <summary>
		/// Wrapper function to handle discover after done event
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The event arguments passed as an empty event argument</param>
		private void OnDiscoverAfterDiscoveryDone(object sender, EventArgs e)
		{
			RaiseDiscoveryDoneEvent();
		}

		/// <summary>
		/// Raise the DiscoverDone event.
		/// </summary>
		private void RaiseDiscoveryDoneEvent()
		{
			// Always reports Success, whatever the discover service actually found.
			DiscoveryDone?.Invoke(this, new DiscoverResultEventArgs(Status.Success));
		}
		/// <summary>
		/// Wrapper function to handle discover after identify done event
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The event arguments passed as an empty event argument</param>
		private void OnDiscoverAfterIdentifyDone(object sender, EventArgs e)
		{
			RaiseIdentifyDoneEvent();
		}
		/// <summary>
		/// Raise the IdentifyDone event.
		/// </summary>
		private void RaiseIdentifyDoneEvent()
		{
			IdentifyDone?.Invoke(this, new IdentifyResultEventArgs(Status.Success));
		}
		#endregion

		#region Node Properties

		/// <summary>
		/// The event to indicate that the properties of a node has changed
		/// </summary>
		public event EventHandler<EventArgs> NodePropertiesChanged;

		/// <summary>
		/// Read the properties of the node
		/// </summary>
		/// <param name="node">The node in question</param>
		public void ReadNodeProperties(NetworkNode node)
		{
			// Nodes without NFC node info are left unchanged and no event is raised.
			if (!(node.NodeInfo is NfcNodeInfo nodeInfo))
				return;

			// Cleared first so that a failed read leaves null and not a value from an earlier
			// read.
			nodeInfo.TwelveNumberedCode = null;
			nodeInfo.FirmwareRevision = null;
			var systemConfigResult = _memoryManager.GetMemoryBankVersions(node, 0xfffd, out var memoryBankId, out var versionId);

            if (systemConfigResult.Result == ResultValue.Success)
            {
                // A version not found in the database falls back to a fixed layout, memory bank 1
                // version 31.
                if (!_memoryBanksDatabaseHandler.CheckIfMemoryBankIsSupported(0xfffd, memoryBankId, versionId))
                {
                    memoryBankId = 1;
                    versionId = 31;
                }

                var getTwelveNumberedCodeParameterValues =
                     _memoryBanksDatabaseHandler.GetParameterValues(0xfffd, memoryBankId, versionId, "twelveNumberedCode");

                if (getTwelveNumberedCodeParameterValues != null)
                {
                    // Convert.ToByte throws if the offset or length from the database is greater
                    // than 255.
                    systemConfigResult = _memoryManager.ReadMemoryBank(node, 0xfffd,
                         Convert.ToByte(getTwelveNumberedCodeParameterValues.Offset),
                         Convert.ToByte(getTwelveNumberedCodeParameterValues.BytesToRead));

                    if (systemConfigResult.Result == ResultValue.Success)
                        nodeInfo.TwelveNumberedCode = systemConfigResult.Data;
                }

                var getFirmwareRevisionParameterValues =
                     _memoryBanksDatabaseHandler.GetParameterValues(0xfffd, memoryBankId, versionId, "firmwareRevisionFree7");

                if (getFirmwareRevisionParameterValues != null)
                {
                    systemConfigResult = _memoryManager.ReadMemoryBank(node, 0xfffd,
                        Convert.ToByte(getFirmwareRevisionParameterValues.Offset),
                        Convert.ToByte(getFirmwareRevisionParameterValues.BytesToRead));

                    // Example: data bytes 0x01 and 0x2A give revision 0x012A = 298. This assumes
                    // at least two bytes were returned.
                    if (systemConfigResult.Result == ResultValue.Success)
                        nodeInfo.FirmwareRevision = systemConfigResult.Data[0] << 8 | systemConfigResult.Data[1];
                }
            }

			// The MAC address is read even if the system config read failed; if it cannot be read,
			// the adapter's chip id is used instead.
			var prodIdResult = _memoryManager.ReadMemoryBank(node, MB_PRODUCT_IDENTIFICATION_MAC_ADDRESS, MAC_ADDRESS_ADDRESS, MAC_ADDRESS_LENGTH);

			nodeInfo.DeviceIdentifier = prodIdResult.Result == ResultValue.Success ? Utility.Conversion.ParseByteArrayToHexString(prodIdResult.Data) : _adapter.GetUniqueChipId();
			
			
			// PropertiesRead is set even when some reads failed, so callers must check each field
			// for null.
			nodeInfo.PropertiesRead = true;
			OnNodePropertiesChanged();
		}

		/// <summary>
		/// Return the serial number of the tag
		/// </summary>
		/// <param name="node">The current node</param>
		public string GetUniqueChipId(NetworkNode node)
        {
            return _adapter.GetUniqueChipId();
        }

		/// <summary>
		/// Indicate who this DLL can read node properties for
		/// </summary>
		/// <param name="node">The current node</param>
		/// <returns>Whether it is supported or not</returns>
		public bool SupportsPropertyReading(NetworkNode node)
		{
			// An exact type match, so subclasses of DeviceNode are not supported.
			return node.GetType() == typeof(DeviceNode);
		}

		/// <summary>
		/// Raise the update properties event.
		/// </summary>
		private void OnNodePropertiesChanged()
		{
			NodePropertiesChanged?.Invoke(this, new EventArgs());
		}
		#endregion
	}
}
