/*
 * Pairs a result value with its related bytes; both are set once in the constructor and are
 * read-only outside the class.
 */
namespace NfcCommunication
{
    public class CommunicationResult
    {
        public CommunicationResult(ResultValue result, byte[] data)
        {
            Result = result;
            Data = data;
        }

        public ResultValue Result { get; private set; }

        public byte[] Data { get; private set; }
    }
}
