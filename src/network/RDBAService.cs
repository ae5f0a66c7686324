/*
 * A blocking RDBA client in which every public call ends up in Send. Send loops until a success
 * status and only gives up early when refusalEnds is set. The access and refresh tokens are shared
 * state guarded by tokenLock. Bearer calls take a token lazily through TakeToken, and a 401 clears
 * the token so the next try signs in again. RefreshToken tries the refresh grant with refusalEnds,
 * so a refused refresh token falls back to the password grant instead of looping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talratec.rdaa.configuration;
using talratec.rdaa.log;

namespace talratec.rdaa.network
{
    /// <summary>
    /// Client of the RDBA web service: token, registration, version report and video sources.
    /// Every call blocks until the service answers with success.
    /// </summary>
    public class RDBAService
    {
        private readonly AuthConfiguration authConfiguration;
        private readonly ILogger logger;
        /// <summary>
        /// One client is reused by all calls; a 30-second timeout throws, which Send catches and
        /// retries after RetryTimeOut.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Guards accessToken and refreshToken; TakeToken relies on its caller holding it.
        /// </summary>
        private readonly object tokenLock = new object();

        private string accessToken;
        private string refreshToken;

        public RDBAService(AuthConfiguration authConfiguration, ILogger logger)
        {
            this.authConfiguration = authConfiguration;
            this.logger = logger;
        }

        /// <summary>
        /// The RDDC settings come from the environment; the answer itself is not used.
        /// </summary>
        public RDDCConfiguration Register(string uid, int address, bool isMultiShield = false)
        {
            // The anonymous object's property names become the JSON keys: uid, address and
            // multishield.
            string body = JsonConvert.SerializeObject(new { uid, address, multishield = isMultiShield });
            // The content is passed as a factory because each try disposes its request, and the
            // content with it, so a retry needs fresh content.
            Send(HttpMethod.Post, "/register", () => new StringContent(body, Encoding.UTF8, "application/json"), true);
            logger.Log("RDBA: {0}: registered at address {1}", uid, address);
            return new EnvApplicationConfiguration();
        }

        /// <summary>
        /// Takes a new token pair with the refresh token, or with the password when there is no
        /// refresh token yet or the service refuses it.
        /// </summary>
        public void RefreshToken()
        {
            // Held across the network calls and retries, so bearer calls on other threads wait
            // here until a token exists.
            lock (tokenLock)
            {
                if (refreshToken != null)
                {
                    var form = new Dictionary<string, string>
                    {
                        { "grant_type", "refresh_token" },
                        { "client_id", authConfiguration.ClientId },
                        { "refresh_token", refreshToken }
                    };
                    // With refusalEnds a 400 or 401 returns null rather than retrying a dead
                    // refresh token; other failures still retry.
                    string answer = Send(HttpMethod.Post, "/token", () => new FormUrlEncodedContent(form), false, true);
                    // A malformed answer also falls through to the password grant.
                    if (answer != null && StoreTokens(answer)) return;
                    logger.Log("RDBA: refresh token refused, signing in again");
                }
                TakeToken();
            }
        }

        public void SendVersionInfo(SystemConfiguration systemConfiguration, int address, string chipID, string shieldVersion, string rdviVersion, string stmDriverVersion, string uid)
        {
            string body = JsonConvert.SerializeObject(new
            {
                uid,
                address,
                chipid = chipID,
                shield = shieldVersion,
                rdvi = rdviVersion,
                stmdriver = stmDriverVersion,
                application = systemConfiguration.ApplicationVersion,
                os = systemConfiguration.OsImageVersion,
                ip = systemConfiguration.IPAddress
            });
            Send(HttpMethod.Post, "/versions", () => new StringContent(body, Encoding.UTF8, "application/json"), true);
        }

        /// <summary>
        /// The body text as it came: a JSON array of video source objects.
        /// </summary>
        public string GetVideoSources(string uid)
        {
            // The uid is escaped for the path; null becomes empty, giving "/videosources/".
            return Send(HttpMethod.Get, "/videosources/" + Uri.EscapeDataString(uid ?? string.Empty), null, true);
        }

        /// <summary>
        /// Password grant; the caller holds tokenLock.
        /// </summary>
        private void TakeToken()
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", authConfiguration.GrantType },
                { "client_id", authConfiguration.ClientId },
                { "username", authConfiguration.Username },
                { "password", authConfiguration.Password }
            };
            // Send already retries until a success status; this loop also repeats the whole
            // request when the answer holds no access token.
            while (!StoreTokens(Send(HttpMethod.Post, "/token", () => new FormUrlEncodedContent(form), false)))
            {
                // Math.Max turns a negative RetryTimeOut into 0, since Thread.Sleep rejects
                // negatives other than -1, which would wait forever.
                Thread.Sleep(Math.Max(0, authConfiguration.RetryTimeOut));
            }
        }

        /// <summary>
        /// False when the answer has no access token.
        /// </summary>
        private bool StoreTokens(string answer)
        {
            try
            {
                var json = JObject.Parse(answer);
                // The token fields change only after the answer has been checked, so a bad answer
                // keeps the old pair.
                var access = (string)json["access_token"];
                if (string.IsNullOrEmpty(access)) throw new InvalidDataException("no access_token in the answer");
                accessToken = access;
                // A missing refresh_token leaves null, which sends the next RefreshToken straight
                // to the password grant.
                refreshToken = (string)json["refresh_token"];
                return true;
            }
            catch (Exception ex)
            {
                logger.Log("RDBA: bad token answer: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends until a success answer and returns its body. With bearer, a 401 drops the token and
        /// the next try signs in again at once. With refusalEnds, a 400 or 401 returns null instead.
        /// </summary>
        private string Send(HttpMethod method, string path, Func<HttpContent> content, bool bearer, bool refusalEnds = false)
        {
            // Allows one immediate sign-in retry per Send; a second 401 waits RetryTimeOut like
            // any other failure.
            bool signedInAgain = false;
            while (true)
            {
                string usedToken = null;
                try
                {
                    string host = (authConfiguration.RDBAHost ?? string.Empty).TrimEnd('/');
                    if (!host.Contains("://")) host = "http://" + host;
                    using var request = new HttpRequestMessage(method, host + path);
                    if (content != null) request.Content = content();
                    if (bearer)
                    {
                        lock (tokenLock)
                        {
                            // May block inside TakeToken until the sign-in succeeds.
                            if (accessToken == null) TakeToken();
                            // Remembered so that a 401 clears only the token this request used.
                            usedToken = accessToken;
                        }
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", usedToken);
                    }
                    using var response = httpClient.Send(request);
                    // The body is read before the status check so a success can return it.
                    string answer = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                    if (response.IsSuccessStatusCode) return answer;

                    bool refused = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest;
                    if (refused && refusalEnds) return null;
                    if (response.StatusCode == HttpStatusCode.Unauthorized && bearer)
                    {
                        lock (tokenLock)
                        {
                            // If another thread has already replaced the token, the newer one is
                            // kept.
                            if (accessToken == usedToken) accessToken = null;
                        }
                        if (!signedInAgain)
                        {
                            signedInAgain = true;
                            logger.Log("RDBA: {0} {1}: 401, signing in again", method, path);
                            // continue skips the sleep at the bottom of the loop.
                            continue;
                        }
                    }
                    logger.Log("RDBA: {0} {1} failed: {2} {3}. Retry in {4} ms", method, path, (int)response.StatusCode, response.ReasonPhrase, authConfiguration.RetryTimeOut);
                }
                catch (Exception ex)
                {
                    // Prefers the inner exception's message, which carries the underlying cause of
                    // a wrapped network error.
                    logger.Log("RDBA: {0} {1} failed: {2}. Retry in {3} ms", method, path, ex.InnerException?.Message ?? ex.Message, authConfiguration.RetryTimeOut);
                }
                Thread.Sleep(Math.Max(0, authConfiguration.RetryTimeOut));
            }
        }
    }
}
