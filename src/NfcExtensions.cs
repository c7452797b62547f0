using System;
using System.Linq;
using CommLayerInterface;
using NfcCommunication;
using NfcCommunication.NfcInterop;
using Utility;

/// <summary>
/// Non-generic extensions used to disseminate the error codes from the NFC library.
/// </summary>
internal static class NfcExtensions
{
    // This is the number of bytes that each block has in the RF reader chip.
    private const int BYTES_PER_RF_BLOCK = 4;

    /// <summary>
    /// Parses a result to a readable value.
    /// </summary>
    /// <param name="result">The unparsed enum value from the NFC interop library.</param>
    /// <returns></returns>
    internal static ResultValue ToResultValue(this NfcResult result)
    {
        // Every error code from the library collapses to one of three ResultValues. Any NfcResult
        // not listed throws, so a new enum member must be added here.
        switch (result)
        {
            case NfcResult.Ok:
                return ResultValue.Success;
            case NfcResult.CommunicationError:
            case NfcResult.ProtocolError:
            case NfcResult.SecurityError:
            case NfcResult.DataError:
            case NfcResult.FirmwareMismatch:
                return ResultValue.CommunicationError;
            case NfcResult.ConnectionError:
                return ResultValue.ConnectionError;
            case NfcResult.Unknown:
                return ResultValue.Failed;
            default:
                throw new ArgumentOutOfRangeException(nameof(result));
        }
    }

    /// <summary>
    /// Converts the NFC comms specific enum representation of a comms result to a local Anthem equivalent.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    internal static Result ToCommResult(this ResultValue value)
    {
        switch (value)
        {
            case ResultValue.Success:
                return Result.Success;
            case ResultValue.Failed:
                return Result.CommandFailed;
            case ResultValue.NoData:
                return Result.NoData;
            case ResultValue.CommunicationError:
                return Result.CommunicationError;
            case ResultValue.DirtyBitError:
                return Result.DirtyBitError;
            case ResultValue.ConnectionError:
                return Result.NoDeviceFound;
            default:
                // NoData and DirtyBitError are never produced by ToResultValue, but they are still
                // mapped for other sources of ResultValue.
                throw new ArgumentOutOfRangeException(nameof(value), NfcCommunication.Strings.ResourceMessage20);
        }
    }

    /// <summary>
    /// As discussed our NFC hardware does not allow of read/write functionality on byte level and offset can only
    /// be defined in blocks.
    /// </summary>
    /// <param name="address">The introduced address, 0 based representation.</param>
    /// <param name="index">The ByteIndexInBlock, 0 based representation</param>
    /// <returns></returns>
    internal static int GetBlockNumber(int address, out int index)
    {
        // Worked number: address 10 gives block 2 and index 2. A negative address truncates toward
        // zero, so -1 gives block 0 and index -1.
        int blockNumber = address / BYTES_PER_RF_BLOCK;
        index = address % BYTES_PER_RF_BLOCK;
        return blockNumber;
    }

    /// <summary>
    /// Identifies how many blocks will be required to form aka complete a read/write request.
    /// </summary>
    /// <param name="byteIndexInBlock">The exact start location int he block(mentioned above)</param>
    /// <param name="numberOfBytes">The number of bytes we are wanting to read/write.</param>
    /// <returns></returns>
    internal static int GetBlockCount(int byteIndexInBlock, int numberOfBytes)
    {
        int numberOfBlocksToRead = 1;

        // Worked numbers with 4-byte blocks: index 0 with 4 bytes gives 1 block. Index 3 with 2
        // bytes gives 1 + 4/4 = 2. Index 0 with 8 bytes gives 1 + 7/4 = 2, the blocks the data
        // spans. A zero byte count still gives 1.
        if (byteIndexInBlock + numberOfBytes > BYTES_PER_RF_BLOCK)
        {
            // If the byte index was not on a block boundary, then you will need to read one more block
            numberOfBlocksToRead += (numberOfBytes + byteIndexInBlock - 1) / BYTES_PER_RF_BLOCK;
        }
        return numberOfBlocksToRead;
    }

    /// <summary>
    /// Reads multiple number of blocks from A.Card and places it into a single resultdata.
    /// It is essentialy a wrapper to the ReadBlock function.
    /// </summary>
    /// <param name="blockNumberToRead">Starting block number.</param>
    /// <param name="numberOfBlocksToRead">THe number of blocks to read.</param>
    /// <param name="resultData">The data that was read from the cart.</param>
    /// <returns></returns>
    internal static bool ReadBlocks(int blockNumberToRead, int numberOfBlocksToRead, out byte[] resultData, NfcAdapter adapter)
    {
        resultData = new byte[SimpleConstants.ZERO];
        // Starts as Failed so that a count of zero blocks returns false rather than success.
        ResultValue result = ResultValue.Failed;
        int blockNumberToReadFrom = SimpleConstants.ZERO;
        // Blocks are read in ascending order from blockNumberToRead. The first failure stops the
        // loop, and resultData keeps only the blocks read before it.
        while (blockNumberToReadFrom < numberOfBlocksToRead)
        {
            // Read block by block
            byte[] tempArray;
            result = adapter.ReadBlock(blockNumberToRead + blockNumberToReadFrom, out tempArray);
            if (result != ResultValue.Success)
            {
                break;
            }

            // Append the bytes to the array that we are going to return to the library
            resultData = resultData.Concat(tempArray).ToArray();
            blockNumberToReadFrom += SimpleConstants.RETRY_OFFSET;
        }
        return result == ResultValue.Success;
    }

    /// <summary>
    /// Writes multiple number of blocks to A.Card.
    /// It is essentialy a wrapper to the WriteBlock function.
    /// </summary>
    /// <param name="blockNumberToWrite">The starting block number.</param>
    /// <param name="numberOfBlocksToWrite">THe number of blocks to write.</param>
    /// <param name="writeData">Data that we are going to write to the A.Card.</param>
    /// <returns></returns>
    internal static bool WriteBlocks(int blockNumberToWrite, int numberOfBlocksToWrite, byte[] writeData, NfcAdapter adapter)
    {
        ResultValue result = ResultValue.Failed;
        int blockNumberToWriteTo = SimpleConstants.ZERO;
        while (blockNumberToWriteTo < numberOfBlocksToWrite)
        {
            // Write block by block
            byte[] tempArray = new byte[BYTES_PER_RF_BLOCK];
            // writeData must hold at least numberOfBlocksToWrite * 4 bytes, otherwise Array.Copy
            // throws ArgumentException before that block is written.
            Array.Copy(writeData, blockNumberToWriteTo * BYTES_PER_RF_BLOCK, tempArray, SimpleConstants.ZERO, BYTES_PER_RF_BLOCK);

            result = adapter.WriteBlock(blockNumberToWrite + blockNumberToWriteTo, tempArray);
            // Earlier blocks have already been written when a later one fails, and nothing rolls
            // them back.
            if (result != ResultValue.Success)
            {
                // We need to error
                break;
            }
            blockNumberToWriteTo += SimpleConstants.RETRY_OFFSET;
        }
        return result == ResultValue.Success;
    }
}
