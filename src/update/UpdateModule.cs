/*
 * Runs an external STM flashing tool as a child process and reports its outcome as an
 * UpdateResultCode. UpdateFirmware starts the tool from its own folder with no arguments, drains
 * its output streams, and blocks the calling thread until the tool exits. The tool's exit code is
 * cast directly to the enum, so the enum values double as the codes the tool reports.
 */
using System.Diagnostics;
using System.IO;

namespace talratec.rdaa.update
{
    /// <summary>
    /// Result codes for a firmware update. Zero means success. FailedToStartFlashingUtility is
    /// produced here when the process cannot be started, and every other value arrives as the
    /// flashing tool's exit code.
    /// </summary>
    public enum UpdateResultCode : int
    {
        OperationSuccessful                         = 0x00,
        DeviceNotFound                              = 0x80,
        FileNotFound                                = 0x82,
        FileReadError                               = 0x83,
        WrongFileLength                             = 0x84,
        WrongCRCDetected                            = 0x85,
        WrongFileHeader                             = 0x86,
        FailedToStartFlashingUtility                = 0xE0,
        FlashingFirmwareTransmissionError           = 0xE1,
        FlashingFirmwareTransmissionCRCError        = 0xE2,
        FlashingFirmwareMCUFLASHWriteError          = 0xE3,
        FlashingFirmwareMCUFLASHCRCError            = 0xE5,
        FlashingFirmwareMCUFLASHDoingError          = 0xE6
    }

    public class UpdateModule
    {
        public static bool UpdateReady { get; private set; }

        static talratec.rdaa.log.ILogger logger = RDAA.logger;

        public static UpdateResultCode UpdateFirmware()
        {
            logger.Log("UpdateModule: updating firmware");

            using Process process = new Process();
            // UseShellExecute must be false for the standard streams to be redirected.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "/var/rdos/rdvi-software/shared/RDA_STM_Flasher_v3",
                Arguments = "",
                WorkingDirectory = Path.GetDirectoryName("/var/rdos/rdvi-software/shared/RDA_STM_Flasher_v3"),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            if (process.Start())
            {
                logger.Log("UpdateModule: Flashing utility has started");
                // Its output is read and dropped, so the tool never blocks on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Blocks with no timeout, so a flashing tool that hangs also stalls the caller.
                process.WaitForExit();

                logger.Log("UpdateModule: Flashing utility has exited with code {0}", process.ExitCode);

                // The cast keeps the exit code's number even when no member is defined for it. For
                // example, exit code 3 yields an enum value of 3 that matches no listed name.
                return (UpdateResultCode)process.ExitCode;
            }

            else
            {
                logger.Log("UpdateModule: Failed to start flashing utility");

                return UpdateResultCode.FailedToStartFlashingUtility;
            }
        }
    }
}
