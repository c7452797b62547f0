/*
 * Maps a fixed set of integer indexes to constant values through one switch, and throws
 * ArgumentOutOfRangeException for any index that is not listed, such as 3, 4 or 12.
 */
using System;
using NetworkLayout;

/// <summary>
/// Integer resources of the library by index.
/// </summary>
internal static class ResourceAccess
{
    internal static int GetInt(int index)
    {
        switch (index)
        {
            case 0: return 0xFE;
            case 1: return 3;
            case 2: return 8;
            case 5: return 4;
            case 6: return 0;
            case 7: return 1;
            case 8: return 5;
            case 9: return 2;
            case 10: return 6;
            // Index 11 follows the underlying value of ProtocolType.NFC, so reordering that enum
            // changes what this index returns.
            case 11: return (int)ProtocolType.NFC;
            case 21: return 124;
            case 28: return 20;
            case 32: return 32;
            case 33: return 128;
            case 34: return 0x0100;
            case 35: return 63;
            case 36: return 0x55;
            case 37: return 7;
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }
}
