// Stand-in for the NFC reader driver and its native library (a device): it simulates the attached
// readers and one tag from the plain text file that the environment variable NFC_SIMULATION_FILE
// names. Block reads and writes act on the tag's memory, and writes are saved back to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NfcCommunication.NfcInterop
{
    public enum NfcResult { Ok = 0, Unknown, CommunicationError, ProtocolError, SecurityError, DataError, FirmwareMismatch, ConnectionError, DllNotInitialized, NfcChipNotAvailable }

    public enum NfcReaderType { Unknown, SnfcReader, PcscReaderCR95HFBased }

    public enum OwpWriteOption { None }

    public static class NfcMessageStrings
    {
        public const string CR95HF = "CR95HF";
        public const string ZentevikLCN9610HardwareName = "Zentevik LCN9610";
        public const string ZentevikLCN9620HardwareName = "Zentevik LCN9620";
        public const string ZentevikLCN9630HardwareName = "Zentevik LCN9630";
    }

    public class NfcReader
    {
        public NfcReaderType Type { get; set; }
        public string ReaderName { get; set; }
        public string UniqueId { get; set; }
        public bool IsSupported { get; set; }
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
    }

    public class TagElement { }

    public class OwpAccessEventArgs : EventArgs { }

    public class LogMessageEventArgs : EventArgs { }

    public class CommunicationStatusEventArgs : EventArgs { }

    public class NfcReaderUpdateEventArgs : EventArgs { }

    public static class NfcReaderDetection
    {
        public static List<NfcReader> GetConnectedReaders(bool useSupportedReadersOnly) =>
            Simulation.Load().Readers.Where(r => r.IsSupported || !useSupportedReadersOnly).ToList();
    }

    public static class NativeNfc
    {
        private const int BYTES_PER_BLOCK = 4;
        private static string _readerUniqueId;
        private static string _readerName;
        private static int _readableLength;

        public static void SetNfcReader(string uniqueId, string readerName)
        {
            _readerUniqueId = uniqueId;
            _readerName = readerName;
        }

        public static void SetOdmId(int readableLength) => _readableLength = readableLength;

        public static int GetMaxReadBlockBytesAmount() => _readableLength;

        public static void CreateObjects() => _readableLength = 0;

        public static int GetNfcReaders() => (int)NfcResult.Ok;

        public static int NfcEstablish()
        {
            var simulation = Simulation.Load();
            if (!ReaderAttached(simulation)) return (int)NfcResult.ConnectionError;
            return (int)(simulation.Tag == null ? NfcResult.NfcChipNotAvailable : NfcResult.Ok);
        }

        public static int NfcCheckConnection() => ReaderAttached(Simulation.Load()) ? 1 : 0;

        public static int NfcFoundCard() => TagInField(Simulation.Load()) == null ? 0 : 1;

        public static int NfcLocked() => NfcFoundCard();

        public static byte ReadDeviceUid(StringBuilder uid, out int length)
        {
            var tag = TagInField(Simulation.Load());
            uid.Append(tag?.Uid);
            length = uid.Length;
            return (byte)(tag == null ? 0 : 1);
        }

        public static void GetDeviceFirmwareVersion(StringBuilder version) => version.Append(typeof(NativeNfc).Assembly.GetName().Version);

        public static void GetDeviceHardwareVersion(StringBuilder version) => version.Append(typeof(NativeNfc).Assembly.GetName().Version.Major);

        public static int GetDeviceHardwareVersion(out byte version)
        {
            version = (byte)typeof(NativeNfc).Assembly.GetName().Version.Major;
            return (int)NfcResult.Ok;
        }

        public static void GetDeviceProductVersion(StringBuilder product) => product.Append(_readerName);

        public static int ReadTag(int block, StringBuilder data)
        {
            var tag = TagInField(Simulation.Load());
            if (tag == null) return (int)NfcResult.CommunicationError;
            if (block < 0 || (block + 1) * BYTES_PER_BLOCK > tag.Memory.Length) return (int)NfcResult.DataError;
            data.Append(Convert.ToHexString(tag.Memory, block * BYTES_PER_BLOCK, BYTES_PER_BLOCK));
            return (int)NfcResult.Ok;
        }

        public static int WriteTag(int block, string hexData)
        {
            var simulation = Simulation.Load();
            var tag = TagInField(simulation);
            if (tag == null) return (int)NfcResult.CommunicationError;
            var bytes = Convert.FromHexString(hexData);
            if (block < 0 || bytes.Length != BYTES_PER_BLOCK || (block + 1) * BYTES_PER_BLOCK > tag.Memory.Length) return (int)NfcResult.DataError;
            bytes.CopyTo(tag.Memory, block * BYTES_PER_BLOCK);
            simulation.Save();
            return (int)NfcResult.Ok;
        }

        private static bool ReaderAttached(Simulation simulation) =>
            simulation.Readers.Any(r => r.UniqueId == _readerUniqueId && r.ReaderName == _readerName);

        private static SimulatedTag TagInField(Simulation simulation) => ReaderAttached(simulation) ? simulation.Tag : null;
    }

    internal class SimulatedTag
    {
        public string Uid { get; set; }
        public bool SupportsOwp { get; set; }
        public byte[] Memory { get; set; }
    }

    /// <summary>
    /// The simulation file, one item a line:
    ///   reader: type; name; unique id; supported|unsupported; vendor id:product id (hex)
    ///   tag: uid; owp|noowp
    ///   memory: the tag's memory as hex bytes from address 0, over as many lines as needed
    /// Text after # is a comment. No file: no readers; no tag line: no card.
    /// </summary>
    internal class Simulation
    {
        private const string MEMORY = "memory";
        private const int BYTES_PER_LINE = 16;
        private string _path;

        public List<NfcReader> Readers { get; } = new List<NfcReader>();
        public SimulatedTag Tag { get; private set; }

        public static Simulation Load()
        {
            var simulation = new Simulation { _path = Environment.GetEnvironmentVariable("NFC_SIMULATION_FILE") };
            if (string.IsNullOrEmpty(simulation._path) || !File.Exists(simulation._path)) return simulation;
            var memory = new StringBuilder();
            foreach (var line in File.ReadLines(simulation._path).Select(l => l.Split('#')[0].Split(':', 2)).Where(l => l.Length == 2))
            {
                var fields = line[1].Split(';').Select(f => f.Trim()).ToArray();
                switch (line[0].Trim())
                {
                    case "reader":
                        var usb = fields[4].Split(':');
                        simulation.Readers.Add(new NfcReader
                        {
                            Type = Enum.Parse<NfcReaderType>(fields[0]),
                            ReaderName = fields[1],
                            UniqueId = fields[2],
                            IsSupported = fields[3] == "supported",
                            VendorId = Convert.ToUInt16(usb[0], 16),
                            ProductId = Convert.ToUInt16(usb[1], 16)
                        });
                        break;
                    case "tag":
                        simulation.Tag = new SimulatedTag { Uid = fields[0], SupportsOwp = fields[1] == "owp" };
                        break;
                    case MEMORY:
                        memory.Append(fields[0].Replace(" ", string.Empty));
                        break;
                }
            }
            if (simulation.Tag != null) simulation.Tag.Memory = Convert.FromHexString(memory.ToString());
            return simulation;
        }

        /// <summary>Writes the tag's memory back to the file, as a tag keeps what is written.</summary>
        public void Save()
        {
            var lines = File.ReadLines(_path).Where(l => !l.TrimStart().StartsWith(MEMORY + ":")).ToList();
            for (int i = 0; i < Tag.Memory.Length; i += BYTES_PER_LINE)
            {
                var bytes = Tag.Memory.Skip(i).Take(BYTES_PER_LINE).Select(b => b.ToString("X2"));
                lines.Add(MEMORY + ": " + string.Join(" ", bytes));
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
