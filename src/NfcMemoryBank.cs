/*
 * Holds the memory bank layout of an NFC tag. A registry maps bank ids to MemoryBank entries next
 * to the header bytes, and the record subclasses add a record id, dirty bytes, or a length and
 * position. MemoryBank describes one bank's addresses, version and optional index.
 */
using System.Collections.Generic;
using System.Linq;

internal abstract class MemoryBankRegistry
{
	internal byte Checksum { get; set; }

	internal byte HeaderVersion { get; set; }

	internal byte TagType { get; set; }

	internal byte MemoryBankCount { get; set; }

	internal byte[] MultiOneDirtyBytes { get; set; }

	private readonly Dictionary<ushort, MemoryBank> _memoryBanks = new Dictionary<ushort, MemoryBank>();

	internal void AddMemoryBank(ushort id, MemoryBank memoryBank)
	{
		// Dictionary.Add throws on a duplicate id.
		_memoryBanks.Add(id, memoryBank);
	}

	internal bool TryGetMemoryBank(ushort id, out MemoryBank memoryBank)
	{
		return _memoryBanks.TryGetValue(id, out memoryBank);
	}

	internal bool FindMemoryBankId(int index, out ushort memorybankId)
	{
		// When no bank has this Index, FirstOrDefault yields a default pair with a null Value, so
		// the method reports false with id 0. Banks whose Index is null never match.
		var keyValuePair = _memoryBanks.FirstOrDefault(x => x.Value.Index == index);

		if(keyValuePair.Value == null)
		{
			memorybankId = 0;
			return false;
		}

		memorybankId = keyValuePair.Key;
		return true;
	}

	internal List<ushort> GetMemoryBankIds()
	{
		// The result is a new list, so changing it does not alter the registry.
		return _memoryBanks.Select(x => x.Key).ToList();
	}
}

internal class NfcDeviceRecord : MemoryBankRegistry
{
	internal int RecordId { get; set; }
}

internal class DataDeviceRecord : NfcDeviceRecord
{
	internal byte[] DirtyBytes { get; set; }
}

internal class ExtendedDataDeviceRecord : DataDeviceRecord
{

}

internal class PayloadRecord : MemoryBankRegistry
{
	internal byte[] DirtyBytes { get; set; }

	internal int Length { get; set; }

	internal int Position { get; set; }
}

internal class ExtendedPayloadRecord : PayloadRecord
{

}

internal class MemoryBank
{
	internal int StartAddress { get; set; }

	internal byte LastAddress { get; set; }

	internal byte Version { get; set; }

	internal int EntryNumber { get; set; }

	internal byte? ReadCount { get; set; }

	internal int? Index { get; set; }
}
