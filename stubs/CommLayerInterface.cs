// Stand-in for the host's CommLayerInterface assembly: the interfaces, messages, settings and
// event arguments that the communication layer offers the host.
using System;
using System.Collections.Generic;
using DeviceLayerInterface;
using NetworkLayout;

namespace CommLayerInterface
{
    public interface ICommHandler
    {
        event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;
        event EventHandler<LogEventArgs> LogMessageEvent;
        event EventHandler MessageReceivedEvent;
        event EventHandler<StringEventArgs> UpdateProgress;
        CommunicationSetting Settings { get; set; }
        bool SniffingAvailable { get; }
        bool IsUsbInterfaceDetected();
        ItemValue[] GetConnectedPorts();
        bool FindSelectedPort(string selectedPort, string selectedInterface);
        ItemValue GetFirstConnectedInterface();
        ItemValue GetPortOfFirstConnectedInterface();
        bool CanCommunicateWithNetworkNode(NetworkNode node);
        VirtualDeviceProperties GetVirtualDeviceProperties();
        void Send(CommunicationMessage message);
        CommunicationMessage GetLastMessage();
        Commands GetCommands();
        List<string> GetDeviceAddresses();
        string GetApplication();
        string GetApplicationUniqueId();
        string GetVersion();
        byte? GetHardwareVersion();
        void ShowSettingsWindow();
        InterfaceConnectionStatus Connect();
        bool Disconnect();
        void AbortCommunication(bool abort);
        ConnectionStatus GetConnectionStatus();
        CommunicationSetting ChangeInterfaceAndPortInSettings(string interfaceStr, string port);
    }

    public interface ICommInitialization
    {
        event EventHandler<StatusEventArgs> CommInitializationDone;
        event EventHandler<StatusEventArgs> CommFinalizationDone;
        bool AbortInitializationSupported { get; }
        bool InitializationRequiresUserAction(NetworkNode node, out string header, out string text);
        bool InitializationRequired(NetworkNode node);
        void InitializeCommunication(NetworkNode node, ReadWriteStatus status, bool setFactoryMode = true);
        void FinalizeCommunication(NetworkNode node);
        void AbortInitialization();
    }

    public interface IDirtyBytes
    {
        Result SetMemorybanksToWrite(NetworkNode node, List<ushort> memorybankIds, List<ushort> writableMemoryBanks);
        bool DirtyBytesSupported();
    }

    public interface IDiscover
    {
        event EventHandler<DiscoverResultEventArgs> DiscoveryDone;
        event EventHandler<DiscoverStatusEventArgs> DiscoverStatusEvent;
        event EventHandler<IdentifyResultEventArgs> IdentifyDone;
        event EventHandler<IdentifyStatusEventArgs> IdentifyStatusEvent;
        bool AbortDiscover();
        bool AbortIdentify();
        bool AbortSupported();
        void Discover(NetworkNode rootNode);
        void Identify(NetworkNode rootNode);
    }

    public interface INodeProperties
    {
        event EventHandler<EventArgs> NodePropertiesChanged;
        void ReadNodeProperties(NetworkNode node);
        string GetUniqueChipId(NetworkNode node);
        bool SupportsPropertyReading(NetworkNode node);
    }

    public enum CommunicationMessageType { Read, Write }

    public enum Result { Success, CommandFailed, NoData, CommunicationError, DirtyBitError, NoDeviceFound, NfcChipNotAvailable }

    public enum ReadWriteStatus { Unknown, Read, Write }

    public enum StatusResultValue { Success, Failed }

    public enum InterfaceConnectionStatus { Detected, NotDetected, Unavailable }

    public enum SettingsType { Multi }

    public enum Status { Success }

    public enum UsbDeviceIds : ushort
    {
        ElevenIecVid = 0x0E11, ElevenIecPid = 0x1EC1,
        T5UsbNfcVid = 0x0E75, T5UsbNfcPid = 0x75FC,
        WarpArmVid = 0x0EA4, WarpArmPid = 0xA4A4
    }

    public class CommunicationMessage
    {
        public NetworkNode Node { get; set; }
        public CommunicationMessageType Type { get; set; }
        public ushort DC { get; set; }
        public byte Addr { get; set; }
        public byte NrOfBytes { get; set; }
        public byte[] Data { get; set; }
        public Result Result { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(bool result, bool cancelled)
        {
            Result = result;
            Cancelled = cancelled;
        }

        public bool Result { get; }
        public bool Cancelled { get; }
    }

    public class InitializeFinalizeStatusEventArgs : StatusEventArgs
    {
        public InitializeFinalizeStatusEventArgs(StatusResultValue status, List<ushort> dirtyMemoryBanks, bool cancelled)
            : base(status == StatusResultValue.Success, cancelled)
        {
            Status = status;
            DirtyMemoryBanks = dirtyMemoryBanks;
        }

        public StatusResultValue Status { get; }
        public List<ushort> DirtyMemoryBanks { get; }
    }

    public class OwpInitializeEventArgs : StatusEventArgs
    {
        public OwpInitializeEventArgs(bool result, FeatureResult featureResult, bool cancelled) : base(result, cancelled)
        {
            FeatureResult = featureResult;
        }

        public FeatureResult FeatureResult { get; set; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(InterfaceConnectionStatus status) => Status = status;
        public InterfaceConnectionStatus Status { get; }
    }

    public class ConnectionStatus
    {
        public ConnectionStatus(InterfaceConnectionStatus status, string application, string uniqueId)
        {
            InterfaceConnectionStatus = status;
            Application = application;
            UniqueId = uniqueId;
        }

        public InterfaceConnectionStatus InterfaceConnectionStatus { get; }
        public string Application { get; }
        public string UniqueId { get; }
    }

    public class CommunicationSetting
    {
        public SettingsGroup[] Groups { get; set; } = new SettingsGroup[0];
    }

    public class SettingsGroup
    {
        public string Name { get; set; }
        public ItemValue[] Values { get; set; }
    }

    public class ItemValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public SettingsType ItemType { get; set; }
        public ItemValue ChosenValue { get; set; }
        public ItemValue[] Items { get; set; }
    }

    public class VirtualDeviceProperties
    {
        public VirtualDeviceProperties(params bool[] properties) => Properties = properties;
        public bool[] Properties { get; }
    }

    public class Commands { }

    public class DiscoverResultEventArgs : EventArgs
    {
        public DiscoverResultEventArgs(Status status) => Status = status;
        public Status Status { get; }
    }

    public class IdentifyResultEventArgs : EventArgs
    {
        public IdentifyResultEventArgs(Status status) => Status = status;
        public Status Status { get; }
    }

    public class DiscoverStatusEventArgs : EventArgs { }

    public class IdentifyStatusEventArgs : EventArgs { }

    public class LogEventArgs : EventArgs { }

    public class StringEventArgs : EventArgs { }

    /// <summary>
    /// The host's memory bank numbering rule is not knowable here: the number passes unchanged.
    /// </summary>
    public static class MemoryBankConverter
    {
        public static ushort ConvertMemorybankNumber(ushort memorybankNumber, bool toDevice, bool supportsSubMemoryBanks) => memorybankNumber;
    }
}
