// Stand-in for the host's memory bank database: answers from the plain definitions file
// MemoryBanks.txt beside the assembly, or the file that NFC_MEMORYBANKS_FILE names.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DatabaseHandler
{
    public interface IMemoryBanksDatabaseHandler
    {
        bool CheckIfMemoryBankIsSupported(ushort memoryBank, byte version, byte length);
        MemoryBankParameter GetParameterValues(ushort memoryBank, byte version, byte length, string parameterName);
    }

    public class MemoryBankParameter
    {
        public int Offset { get; set; }
        public int BytesToRead { get; set; }
    }

    public class MemoryBanksDatabaseHandler : IMemoryBanksDatabaseHandler
    {
        public static MemoryBanksDatabaseHandler Instance { get; } = new MemoryBanksDatabaseHandler();

        public bool CheckIfMemoryBankIsSupported(ushort memoryBank, byte version, byte length) =>
            Definitions(memoryBank, version, length).Any();

        public MemoryBankParameter GetParameterValues(ushort memoryBank, byte version, byte length, string parameterName) =>
            Definitions(memoryBank, version, length).Where(d => d[3] == parameterName)
                .Select(d => new MemoryBankParameter { Offset = Number(d[4]), BytesToRead = Number(d[5]) }).FirstOrDefault();

        /// <summary>Lines of: memory bank, version, length, parameter name, offset, bytes to read.</summary>
        private static string[][] Definitions(ushort memoryBank, byte version, byte length)
        {
            var path = Environment.GetEnvironmentVariable("NFC_MEMORYBANKS_FILE") ?? Path.Combine(AppContext.BaseDirectory, "MemoryBanks.txt");
            return File.ReadLines(path).Select(l => l.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(d => d.Length == 6 && Number(d[0]) == memoryBank && Number(d[1]) == version && Number(d[2]) == length).ToArray();
        }

        private static int Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(text.Substring(2), NumberStyles.HexNumber) : int.Parse(text, CultureInfo.InvariantCulture);
    }
}
