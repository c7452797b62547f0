using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NfcCommunication.NfcInterop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Writes a simulation file with three readers and a tag of the given header version; bank i starts at
/// 256 + 64 i, the last one ends the tag, its data bytes count up from i and its version 5 dirty bit is i + 8. Versions 4 and 5 give a readable length of 64; tables longer than sector 1 go on in two chunks at 40 and 80.
/// </summary>
internal sealed class TagFile
{
    internal const string Lcn = NfcMessageStrings.ZentevikLCN9630HardwareName;
    internal const int Sector1 = 128, DirtyBits = Sector1 + 124, DataStart = 256, Slot = 64;
    internal static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nfc-tests.sim");
    internal readonly byte[] Memory;
    internal readonly int Version;

    internal TagFile(int version, params (ushort Id, byte Last, byte Version)[] banks)
    {
        Version = version;
        Memory = new byte[DataStart + banks.Length * Slot];
        int size = version == 5 ? 7 : 6, max = version == 5 ? 16 : 19;
        var entries = banks.Select((b, i) => Entry(size, b.Id >> 8, b.Id & 0xFF, (DataStart + Slot * i) >> 8, (DataStart + Slot * i) & 0xFF, b.Last, b.Version, i + 8)).ToList();
        for (int i = 0; i < Memory.Length - DataStart; i++) Memory[DataStart + i] = (byte)(i / Slot + i % Slot);
        Memory[Sector1 + 1] = (byte)version;
        Memory[Sector1 + 3] = (byte)banks.Length;
        if (version >= 4) Memory[Sector1 + 8] = Slot;
        var table = entries;
        if (banks.Length > max && version >= 4)
        {
            int rest = banks.Length - max;
            table = entries.Take(max - 1).Append(Entry(size, 0xFE, 0, 0, 40, 2 * size + 3, 0, 0)).ToList();
            Put(40, entries[max - 1].Concat(Entry(size, 0xFE, 0, 0, 80, rest * size + 3, 0, 0)));
            Put(80, entries.Skip(max).SelectMany(e => e));
        }
        Put(Sector1 + 10, table.Take(max).SelectMany(e => e));
        Put(DirtyBits, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        Memory[Sector1] = (byte)(new[] { 1, 2, 3, 8, 9 }.Sum(k => Memory[Sector1 + k]) + entries.Sum(e => e.Sum(b => b)));
    }

    /// <summary>The identification, system configuration and DALI banks of a device.</summary>
    internal static TagFile Device(int version)
    {
        var tag = new TagFile(version, (0x6437, 56, 1), (0xFFFD, 31, 1), (0x0100, 16, 2));
        int bank = DataStart - (version == 1 ? 3 : 5);
        tag.Put(bank + 5, "NFC Driver 35W\0\0"u8.ToArray().Concat(new byte[] { 12, 3, 4 }));
        tag.Put(bank + Slot + 5, new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0x12, 0x01, 0x2A });
        return tag;
    }

    internal static byte[] Entry(int size, params int[] bytes) => bytes.Take(size).Select(b => (byte)b).ToArray();

    internal void Put(int address, IEnumerable<byte> bytes) => bytes.ToArray().CopyTo(Memory, address);

    internal TagFile Save(bool withTag = true, string usb = "0E75:75FC")
    {
        var lines = new List<string>
        {
            $"reader: PcscReaderCR95HFBased; {Lcn}; 1001; supported; {usb}",
            $"reader: PcscReaderCR95HFBased; {Lcn}; 1002; supported; {usb}",
            "reader: SnfcReader; CR95HF; 2001; supported; 0001:0001",
            "reader: Unknown; Desk Reader; 3001; unsupported; 0001:0001"
        };
        if (withTag) lines.Add("tag: 04A1B2C3D4E5F6; owp");
        lines.AddRange(Memory.Chunk(32).Select(c => "memory: " + Convert.ToHexString(c)));
        File.WriteAllLines(Path, lines);
        Environment.SetEnvironmentVariable("NFC_SIMULATION_FILE", Path);
        return this;
    }

    /// <summary>The tag's memory as the file holds it now.</summary>
    internal static byte[] Saved() => Convert.FromHexString(string.Concat(File.ReadLines(Path)
        .Where(l => l.StartsWith("memory:")).Select(l => l.Substring(7).Replace(" ", ""))));
}
