/*
 * Result codes with explicit numbers, grouped into ranges 0–17, 51–56 and 100–115.
 */
namespace talratec.rdaa.update
{
    /// <summary>
    ///     Represents an update operation result code.
    /// </summary>
    public enum UpdateResultCode
    {
        /// <summary>
        /// Success is 5 rather than 0, so a default-initialized value reads as
        /// FailedToStartFlashingUtility.
        /// </summary>
        FailedToStartFlashingUtility = 0,
        StandVersionNNotPresent = 1,
        ShieldDetectorFailed = 2,
        ShieldNotFound = 3,
        ShieldDetectorReadError = 4,
        Success = 5,
        ShieldVersonOutputFailed = 6,
        RevisionOutputFailed = 7,
        MemoryCleanError = 8,
        FirmwareWriteError = 9,
        ValidationError = 10,
        OpenOCDError = 11,
        RDVIFileOpenError = 12,
        ShieldNumberNotPresent = 13,
        TempFimwareFileUnavailable = 14,
        BootloaderFileOpenError = 15,
        RDVIFileOpenError2 = 16,
        TempFimwareFileUnavailable2 = 17,

        /// <summary>
        /// The shield count equals the code minus 50, so Success3Shields is 53.
        /// </summary>
        Success1Shield = 51,
        Success2Shields = 52,
        Success3Shields = 53,
        Success4Shields = 54,
        Success5Shields = 55,
        Success6Shields = 56,

        BootloaderNotFound = 100,
        EraseFailure = 101,
        SwitchToProgModeFailed = 102,
        FileOpenFailure = 103,
        FirmwareTransmitFailure = 104,
        /// <summary>
        /// The number 105 has no member here, so casting 105 to this enum gives an unnamed value.
        /// </summary>
        BUDVersionReadFailure = 106,
        SwitchToTrojanProgModeFailure = 107,
        TrojanTransmitFailure = 108,
        TrojanTransmitFinamizationFailure = 109,
        TrojanNotFound = 110,
        BootloaderEraseFailure = 111,
        SwitchToBootloaderProgModeFailure = 112,
        BootloaderTransmitFailure = 113,
        BootloaderTransmitFinaluationFailure = 114,

        /// <summary>
        /// This code continues the 100-range sequence at 115.
        /// </summary>
        WrongArgumentsCount = 115
    }
}
