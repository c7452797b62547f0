using NfcCommunication.NfcInterop;
using System;

namespace NfcCommunication
{
	/// <summary>
	/// The adapter interface that exposes all methods that are needed for the implementation in this library.
	/// </summary>
	internal interface NfcAdapter
	{
		#region Events

		/// <summary>
		/// Implement this event using the callback of the DLL function SetReadWriteCallback to get information when OWP operations start and end. No additional implementations are needed from that point.
		/// It should be high-level, so details like "Reading product identification", "Writing subcommand", etc.
		/// If that's not possible, AccessingNfcChip can be forwarded.
		/// </summary>
		event EventHandler<OwpAccessEventArgs> OwpAccessEvent;
		/// <summary>
		/// Raised with a log text from the adapter; the handler does not subscribe to it here, so
		/// any listener must attach directly to the adapter.
		/// </summary>
		event EventHandler<LogMessageEventArgs> LogMessageEvent;
		/// <summary>
		/// Raised without arguments; listeners must query the adapter for whatever state changed.
		/// </summary>
		event EventHandler UpdateEvent;
		/// <summary>
		/// Reports the progress of a discover run, separately from the identify status below, so
		/// listeners can tell the two phases apart.
		/// </summary>
		event EventHandler<CommunicationStatusEventArgs> AccessingDiscoverStatus;
		/// <summary>
		/// Reports the progress of an identify run that follows a discover.
		/// </summary>
		event EventHandler<CommunicationStatusEventArgs> AccessingIdentifyStatus;
		/// <summary>
		/// Raised when the set of detected readers changes, so a reader list built earlier may no
		/// longer match what is connected.
		/// </summary>
		event EventHandler<NfcReaderUpdateEventArgs> DetectedNfcReaderUpdate;
		#endregion

		#region Public methods - the adapter itself

		/// <summary>
		/// Method to determine if the currently selected reader is a Native SNFC reader
		/// </summary>
		/// <returns>TRUE, if the currently selected reader is a Native SNFC reader. FALSE otherwise</returns>
		bool IsNativeSnfcReader();

		/// <summary>
		/// Method that informs whether the selected reader is a LCN9630 reader or not (e.g. if it's a CR95HF reader).
		/// </summary>
		/// <returns>TRUE, if the selected reader is a LCN9630. FALSE otherwise.</returns>
		bool IsLCN9630Selected();

		/// <summary>
		/// Method that informs whether a reader is currently selected.
		/// </summary>
		/// <returns>TRUE, if a reader is selected. FALSE otherwise.</returns>
		bool IsReaderSelected();

		/// <summary>
		/// Gets the name of the application that belongs to the selected reader.
		/// </summary>
		/// <returns>The application name</returns>
		string GetApplicationName();

		/// <summary>
		/// Makes the objects of the library anew; the selected reader stays selected.
		/// </summary>
		void Initialize();

		/// <summary>
		/// Reads one block of the tag.
		/// </summary>
		/// <param name="block">The block number to read from.</param>
		/// <param name="nfcData">The data of the block.</param>
		/// <returns>The result of the read</returns>
		ResultValue ReadBlock(int block, out byte[] nfcData);

		/// <summary>
		/// Writes one block of the tag.
		/// </summary>
		/// <param name="block">The block number to write to.</param>
		/// <param name="value">The bytes to write.</param>
		/// <returns>The result of the write</returns>
		ResultValue WriteBlock(int block, byte[] value);

		/// <summary>
		/// Finds and selects the tag and reads its unique id.
		/// </summary>
		/// <returns>TRUE, if the unique id was read.</returns>
		bool SelectDevice();

		/// <summary>
		/// Passes the readable memorybank length of the tag header to the library.
		/// </summary>
		/// <param name="length">The readable memorybank length.</param>
		void SetReadableMemorybankLength(int length);

		/// <summary>
		/// Gets the maximum amount of bytes that the library reads in one block read.
		/// </summary>
		/// <returns>The readable memorybank length last passed to the library</returns>
		int GetMaxReadBlockBytesAmount();

		/// <summary>
		/// Checks whether a tag is in the field of the selected reader.
		/// </summary>
		/// <returns>TRUE, if a tag was found.</returns>
		bool DiscoverRfTag();

		/// <summary>
		/// Checks whether the library has locked onto the tag.
		/// </summary>
		/// <returns>TRUE, if the tag is selected.</returns>
		bool SelectRfTag();

		/// <summary>
		/// Reads one block of the tag during a discover.
		/// </summary>
		/// <param name="block">The block number to read from.</param>
		/// <param name="nfcData">The data of the block.</param>
		/// <returns>The result of the read</returns>
		ResultValue ReadRfTag(int block, out byte[] nfcData);

