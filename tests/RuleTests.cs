/*
 * Tests open NfcMemoryBankManager directly on reader 1001 over a saved TagFile image and check the
 * rules it applies: header versions and their table checks, dirty-byte parity, the bits written at
 * Sector1, answers at header addresses, and refused reads and writes. They also check block
 * arithmetic in NfcExtensions and the conversions between result types. Open saves the image
 * before the adapter is created, because the manager reads the layout straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayerInterface;
using NetworkLayout;
using NfcCommunication;
using NfcCommunication.NfcInterop;

/// <summary>The rules the jobs rest on: header decoding, dirty bits, addresses, block arithmetic and results.</summary>
public class RuleTests
{
    /// <summary>
    /// One shared Multi1 node serves every test; the manager takes it as an argument and the tests
    /// never change it.
    /// </summary>
    private static readonly NetworkNode Node = new NetworkNode(ProtocolType.NFC) { MemorybankType = MemorybankType.Multi1 };

    private static NfcMemoryBankManager Open(TagFile tag, out int? version)
    {
        tag.Save();
        var adapter = new NfcReaderAdapter();
        adapter.SetReaderToUse(NfcReaderDetection.GetConnectedReaders(true).First(r => r.UniqueId == "1001"));
        var manager = new NfcMemoryBankManager(adapter);
        // ReadMemoryBankLayout returns the decoded header version, or null when the header is
        // refused.
        version = manager.ReadMemoryBankLayout();
        return manager;
    }

    /// <summary>
    /// Bank i has id 0x1000 + i and is later read back with major version i and minor version 40.
    /// </summary>
    private static TagFile Numbered(int version, int count) =>
        new TagFile(version, Enumerable.Range(0, count).Select(i => ((ushort)(0x1000 + i), (byte)40, (byte)i)).ToArray());

    [Theory]
    [InlineData(1, 3)]
    [InlineData(2, 19)]
    [InlineData(3, 5)]
    [InlineData(4, 20)]
    [InlineData(5, 18)]
    public void DecodesEachHeaderVersionAndItsIndirection(int version, int count)
    {
        var manager = Open(Numbered(version, count), out var read);

        Assert.Equal(version, read);
        // Data starts at address 3 for version 1 and at address 5 otherwise. For example, version
        // 2, bank 3, address 10, 4 bytes gives 8, 9, 10, 11.
        int baseAddress = version == 1 ? 3 : 5;
        for (int i = 0; i < count; i++)
        {
            var result = manager.ReadMemoryBank(Node, (ushort)(0x1000 + i), 10, 4);
            Assert.Equal(ResultValue.Success, result.Result);
            Assert.Equal(Enumerable.Range(i + 10 - baseAddress, 4).Select(b => (byte)b), result.Data);
            manager.GetMemoryBankVersions(Node, (ushort)(0x1000 + i), out var major, out var minor);
            Assert.Equal((i, 40), (major, minor));
        }
    }

    [Theory]
    [InlineData(5, 3, 0, 1)]
    [InlineData(1, 20, 0, 0)]
    [InlineData(4, 20, 0, 0)]
    [InlineData(6, 3, 0, 0)]
    [InlineData(0, 3, 0, 0)]
    public void RefusesBadChecksumsVersionsAndTablesRunningPastTheData(int version, int count, int readableLength, int checksumError)
    {
        var tag = Numbered(version, count);
        // The checksum byte at Sector1 is shifted by the same amount as the length byte at Sector1
        // + 8, so the checksum stays matching unless checksumError adds 1. Byte arithmetic wraps
        // modulo 256.
        tag.Memory[TagFile.Sector1] += (byte)(readableLength - tag.Memory[TagFile.Sector1 + 8] + checksumError);
        tag.Memory[TagFile.Sector1 + 8] = (byte)readableLength;

        Open(tag, out var read);

        // A bad checksum (version 5), 20 banks with no readable data (versions 1 and 4) and
        // versions 6 and 0 are all refused.
        Assert.Null(read);
    }

    [Fact]
    public void DirtyBitsKeepTheirParityThroughAWriteSession()
    {
        var manager = Open(Numbered(5, 3), out _);
        var writable = new List<ushort> { 0x1000, 0x1001, 0x1002 };
        // The writable list must be saved first; a bank outside it makes SetMultiOneDirtyBits
        // fail, as with 0x2000 below.
        manager.SaveWritableMemoryBanks(writable);

        Assert.Equal(ResultValue.Success, manager.SetMultiOneDirtyBits(Node, new List<ushort> { 0x1000, 0x1002 }).Result);
        // Banks 0 and 2 clear bits 0 and 2 (0xFA). With two zero bits the count is already even,
        // so the first byte stays 0xFF.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFA, 0xFF }, TagFile.Saved().Skip(TagFile.DirtyBits).Take(4));
        Assert.False(manager.ValidateMultiOneDirtyBytes(Node, out var dirty));
        Assert.Equal(new ushort[] { 0x1000, 0x1002 }, dirty.OrderBy(i => i));

        manager.WriteMemoryBank(Node, 0x1002, 5, new byte[] { 1 });
        manager.UnsetMultiOneDirtyBits(Node);
        // After 0x1002 is written only one bank bit stays cleared (0xFE), so the first byte's top
        // bit clears (0x7F) to keep the count even.
        Assert.Equal(new byte[] { 0x7F, 0xFF, 0xFE, 0xFF }, TagFile.Saved().Skip(TagFile.DirtyBits).Take(4));

        manager.WriteMemoryBank(Node, 0x1000, 5, new byte[] { 1 });
        manager.WriteMemoryBank(Node, 0x1001, 5, new byte[] { 1 });
        manager.WriteMemoryBank(Node, 0x1002, 5, new byte[] { 1 });
        manager.UnsetMultiOneDirtyBits(Node);
        // Once every bank has been written, no bits stay cleared and validation passes with an
        // empty list.
        Assert.True(manager.ValidateMultiOneDirtyBytes(Node, out dirty));
        Assert.Empty(dirty);

        Assert.Equal(ResultValue.Failed, manager.SetMultiOneDirtyBits(Node, new List<ushort> { 0x1000, 0x2000 }).Result);
    }

    [Fact]
    public void ABadParityMakesEveryBankDirty()
    {
        var tag = Numbered(2, 2);
        // A single cleared bit gives an odd count, so every bank in the table is reported dirty.
        tag.Memory[TagFile.DirtyBits + 3] = 0xFE;
        var manager = Open(tag, out _);

        Assert.False(manager.ValidateMultiOneDirtyBytes(Node, out var dirty));
        Assert.Equal(new ushort[] { 0x1000, 0x1001 }, dirty.OrderBy(i => i));
    }

    [Fact]
    public void WriteDirtyBitsMergesTheSessionBanksIntoTheDirtyBytes()
    {
        var tag = Numbered(3, 10);
        // The existing 0x10 at Sector1 + 7 is kept.
        tag.Memory[TagFile.Sector1 + 7] = 0x10;
        var manager = Open(tag, out _);
        manager.WriteMemoryBank(Node, 0x1001, 5, new byte[] { 1 });
        manager.WriteMemoryBank(Node, 0x1009, 5, new byte[] { 1 });

        Assert.Equal(ResultValue.Success, manager.WriteDirtyBits().Result);
        // Written banks set bit i % 8 of the byte i / 8 below Sector1 + 7. Index 1 gives 0x10 |
        // 0x02 = 0x12, and index 9 gives 0x02 one byte lower.
        Assert.Equal(new byte[] { 0, 0, 0x02, 0x12 }, TagFile.Saved().Skip(TagFile.Sector1 + 4).Take(4));
    }

    [Fact]
    public void HeaderAddressesAreAnsweredFromTheTable()
    {
        var manager = Open(TagFile.Device(4), out _);
        byte[] Read(ushort bank, byte address) => manager.ReadMemoryBank(Node, bank, address, 1).Data;

        // Header addresses 0 to 3 are answered from the table rather than the data. 0x6437 has
        // nothing at address 1, while 0x0100 answers it.
        Assert.Equal(new byte[] { 56 }, Read(0x6437, 0));
        Assert.Equal(ResultValue.NoData, manager.ReadMemoryBank(Node, 0x6437, 1, 1).Result);
        Assert.Equal(new byte[] { 0x55 }, Read(0x6437, 2));
        Assert.Equal(new byte[] { 1 }, Read(0x6437, 3));
        Assert.Equal(new byte[] { 16 }, Read(0x0100, 0));
        Assert.Equal(new byte[] { 2 }, Read(0x0100, 1));
        Assert.Equal(new byte[] { 0x55 }, Read(0x0100, 2));
        Assert.Equal(new byte[] { 2 }, Read(0x0100, 3));
    }

    [Fact]
    public void RefusesUnknownBanksEmptyReadsAndProtectedAddresses()
    {
        var manager = Open(TagFile.Device(4), out _);

        Assert.Equal(ResultValue.NoData, manager.ReadMemoryBank(Node, 0x2000, 5, 1).Result);
        Assert.Equal(ResultValue.Failed, manager.ReadMemoryBank(Node, 0x6437, 5, 0).Result);
        // A read that starts in the header and runs into the data fails.
        Assert.Equal(ResultValue.Failed, manager.ReadMemoryBank(Node, 0x6437, 3, 2).Result);
        Assert.Equal(ResultValue.Failed, manager.ReadMemoryBank(Node, 0x0100, 2, 2).Result);
        // Address 57 is one past the 56 read at address 0 of 0x6437 and gives NoData; address 4
        // throws ArgumentOutOfRangeException instead of returning a result.
        Assert.Equal(ResultValue.NoData, manager.ReadMemoryBank(Node, 0x6437, 57, 1).Result);
        Assert.Throws<ArgumentOutOfRangeException>(() => manager.ReadMemoryBank(Node, 0x6437, 4, 1));
        Assert.Equal(ResultValue.Failed, manager.WriteMemoryBank(Node, 0x2000, 5, new byte[] { 1 }).Result);
        foreach (byte address in new byte[] { 0, 1, 3 })
            Assert.Equal(ResultValue.Failed, manager.WriteMemoryBank(Node, 0x6437, address, new byte[] { 1 }).Result);
        Assert.Equal(ResultValue.Failed, manager.WriteMemoryBank(Node, 0x0100, 1, new byte[] { 1 }).Result);
        var before = TagFile.Saved();
        // Writing header address 2 reports Success but leaves the saved image unchanged.
        Assert.Equal(ResultValue.Success, manager.WriteMemoryBank(Node, 0x6437, 2, new byte[] { 1 }).Result);
        Assert.Equal(before, TagFile.Saved());
        // An adapter with no reader set gives NoOwpSelected.
        Assert.Equal(ResultValue.NoOwpSelected, new NfcMemoryBankManager(new NfcReaderAdapter()).ReadMemoryBank(Node, 0x6437, 5, 1).Result);
    }

    [Theory]
    [InlineData(10, 2, 2, 2, 1)]
    [InlineData(3, 0, 3, 2, 2)]
    [InlineData(8, 2, 0, 8, 2)]
    [InlineData(4, 1, 0, 0, 1)]
    public void SplitsAddressesIntoBlocks(int address, int block, int index, int bytes, int blocks)
    {
        // Blocks are 4 bytes: address 10 is block 2, index 2, and address 3 is block 0, index 3.
        Assert.Equal(block, NfcExtensions.GetBlockNumber(address, out var found));
        Assert.Equal(index, found);
        // Index 3 plus 2 bytes crosses into a second block (2 blocks); index 0 with 0 bytes still
        // counts 1 block.
        Assert.Equal(blocks, NfcExtensions.GetBlockCount(index, bytes));
    }

    [Fact]
    public void MapsResults()
    {
        Assert.Equal(ResultValue.Success, NfcResult.Ok.ToResultValue());
        Assert.Equal(ResultValue.CommunicationError, NfcResult.DataError.ToResultValue());
        Assert.Equal(ResultValue.ConnectionError, NfcResult.ConnectionError.ToResultValue());
        Assert.Equal(ResultValue.Failed, NfcResult.Unknown.ToResultValue());
        // NfcChipNotAvailable and NoOwpSelected have no mapping and throw
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => NfcResult.NfcChipNotAvailable.ToResultValue());
        Assert.Equal(Result.CommandFailed, ResultValue.Failed.ToCommResult());
        Assert.Equal(Result.NoData, ResultValue.NoData.ToCommResult());
        Assert.Equal(Result.NoDeviceFound, ResultValue.ConnectionError.ToCommResult());
        Assert.Throws<ArgumentOutOfRangeException>(() => ResultValue.NoOwpSelected.ToCommResult());
    }
}
