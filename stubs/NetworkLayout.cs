// Stand-in for the host's NetworkLayout assembly: the node tree that discover fills.
using System.Collections.Generic;

namespace NetworkLayout
{
    public enum ProtocolType { Unknown, NFC }

    public enum MemorybankType { Owp = 1, Multi1 = 2 }

    public enum DeviceType { Unknown, EIH4, EIH5, EIM7, UMI, USI }

    public enum DeviceTypeVersion : byte { EIH4 = 1, EIH5 = 2, EIM7 = 3, UMI = 4, USI = 5 }

    public class NetworkNode
    {
        public NetworkNode(ProtocolType type) => Type = type;

        public ProtocolType Type { get; }
        public string Name { get; set; }
        public object Address { get; set; }
        public object NodeInfo { get; set; }
        public MemorybankType MemorybankType { get; set; }
        public bool SupportsSubMemoryBanks { get; set; }
        public List<NetworkNode> Nodes { get; } = new List<NetworkNode>();

        public void AddNode(NetworkNode node) => Nodes.Add(node);

        public void ClearNodes() => Nodes.Clear();
    }

    public class DeviceNode : NetworkNode
    {
        public DeviceNode(ProtocolType type) : base(type) { }

        public bool NameRead { get; set; }
        public string Version { get; set; }
        public bool VersionRead { get; set; }
        public List<DeviceType> DeviceType { get; } = new List<DeviceType>();
    }

    public class NfcNodeInfo
    {
        public byte[] TwelveNumberedCode { get; set; }
        public int? FirmwareRevision { get; set; }
        public string DeviceIdentifier { get; set; }
        public bool PropertiesRead { get; set; }
        public DeviceType DeviceType { get; set; }
    }

    public class NullAddress { }
}
