// Stand-in for the host's Utility assembly: conversions, checksum, constants, the cancellation
// token, parameter names and the USB detector (which answers from the simulated readers).
using System;
using System.Linq;
using NfcCommunication.NfcInterop;

namespace Utility
{
    public static class Conversion
    {
        public static byte[] ToBigEndianByteArray(ushort value) => new[] { (byte)(value >> 8), (byte)value };

        public static string ParseByteArrayToHexString(byte[] data) => Convert.ToHexString(data);

        public static byte[] ParseHexStringToByteArray(string hex) => Convert.FromHexString(hex);
    }

    public static class Calculation
    {
        /// <summary>The 8-bit sum of the bytes.</summary>
        public static byte CalculateCheckSum(byte[] data) => (byte)data.Sum(b => b);
    }

    public static class SimpleConstants
    {
        public const int ZERO = 0;
        public const int RETRY_OFFSET = 1;
        public const int FORCE_ERROR_CODE = -1;
    }

    public static class ReadWriteConstants
    {
        public const int BlockSizesInBytes = 4;
    }
}

namespace Utility.Types
{
    public class CancellationToken
    {
        public bool IsCancellationRequested { get; set; }
    }
}

namespace Utility.Strings
{
    public static class Names
    {
        public const string Name = "name";
        public const string ExtendedVersion = "extendedVersion";
        public const string SwVersion = "softwareVersion";
        public const string DeviceType = "deviceType";
    }
}

namespace Utility.IO
{
    public class UsbDetector
    {
        private readonly ushort _vendorId;
        private readonly ushort _productId;

        public UsbDetector(ushort vendorId, ushort productId)
        {
            _vendorId = vendorId;
            _productId = productId;
        }

        public bool IsConnected() => Simulation.Load().Readers.Any(r => r.VendorId == _vendorId && r.ProductId == _productId);
    }
}
