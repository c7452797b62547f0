/// <summary>
/// Runs the V4 dirty-bit flow unchanged on an extended payload record.
/// </summary>
class DirtyBytesV5Command : DirtyBytesV4Command {
    #region Constructor
    
    public DirtyBytesV5Command(NfcAdapter adapter, ExtendedPayloadRecord nfcDataStructureV5) : base(adapter, nfcDataStructureV5) {
    }
    #endregion
}
