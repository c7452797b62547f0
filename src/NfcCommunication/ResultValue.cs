namespace NfcCommunication
{
    /// <summary>
    /// The outcome of a memory bank or tag operation.
    /// </summary>
    public enum ResultValue
    {
        Success = 0,
        Failed = 1,
        CommunicationError = 2,
        ConnectionError = 3,
        DirtyBitError = 4,
        NoData = 5,
        NoOwpSelected = 6
    }
}