		#endregion

        #region Public methods - derived from PlatformFunctions

        /// <summary>
        /// Initializes the communication with the selected reader
        /// </summary>
        /// <returns>The result of the communication</returns>
        NfcResult InitializeCommunication();

		/// <summary>
		/// Stops the current communication
		/// </summary>
		/// <returns>TRUE if the communication was stopped</returns>
		bool StopCurrentCommunication();

		/// <summary>
		/// get all NFC readers connected
		/// </summary>
		/// <returns>list of NFC readers objects</returns>
		NfcReader[] GetAllConnectedReaders();

        /// <summary>
        /// Get the information of the NFC reader selected
        /// </summary>
        /// <returns>The information of the NFC reader selected</returns>
        NfcReader GetReaderSelected();

		/// <summary>
		/// Select which NFC reader is used out of all the NFC readers connected
		/// </summary>
		/// <param name="nfcReader">NFC reader to be used</param>
		void SetReaderToUse(NfcReader nfcReader);

		/// <summary>
		/// Method to ste all available readers 
		/// </summary>
		/// <param name="useSupportedReadersOnly">Not supported and unknown readers will be ignored if set to TRUE</param>
		void SetUseSupportedReadersOnly(bool useSupportedReadersOnly);

        /// <summary>
        /// Embeds a sub command for owp operations in the right place on the tag. Use a SnfcSubCommand package to create
        /// the byte array you provide here
        /// </summary>
        /// <param name="subCommand">the sub command for owp operations</param>
        /// <param name="commandLength">the length of the subCommand parameter. 4, 10, 14, 22</param>
        /// <param name="writeOption">add read after write</param>
        /// <param name="dcParam">the DC parameter that is used</param>
        /// <returns>the result of the write sub command operation (does nothing in case of a snfc tag)</returns>
        NfcResult WriteSubCommand(byte[] subCommand, int commandLength, OwpWriteOption writeOption, int dcParam);

        /// <summary>
        /// (P)NFC only. This function stops writing files on the tag. The MB only has to wait half a second to power off the tag when
        /// the flag is set. If set, the tag stays on.
        /// </summary>
        /// <param name="stayPowerOn"> Sets the flag that prevents the tag to shut down. </param>
        /// <returns>the result of the communication (does nothing in case of a snfc tag)</returns>
        NfcResult StayPowerOn(bool stayPowerOn);

		/// <summary>
		/// Checks if the NFC tag has been read completely which can be true or false.
		/// TRUE, if it has been read completely.
		/// FALSE, if it was not read completely.
		/// </summary>
		/// <returns>TRUE or FALSE, if the NFC tag was read or not</returns>
		bool GetIsRfTagRead();

		/// <summary>
		/// This function stops any NFC communication and then stops the running DLL function like
		/// if you click the cancel button
		/// </summary>
		void KillCommunication();

		/// <summary>
		/// Reset NFC reader and SNFC tag after killing communication
		/// </summary>
		/// <returns>the result of the communication</returns>
		NfcResult ResetCommunication();

		/// <summary>
		/// Sets the flag in the library whether discover is used or not
		/// </summary>
		/// <param name="setDiscoverFlag">Sets the flag of discover</param>
		void SetDiscoverFlag(bool setDiscoverFlag);

        /// <summary>
        /// Reads the version out of the DLL
        /// </summary>
        /// <returns>General string for DnP DLL</returns>
        string GetVersion();

		/// <summary>
		/// Reads the hardware version of the device
		/// </summary>
		/// <returns>The hardware version, if available</returns>
		byte? GetHardwareVersion();

		/// <summary>
		/// Reads the version out of the SnfcCommunication library
		/// </summary>
		/// <returns>General string for SnfcCommunication</returns>
		string GetSnfcLibraryVersion();

		/// <summary>
		/// Cancel the search for SNFC tag
		/// </summary>
		/// <returns>Returns the result of the communication</returns>
		NfcResult CancelWaitForTag();
		#endregion

		#region Public methods - NFC nodes

		/// <summary>
		/// Gets the count of the virtual devices that have been detected with a discover
		/// </summary>
		/// <returns>virtual devices count discovered</returns>
		int GetVirtualDevicesCount();

		/// <summary>
		/// Gets the list of Virtual devices that have been detected in a discover
		/// </summary>
		/// <returns>virtual devices List attached to a discover command</returns>
		TagElement[] GetVirtualDeviceList();

		/// <summary>
		/// Gets the serial number of the tag
		/// </summary>
		/// <returns>The serial number of the tag</returns>
		string GetUniqueChipId();

		#endregion
	}
}
