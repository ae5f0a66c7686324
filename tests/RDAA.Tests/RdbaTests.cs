/*
 * Calls RDBAService directly and checks every HTTP request that the FakeRdba behind adapter.Rdba
 * records, by path, body and Authorization header. It covers registration, retries of failing
 * requests and taking a new token after a refused one.
 */
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using talratec.rdaa.configuration;
using talratec.rdaa.network;
using Xunit;

namespace talratec.rdaa.tests
{
    public class RdbaTests
    {
        [Fact]
        public void RegistrationSendsTheTokenAndUidAndHandsBackTheRddcSettings()
        {
            using Adapter adapter = new Adapter();
            RDBAService rdba = new RDBAService(new EnvAuthConfiguration(), adapter.Logger);

            // The returned configuration carries the RDDC host, port and key that adapter.Rddc
            // uses.
            RDDCConfiguration configuration = rdba.Register("uid-9", 4, true);

            Assert.Equal("127.0.0.1", configuration.RDDCHost);
            Assert.Equal(adapter.Rddc.Port.ToString(), configuration.RDDCPort);
            Assert.Equal(Adapter.Key, configuration.PrivateKey);
            // Exactly one token request goes out, using the password grant.
            FakeRdba.Request token = adapter.Rdba.Requests.Single(r => r.Path == "/token");
            Assert.Equal("grant_type=password&client_id=rdaa&username=rdaa_service&password=secret", token.Body);
            FakeRdba.Request register = adapter.Rdba.Requests.Single(r => r.Path == "/register");
            // The register request carries the token from the first token answer as a bearer
            // token.
            Assert.Equal("Bearer token-1", register.Authorization);
            JObject body = JObject.Parse(register.Body);
            Assert.Equal("uid-9", (string)body["uid"]);
            Assert.Equal(4, (int)body["address"]);
            // The third Register argument is sent as the multishield flag.
            Assert.True((bool)body["multishield"]);
        }

        [Fact]
        public void FailingRequestIsRetriedAfterRetryTimeOutAndTheReportCarriesTheValues()
        {
            using Adapter adapter = new Adapter();
            RDBAService rdba = new RDBAService(new EnvAuthConfiguration(), adapter.Logger);
            rdba.Register("uid-3", 3);
            // The next two requests fail. After two 200 ms waits the third attempt succeeds, so
            // the time is at least 400 ms and three /versions requests are recorded.
            adapter.Rdba.FailNext = 2;
            Stopwatch watch = Stopwatch.StartNew();

            rdba.SendVersionInfo(RDAA.systemConfiguration, 3, "chipX", "30.2", "330", "2.16", "uid-3");

            Assert.True(watch.ElapsedMilliseconds >= 400, "two failures wait RETRY_TIMEOUT (200 ms) each");
            Assert.Equal(3, adapter.Rdba.Requests.Count(r => r.Path == "/versions"));
            // The last request is the successful /versions attempt, and its body is checked field
            // by field.
            JObject body = JObject.Parse(adapter.Rdba.Requests.Last().Body);
            Assert.Equal("uid-3", (string)body["uid"]);
            Assert.Equal(3, (int)body["address"]);
            Assert.Equal("chipX", (string)body["chipid"]);
            Assert.Equal("30.2", (string)body["shield"]);
            Assert.Equal("330", (string)body["rdvi"]);
            Assert.Equal("2.16", (string)body["stmdriver"]);
            Assert.Equal(RDAA.systemConfiguration.ApplicationVersion, (string)body["application"]);
        }

        [Fact]
        public void RefusedTokenIsTakenAgainAndVideoSourcesComeBackAsTheyAre()
        {
            using Adapter adapter = new Adapter();
            RDBAService rdba = new RDBAService(new EnvAuthConfiguration(), adapter.Logger);
            rdba.Register("uid-5", 5);
            // Registration already used token-1. Changing the token makes the next call's token be
            // refused, so the service takes token-2.
            adapter.Rdba.Token = "token-2";
            adapter.Rdba.VideoSources = "[{\"uid\":\"cam\"}]";

            Assert.Equal("[{\"uid\":\"cam\"}]", rdba.GetVideoSources("uid-5"));

            // One token request comes from Register and one from getting the token again after the
            // refusal.
            Assert.Equal(2, adapter.Rdba.Requests.Count(r => r.Path == "/token"));
            // The video source request is repeated with the new token.
            Assert.Equal("Bearer token-2", adapter.Rdba.Requests.Last().Authorization);

            rdba.RefreshToken();
            // The refresh request sends the refresh token that came with token-2.
            Assert.Equal("grant_type=refresh_token&client_id=rdaa&refresh_token=refresh-token-2", adapter.Rdba.Requests.Last().Body);
        }
    }
}
