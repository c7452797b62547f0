/// <summary>
/// Resource keys of the library; each key is its own name.
/// </summary>
internal static class ConstantStrings
{
    /// <summary>
    /// nameof turns each identifier into its own text, so this constant's value is exactly
    /// "BeginReadAlofCallback_3476", and renaming any constant here also changes the key it stands
    /// for.
    /// </summary>
    internal const string BeginReadAlofCallback_3476 = nameof(BeginReadAlofCallback_3476);
    internal const string BeginReadAlof_3775 = nameof(BeginReadAlof_3775);
    internal const string BeginReadLocateDeviceCallback_3264 = nameof(BeginReadLocateDeviceCallback_3264);
    internal const string BeginReadLocateDevice_3239 = nameof(BeginReadLocateDevice_3239);
    internal const string BeginWriteAlofCallback_3451 = nameof(BeginWriteAlofCallback_3451);
    internal const string BeginWriteAlof_3746 = nameof(BeginWriteAlof_3746);
    internal const string ConnectDeviceCallback_3374 = nameof(ConnectDeviceCallback_3374);
    /// <summary>
    /// Shares the suffix 3820 with NfcInteropErrorOccurredH21_3820, but the two are still distinct
    /// keys because the whole identifier forms the value.
    /// </summary>
    internal const string ConnectDeviceFailedToConnect_3820 = nameof(ConnectDeviceFailedToConnect_3820);
    internal const string ConnectDevice_3403 = nameof(ConnectDevice_3403);
    internal const string DeviceNotFound_3816 = nameof(DeviceNotFound_3816);
    internal const string DisconnectDevice_3417 = nameof(DisconnectDevice_3417);
    internal const string G11_TryStartPollingThreadToConnect_3823 = nameof(G11_TryStartPollingThreadToConnect_3823);
    internal const string GetDeviceUid_3430 = nameof(GetDeviceUid_3430);
    internal const string LocateDeviceCallback_3332 = nameof(LocateDeviceCallback_3332);
    /// <summary>
    /// LocateDevice_3352 and LocateDevice_3698 differ only in their suffix, so each one names a
    /// separate key.
    /// </summary>
    internal const string LocateDevice_3352 = nameof(LocateDevice_3352);
    internal const string LocateDevice_3698 = nameof(LocateDevice_3698);
    internal const string NFCDeviceIsAlreadyConnectedShou_3840 = nameof(NFCDeviceIsAlreadyConnectedShou_3840);
    internal const string Name_3838 = nameof(Name_3838);
    /// <summary>
    /// The only key without a numeric suffix; its value is the plain text "NeedsUpdate".
    /// </summary>
    internal const string NeedsUpdate = nameof(NeedsUpdate);
    internal const string NfcInteropErrorOccurredH08_3808 = nameof(NfcInteropErrorOccurredH08_3808);
    internal const string NfcInteropErrorOccurredH10_3811 = nameof(NfcInteropErrorOccurredH10_3811);
    internal const string NfcInteropErrorOccurredH12_3813 = nameof(NfcInteropErrorOccurredH12_3813);
    internal const string NfcInteropErrorOccurredH13_3814 = nameof(NfcInteropErrorOccurredH13_3814);
    internal const string NfcInteropErrorOccurredH20_3801 = nameof(NfcInteropErrorOccurredH20_3801);
    internal const string NfcInteropErrorOccurredH21_3820 = nameof(NfcInteropErrorOccurredH21_3820);
    internal const string TriggerStartConnectingCallback_3290 = nameof(TriggerStartConnectingCallback_3290);
}
