/*
 * Starts the adapter service and keeps it running until a stop is signalled. Main lights the LED,
 * detects the shield hardware, and writes the hardware file and the display header. It then builds
 * one RDBAService and one RDDCConnectionFactory, which the head (multi-shield only) and the
 * ShieldsController share. The controller and the STM driver module refer to each other, so the
 * module is handed to the controller before it starts. Main then blocks on m_CancelSignaled, which
 * Ctrl+C, SIGTERM or PoolShieldsElement.ConnectionClose sets, and afterwards exits the controller
 * and stops the LED.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using talratec.rdaa.configuration;
using talratec.rdaa.led;
using talratec.rdaa.log;
using talratec.rdaa.network;
using talratec.rdaa.poolrda;
using talratec.rdaa.rddc;
using talratec.rdaa.shield;
using talratec.rdaa.stm;

namespace talratec.rdaa
{
    /// <summary>
    /// The service: process-wide state that the other classes read, and the start that joins them.
    /// </summary>
    public class RDAA
    {
        // Declared first: every logger reads it.
        public static SystemConfiguration systemConfiguration = new SystemConfiguration();
        public static ILogger logger = new MainLogger();
        /// <summary>
        /// Set means the service ends; its supervisor starts it again.
        /// </summary>
        public static ManualResetEvent m_CancelSignaled = new ManualResetEvent(false);
        public static Process mainProcess = Process.GetCurrentProcess();
        /// <summary>
        /// Main replaces this stub with the started LEDIndicator, so the field is never null.
        /// </summary>
        public static ILEDIndicator m_LEDIndicator = new StubLEDIndicator();

        /// <summary>
        /// Builds an AES-CBC cipher with PKCS7 padding from two text secrets. The key is the
        /// SHA-256 of the UTF-8 key text (32 bytes), and the IV is the MD5 of the iv text (16
        /// bytes, one block). Both peers must hash the same two strings to read each other's
        /// frames; RDDCConnection passes the private key and the shield UID.
        /// </summary>
        public static RijndaelManaged CreateRijndaelManaged(string key, string iv)
        {
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.Mode = CipherMode.CBC;
            rijndaelManaged.Padding = PaddingMode.PKCS7;
            rijndaelManaged.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            rijndaelManaged.IV = MD5.HashData(Encoding.UTF8.GetBytes(iv));
            return rijndaelManaged;
        }

        public static void Main(string[] args)
        {
            logger.Log("RDAA: starting, version {0}", systemConfiguration.ApplicationVersion);

            LEDIndicator ledIndicator = new LEDIndicator(States.PULSE2);
            ledIndicator.Start();
            m_LEDIndicator = ledIndicator;
            m_LEDIndicator.Set(States.PULSE2);

            ShieldDetector shieldDetector = new ShieldDetector(logger);
            shieldDetector.ProcessStart();
            bool isShield30 = shieldDetector.IsShield30();
            bool isMultiShield = shieldDetector.IsMultiShield();

            ShieldListFile shieldListFile = new ShieldListFile("/var/rdos/hardware", "/var/rdos/hardware/rda_hardware.json");
            shieldListFile.CreateFile();
            // A multi-shield adapter is recorded as a Pro head, any other as Classic.
            shieldListFile.PutRDAHead(isMultiShield ? TypsRDAHead.Pro : TypsRDAHead.Classic, systemConfiguration.AdapterID, systemConfiguration.OsImageVersion, systemConfiguration.ApplicationVersion);

            LogToDisplay logToDisplay = new LogToDisplay();
            logToDisplay.PrintRDAHead(systemConfiguration.AdapterID);

            RDBAService rdbaService = new RDBAService(new EnvAuthConfiguration(), logger);
            RDDCConnectionFactory rddcConnectionFactory = new RDDCConnectionFactory();

            if (isMultiShield)
            {
                HeadRDA headRDA = new HeadRDA(systemConfiguration.AdapterID, logger);
                headRDA.Registration(rdbaService, rddcConnectionFactory);
                headRDA.PushDataRDBA(rdbaService);
                headRDA.Start();
            }

            ShieldsController shieldsController = new ShieldsController(logger, logToDisplay, systemConfiguration.AdapterID, shieldListFile, rdbaService, rddcConnectionFactory, isShield30, isMultiShield);
            STMDriverModule stmDriverModule = new STMDriverModule(shieldsController);
            shieldsController.SetSTMDriverModule(stmDriverModule);
            stmDriverModule.Start();

            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancel keeps the runtime from ending the process at once, so the shutdown steps
                // after WaitOne still run.
                e.Cancel = true;
                m_CancelSignaled.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                // The same for SIGTERM; the registration is disposed once the wait returns.
                context.Cancel = true;
                m_CancelSignaled.Set();
            }))
            {
                m_CancelSignaled.WaitOne();
            }

            logger.Log("RDAA: stopping");
            shieldsController.Exit();
            ledIndicator.Stop();
        }
    }
}
