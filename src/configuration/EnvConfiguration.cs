/*
 * Three configuration classes fill their settings once in the constructor and expose them only
 * through explicit interface members, so callers must hold an AuthConfiguration or
 * RDDCConfiguration reference. FakeEnvAuthConfiguration uses fixed authentication values,
 * EnvAuthConfiguration reads them from environment variables, and EnvApplicationConfiguration
 * reads the RDDC settings the same way. Both auth classes take the retry timeout from
 * RETRY_TIMEOUT, and each constructor logs the values it ended with, leaving out the password and
 * the key.
 */
using System;

using talratec.rdaa.log;

namespace talratec.rdaa.configuration
{

    public class FakeEnvAuthConfiguration : AuthConfiguration
    {
        private static readonly string LOG_TEMPLATE = 
            "RDAA: Start with properties: RDBA_HOST_ADDRESS: {0}, GRANT_TYPE: {1}, CLIENT_ID: {2}, USERNAME: {3}";

        readonly string grantType;
        readonly string clientId;
        readonly string username;
        readonly string password;
        readonly string rdbaHost;
        private readonly ILogger logger = new MainLogger();
        readonly int retryTimeOut = 5000; // время между повторными попытками в случае ошибки при запросе к RDBA (Таймаут)

        public FakeEnvAuthConfiguration()
        {
            grantType = "password";
            clientId ="machine";
            username = "rdaa_service";
            password = "PASSWORD_PLACEHOLDER";
            rdbaHost = "dev.auth.example";

            var timeOutFromEnv = Environment.GetEnvironmentVariable("RETRY_TIMEOUT");
            // RETRY_TIMEOUT overrides the 5000 default only when it is set, non-empty and parsable
            // as an int: "abc" leaves 5000, "250" gives 250, and "-1" is accepted as -1.
            if (timeOutFromEnv != null && timeOutFromEnv.Length > 0 && int.TryParse(timeOutFromEnv, out int t))
            {
                retryTimeOut = t;
            }

            // The line goes through MainLogger, whose prefix reads RDAA.systemConfiguration, so
            // that object must already exist when this class is built.
            logger.Log(LOG_TEMPLATE, rdbaHost, grantType, clientId, username);
        }

        string AuthConfiguration.GrantType => grantType;
        string AuthConfiguration.ClientId => clientId;
        string AuthConfiguration.Username => username;
        string AuthConfiguration.Password => password;
        string AuthConfiguration.RDBAHost => rdbaHost;
        int AuthConfiguration.RetryTimeOut => retryTimeOut;
    }

    public class EnvAuthConfiguration : AuthConfiguration
    {
        private static readonly string LOG_TEMPLATE =
            "RDAA: Start with properties: RDBA_HOST_ADDRESS: {0}, GRANT_TYPE: {1}, CLIENT_ID: {2}, USERNAME: {3}";

        readonly string grantType;
        readonly string clientId;
        readonly string username;
        readonly string password;
        readonly string rdbaHost;
        private readonly ILogger logger = new MainLogger();
        readonly int retryTimeOut = 5000; // время между повторными попытками в случае ошибки при запросе к RDBA (Таймаут)

        public EnvAuthConfiguration()
        {
            // An unset variable leaves its field null, and no value is checked here, so a missing
            // setting shows up only where it is used.
            grantType = Environment.GetEnvironmentVariable("grant_type");
            clientId = Environment.GetEnvironmentVariable("client_id");
            username = Environment.GetEnvironmentVariable("username_auth");
            password = Environment.GetEnvironmentVariable("password_auth");
            rdbaHost = Environment.GetEnvironmentVariable("RDBA_HOST_ADDRESS");

            var timeOutFromEnv = Environment.GetEnvironmentVariable("RETRY_TIMEOUT");
            // Same rule as in the fixed-values class: only a non-empty integer string replaces
            // 5000.
            if (timeOutFromEnv != null && timeOutFromEnv.Length>0 && int.TryParse(timeOutFromEnv, out int t))
            {
                retryTimeOut = t;
            }

            logger.Log(LOG_TEMPLATE, rdbaHost, grantType, clientId, username);
        }

        string AuthConfiguration.GrantType => grantType;
        string AuthConfiguration.ClientId => clientId;
        string AuthConfiguration.Username => username;
        string AuthConfiguration.Password => password;
        string AuthConfiguration.RDBAHost => rdbaHost;
        int AuthConfiguration.RetryTimeOut => retryTimeOut;
    }

    public class EnvApplicationConfiguration : RDDCConfiguration
    {
        private static readonly string LOG_TEMPLATE = 
            "RDAA: Start with properties: RDDC_HOST_ADDRESS: {0}, RDDC_HOST_PORT: {1}, RDBA_HOST_ADDRESS: {2}";

        /// <summary>
        /// rdbaHost is read only so that it appears in the start-up log line.
        /// </summary>
        readonly string rddcHost, rddcPort, rdbaHost;
        private readonly ILogger logger = new MainLogger();
        readonly string privateKey = "PRIVATE_KEY_PLACEHOLDER";
        public EnvApplicationConfiguration()
        {
            rddcHost = Environment.GetEnvironmentVariable("RDDC_HOST_ADDRESS");
            rddcPort = Environment.GetEnvironmentVariable("RDDC_HOST_PORT");
            rdbaHost = Environment.GetEnvironmentVariable("RDBA_HOST_ADDRESS");
            // This always replaces the initial value, so an unset RDAA_PRIVATE_KEY gives a null
            // PrivateKey.
            privateKey = Environment.GetEnvironmentVariable("RDAA_PRIVATE_KEY");
            logger.Log(LOG_TEMPLATE, rddcHost, rddcPort, rdbaHost);
        }

        string RDDCConfiguration.RDDCHost => rddcHost;
        string RDDCConfiguration.RDDCPort => rddcPort;
        string RDDCConfiguration.PrivateKey => privateKey;
        /// <summary>
        /// Both flags are constant true, and no environment variable changes them.
        /// </summary>
        bool RDDCConfiguration.IsSSecured => true;
        bool RDDCConfiguration.IsVSecured => true;
    }
}
